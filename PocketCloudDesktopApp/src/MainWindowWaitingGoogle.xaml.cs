/*
 * A user control that is shown or hidden on request, and whose click handler opens a support web
 * page off the UI thread.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Animation;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PocketCloudDesktopApp
{
    public partial class MainWindowWaitingGoogle : System.Windows.Controls.UserControl
    {
        public MainWindowWaitingGoogle()
        {
            InitializeComponent();
        }

        public void ShowMe()
        {
            Visibility = System.Windows.Visibility.Visible;
        }

        public void HideMe()
        {
            // Hidden rather than Collapsed, so the control keeps its layout space while invisible.
            Visibility = System.Windows.Visibility.Hidden;
        }

        private void MySupport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Action act = () =>
            {
                System.Diagnostics.Process.Start("http://support.example/home");
            };

            // Process.Start runs on a thread-pool task, so launching the browser does not block
            // the UI thread.
            var t = new Task(act);
            t.Start();
        }
    }
}
