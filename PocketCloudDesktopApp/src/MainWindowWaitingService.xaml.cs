/*
 * A panel that offers to repair the service configuration and reports the outcome. A repair click
 * disables the button, shows the spinner and runs ConfigApp.ConfigureServices on a background
 * task. The task raises ConnectionConfigureOver with "[success]" or "[failure]" carried in
 * PropertyName. The control subscribes to its own event, and its handler moves back to the UI
 * thread with BeginInvoke to restore the image and button. On failure it also swaps the repair
 * panel for the support option and pops a toast.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.Miscellaneous;

namespace PocketCloudDesktopApp
{
    /// <summary>
    /// Interaction logic for MainWindowWaitingService.xaml
    /// </summary>
    public partial class MainWindowWaitingService : UserControl
    {
        public MainWindowWaitingService()
        {
            InitializeComponent();

            // The control subscribes to its own event so that results raised on the worker thread
            // reach DisplayCorrectUI.
            ConnectionConfigureOver += MainWindowWaitingService_ConnectionConfigureOver;

        }

        private void MainWindowWaitingService_ConnectionConfigureOver(object sender, PropertyChangedEventArgs e)
        {
            // set the Ui to be OK or not OK
            this.Dispatcher.BeginInvoke(new Action(() => { DisplayCorrectUI(e.PropertyName); }));
        }

        /// <summary>
        /// Every result re-enables the repair button, shows the image and hides the spinner. Only a
        /// result containing "[failure]" changes the panels and raises the toast.
        /// </summary>
        void DisplayCorrectUI(string result)
        {
            MyRepairx.IsEnabled = true;
            MyImage.Visibility = Visibility.Visible;
            MyWaitCircle.Visibility = Visibility.Collapsed;
            if (result.Contains("[failure]"))
            {
                MyRepairPanel.Visibility = Visibility.Collapsed;
                MySupport.Visibility = Visibility.Visible;
                MainWindow.TheMainWindow.PopToast("Automatic Repair", "Failed to automatically fix the problem.");
            }
        }


        public void ShowMe()
        {
            Visibility = Visibility.Visible;
        }

        public void HideMe()
        {
            Visibility = Visibility.Hidden;
        }

        public void ShowRepairChoice()
        {
            MySupport.Visibility = Visibility.Collapsed;
            MySupport.IsEnabled = true;
            MyRepairPanel.Visibility = Visibility.Visible;

        }

        /// <summary>
        /// Both panels are hidden and support is re-enabled, then the repair panel is shown again
        /// so the user can start the repair.
        /// </summary>
        public void TryToRepair()
        {
            MySupport.Visibility = Visibility.Collapsed;
            MyRepairPanel.Visibility = Visibility.Collapsed;
            MySupport.IsEnabled = true;

            bool hasPermissions = false;
            if (hasPermissions)
            {
                LaunchConfigurationTask(false);
                return;
            }
            MyRepairPanel.Visibility = Visibility.Visible;
        }


        void MyRepair_Click(object sender, RoutedEventArgs e)
        {
            MyRepairx.IsEnabled = false;
            LaunchConfigurationTask(true);
        }

        /// <summary>
        /// runAs is passed unchanged to ConfigApp.ConfigureServices; the repair button always
        /// passes true.
        /// </summary>
        void LaunchConfigurationTask(bool runAs)
        {
            MyImage.Visibility = Visibility.Collapsed;
            MyWaitCircle.Visibility = Visibility.Visible;
            MyWaitCircle.EnableSpinner(TalnerelImages.TorritixDarkGray);

            Action<object> action = (obj) =>
            {
                ConfigurePocketCloudTask(runAs);
            };
            // The task runs on the default scheduler, so the result event is raised on a worker
            // thread rather than the UI thread.
            Task t = new Task(action, null);
            t.Start();
        }

        void ConfigurePocketCloudTask(bool runAs)
        {
            var ready = ConfigApp.ConfigureServices(runAs);

            if (ready)
            {
                OnPropertyConnectionConfigureOver("[success]");
            }
            else
            {
                // Failed
                OnPropertyConnectionConfigureOver("[failure]");
            }
        }

        public event PropertyChangedEventHandler ConnectionConfigureOver;

        protected void OnPropertyConnectionConfigureOver(string propertyName)
        {
            // Make a temporary copy of the event to avoid possibility of
            // a race condition if the last subscriber unsubscribes
            // immediately after the null check and before the event is raised.
            PropertyChangedEventHandler handler = ConnectionConfigureOver;

            // Event will be null if there are no subscribers 
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        void MySupport_Click(object sender, RoutedEventArgs e)
        {
            Action<object> action = (obj) =>
            {
                // The address is opened by the system's default handler on a background task, so
                // the UI thread does not wait for it.
                Process.Start("http://support.example/home");
            };
            Task t = new Task(action, null);
            t.Start();
            
        }
    }
}
