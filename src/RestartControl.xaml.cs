/*
 * Reboots the selected controller over SSH and mirrors the outcome in a progress bar and status
 * indicators. Restart first resets the indicators, then asks SSHHelper for root connection info
 * built from Configuration.SelectedController.IpAddress and Configuration.Password, so
 * Configuration must be set before it is called.
 */
using LANRERO.ControllerInitialization.Model.Classes;
using Renci.SshNet;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ControllerInitialization.Controls
{
    /// <summary>
    /// Interaction logic for RestartControl.xaml
    /// </summary>
    public partial class RestartControl : UserControl
    {
        public static readonly DependencyProperty ParentWindowProperty = DependencyProperty.Register("ParentWindow", typeof(Window), typeof(RestartControl));

        public Configuration Configuration { get; set; }

        /// <summary>
        /// Gives access to MainWindow's buttons; null without a ParentWindow, and an
        /// InvalidCastException for any other Window type.
        /// </summary>
        public MainWindow ConvertedParentWindow
        {
            get
            {
                if (this.ParentWindow != null)
                    return (MainWindow)this.ParentWindow;
                return null;
            }
        }

        public Window ParentWindow
        {
            get { return (Window)GetValue(ParentWindowProperty); }
            set { SetValue(ParentWindowProperty, value); }
        }

        public RestartControl()
        {
            InitializeComponent();
        }

        private void RestartControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Puts the progress bar at 0 and leaves only the open indicator visible, so a repeated
        /// Restart starts from a fresh display.
        /// </summary>
        private void ResetUI()
        {
            restart.Value = 0;
            restartDone.Visibility = Visibility.Hidden;
            restartFail.Visibility = Visibility.Hidden;
            restartOpen.Visibility = Visibility.Visible;
        }

        public void Restart()
        {
            this.ResetUI();
            var sshHelper = new SSHHelper();
            var conInfo = sshHelper.GetRootConnectInfo(Configuration.SelectedController.IpAddress, Configuration.Password, true);
            // A null connection info ends the attempt: a message names the address and the back
            // button is re-enabled so the user can leave this step.
            if (conInfo == null)
            {
                MessageBox.Show(String.Format("Es konnte keine Verbindung zu {0} aufgebaut werden.", Configuration.SelectedController.IpAddress), "Keine Verbindung");
                this.ConvertedParentWindow.buttonBack.IsEnabled = true;
                return;
            }
            sshHelper.ExecuteRebootAsRoot(conInfo);

            // Once ExecuteRebootAsRoot returns, the bar jumps straight to 100 and the done
            // indicator replaces the open one.
            restart.Value = 100;
            restartDone.Visibility = Visibility.Visible;
            restartFail.Visibility = Visibility.Hidden;
            restartOpen.Visibility = Visibility.Hidden;
        }
    }
}
