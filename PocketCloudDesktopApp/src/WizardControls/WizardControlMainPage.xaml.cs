/*
 * Drives the wizard's first page: Get Started leads to the next wizard step, and the tour button
 * opens a PremiumTour window. Each click disables its button, checks internet connectivity on a
 * background task and posts the outcome back to the UI thread. That posted step re-enables both
 * buttons and then either shows the no-internet message or carries on.
 */
namespace PocketCloudDesktopApp.WizardControls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using PocketCloudDesktopApp;
    using PocketCloudDesktopApp.Miscellaneous;
    using PocketCloudDesktopApp.UserControls;

    /// <summary>
    /// Interaction logic for WizardControlMainPage.xaml
    /// </summary>
    public partial class WizardControlMainPage : UserControl
    {
        /// <summary>
        /// Holds the tour window last opened from this page, so a repeated request closes it before
        /// opening a fresh one.
        /// </summary>
        PremiumTour m_tour = null;


        public WizardControlMainPage()
        {
            InitializeComponent();
        }



        private void MyGetStarted_Click(object sender, RoutedEventArgs e)
        {
            MyGetStarted.IsEnabled = false;
            // The connectivity check runs off the UI thread; its result goes back through
            // Dispatcher.BeginInvoke because these controls may only be touched on the thread that
            // owns them.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                if (Utils.UserHasInternetConnectivity() == false) //Must have internet to connect
                {
                    Dispatcher.BeginInvoke(new Action(() => GiveErrorMessage()));
                }
                else
                    Dispatcher.BeginInvoke(new Action(() => MovetoLogin()));
            });
        }

        private void GiveErrorMessage()
        {
            MyGetTour.IsEnabled = true;
            MyGetStarted.IsEnabled = true;
            Utils.NoInternetMessage();
        }

        private void MovetoLogin()
        {
            MyGetTour.IsEnabled = true;
            MyGetStarted.IsEnabled = true;
            // When App.UsingWizardCmd is true, the EULA step is skipped and the wizard goes
            // straight to connection setup.
            if (App.UsingWizardCmd == true)
            {
                PocketCloudDesktopApp.WizardWindow.TheWizard.Show03CnxConfigure();
            }
            else
                PocketCloudDesktopApp.WizardWindow.TheWizard.Show02EULA();
        }

        private void MyGetTour_Click(object sender, RoutedEventArgs e)
        {
            MyGetTour.IsEnabled = false;
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                if (Utils.UserHasInternetConnectivity() == false) //Must have internet to connect
                {
                    Dispatcher.BeginInvoke(new Action(() => GiveErrorMessage()));
                }
                else
                    Dispatcher.BeginInvoke(new Action(() => MovetoTour()));
            });
        }

        private void MovetoTour()
        {
            MyGetTour.IsEnabled = true;
            MyGetStarted.IsEnabled = true;

            if (m_tour != null)
                m_tour.Close();
            m_tour = new PremiumTour();
            m_tour.Show();
            // Setting Topmost to true and then false raises the tour above other windows without
            // leaving it pinned on top.
            m_tour.Topmost = true;    //Bring the tour to the front
            m_tour.Topmost = false;
        }

    }
}
