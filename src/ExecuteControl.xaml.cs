/*
 * Drives the controller setup screen. Install picks a sequence from Configuration.Controller and
 * Configuration.Action, and each background step (download, wipe and format, image write, SSH
 * install, file copy) reports back through an event handler that updates the progress rows and
 * starts the next step. The boolean fields act as shared gates: InstallImage writes only once
 * formatSD and imageDownload are both set, and InstallUpdate proceeds only once updateExists,
 * imageInstalled and imageVerified are all set, so whichever prerequisite finishes last carries
 * the flow on. Handlers raised on worker threads do their UI work through Dispatcher.Invoke. For
 * SD-card targets, user files are copied from the card's Assemble folder to roaming AppData before
 * the wipe and copied back at the end. Finishing and error handlers re-enable the parent window's
 * back button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using dotNetDiskImager.DiskAccess;
using Renci.SshNet;
using LANRERO.ControllerInitialization.Model.BusinessLogic;
using LANRERO.ControllerInitialization.Model.Classes;
using LANRERO.ControllerInitialization.Model.Phoenix;
using static LANRERO.ControllerInitialization.Model.Classes.SSHHelper;
using Visionlife.Core.Logging;

namespace ControllerInitialization.Controls
{
    /// <summary>
    /// Interaction logic for ExecuteControl.xaml
    /// </summary>
    public partial class ExecuteControl
    {
        /// <summary>
        /// Set once WipeAndFormatCard has wiped and formatted the card; together with imageDownload
        /// it gates InstallImage. ResetUI clears this flag and the next four at the start of each
        /// Install, but it does not clear firmwareDownload.
        /// </summary>
        private bool formatSD = false;
        /// <summary>
        /// Set when the image zip download completed without being cancelled and without an error.
        /// </summary>
        private bool imageDownload = false;
        /// <summary>
        /// Set when the write phase finishes in Disk_OperationFinished, or when the SSH runtime
        /// installation returns. Install presets it for the Update action. It also decides whether
        /// a disk error is reported against the write row or the verify row.
        /// </summary>
        private bool imageInstalled = false;
        /// <summary>
        /// Set when the disk operation reports Done, when the SSH installation returns, or preset
        /// for the Update action; InstallUpdate needs it.
        /// </summary>
        private bool imageVerified = false;
        /// <summary>
        /// Set when the version zip has downloaded, or at once when no version is selected, so that
        /// InstallUpdate can run its no-version branch.
        /// </summary>
        private bool updateExists = false;
        /// <summary>
        /// Set when the firmware download completes without being cancelled and without an error.
        /// </summary>
        private bool firmwareDownload = false;
        /// <summary>
        /// The current raw or zip disk object. The steps dispose it and set it back to null when
        /// they finish or fail.
        /// </summary>
        private Disk _disk;
        /// <summary>
        /// The last percentage written to the console in 10 % steps. It is shared by the download
        /// and SSH upload progress handlers and reset before each of them starts.
        /// </summary>
        private int _previousProgress;
        /// <summary>
        /// Byte length of the local update zip, read just before the SSH upload starts;
        /// CopyUpdateSSHProgressChanged divides by it.
        /// </summary>
        private ulong RuntimeSize;

        public Configuration Configuration { get; set; }

        /// <summary>
        /// Returns ParentWindow cast to MainWindow, or null when no parent is set; the direct cast
        /// throws InvalidCastException for any other window type. Callers use it only to reach
        /// buttonBack.
        /// </summary>
        public MainWindow ConvertedParentWindow
        {
            get
            {
                if (this.ParentWindow != null)
                    return (MainWindow) this.ParentWindow;

                return null;
            }
        }
        /// <summary>
        /// Private accessor over _disk; every disk step in this control reads and writes the disk
        /// through it.
        /// </summary>
        private Disk disk
        {
            get
            {
                return _disk;
            }
            set
            {
                _disk = value;
            }
        }
        
        /// <summary>
        /// Backed by ParentWindowProperty so it can be set by binding in XAML; the registered
        /// default is null.
        /// </summary>
        public Window ParentWindow
        {
            get { return (Window)GetValue(ParentWindowProperty); }
            set { SetValue(ParentWindowProperty, value); }
        }
        public static readonly DependencyProperty ParentWindowProperty =
            DependencyProperty.Register("ParentWindow", typeof(Window), typeof(ExecuteControl), new PropertyMetadata(null));

        /// <summary>
        /// Roaming AppData folder with a trailing backslash, so the backup paths below can be built
        /// by plain string concatenation.
        /// </summary>
        private static string ApplicationDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\";
        /// <summary>
        /// Local backup locations used by BackupSettings and RestoreSettings. Each one mirrors a
        /// path under the card's Assemble folder; for example, this LicenseKey pairs with
        /// E:\Assemble\Firmware\LicenseKey on drive E.
        /// </summary>
        private string LicenseFileName = ApplicationDataDirectory + @"Assemble\Firmware\LicenseKey";
        private string NetworkConfigFileName = ApplicationDataDirectory + @"Assemble\Network\config";
        private string DNSFileName = ApplicationDataDirectory + @"Assemble\Network\dns";
        private string SchemaDirectory = ApplicationDataDirectory + @"Assemble\Schema\";
        private string ConfigDirectory = ApplicationDataDirectory + @"Assemble\Config\";
        private string VisualizationFileName = ApplicationDataDirectory + @"Assemble\Visualization\visualization.vvs";
        private string VisualizationConfigFileName = ApplicationDataDirectory + @"Assemble\Visualization\config.xml";

        public ExecuteControl()
        {
            InitializeComponent();
        }

        private void ExecuteControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Entry point for a run: it resets the UI and gate flags, then starts only the first steps
        /// for the selected action and controller, and the completion handlers chain the rest.
        /// Configuration must be set before the call, since ResetUI already reads it.
        /// </summary>
        public void Install()
        {
            ResetUI();

            //Begin the installation according to the selected configuration and action.
            switch (Configuration.Action)
            {
                case LANREROAction.Install:
                    switch (Configuration.Controller)
                    {
                        // The default label catches only controllers not named in the other cases,
                        // including a null Controller; placing it first in the switch does not
                        // change that.
                        default:
                            // The backup runs synchronously and finishes before the wipe task
                            // below starts, because the wipe erases the very files being copied
                            // from the card.
                            BackupSettings();
                            // Wipe and format run on a pool thread while the image downloads.
                            // Whichever of the two finishes last calls InstallImage with both
                            // gates set.
                            Task.Run(() => { WipeAndFormatCard(); });
                            DownloadImage(); //The installation will be forked at this point
                            // The version zip downloads in parallel with the image; InstallUpdate
                            // waits for both through updateExists and the image flags.
                            DownloadVersion();
                            break;
                        case Controller.LVCPlus:
                        case Controller.Delta:
                        case Controller.Mini:
                        case Controller.Sigma:
                            // These controllers skip the wipe and the settings backup. After the
                            // download, CreateAutostartDevice clears the card and puts an
                            // installer on it instead of writing an image.
                            DownloadImage(); //The installation will be forked at this point
                            break;
                        case Controller.Phoenix:
                        case Controller.Omega:
                            // Clears the log box that the redirected console and the SSH installer
                            // write into.
                            loggingText.Text = "";
                            // The firmware comes first. Its completion handler starts the image
                            // download, and the image completion starts InstallPhoenix.
                            DownloadFirmware();
                            DownloadVersion();
                            break;
                        case Controller.NG03:
                            // Same wipe-and-download pairing as the default case, but with no
                            // settings backup and no version download, so updateExists stays false
                            // for this controller.
                            Task.Run(() => { WipeAndFormatCard(); });
                            DownloadImage(); //The installation will be forked at this point
                            break;
                    }
                    break;
                case LANREROAction.Update:
                    // An update skips all image steps, so both image flags are preset here; only
                    // updateExists still has to be reached before InstallUpdate runs.
                    imageInstalled = true;
                    imageVerified = true;
                    loggingText.Text = "";
                    DownloadVersion();
                    break;
            }
        }

        /// <summary>
        /// Clears the gate flags and rebuilds the progress rows for a new run. The update group is
        /// shown only when a version is selected, and the init grid then loses its bottom margin to
        /// make room for it. Each row is a bar plus Open, Desc, Prog, Done and Fail elements; bars
        /// are zeroed and Done and Fail markers hidden, so results from an earlier run do not
        /// remain.
        /// </summary>
        private void ResetUI()
        {
            formatSD = false;
            imageDownload = false;
            imageInstalled = false;
            imageVerified = false;
            updateExists = false;
            if (string.IsNullOrEmpty(Configuration.SelectedVersion))
            {
                InitGrid.Margin = new Thickness(10);
                UpdateGrid.Visibility = Visibility.Hidden;
            }
            else
            {
                InitGrid.Margin = new Thickness(10, 10, 10, 0);
                UpdateGrid.Visibility = Visibility.Visible;
            }

            downloadRuntime.Value = 0;
            downloadRuntime.Visibility = Visibility.Hidden;
            downloadRuntimeOpen.Visibility = Visibility.Hidden;
            downloadRuntimeDesc.Visibility = Visibility.Hidden;
            downloadRuntimeProg.Visibility = Visibility.Hidden;
            downloadRuntimeDone.Visibility = Visibility.Hidden;
            downloadRuntimeFail.Visibility = Visibility.Hidden;
            initializeController.Value = 0;
            initializeControllerDone.Visibility = Visibility.Hidden;
            initializeControllerFail.Visibility = Visibility.Hidden;
            verifyController.Value = 0;
            verifyController.Visibility = Visibility.Hidden;
            verifyControllerOpen.Visibility = Visibility.Hidden;
            verifyControllerDesc.Visibility = Visibility.Hidden;
            verifyControllerProg.Visibility = Visibility.Hidden;
            verifyControllerDone.Visibility = Visibility.Hidden;
            verifyControllerFail.Visibility = Visibility.Hidden;
            downloadVersion.Value = 0;
            downloadVersion.Visibility = Visibility.Hidden;
            downloadVersionOpen.Visibility = Visibility.Hidden;
            downloadVersionDesc.Visibility = Visibility.Hidden;
            downloadVersionProg.Visibility = Visibility.Hidden;
            downloadVersionDone.Visibility = Visibility.Hidden;
            downloadVersionFail.Visibility = Visibility.Hidden;
            installVersion.Value = 0;
            installVersion.Visibility = Visibility.Hidden;
            installVersionOpen.Visibility = Visibility.Hidden;
            installVersionDesc.Visibility = Visibility.Hidden;
            installVersionProg.Visibility = Visibility.Hidden;
            installVersionDone.Visibility = Visibility.Hidden;
            installVersionFail.Visibility = Visibility.Hidden;

            // Net effect of the nested checks for Install: the download and initialize rows are
            // always shown. The verify rows are shown for every controller except LVCPlus, Delta,
            // Mini and Sigma, and the version rows are further excluded for NG03. For example,
            // Phoenix gets verify and version rows, NG03 gets verify only, and Mini gets neither.
            if (Configuration.Action == LANREROAction.Install)
            {
                downloadRuntime.Visibility = Visibility.Visible;
                downloadRuntimeOpen.Visibility = Visibility.Visible;
                downloadRuntimeDesc.Visibility = Visibility.Visible;
                downloadRuntimeProg.Visibility = Visibility.Visible;
                initializeController.Visibility = Visibility.Visible;
                initializeControllerOpen.Visibility = Visibility.Visible;
                initializeControllerDesc.Visibility = Visibility.Visible;
                initializeControllerProg.Visibility = Visibility.Visible;

                if (Configuration.Controller != Controller.Phoenix)
                {
                    if (Configuration.Controller != Controller.Omega)
                    {
                        if (Configuration.Controller != Controller.LVCPlus)
                        {
                            if (Configuration.Controller != Controller.Delta)
                            {
                                if (Configuration.Controller != Controller.Mini && Configuration.Controller != Controller.Sigma)
                                {
                                    verifyController.Visibility = Visibility.Visible;
                                    verifyControllerOpen.Visibility = Visibility.Visible;
                                    verifyControllerDesc.Visibility = Visibility.Visible;
                                    verifyControllerProg.Visibility = Visibility.Visible;
                                }
                            }
                        }
                    }
                }
                if (Configuration.Controller != Controller.LVCPlus)
                {
                    if (Configuration.Controller != Controller.Delta)
                    {
                        if (Configuration.Controller != Controller.Mini && Configuration.Controller != Controller.Sigma)
                        {
                            verifyController.Visibility = Visibility.Visible;
                            verifyControllerOpen.Visibility = Visibility.Visible;
                            verifyControllerDesc.Visibility = Visibility.Visible;
                            verifyControllerProg.Visibility = Visibility.Visible;
                            if (Configuration.Controller != Controller.NG03)
                            {
                                downloadVersion.Visibility = Visibility.Visible;
                                downloadVersionOpen.Visibility = Visibility.Visible;
                                downloadVersionDesc.Visibility = Visibility.Visible;
                                downloadVersionProg.Visibility = Visibility.Visible;
                                installVersion.Visibility = Visibility.Visible;
                                installVersionOpen.Visibility = Visibility.Visible;
                                installVersionDesc.Visibility = Visibility.Visible;
                                installVersionProg.Visibility = Visibility.Visible;
                            }
                        }
                    }
                }
            }
            else
            {
                // Update action: no image is written, so the initialize row is hidden and only the
                // version download and install rows are shown.
                initializeController.Visibility = Visibility.Hidden;
                initializeControllerOpen.Visibility = Visibility.Hidden;
                initializeControllerDesc.Visibility = Visibility.Hidden;
                initializeControllerProg.Visibility = Visibility.Hidden;
                downloadVersion.Visibility = Visibility.Visible;
                downloadVersionOpen.Visibility = Visibility.Visible;
                downloadVersionDesc.Visibility = Visibility.Visible;
                downloadVersionProg.Visibility = Visibility.Visible;
                installVersion.Visibility = Visibility.Visible;
                installVersionOpen.Visibility = Visibility.Visible;
                installVersionDesc.Visibility = Visibility.Visible;
                installVersionProg.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Copies user data from the SD card's Assemble folder into the AppData backup locations
        /// before the card is wiped. The license key is always backed up; network, schema, config
        /// and visualization data only when the matching Save flag is set. Each old backup is
        /// deleted first, because File.Copy without overwrite throws when the target exists, and a
        /// stale backup would otherwise be restored when the card no longer has that file.
        /// </summary>
        private void BackupSettings()
        {
            // The backup folder is created here because File.Copy does not create missing
            // directories.
            if (!Directory.Exists(Path.GetDirectoryName(LicenseFileName)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseFileName));
            }
            if (File.Exists(LicenseFileName))
            {
                File.Delete(LicenseFileName);
            }
            // The card path is built from the drive letter; drive E gives
            // E:\Assemble\Firmware\LicenseKey. If that file is missing, no backup is made and
            // RestoreSettings has nothing to copy back.
            string fullFileName = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\Assemble\Firmware", "LicenseKey");
            if (File.Exists(fullFileName))
            {
                File.Copy(fullFileName, LicenseFileName);
            }
            if (Configuration.SaveNetworkSettings)
            {
                if (!Directory.Exists(Path.GetDirectoryName(NetworkConfigFileName)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(NetworkConfigFileName));
                }
                if (File.Exists(NetworkConfigFileName))
                {
                    File.Delete(NetworkConfigFileName);
                }
                fullFileName = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\Assemble\Network", "config");
                if (File.Exists(fullFileName))
                {
                    File.Copy(fullFileName, NetworkConfigFileName);
                }
                // The dns file shares the Network folder created above, so it needs no separate
                // directory check.
                if (File.Exists(DNSFileName))
                {
                    File.Delete(DNSFileName);
                }
                fullFileName = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\Assemble\Network", "dns");
                if (File.Exists(fullFileName))
                {
                    File.Copy(fullFileName, DNSFileName);
                }
            }
            if (Configuration.SaveSchemaSettings)
            {
                // The old backup tree is removed recursively first, because CopyFilesRecursively
                // overwrites files but keeps extra files already present in the target.
                if (Directory.Exists(SchemaDirectory))
                {
                    Directory.Delete(SchemaDirectory, true);
                }
                string SchemaDirectorySource = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\Assemble\", "Schema");
                if (Directory.Exists(SchemaDirectorySource))
                {
                    CopyFilesRecursively(new DirectoryInfo(SchemaDirectorySource), new DirectoryInfo(SchemaDirectory));
                }
            }
            if (Configuration.SaveConfigSettings)
            {
                if (Directory.Exists(ConfigDirectory))
                {
                    Directory.Delete(ConfigDirectory, true);
                }
                string ConfigDirectorySource = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\Assemble\", "Config");
                if (Directory.Exists(ConfigDirectorySource))
                {
                    CopyFilesRecursively(new DirectoryInfo(ConfigDirectorySource), new DirectoryInfo(ConfigDirectory));
                }
            }
            // Two files from the card's Visualization folder are backed up: the .vvs file and its
            // config.xml.
            if (Configuration.SaveVisualisationSettings)
            {
                if (!Directory.Exists(Path.GetDirectoryName(VisualizationFileName)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(VisualizationFileName));
                }
                if (File.Exists(VisualizationFileName))
                {
                    File.Delete(VisualizationFileName);
                }
                fullFileName = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\Assemble\Visualization", "visualization.vvs");
                if (File.Exists(fullFileName))
                {
                    File.Copy(fullFileName, VisualizationFileName);
                }
                if (File.Exists(VisualizationConfigFileName))
                {
                    File.Delete(VisualizationConfigFileName);
                }
                fullFileName = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\Assemble\Visualization", "config.xml");
                if (File.Exists(fullFileName))
                {
                    File.Copy(fullFileName, VisualizationConfigFileName);
                }
            }
        }

        /// <summary>
        /// Reverses BackupSettings. Each backup that exists is copied back onto the card with
        /// overwrite and then deleted locally, so the next run starts with no leftover backup. It
        /// uses the current SelectedSDCard.DriveLetter, which CopyUpdateCompleted may have changed
        /// after the copy. The license key is restored regardless of flags; the other data only
        /// under the same Save flags that governed the backup.
        /// </summary>
        private void RestoreSettings()
        {
            string fullFileName = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\Assemble\Firmware", "LicenseKey");
            if (File.Exists(LicenseFileName))
            {
                File.Copy(LicenseFileName, fullFileName, true);
                File.Delete(LicenseFileName);
            }
            if (Configuration.SaveNetworkSettings)
            {
                fullFileName = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\Assemble\Network", "config");
                if (File.Exists(NetworkConfigFileName))
                {
                    File.Copy(NetworkConfigFileName, fullFileName, true);
                    File.Delete(NetworkConfigFileName);
                }
                fullFileName = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\Assemble\Network", "dns");
                if (File.Exists(DNSFileName))
                {
                    File.Copy(DNSFileName, fullFileName, true);
                    File.Delete(DNSFileName);
                }
            }
            if (Configuration.SaveSchemaSettings)
            {
                string SchemaDirectoryDestination = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\Assemble", "Schema");
                if (Directory.Exists(SchemaDirectory))
                {
                    CopyFilesRecursively(new DirectoryInfo(SchemaDirectory), new DirectoryInfo(SchemaDirectoryDestination));
                    Directory.Delete(SchemaDirectory, true);
                }
            }
            if (Configuration.SaveConfigSettings)
            {
                string ConfigDirectoryDestination = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\Assemble", "Config");
                if (Directory.Exists(ConfigDirectory))
                {
                    CopyFilesRecursively(new DirectoryInfo(ConfigDirectory), new DirectoryInfo(ConfigDirectoryDestination));
                    Directory.Delete(ConfigDirectory, true);
                }
            }
            if (Configuration.SaveVisualisationSettings)
            {
                fullFileName = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\Assemble\Visualization", "visualization.vvs");
                if (File.Exists(VisualizationFileName))
                {
                    File.Copy(VisualizationFileName, fullFileName, true);
                    File.Delete(VisualizationFileName);
                }
                fullFileName = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\Assemble\Visualization", "config.xml");
                if (File.Exists(VisualizationConfigFileName))
                {
                    File.Copy(VisualizationConfigFileName, fullFileName, true);
                    File.Delete(VisualizationConfigFileName);
                }
            }
        }

        /// <summary>
        /// Copies a directory tree depth first. The target is created if missing, each subdirectory
        /// is recreated with CreateSubdirectory and filled by a recursive call, and files are
        /// copied with overwrite. Files already in the target that are absent from the source are
        /// left in place.
        /// </summary>
        public static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            if (!target.Exists)
            {
                target.Create();
            }
            foreach (DirectoryInfo dir in source.GetDirectories())
            {
                CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name));
            }
            foreach (FileInfo file in source.GetFiles())
            {
                file.CopyTo(Path.Combine(target.FullName, file.Name), true);
            }
        }

        /// <summary>
        /// Starts the firmware download into the local Images folder on a pool thread. Progress
        /// goes to imageClient_DownloadProgressChanged, which the image download shares, and
        /// completion goes to imageClient_DownloadFirmwareCompleted, which chains to DownloadImage.
        /// The catch covers only the setup before Task.Run; an outcome of the download itself can
        /// only arrive through the Completed event.
        /// </summary>
        private void DownloadFirmware()
        {
            string firmwareFile = ControllerBL.GetFirmwareFileName((Controller)Configuration.Controller);
            string firmwareLocation = "https://downloads.vendor.example/Images/" + firmwareFile;
            // A relative path, so the Images folder is resolved against the process working
            // directory.
            string firmwareFileFull = Path.Combine("Images", firmwareFile);

            // For Phoenix and Omega, console output is routed into the log box, so the status
            // lines written below become visible to the user.
            if (Configuration.Controller == Controller.Phoenix || Configuration.Controller == Controller.Omega)
            {
                Console.SetOut(new RedirectConsole(InstallPhoenix_Progress));
            }

            try
            {
                if (!Directory.Exists("Images"))
                    Directory.CreateDirectory("Images");

                // Processes that LockTools reports as holding the target file are killed, so the
                // new download can replace the file.
                var lockers = LockTools.FindLockers(firmwareFileFull);
                foreach (var locker in lockers)
                {
                    locker.Kill();
                }

                Console.WriteLine("Starte Download der benötigten Firmware:");
                Console.Write("Prozess: ");
                // Starts at -1 rather than 0, so the first 0 % report still passes the
                // greater-than check and is printed.
                _previousProgress = -1;
                Downloader client = new Downloader();
                client.ProgressChanged += imageClient_DownloadProgressChanged;
                client.Completed += imageClient_DownloadFirmwareCompleted;
                // The download runs on a pool thread, so Install returns at once and the flow
                // continues in the Completed handler.
                Task.Run(() => client.DownloadFile(firmwareLocation, firmwareFileFull));
            }
            catch (Exception ex)
            {
                MessageBox.Show(GetExcMessages("Beim Runterladen der Image Datei ist ein unerwarteter Fehler aufgetreten", ex));
                downloadRuntimeOpen.Visibility = Visibility.Hidden;
                downloadRuntimeDone.Visibility = Visibility.Hidden;
                downloadRuntimeFail.Visibility = Visibility.Visible;
                ConvertedParentWindow.buttonBack.IsEnabled = true;
                RemoveFileSafe(firmwareFileFull);
            }
        }

        /// <summary>
        /// Deletes a partial download if present and swallows any error, so a cleanup failure never
        /// escapes from the error handler that calls it.
        /// </summary>
        private static void RemoveFileSafe(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Runs its body on the UI thread. A cancelled download removes the partial file, while an
        /// error leaves it in place; both mark the runtime row failed. On success, firmwareDownload
        /// is set, and for Phoenix and Omega only the image download is chained.
        /// </summary>
        private void imageClient_DownloadFirmwareCompleted(object sender, AsyncCompletedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                string firmwareFile = ControllerBL.GetFirmwareFileName((Controller)Configuration.Controller);
                string firmwareFileFull = Path.Combine("Images", firmwareFile);

                if (e.Cancelled)
                {
                    // On cancellation e.Error may be null, in which case GetExcMessages returns
                    // just the label.
                    MessageBox.Show(GetExcMessages("Das Runterladen der Firmware Datei wurde unerwartet abgebrochen", e.Error));
                    downloadRuntimeOpen.Visibility = Visibility.Hidden;
                    downloadRuntimeDone.Visibility = Visibility.Hidden;
                    downloadRuntimeFail.Visibility = Visibility.Visible;
                    RemoveFileSafe(firmwareFileFull);
                    ConvertedParentWindow.buttonBack.IsEnabled = true;
                    return;
                }
                else if (e.Error != null)
                {
                    MessageBox.Show(GetExcMessages("Beim Runterladen der Firmware Datei ist ein unerwarteter Fehler aufgetreten", e.Error));
                    downloadRuntimeOpen.Visibility = Visibility.Hidden;
                    downloadRuntimeDone.Visibility = Visibility.Hidden;
                    downloadRuntimeFail.Visibility = Visibility.Visible;
                    ConvertedParentWindow.buttonBack.IsEnabled = true;
                    return;
                }
                firmwareDownload = true;
                switch (Configuration.Controller)
                {
                    case Controller.Phoenix:
                    case Controller.Omega:
                        DownloadImage();
                        break;
                }
            });
        }

        /// <summary>
        /// Follows the same pattern as DownloadFirmware, but for the image zip named after the
        /// controller plus .zip. Completion goes to imageClient_DownloadFileCompleted, which sets
        /// imageDownload and starts the controller-specific next step.
        /// </summary>
        private void DownloadImage()
        {
            string imageFile = ControllerBL.GetImageFileName((Controller)Configuration.Controller) + ".zip";
            string imageLocation = "https://downloads.vendor.example/Images/" + imageFile;
            string imageFileFull = Path.Combine("Images", imageFile);

            if (Configuration.Controller == Controller.Phoenix || Configuration.Controller == Controller.Omega)
            {
                Console.SetOut(new RedirectConsole(InstallPhoenix_Progress));
            }
            
            try
            {
                if (!Directory.Exists("Images"))
                    Directory.CreateDirectory("Images");

                var lockers = LockTools.FindLockers(imageFileFull);
                foreach (var locker in lockers)
                {
                    locker.Kill();
                }

                Console.WriteLine("Starte Download der benötigten Dateien:");
                Console.Write("Prozess: ");
                _previousProgress = -1;
                Downloader client = new Downloader();
                client.ProgressChanged += imageClient_DownloadProgressChanged;
                client.Completed += imageClient_DownloadFileCompleted;
                Task.Run(() => client.DownloadFile(imageLocation, imageFileFull));
            }
            catch (Exception ex)
            {
                MessageBox.Show(GetExcMessages("Beim Runterladen der Image Datei ist ein unerwarteter Fehler aufgetreten", ex));
                downloadRuntimeOpen.Visibility = Visibility.Hidden;
                downloadRuntimeDone.Visibility = Visibility.Hidden;
                downloadRuntimeFail.Visibility = Visibility.Visible;
                ConvertedParentWindow.buttonBack.IsEnabled = true;
                RemoveFileSafe(imageFileFull);
            }
        }

        /// <summary>
        /// Computes the percentage on the raising thread, then updates the bar and prints one
        /// console mark per 10 % step. Example: 3,000 of 4,000 bytes gives 75.0, so the bar shows
        /// 75 and nothing is printed; 3,200 of 4,000 gives 80, which is above the last printed 70,
        /// so "80% " is written. Steps that coarse events jump over are never printed; a jump from
        /// 38 to 41 skips the 40 mark.
        /// </summary>
        private void imageClient_DownloadProgressChanged(object sender, DownloadHelperProgressChangedEventArgs e)
        {
            double bytesIn = e.BytesReceived;
            double totalBytes = e.TotalBytesToReceive;
            double percentage = bytesIn / totalBytes * 100;

            this.Dispatcher.Invoke(() =>
            {
                // Truncation, not rounding: 99.9 shows as 99 until a report of exactly 100
                // arrives.
                downloadRuntime.Value = int.Parse(Math.Truncate(percentage).ToString());

                if (int.Parse(Math.Truncate(percentage).ToString()) % 10 == 0)
                {
                    if (_previousProgress < int.Parse(Math.Truncate(percentage).ToString()))
                    {
                        _previousProgress = int.Parse(Math.Truncate(percentage).ToString());
                        Console.Write(_previousProgress.ToString() + "% ");
                        // The 100 % mark also finishes the console line with a completion message;
                        // the completion handler sets the bar to 100 on its own.
                        if (_previousProgress == 100)
                        {
                            Console.WriteLine("Download abgeschlossen");
                            Console.WriteLine("");
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Runs its body on the UI thread. After a successful image download it marks the download
        /// row done and dispatches by controller: Phoenix and Omega install over SSH on a pool
        /// thread, while LVCPlus, Delta, Mini and Sigma get the autostart installer. All others go
        /// to InstallImage, which returns at once until formatting has also finished.
        /// </summary>
        private void imageClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                string imageFile = ControllerBL.GetImageFileName((Controller) Configuration.Controller) + ".zip";
                string imageFileFull = Path.Combine("Images", imageFile);

                if (e.Cancelled)
                {
                    MessageBox.Show(GetExcMessages("Das Runterladen der Image Datei wurde unerwartet abgebrochen", e.Error));
                    downloadRuntimeOpen.Visibility = Visibility.Hidden;
                    downloadRuntimeDone.Visibility = Visibility.Hidden;
                    downloadRuntimeFail.Visibility = Visibility.Visible;
                    RemoveFileSafe(imageFileFull);
                    ConvertedParentWindow.buttonBack.IsEnabled = true;
                    return;
                }
                else if (e.Error != null)
                {
                    MessageBox.Show(GetExcMessages("Beim Runterladen der Image Datei ist ein unerwarteter Fehler aufgetreten", e.Error));
                    downloadRuntimeOpen.Visibility = Visibility.Hidden;
                    downloadRuntimeDone.Visibility = Visibility.Hidden;
                    downloadRuntimeFail.Visibility = Visibility.Visible;
                    ConvertedParentWindow.buttonBack.IsEnabled = true;
                    return;
                }

                imageDownload = true;
                downloadRuntime.Value = 100;
                downloadRuntimeOpen.Visibility = Visibility.Hidden;
                downloadRuntimeDone.Visibility = Visibility.Visible;
                switch (Configuration.Controller)
                {
                    case Controller.Phoenix:
                    case Controller.Omega:
                        Task.Run(() => { InstallPhoenix(); });
                        break;
                    case Controller.LVCPlus:
                    case Controller.Delta:
                    case Controller.Mini:
                    case Controller.Sigma:
                        CreateAutostartDevice();
                        break;
                    default:
                        InstallImage();
                        break;
                }
            });
        }

        /// <summary>
        /// Downloads the selected runtime version zip into the local Updates folder. When no
        /// version is selected, it sets updateExists at once so that InstallUpdate later takes its
        /// no-version branch.
        /// </summary>
        private void DownloadVersion()
        {
            if (!string.IsNullOrEmpty(Configuration.SelectedVersion))
            {
                // The file name is the update prefix, a dot, the version and .zip. The remote
                // folder is the first three characters of the version, so version 2.4.17 is looked
                // up under 2.4/. SelectedVersion therefore needs at least three characters, and
                // this line runs before the try.
                string runtimeFile = ControllerBL.GetUpdatePrefix((Controller)Configuration.Controller) + "." + Configuration.SelectedVersion + ".zip";
                string runtimeLocation = "https://update.vendor.example/runtimes/" + Configuration.SelectedVersion.Substring(0,3) + "/" + runtimeFile;
                string runtimeFileFull = Path.Combine("Updates", runtimeFile);

                try
                {
                    if (!Directory.Exists("Updates"))
                        Directory.CreateDirectory("Updates");

                    var lockers = LockTools.FindLockers(runtimeFileFull);
                    foreach (var locker in lockers)
                    {
                        locker.Kill();
                    }

                    Downloader client = new Downloader();
                    client.ProgressChanged += updateClient_DownloadProgressChanged;
                    client.Completed += updateClient_DownloadFileCompleted;
                    Task.Run(() => client.DownloadFile(runtimeLocation, runtimeFileFull));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(GetExcMessages("Beim Runterladen der Versions Datei ist ein unerwarteter Fehler aufgetreten", ex));
                    downloadVersionOpen.Visibility = Visibility.Hidden;
                    downloadVersionDone.Visibility = Visibility.Hidden;
                    downloadVersionFail.Visibility = Visibility.Visible;
                    ConvertedParentWindow.buttonBack.IsEnabled = true;
                    RemoveFileSafe(runtimeFileFull);
                }
            }
            else
            {
                updateExists = true;
            }
        }

        /// <summary>
        /// Updates only the version bar; unlike the image progress handler, it writes nothing to
        /// the console.
        /// </summary>
        private void updateClient_DownloadProgressChanged(object sender, DownloadHelperProgressChangedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                double bytesIn = e.BytesReceived;
                double totalBytes = e.TotalBytesToReceive;
                double percentage = bytesIn / totalBytes * 100;
                downloadVersion.Value = int.Parse(Math.Truncate(percentage).ToString());
            });
        }

        /// <summary>
        /// Builds a message from the label followed by the exception chain, numbered by depth.
        /// Example: label L with exception A whose inner exception is B gives "L:\n[1] A:\n[2] B".
        /// With a null exception, as a cancelled download may report, only the label is returned.
        /// </summary>
        private static string GetExcMessages(string label, Exception ex)
        {
            int level = 0;
            StringBuilder sb = new StringBuilder(label);
            if (ex != null)
            {
                AppendExcMessages(sb, level, ex);
            }
            return sb.ToString();
        }

        /// <summary>
        /// level is passed by value, so incrementing it here numbers each inner exception one
        /// deeper without changing the caller's count.
        /// </summary>
        private static void AppendExcMessages(StringBuilder sb, int level, Exception ex)
        {
            level++;
            sb.Append(":\n[");
            sb.Append(level);
            sb.Append("] ");
            sb.Append(ex.Message);
            if (ex.InnerException != null)
            {
                AppendExcMessages(sb, level, ex.InnerException);
            }
        }

        /// <summary>
        /// Runs its body on the UI thread. On success it sets updateExists and calls InstallUpdate
        /// for Phoenix, Omega and any controller not listed below. For a null controller and for
        /// LVCPlus, Delta, Mini, Sigma and NG03, the flow stops here. InstallUpdate still waits for
        /// the image flags, so during an Install the later of this handler and the image completion
        /// does the upload.
        /// </summary>
        private void updateClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Set before the result checks, so the bar reads 100 whether or not the download
                // succeeded.
                downloadVersion.Value = 100;
                string runtimeFile = ControllerBL.GetUpdatePrefix((Controller)Configuration.Controller) + "." + Configuration.SelectedVersion + ".zip";
                string runtimeFileFull = Path.Combine("Updates", runtimeFile);

                if (e.Cancelled)
                {
                    MessageBox.Show(GetExcMessages("Das Runterladen der Versions Datei wurde unerwartet abgebrochen", e.Error));
                    downloadVersionOpen.Visibility = Visibility.Hidden;
                    downloadVersionDone.Visibility = Visibility.Hidden;
                    downloadVersionFail.Visibility = Visibility.Visible;
                    RemoveFileSafe(runtimeFileFull);
                    ConvertedParentWindow.buttonBack.IsEnabled = true;
                    return;
                }
                else if (e.Error != null)
                {
                    MessageBox.Show(GetExcMessages("Beim Runterladen der Versions Datei ist ein unerwarteter Fehler aufgetreten", e.Error));
                    downloadVersionOpen.Visibility = Visibility.Hidden;
                    downloadVersionDone.Visibility = Visibility.Hidden;
                    downloadVersionFail.Visibility = Visibility.Visible;
                    ConvertedParentWindow.buttonBack.IsEnabled = true;
                    return;
                }

                downloadVersion.Value = 100;
                downloadVersionOpen.Visibility = Visibility.Hidden;
                downloadVersionDone.Visibility = Visibility.Visible;
                downloadVersionFail.Visibility = Visibility.Hidden;
                updateExists = true;

                switch (Configuration.Controller)
                {
                    case null:
                    case Controller.LVCPlus:
                    case Controller.Delta:
                    case Controller.Mini:
                    case Controller.Sigma:
                    case Controller.NG03:
                        break;
                    default:
                        InstallUpdate();
                        break;
                }
            });
        }

        /// <summary>
        /// Runs on a pool thread started by Install. It refuses a write-protected card, removes the
        /// file system and partitions through DiskRaw, and then formats the drive as FAT32 with
        /// format.com. The raw disk object is disposed and cleared before format.com starts on the
        /// same drive. The read-only case returns without setting formatSD, so InstallImage does
        /// not write in that run.
        /// </summary>
        private async Task WipeAndFormatCard()
        {
            try
            {
                // The root path passed in takes the form E:\ for drive E.
                if (Disk.IsDriveReadOnly(string.Format("{0}:\\", Configuration.SelectedSDCard.DriveLetter)))
                {
                    MessageBox.Show(string.Format("Die SD Karte [{0}:\\ - {1}] ist schreibgeschützt. Der Bereinigungsvorgang wurde abgebrochen.", Configuration.SelectedSDCard.DriveLetter, Disk.GetModelFromDrive(Configuration.SelectedSDCard.DriveLetter)), "SD Karte schreibgeschützt", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                disk = new DiskRaw(new char[] { Configuration.SelectedSDCard.DriveLetter });
                await disk.WipeFileSystemAndPartitions();
                disk.Dispose();
                disk = null;
                // Formats with an empty volume label, the FAT32 file system and quick format; the
                // resulting argument string is traced at FormatDrive_CommandLine.
                FormatDrive_CommandLine(Configuration.SelectedSDCard.DriveLetter, "", "FAT32");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Bereinigung fehlgeschlagen");
                // This method runs off the UI thread, so the back button is changed through the
                // Dispatcher; the message box above is shown from the pool thread.
                this.Dispatcher.Invoke(() => ConvertedParentWindow.buttonBack.IsEnabled = true);
                return;
            }

            //Runs on the UI thread like the end of the image download, so only the later of the two writes the image
            this.Dispatcher.Invoke(() =>
            {
                formatSD = true;
                InstallImage();
            });
        }

        /// <summary>
        /// Runs format.com from the system directory with no window and returns true when its exit
        /// code is 0. Example: drive E with label "" and FAT32 builds "/FS:FAT32 /Y /V: /Q E:". /C
        /// is added only for NTFS with compression enabled, and /A: only when a cluster size is
        /// given.
        /// </summary>
        private bool FormatDrive_CommandLine(char driveLetter, string label = "", string fileSystem = "NTFS", bool quickFormat = true, bool enableCompression = false, int? clusterSize = null)
        {
            string driveLetterFormatted = driveLetter + ":";

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "format.com";
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = Environment.SystemDirectory;
            psi.Arguments = "/FS:" + fileSystem + " /Y /V:" + label + (quickFormat ? " /Q" : "") + ((fileSystem == "NTFS") & enableCompression ? " /C" : "") + ((clusterSize.HasValue) ? " /A:" + clusterSize.Value.ToString() : "") + " " + driveLetterFormatted;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardInput = true;

            using (var process = Process.Start(psi))
            {
                // Sends one Enter on standard input to answer the prompt format.com can show
                // before it starts.
                process.StandardInput.WriteLine();
                process.WaitForExit();
                return process.ExitCode == 0;
            }
        }

        /// <summary>
        /// Starts writing the downloaded image zip to the card, but only once both formatSD and
        /// imageDownload are set; the first of the two completion paths to call it returns here.
        /// Progress and completion then arrive through Disk_OperationProgressChanged and
        /// Disk_OperationFinished.
        /// </summary>
        public void InstallImage()
        {
            if (!formatSD || !imageDownload)
            {
                return;
            }
            InitOperationResult initWriteResult = null;
            
            string imageFile = ControllerBL.GetImageFileName(Configuration.Controller.Value) + ".zip";
            string imageFileFull = Path.Combine("Images", imageFile);

            // This first DiskZip creation acts as a probe. If it fails, the card list is reloaded
            // and the card with the same DeviceID replaces SelectedSDCard, so a drive letter that
            // changed after formatting is picked up.
            try
            {
                disk = new DiskZip(new char[] { Configuration.SelectedSDCard.DriveLetter });
            }
            catch (Exception)
            {
                SDCard newSDCard = Configuration.LoadSDCardsInThread().Where(sd => sd.DeviceID == Configuration.SelectedSDCard.DeviceID).FirstOrDefault();
                if (newSDCard != null)
                {
                    Configuration.SelectedSDCard = newSDCard;
                }
            }


            // A write-protected card only produces a message here; execution continues with the
            // steps below.
            if (Disk.IsDriveReadOnly(string.Format("{0}:\\", Configuration.SelectedSDCard.DriveLetter)))
            {
                MessageBox.Show(string.Format("Das Schreiben auf die SDCard ist nicht möglich. SDCard [{0}:\\ - {1}] ist schreibgeschützt.", Configuration.SelectedSDCard.DriveLetter, Disk.GetModelFromDrive(Configuration.SelectedSDCard.DriveLetter)));
            }

            try
            {
                // The probe object is disposed before a new one is created, possibly for an
                // updated drive letter.
                disk?.Dispose();
                disk = new DiskZip(new char[] { Configuration.SelectedSDCard.DriveLetter });
                initWriteResult = disk.InitWriteImageToDevice(imageFileFull);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Initierung des Schreibvorgangs ist nicht möglich:\n{0}", ex.Message));
                if (disk != null)
                {
                    disk.Dispose();
                }
                disk = null;
                ConvertedParentWindow.buttonBack.IsEnabled = true;
                return;
            }

            try
            {
                // When Result is false, no handlers are attached and no write starts.
                if (initWriteResult.Result)
                {
                    disk.OperationProgressChanged += Disk_OperationProgressChanged;
                    disk.OperationFinished += Disk_OperationFinished;
                    disk.BeginWriteImageToDevice(true, false);
                }
            }
            catch (Exception ex)
            {
                // imageInstalled decides whether the failure is worded as a verify error or a
                // write error.
                if (imageInstalled)
                {
                    MessageBox.Show(string.Format("Beim verifizieren des Images ist ein Fehler aufgetreten:\n{0}", ex.Message));
                }
                else
                {
                    MessageBox.Show(string.Format("Beim schreiben auf die SDCard ist ein Fehler aufgetreten:\n{0}", ex.Message));
                }
                if (disk != null)
                {
                    disk.Dispose();
                }
                disk = null;
                ConvertedParentWindow.buttonBack.IsEnabled = true;
                return;
            }
        }
        
        /// <summary>
        /// Routes progress to the verify bar during the Verifying operation and to the initialize
        /// bar during any other operation.
        /// </summary>
        private void Disk_OperationProgressChanged(object sender, OperationProgressChangedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (e.DiskOperation != DiskOperation.Verifying)
                {
                    initializeController.Value = e.Progress;
                }
                else
                {
                    verifyController.Value = e.Progress;
                }
            });
        }

        /// <summary>
        /// Handles three outcomes of the disk operation. An exception marks the write or verify row
        /// failed, depending on imageInstalled, and releases the disk. Done marks verification
        /// finished, releases the disk, sets imageVerified and calls InstallUpdate. Otherwise, when
        /// the operation flags include Verifying, the write phase counts as complete and
        /// imageInstalled is set.
        /// </summary>
        private void Disk_OperationFinished(object sender, OperationFinishedEventArgs e)
        {
            try
            {
                if (e.Exception != null)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        if (imageInstalled)
                        {
                            verifyControllerOpen.Visibility = Visibility.Hidden;
                            verifyControllerDone.Visibility = Visibility.Hidden;
                            verifyControllerFail.Visibility = Visibility.Visible;
                            MessageBox.Show(string.Format("Beim verifizieren des Images ist ein Fehler aufgetreten:\n{0}", e.Exception.Message));
                        }
                        else
                        {
                            initializeControllerOpen.Visibility = Visibility.Hidden;
                            initializeControllerDone.Visibility = Visibility.Hidden;
                            initializeControllerFail.Visibility = Visibility.Visible;
                            MessageBox.Show(string.Format("Beim schreiben auf die SDCard ist ein Fehler aufgetreten:\n{0}", e.Exception.Message));
                        }
                        disk.Dispose();
                        disk = null;
                    });
                }
                else if (e.Done)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        verifyController.Value = 100;
                        verifyControllerOpen.Visibility = Visibility.Hidden;
                        verifyControllerDone.Visibility = Visibility.Visible;
                        disk.Dispose();
                        disk = null;
                        imageVerified = true;
                        InstallUpdate();
                    });
                }
                else if((e.DiskOperation & DiskOperation.Verifying) > 0)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        initializeController.Value = 100;
                        initializeControllerOpen.Visibility = Visibility.Hidden;
                        initializeControllerDone.Visibility = Visibility.Visible;
                        initializeControllerFail.Visibility = Visibility.Hidden;
                        imageInstalled = true;
                    });
                }
            }
            catch
            {
                ConvertedParentWindow.buttonBack.IsEnabled = true;
            }
        }

        /// <summary>
        /// Used for LVCPlus, Delta, Mini and Sigma. It empties the card root, extracts the
        /// installer from the image zip when needed, and starts an asynchronous copy to the card
        /// root; CopyEXEFinished then writes Autorun.inf. Every directory and file on the card is
        /// deleted, and no settings backup is made on this path.
        /// </summary>
        public void CreateAutostartDevice()
        {
            string imageFile = ControllerBL.GetImageFileName((Controller)Configuration.Controller);
            string imageFileZip = Path.Combine("Images", imageFile + ".zip");
            string imageFileFullExtracted = Path.Combine("Images", "SetupRuntimeWindows.exe");
            string targetFileFull = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\", "SetupRuntimeWindows.exe");
            //Clear the sd card to get rid of old runtimes and files
            DirectoryInfo targetDirInfo = new DirectoryInfo(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\");
            foreach (DirectoryInfo subDir in targetDirInfo.GetDirectories())
            {
                subDir.Delete(true);
            }
            foreach (FileInfo file in targetDirInfo.GetFiles())
            {
                file.Delete();
            }

            //Extract the installer if needed and copy it asynchronously to the sd card.
            if (!File.Exists(imageFileFullExtracted))
            {
                // Extraction runs only when no extracted copy exists, so one left from an earlier
                // run is reused as is. Each entry is extracted to the same fixed path without
                // overwrite, so the archive must hold exactly one file, because a second entry
                // would throw.
                using (ZipArchive archive = ZipFile.OpenRead(imageFileZip))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        entry.ExtractToFile(imageFileFullExtracted);
                    }
                }
            }
            // The handlers cast the sender to BackgroundWorker and touch controls without the
            // Dispatcher, relying on the copy being started here on the UI thread.
            FileAsyncCopy copySetupTask = new FileAsyncCopy(imageFileFullExtracted, targetFileFull);
            copySetupTask.Completed += CopyEXEFinished;
            copySetupTask.ProgressChanged += CopyEXEProgressChanged;
            copySetupTask.StartAsync();
        }

        /// <summary>
        /// Disposes the worker first. On error it marks the initialize row failed and re-enables
        /// the back button. On success it writes an Autorun.inf at the card root that opens
        /// SetupRuntimeWindows.EXE and uses it as the icon, then marks the row done and re-enables
        /// the back button.
        /// </summary>
        private void CopyEXEFinished(object sender, RunWorkerCompletedEventArgs e)
        {
            (sender as BackgroundWorker).Dispose();
            if (e.Error != null)
            {
                MessageBox.Show(GetExcMessages("Beim Kopieren des Installers auf die SD Karte ist ein Fehler aufgetreten", e.Error));
                initializeControllerOpen.Visibility = Visibility.Hidden;
                initializeControllerFail.Visibility = Visibility.Visible;
                ConvertedParentWindow.buttonBack.IsEnabled = true;
                return;
            }

            string autorunText = "[AutoRun]" + Environment.NewLine +
                                 "OPEN=SetupRuntimeWindows.EXE" + Environment.NewLine +
                                 "ICON=SetupRuntimeWindows.EXE" + Environment.NewLine +
                                 "LABEL=RuntimeInstaller";

            File.WriteAllText(Path.Combine(Configuration.SelectedSDCard.DriveLetter + @":\", "Autorun.inf"), autorunText);

            initializeControllerOpen.Visibility = Visibility.Hidden;
            initializeControllerDone.Visibility = Visibility.Visible;
            initializeControllerFail.Visibility = Visibility.Hidden;
            ConvertedParentWindow.buttonBack.IsEnabled = true;
        }

        /// <summary>
        /// Mirrors the copy percentage onto the initialize bar.
        /// </summary>
        private void CopyEXEProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            initializeController.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Runs on a pool thread. It installs the downloaded image on the controller over SSH
        /// through SSH_RuntimeInstaller, using the configured password and controller IP, and
        /// streams its log into the log box. Both image flags are set only when that call returns
        /// without an exception; an exception is written to the console, which is redirected to the
        /// log box. Afterwards the back button is re-enabled and InstallUpdate is called either
        /// way; its gate stops it when the installation failed.
        /// </summary>
        private async void InstallPhoenix()
        {
            try
            {
                SSH_RuntimeInstaller runtimeInstaller = new SSH_RuntimeInstaller();
                string imageFile = ControllerBL.GetImageFileName(Configuration.Controller.Value) + ".zip";
                string imageFileFull = Path.Combine("Images", imageFile);
                // Installer tracing follows the DetailedLogging option.
                runtimeInstaller.Trace = Configuration.DetailedLogging;
                runtimeInstaller.RuntimeInstallation(imageFileFull, Configuration.Password, Configuration.SelectedController.IpAddress, (Controller)Configuration.Controller, InstallPhoenix_Progress);

                imageInstalled = true;
                imageVerified = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ein unerwarteter Fehler ist aufgetreten:");
                Console.WriteLine(ex.ToString());
            }
            await Task.Delay(1);
            this.Dispatcher.Invoke(() =>
            {
                ConvertedParentWindow.buttonBack.IsEnabled = true;
                InstallUpdate();
            });
        }

        /// <summary>
        /// Appends text to the log box on the UI thread and keeps it scrolled to the end. It is
        /// used as the installer callback and is also passed to RedirectConsole as the console
        /// target.
        /// </summary>
        private void InstallPhoenix_Progress(string log)
        {
            this.Dispatcher.Invoke(() =>
            {
                loggingText.Text += log;
                loggingText.ScrollToEnd();
            });
        }

        /// <summary>
        /// Final step, called from several completion handlers. It proceeds only when updateExists,
        /// imageInstalled and imageVerified are all set, so earlier calls return silently. With a
        /// version selected, it uploads the update zip: over SSH as root for Phoenix and Omega on
        /// Install and for every controller on Update, and otherwise by copying it onto the SD
        /// card. Without a version, it restores the backed-up settings for non-SSH controllers and
        /// re-enables the back button.
        /// </summary>
        private void InstallUpdate()
        {
            try
            {
                if (updateExists && imageInstalled && imageVerified)
                {
                    if (!string.IsNullOrEmpty(Configuration.SelectedVersion))
                    {
                        // Reset to 0, so upload marks are printed from 10 % on; a 0 % mark is not
                        // printed because 0 is not greater than 0.
                        _previousProgress = 0;
                        string runtimeFile = ControllerBL.GetUpdatePrefix((Controller)Configuration.Controller) + "." + Configuration.SelectedVersion + ".zip";
                        string runtimeFull = Path.Combine("Updates", runtimeFile);
                        switch (Configuration.Action)
                        {
                            case LANREROAction.Install:
                                switch (Configuration.Controller)
                                {
                                    case Controller.Phoenix:
                                    case Controller.Omega:
                                        SSHHelper sshHelper = new SSHHelper();
                                        // A null result means no root connection could be set up;
                                        // the user is told and no upload starts.
                                        ConnectionInfo rootConnectInfo = sshHelper.GetRootConnectInfo(Configuration.SelectedController.IpAddress, "<root-password>", true);
                                        if (rootConnectInfo == null)
                                        {
                                            MessageBox.Show(string.Format("Es konnte keine Verbindung zu {0} aufgebaut werden.", Configuration.SelectedController.IpAddress), "Keine Verbindung");
                                        }
                                        else
                                        {
                                            // The local zip size is stored for
                                            // CopyUpdateSSHProgressChanged, which turns
                                            // transferred bytes into a percentage.
                                            RuntimeSize = Convert.ToUInt64(new FileInfo(runtimeFull).Length);
                                            Task.Run(() => sshHelper.UpdateInstallation(runtimeFull, rootConnectInfo,
                                                    CopyUpdateSSHProgressComplete, CopyUpdateSSHProgressChanged));
                                        }

                                        break;
                                    default:
                                        var targetFileSD = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\", @"Assemble\Update", "update.zip");
                                        Log.Debug("Start FileAsyncCopy: " + targetFileSD);
                                        FileAsyncCopy copyUpdateTask = new FileAsyncCopy(runtimeFull, targetFileSD);
                                        copyUpdateTask.Completed += CopyUpdateCompleted;
                                        copyUpdateTask.ProgressChanged += CopyUpdateProgressChanged;
                                        copyUpdateTask.StartAsync();
                                        break;
                                }
                                break;
                            case LANREROAction.Update:
                                switch (Configuration.Controller)
                                {
                                    case Controller.Phoenix:
                                    case Controller.Omega:
                                    // For the Update action, Phoenix, Omega and every other
                                    // controller share this SSH path.
                                    default:
                                        SSHHelper sshHelper = new SSHHelper();
                                        ConnectionInfo rootConnectInfo = sshHelper.GetRootConnectInfo(Configuration.SelectedController.IpAddress, "<root-password>", true);
                                        if (rootConnectInfo == null)
                                        {
                                            MessageBox.Show(string.Format("Es konnte keine Verbindung zu {0} aufgebaut werden.", Configuration.SelectedController.IpAddress), "Keine Verbindung");
                                        }
                                        else
                                        {
                                            RuntimeSize = Convert.ToUInt64(new FileInfo(runtimeFull).Length);
                                            Task.Run(() => sshHelper.UpdateInstallation(runtimeFull, rootConnectInfo,
                                                    CopyUpdateSSHProgressComplete, CopyUpdateSSHProgressChanged));
                                        }
                                        break;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // Phoenix and Omega have no card backup to restore.
                        switch (Configuration.Controller)
                        {
                            case Controller.Phoenix:
                            case Controller.Omega:
                                break;
                            default:
                                RestoreSettings();
                                break;
                        }
                        ConvertedParentWindow.buttonBack.IsEnabled = true;
                    }
                }
            }

            catch (Exception ex)
            {
                // Exceptions from any branch are logged with their stack trace and shown as one
                // generic message.
                Log.Error(ex.ToString());
                MessageBox.Show("Es ist ein Fehler bei der Installation des Updates aufgetreten. Bitte starten Sie das den Update Vorgang erneut.", "Updaten fehlgeschlagen");
            }
        }

        /// <summary>
        /// Called by SSHHelper when the upload ends. On SSHResult.Success it marks the install row
        /// done and appends a success line to the log; any other result marks the row failed and
        /// shows a message. Both cases run on the Dispatcher and re-enable the back button.
        /// </summary>
        private void CopyUpdateSSHProgressComplete(SSHResult result)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (result == SSHResult.Success)
                {
                    installVersion.Value = 100;
                    installVersionOpen.Visibility = Visibility.Hidden;
                    installVersionDone.Visibility = Visibility.Visible;
                    installVersionFail.Visibility = Visibility.Hidden;
                    loggingText.Text += "Update erfolgreich abgeschlossen.";
                    loggingText.ScrollToEnd();
                }
                else
                {
                    installVersionOpen.Visibility = Visibility.Hidden;
                    installVersionDone.Visibility = Visibility.Hidden;
                    installVersionFail.Visibility = Visibility.Visible;
                    MessageBox.Show("Beim upload des Updates ist ein Fehler aufgetreten.");
                }
                ConvertedParentWindow.buttonBack.IsEnabled = true;
            });
        }

        /// <summary>
        /// Treats progress as bytes uploaded so far, measured against RuntimeSize.
        /// </summary>
        private void CopyUpdateSSHProgressChanged(ulong progress)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Integer ulong division happens before the conversion to double, so the percent
                // is already whole. Example: 1,536 of 4,096 bytes gives 153,600 / 4,096 = 37, and
                // 2,048 of 4,096 gives 50, which prints "50% " once.
                double percent = ((progress * 100) / RuntimeSize);
                // The bar is kept below 100 here; CopyUpdateSSHProgressComplete sets 100 once the
                // result is known.
                if (percent < 100)
                {
                    installVersion.Value = percent;
                }

                if (int.Parse(Math.Truncate(percent).ToString()) % 10 == 0)
                {
                    if (_previousProgress < int.Parse(Math.Truncate(percent).ToString()))
                    {
                        _previousProgress = int.Parse(Math.Truncate(percent).ToString());
                        Console.Write(_previousProgress.ToString() + "% ");
                        if (_previousProgress == 100)
                        {
                            Console.WriteLine("Upload abgeschlossen - Update gestartet, bitte warten.");
                            Console.WriteLine("");
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Runs after the update zip was copied to the card. When the Assemble folder is not found
        /// under the stored drive letter, it polls up to 10 times, one second apart, for a drive
        /// that has one, and stores the letter it finds in SelectedSDCard. It then compares the
        /// card copy's length with the local zip. On a match it creates an empty Ready file next to
        /// update.zip and restores the settings; otherwise it reports failure.
        /// </summary>
        private async void CopyUpdateCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                Log.Debug("Copy Update completed.");
                (sender as BackgroundWorker).Dispose();
                string runtimeFile = ControllerBL.GetUpdatePrefix((Controller)Configuration.Controller) + "." + Configuration.SelectedVersion + ".zip";
                string runtimeFileFull = Path.Combine("Updates", runtimeFile);
                char driveChar = Configuration.SelectedSDCard.DriveLetter;
                int tryCounter = 10;
                Log.Debug("Start looking for right Drive: " + Path.Combine(driveChar.ToString() + @":\", "Assemble"));
                // Example: the stored letter E has no E:\Assemble but F:\Assemble exists. The
                // first pass switches to F, the finally block still waits one second, and the next
                // check ends the loop. The first drive in the list with an Assemble folder wins,
                // and if none is found after 10 passes (about 10 s) the stored letter is kept.
                while (!Directory.Exists(Path.Combine(driveChar.ToString() + @":\", "Assemble")) && tryCounter > 0)
                {
                    try
                    {
                        Disk.GetLogicalDrives();
                        foreach (char driveLetter in DiskRaw.GetLogicalDrives())
                        {
                            if (Directory.Exists(Path.Combine(driveLetter.ToString() + @":\", "Assemble")))
                            {
                                Log.Debug("Right Drive found: " + Path.Combine(driveChar.ToString() + @":\", "Assemble"));
                                driveChar = driveLetter;
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.ToString());
                    }
                    finally
                    {
                        tryCounter--;
                        await Task.Delay(1000);
                    }
                }
                // All later steps, including RestoreSettings, use this letter.
                Configuration.SelectedSDCard.DriveLetter = driveChar;
                string targetFile = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\", @"Assemble\Update", "update.zip");
                // A missing file, or a length different from the local zip, counts as a failed
                // copy.
                if (!File.Exists(targetFile) || (new FileInfo(runtimeFileFull).Length != new FileInfo(targetFile).Length))
                {
                    Log.Error("File not exists or to small: " + targetFile);
                    installVersionOpen.Visibility = Visibility.Hidden;
                    installVersionDone.Visibility = Visibility.Hidden;
                    installVersionFail.Visibility = Visibility.Visible;
                    MessageBox.Show("Es ist ein Fehler bei der Installation des Updates aufgetreten. Bitte starten Sie das den Update Vorgang erneut.", "Updaten Installation fehlgeschlagen");
                    ConvertedParentWindow.buttonBack.IsEnabled = true;
                }
                else
                {
                    Log.Debug("Create Ready file: " + targetFile);
                    targetFile = Path.Combine(Configuration.SelectedSDCard.DriveLetter.ToString() + @":\", @"Assemble\Update", "Ready");
                    // Creates an empty Ready marker. File.Create returns an open stream, which is
                    // disposed at once so the file is not left locked.
                    File.Create(targetFile).Dispose();
                    RestoreSettings();
                    installVersionOpen.Visibility = Visibility.Hidden;
                    installVersionDone.Visibility = Visibility.Visible;
                    installVersionFail.Visibility = Visibility.Hidden;
                    ConvertedParentWindow.buttonBack.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                MessageBox.Show("Es ist ein Fehler bei der Installation des Updates aufgetreten. Bitte starten Sie das den Update Vorgang erneut. " + ex.ToString(), "Updaten fehlgeschlagen");
            }
        }

        /// <summary>
        /// Raised by the card copy; sets the install bar directly without the Dispatcher.
        /// </summary>
        private void CopyUpdateProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            installVersion.Value = e.ProgressPercentage;
        }
    }
}
