/*
 * Checks that CheckControllerType takes Controller from the start of the selected device's host
 * name, lowercase names included. It also checks that Controller becomes null when a controller
 * name appears only later in the name or the device has just an IP address.
 */
using LANRERO.ControllerInitialization.Model.Classes;
using Lorralor.Assemble.View.Common;
using Xunit;

namespace ControllerInitialization.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void CheckControllerType_TakesTheControllerThatTheHostNameBeginsWith()
        {
            var configuration = new Configuration { Controller = Controller.Mini };

            configuration.SelectedController = new Device { HostName = "phoenix-0815.local" };
            configuration.CheckControllerType();
            Assert.Equal(Controller.Phoenix, configuration.Controller);

            configuration.SelectedController = new Device { HostName = "ng02-halle" };
            configuration.CheckControllerType();
            Assert.Equal(Controller.NG02, configuration.Controller);

            configuration.SelectedController = new Device { HostName = "printer-phoenix" };
            configuration.CheckControllerType();
            Assert.Null(configuration.Controller);

            // Delta is set first, so a device without a host name must clear an earlier value
            // rather than keep it.
            configuration.Controller = Controller.Delta;
            configuration.SelectedController = new Device { IpAddress = "127.0.0.1" };
            configuration.CheckControllerType();
            Assert.Null(configuration.Controller);
        }
    }
}
