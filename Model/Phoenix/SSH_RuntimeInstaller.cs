using System;
using System.IO;
using LANRERO.ControllerInitialization.Model.BusinessLogic;
using LANRERO.ControllerInitialization.Model.Classes;
using Renci.SshNet;

namespace LANRERO.ControllerInitialization.Model.Phoenix
{
    /// <summary>
    /// Installs firmware and runtime image on a Phoenix or Omega controller over SSH.
    /// </summary>
    public class SSH_RuntimeInstaller
    {
        private const string RemoteDirectory = "/tmp/";
        private const string InstallFirmwareCommand = "fwupdate {0}";
        private const string InstallImageCommand = "unzip -o {0} -d /";
        private const string CleanUpCommand = "rm -f {0} {1}";

        /// <summary>
        /// With Trace every command and its output go to the log too.
        /// </summary>
        public bool Trace { get; set; }

        /// <summary>
        /// Uploads the controller's firmware from Images/ and the image, and installs both; throws
        /// when the controller cannot be reached or a step fails.
        /// </summary>
        public void RuntimeInstallation(string imageFile, string password, string ipAddress, Controller controller, Action<string> log)
        {
            string firmwareFile = Path.Combine("Images", ControllerBL.GetFirmwareFileName(controller));
            string remoteFirmware = RemoteDirectory + Path.GetFileName(firmwareFile);
            string remoteImage = RemoteDirectory + Path.GetFileName(imageFile);

            log(string.Format("Verbinde mit {0} ...{1}", ipAddress, Environment.NewLine));
            ConnectionInfo connectionInfo = new SSHHelper().GetRootConnectInfo(ipAddress, password, false);
            using (var client = new SshClient(connectionInfo))
            {
                client.Connect();
                Upload(connectionInfo, firmwareFile, remoteFirmware, log);
                Upload(connectionInfo, imageFile, remoteImage, log);

                log("Installiere Firmware ..." + Environment.NewLine);
                Run(client, string.Format(InstallFirmwareCommand, remoteFirmware), log);
                log("Installiere Image ..." + Environment.NewLine);
                Run(client, string.Format(InstallImageCommand, remoteImage), log);
                Run(client, string.Format(CleanUpCommand, remoteFirmware, remoteImage), log);
            }
            log("Installation abgeschlossen." + Environment.NewLine);
        }

        private void Upload(ConnectionInfo connectionInfo, string localFile, string remoteFile, Action<string> log)
        {
            log(string.Format("Übertrage {0} ...{1}", Path.GetFileName(localFile), Environment.NewLine));
            SSHHelper.Upload(connectionInfo, localFile, remoteFile, null);
        }

        private void Run(SshClient client, string command, Action<string> log)
        {
            if (Trace)
                log("> " + command + Environment.NewLine);
            SshCommand result = client.RunCommand(command);
            if (Trace)
                log(result.Result + result.Error);
            if (result.ExitStatus != 0)
                throw new InvalidOperationException(string.Format("Der Befehl \"{0}\" ist mit {1} fehlgeschlagen: {2}", command, result.ExitStatus, result.Error));
        }
    }
}
