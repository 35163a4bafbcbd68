/*
 * Updates or restarts a controller as root over SSH on port 22. GetRootConnectInfo builds the
 * password connection info and can test it with one connect; that info is then passed to
 * UpdateInstallation or ExecuteRebootAsRoot. UpdateInstallation runs a fixed chain on one SSH
 * session (create the update folder, upload the zip over a separate SFTP connection, touch the
 * Ready marker, reboot) and stops at the first step that is not Success. Failures come back as
 * SSHResult values instead of exceptions; only Upload lets exceptions through, and TryUpload turns
 * them into UploadFailed.
 */
using System;
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace LANRERO.ControllerInitialization.Model.Classes
{
    /// <summary>
    /// Connects to a controller as root over SSH to update or restart it.
    /// </summary>
    public class SSHHelper
    {
        /// <summary>
        /// ConnectionFailed covers any exception outside a command's own result, whether from
        /// Connect or from a command that failed without dropping the connection.
        /// </summary>
        public enum SSHResult
        {
            Success,
            ConnectionFailed,
            UploadFailed,
            CommandFailed
        }

        private const string RootUser = "root";
        private const int SshPort = 22;
        private const string UpdateDirectory = "/Assemble/Update";
        /// <summary>
        /// With -p an existing folder is no error, so repeated updates still get exit status 0
        /// here.
        /// </summary>
        private const string MakeUpdateDirectoryCommand = "mkdir -p " + UpdateDirectory;
        private const string UpdateFile = UpdateDirectory + "/update.zip";
        private const string ReadyCommand = "touch " + UpdateDirectory + "/Ready";
        private const string RebootCommand = "reboot";

        /// <summary>
        /// The connection info for root with the password; with testConnection null when a first
        /// connection fails.
        /// </summary>
        public ConnectionInfo GetRootConnectInfo(string ipAddress, string password, bool testConnection)
        {
            var connectionInfo = new PasswordConnectionInfo(ipAddress, SshPort, RootUser, password);
            if (testConnection)
            {
                try
                {
                    // The test client is disposed at once, so the info returned carries no open
                    // connection.
                    using (var client = new SshClient(connectionInfo))
                    {
                        client.Connect();
                    }
                }
                catch (Exception)
                {
                    // Any failure, such as a wrong password or an unreachable host, gives null,
                    // and callers must check for it.
                    return null;
                }
            }
            return connectionInfo;
        }

        /// <summary>
        /// Uploads the update zip into the controller's update folder, marks it ready and reboots
        /// the controller, which then installs it.
        /// </summary>
        public SSHResult UpdateInstallation(string updateFile, ConnectionInfo connectionInfo, Action<SSHResult> completed, Action<ulong> progress)
        {
            SSHResult result;
            try
            {
                using (var client = new SshClient(connectionInfo))
                {
                    client.Connect();
                    // The order matters: the folder must exist before the upload, Ready is touched
                    // only after the whole zip is written, and the reboot comes last because it
                    // ends the session.
                    result = RunAsRoot(client, MakeUpdateDirectoryCommand);
                    if (result == SSHResult.Success)
                        result = TryUpload(connectionInfo, updateFile, UpdateFile, progress);
                    if (result == SSHResult.Success)
                        result = RunAsRoot(client, ReadyCommand);
                    if (result == SSHResult.Success)
                        result = RunAsRoot(client, RebootCommand);
                }
            }
            catch (Exception)
            {
                // An exception from Connect or a command lands here, so an unreachable host gives
                // ConnectionFailed.
                result = SSHResult.ConnectionFailed;
            }
            // The callback gets the same result as the return value, on the calling thread, before
            // the method returns.
            completed(result);
            return result;
        }

        public SSHResult ExecuteRebootAsRoot(ConnectionInfo connectionInfo)
        {
            try
            {
                using (var client = new SshClient(connectionInfo))
                {
                    client.Connect();
                    // A reboot usually drops the connection, which RunAsRoot reports as Success.
                    return RunAsRoot(client, RebootCommand);
                }
            }
            catch (Exception)
            {
                return SSHResult.ConnectionFailed;
            }
        }

        /// <summary>
        /// Runs a command; a connection that the command drops, as a reboot does, counts as
        /// success.
        /// </summary>
        private static SSHResult RunAsRoot(SshClient client, string command)
        {
            try
            {
                // A nonzero exit status, such as 1 from a failed mkdir, gives CommandFailed.
                return client.RunCommand(command).ExitStatus == 0 ? SSHResult.Success : SSHResult.CommandFailed;
            }
            catch (SshConnectionException)
            {
                // This holds for any command, so a connection lost during another command is also
                // reported as Success.
                return SSHResult.Success;
            }
        }

        /// <summary>
        /// Uploads a file over SFTP; throws when the upload fails.
        /// </summary>
        internal static void Upload(ConnectionInfo connectionInfo, string localFile, string remoteFile, Action<ulong> progress)
        {
            using (var sftp = new SftpClient(connectionInfo))
            using (FileStream input = File.OpenRead(localFile))
            {
                sftp.Connect();
                // The callback receives the number of bytes uploaded so far.
                sftp.UploadFile(input, remoteFile, progress);
            }
        }

        private static SSHResult TryUpload(ConnectionInfo connectionInfo, string localFile, string remoteFile, Action<ulong> progress)
        {
            try
            {
                Upload(connectionInfo, localFile, remoteFile, progress);
                return SSHResult.Success;
            }
            catch (Exception)
            {
                // A missing local file, which makes File.OpenRead throw, also gives UploadFailed.
                return SSHResult.UploadFailed;
            }
        }
    }
}
