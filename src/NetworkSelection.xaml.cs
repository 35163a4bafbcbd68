/*
 * Shows the devices found by a NetworkScanner in a filterable list and passes the chosen one to
 * the shared Configuration. StartSearch and StopSearch run the scanner and a one-second timer
 * together. Each tick refreshes the list's default collection view, which re-runs DeviceFilter
 * over the scanner's NetworkDevices collection. The three filter text boxes trigger the same
 * refresh. Selecting a row stores the device in Configuration.SelectedController and enables or
 * disables the parent MainWindow's next button, so Configuration and ParentWindow must be set
 * before a user selects anything.
 */
using LANRERO.ControllerInitialization.Model.Classes;
using Lorralor.Assemble.View.Common;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace ControllerInitialization.Controls
{
    /// <summary>
    /// Interaction logic for NetworkSelection.xaml
    /// </summary>
    public partial class NetworkSelection : UserControl
    {
        /// <summary>
        /// Owns the device collection that the list shows; the Loaded and TextChanged handlers bind
        /// it as the list's ItemsSource.
        /// </summary>
        public NetworkScanner Helper = new NetworkScanner(1000);
        /// <summary>
        /// Drives periodic refreshes while a search runs; it is started and stopped only through
        /// StartSearch and StopSearch.
        /// </summary>
        public DispatcherTimer AutoRefresh;
        /// <summary>
        /// Registered as a dependency property so the host can supply the window through XAML or
        /// binding.
        /// </summary>
        public static readonly DependencyProperty ParentWindowProperty = DependencyProperty.Register("ParentWindow", typeof(Window), typeof(NetworkSelection));

        public Configuration Configuration { get; set; }

        /// <summary>
        /// Casts ParentWindow to MainWindow to reach its navigation buttons; returns null when no
        /// window is set and throws InvalidCastException if a different Window type was assigned.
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

        public NetworkSelection()
        {
            // Bindings in the XAML resolve against this control's own members, such as
            // Configuration.
            this.DataContext = this;

            AutoRefresh = new DispatcherTimer();
            AutoRefresh.Interval = new TimeSpan(0, 0, 1);
            AutoRefresh.Tick += AutoRefresh_Tick;
            InitializeComponent();
            
            // Stopping the scanner on Unloaded keeps it from running after the control leaves the
            // visual tree; the timer is left as it is.
            this.Unloaded += NetworkSelection_Unloaded;
        }

        private void NetworkSelection_Unloaded(object sender, RoutedEventArgs e)
        {
            Helper.StopIpCheck();
        }

        public void StartSearch()
        {
            Helper.StartIpCheck();
            AutoRefresh.Start();
        }

        public void StopSearch()
        {
            Helper.StopIpCheck();
            AutoRefresh.Stop();
        }

        private void AutoRefresh_Tick(object sender, EventArgs e)
        {
            // Refreshing the view re-applies DeviceFilter, picking up devices the scanner has
            // added or changed since the last tick.
            CollectionViewSource.GetDefaultView(networkDevices.ItemsSource).Refresh();
        }

        private void NetworkSelection_Loaded(object sender, RoutedEventArgs e)
        {
            networkDevices.ItemsSource = Helper.NetworkDevices;

            // The filter is attached to the default view, which is the same view object the tick
            // and TextChanged handlers refresh.
            CollectionViewSource.GetDefaultView(networkDevices.ItemsSource).Filter = DeviceFilter;
        }

        /// <summary>
        /// Returns true only when all three criteria pass; an empty box counts as a pass for its
        /// criterion.
        /// </summary>
        private bool DeviceFilter(object item)
        {
            var device = item as Device;

            bool ipMatches = false;
            bool hostNameMatches = false;
            bool portMatches = false;

            if (!String.IsNullOrEmpty(filterIp.Text))
            {
                // Contains is case-sensitive and matches substrings, so "10.0" matches any address
                // containing that text.
                if (device.IpAddress.Contains(filterIp.Text))
                {
                    ipMatches = true;
                }
            }
            else
                ipMatches = true;

            if (!String.IsNullOrEmpty(filterHostName.Text))
            {
                // Both sides are lower-cased so the host name match ignores case; a device without
                // a host name fails whenever this box has text.
                if (!String.IsNullOrEmpty(device.HostName) && device.HostName.ToLower().Contains(filterHostName.Text.ToLower()))
                {
                    hostNameMatches = true;
                }
            }
            else
                hostNameMatches = true;

            if (!String.IsNullOrEmpty(filterPort.Text))
            {
                // Ports are separated by single spaces and combined with OR: for "22 80", a device
                // with Port22 true and Port80 null passes on the first token. Tokens outside the
                // cases below, including empty ones from doubled spaces, are ignored, so text made
                // only of such tokens hides every device.
                var ports = filterPort.Text.Split(' ');

                foreach (string portNumber in ports)
                {
                    switch (portNumber)
                    {
                        case "50000":
                            {
                                if (device.Port50000.HasValue && device.Port50000.Value)
                                    portMatches = true;
                                break;
                            }
                        case "22":
                            {
                                if (device.Port22.HasValue && device.Port22.Value)
                                    portMatches = true;
                                break;
                            }
                        case "80":
                            {
                                if (device.Port80.HasValue && device.Port80.Value)
                                    portMatches = true;
                                break;
                            }
                        case "502":
                            {
                                if (device.Port502.HasValue && device.Port502.Value)
                                    portMatches = true;
                                break;
                            }
                        case "47808":
                            {
                                if (device.Port47808.HasValue && device.Port47808.Value)
                                    portMatches = true;
                                break;
                            }
                        case "3671":
                            {
                                if (device.Port3671.HasValue && device.Port3671.Value)
                                    portMatches = true;
                                break;
                            }
                        case "500":
                            {
                                if (device.Port500.HasValue && device.Port500.Value)
                                    portMatches = true;
                                break;
                            }
                        case "801":
                            {
                                if (device.Port801.HasValue && device.Port801.Value)
                                    portMatches = true;
                                break;
                            }
                        case "300":
                            {
                                if (device.Port300.HasValue && device.Port300.Value)
                                    portMatches = true;
                                break;
                            }
                        case "48898":
                            {
                                if (device.Port48898.HasValue && device.Port48898.Value)
                                    portMatches = true;
                                break;
                            }
                        case "41100":
                            {
                                if (device.Port41100.HasValue && device.Port41100.Value)
                                    portMatches = true;
                                break;
                            }
                        default:
                            break;
                    }
                }
            }
            else
                portMatches = true;

            if (ipMatches && hostNameMatches && portMatches)
                return true;
            else
                return false;
        }

        private void filter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text can change while ItemsSource is still unassigned, and GetDefaultView needs the
            // source to return a view, so it is bound here too.
            if (networkDevices.ItemsSource == null)
                networkDevices.ItemsSource = Helper.NetworkDevices;
            CollectionViewSource.GetDefaultView(networkDevices.ItemsSource).Refresh();
        }

        private void networkDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is cast with as, so an empty selection leaves SelectedController null.
            Configuration.SelectedController = ((ListView)e.OriginalSource).SelectedItem as Device;

            if (Configuration.SelectedController != null)
            {
                // CheckControllerType runs before the button decision, which reads only Port22 and
                // StartUp.
                Configuration.CheckControllerType();
                // Port22 is a nullable bool, so the comparison with true treats null like false;
                // the Installation and Planung start-up options enable next even without that
                // port.
                if (Configuration.SelectedController.Port22 == true ||
                    Configuration.StartUp == StartUpOption.Installation ||
                    Configuration.StartUp == StartUpOption.Planung)
                {
                    ConvertedParentWindow.buttonNext.IsEnabled = true;
                }
                else
                    ConvertedParentWindow.buttonNext.IsEnabled = false;
            }
            else
                ConvertedParentWindow.buttonNext.IsEnabled = false;
        }
    }
}
