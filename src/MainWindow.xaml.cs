using System;
using System.Windows;
using LANRERO.ControllerInitialization.Model.Classes;

namespace ControllerInitialization
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The one configuration of the window: the inputs are bound to it and every view reads it.
        /// </summary>
        public Configuration Configuration { get; } = new Configuration();

        public MainWindow(StartUpOption startUp)
        {
            InitializeComponent();
            Configuration.StartUp = startUp;
            DataContext = Configuration;
            networkSelection.Configuration = Configuration;
            networkSelection.ParentWindow = this;
            executeControl.Configuration = Configuration;
            executeControl.ParentWindow = this;
            restartControl.Configuration = Configuration;
            restartControl.ParentWindow = this;
            sdCards.ItemsSource = Configuration.LoadSDCardsInThread();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            networkSelection.StartSearch();
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            networkSelection.StopSearch();
        }

        private void buttonNext_Click(object sender, RoutedEventArgs e)
        {
            Configuration.Password = password.Password;
            if (Configuration.Action != LANREROAction.Restart && Configuration.Controller == null)
            {
                MessageBox.Show(string.Format("Der Typ des Controllers {0} ist unbekannt.", Configuration.SelectedController.IpAddress), "Unbekannter Controller");
                return;
            }

            networkSelection.StopSearch();
            inputs.Visibility = Visibility.Collapsed;
            networkSelection.Visibility = Visibility.Collapsed;
            buttonBack.IsEnabled = false;
            buttonNext.IsEnabled = false;
            if (Configuration.Action == LANREROAction.Restart)
            {
                restartControl.Visibility = Visibility.Visible;
                restartControl.Restart();
            }
            else
            {
                executeControl.Visibility = Visibility.Visible;
                executeControl.Install();
            }
        }

        private void buttonBack_Click(object sender, RoutedEventArgs e)
        {
            executeControl.Visibility = Visibility.Collapsed;
            restartControl.Visibility = Visibility.Collapsed;
            inputs.Visibility = Visibility.Visible;
            networkSelection.Visibility = Visibility.Visible;
            buttonBack.IsEnabled = false;
            buttonNext.IsEnabled = true;
            networkSelection.StartSearch();
        }
    }
}
