using System;
using System.Windows;
using LANRERO.ControllerInitialization.Model.Classes;

namespace ControllerInitialization
{
    public partial class App : Application
    {
        /// <summary>
        /// The first argument, when given, is the start-up option (Installation or Planung, case
        /// ignored); without one the plain option is taken.
        /// </summary>
        private void App_Startup(object sender, StartupEventArgs e)
        {
            StartUpOption startUp = StartUpOption.Standard;
            if (e.Args.Length > 0 && Enum.TryParse(e.Args[0], true, out StartUpOption option) && Enum.IsDefined(option))
                startUp = option;
            new MainWindow(startUp).Show();
        }
    }
}
