using System;
using System.IO;
using System.Linq;
using ControllerStandIn;
using LANRERO.ControllerInitialization.Model.BusinessLogic;
using LANRERO.ControllerInitialization.Model.Classes;
using LANRERO.ControllerInitialization.Model.Phoenix;
using Renci.SshNet;
using Xunit;
using static LANRERO.ControllerInitialization.Model.Classes.SSHHelper;

namespace ControllerInitialization.Tests
{
    public class SshTests
    {
        private const string Password = "controller-test";
        /// <summary>
        /// 307200 bytes of i * 13 mod 256, so an upload that is cut short or altered fails the
        /// byte-for-byte comparisons.
        /// </summary>
        private readonly byte[] content = Enumerable.Range(0, 300 * 1024).Select(i => (byte)(i * 13)).ToArray();

        [Fact]
        public void UpdateInstallation_UploadsTheUpdateAndStartsIt()
        {
            string updateFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllBytes(updateFile, content);
            ulong progress = 0;
            SSHResult? completed = null;
            using (var controller = new SshController("127.0.0.2", Password))
            {
                ConnectionInfo connectionInfo = new SSHHelper().GetRootConnectInfo("127.0.0.2", Password, true);

                // The result is both returned and passed to the first callback; the second
                // callback gets the bytes uploaded so far, so its last value must be all 307200.
                SSHResult result = new SSHHelper().UpdateInstallation(updateFile, connectionInfo, r => completed = r, p => progress = p);

                Assert.Equal(SSHResult.Success, result);
                Assert.Equal(SSHResult.Success, completed);
                Assert.Equal((ulong)content.Length, progress);
                Assert.Equal(content, controller.Files.Single(f => f.Key.EndsWith("/Update/update.zip")).Value);
                // The update is started by a command naming /Update/Ready, and reboot must be the
                // very last command.
                Assert.Contains(controller.Commands, c => c.Contains("/Update/Ready"));
                Assert.Equal("reboot", controller.Commands.Last());
            }
            File.Delete(updateFile);
        }

        [Fact]
        public void ExecuteRebootAsRoot_RebootsTheController()
        {
            using (var controller = new SshController("127.0.0.3", Password))
            {
                var sshHelper = new SSHHelper();

                Assert.Equal(SSHResult.Success, sshHelper.ExecuteRebootAsRoot(sshHelper.GetRootConnectInfo("127.0.0.3", Password, true)));
                Assert.Equal(new[] { "reboot" }, controller.Commands);
            }
        }

        [Fact]
        public void RuntimeInstallation_UploadsFirmwareAndImageAndInstallsThem()
        {
            // Both files go to an Images folder under the working directory, named by ControllerBL
            // for Omega, with .zip added to the image name.
            string firmwareFile = Path.Combine("Images", ControllerBL.GetFirmwareFileName(Controller.Omega));
            string imageFile = Path.Combine("Images", ControllerBL.GetImageFileName(Controller.Omega) + ".zip");
            Directory.CreateDirectory("Images");
            File.WriteAllBytes(firmwareFile, content.Take(1000).ToArray());
            File.WriteAllBytes(imageFile, content);
            string log = "";
            using (var controller = new SshController("127.0.0.4", Password))
            {
                // With Trace set, every command run is written to the callback as a line
                // containing "> " and the command, which the last assertion looks for.
                new SSH_RuntimeInstaller { Trace = true }.RuntimeInstallation(imageFile, Password, "127.0.0.4", Controller.Omega, line => log += line);

                Assert.Equal(content.Take(1000), controller.Files.Single(f => f.Key.EndsWith(Path.GetFileName(firmwareFile))).Value);
                Assert.Equal(content, controller.Files.Single(f => f.Key.EndsWith(Path.GetFileName(imageFile))).Value);
                Assert.Equal(3, controller.Commands.Count);
                Assert.All(controller.Commands, command => Assert.Contains("> " + command, log));
            }
        }

        [Fact]
        public void Errors_WrongPasswordGivesNoConnectInfoAndNoControllerThrows()
        {
            using (new SshController("127.0.0.5", Password))
            {
                Assert.Null(new SSHHelper().GetRootConnectInfo("127.0.0.5", "wrong", true));
            }
            // ThrowsAny accepts an exception of any type, derived ones included.
            Assert.ThrowsAny<Exception>(() => new SSH_RuntimeInstaller().RuntimeInstallation("image.zip", Password, "127.0.0.6", Controller.Phoenix, line => { }));
        }
    }
}
