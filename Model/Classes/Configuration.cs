using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using dotNetDiskImager.DiskAccess;
using Lorralor.Assemble.View.Common;

namespace LANRERO.ControllerInitialization.Model.Classes
{
    public class Configuration
    {
        public LANREROAction Action { get; set; }
        public Controller? Controller { get; set; }
        public StartUpOption StartUp { get; set; }
        public Device SelectedController { get; set; }
        public SDCard SelectedSDCard { get; set; }
        public string SelectedVersion { get; set; }
        public string Password { get; set; }
        public bool SaveNetworkSettings { get; set; }
        public bool SaveSchemaSettings { get; set; }
        public bool SaveConfigSettings { get; set; }
        public bool SaveVisualisationSettings { get; set; }
        public bool DetailedLogging { get; set; }

        /// <summary>
        /// Sets the controller type from the host name of the selected device: the controller
        /// whose name it begins with, case ignored, or null.
        /// </summary>
        public void CheckControllerType()
        {
            string hostName = SelectedController?.HostName;
            Controller = null;
            if (string.IsNullOrEmpty(hostName))
                return;
            foreach (Controller controller in Enum.GetValues<Controller>())
            {
                if (hostName.StartsWith(controller.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    Controller = controller;
                    return;
                }
            }
        }

        /// <summary>
        /// Finds the SD cards now present on a thread of its own and waits for it.
        /// </summary>
        public List<SDCard> LoadSDCardsInThread()
        {
            List<SDCard> sdCards = null;
            var thread = new Thread(() =>
            {
                sdCards = Disk.GetLogicalDrives().Select(letter => new SDCard { DriveLetter = letter, DeviceID = Disk.GetModelFromDrive(letter) }).ToList();
            });
            thread.Start();
            thread.Join();
            return sdCards;
        }
    }
}
