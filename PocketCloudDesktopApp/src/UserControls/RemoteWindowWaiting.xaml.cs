/*
 * A waiting window that shows a label, a spinner and, optionally, a progress percentage while
 * remote work runs, and that can close itself after a delay. The constructor stores its arguments,
 * and the Loaded handler puts the label on screen and starts the spinner. ShowPercentage and
 * AllowMeToDie can be called from a worker thread, because both send their UI work through the
 * window's Dispatcher.
 */
using PocketCloudDesktopApp.DataSource;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PocketCloudDesktopApp.UserControls
{
    /// <summary>
    /// Interaction logic for RemoteWindowWaiting.xaml
    /// </summary>
    public partial class RemoteWindowWaiting : Window
    {
        private ItemComputer m_Computer;
        private string m_label = "";
        private bool m_doTimeout;


        public RemoteWindowWaiting(ItemComputer computer, string label, bool doTimeout)
        {
            m_Computer = computer;
            m_doTimeout = doTimeout;
            m_label = label;

            InitializeComponent();
            Loaded += RemoteWindowWaiting_Loaded;
        }

        void RemoteWindowWaiting_Loaded(object sender, RoutedEventArgs e)
        {
            MyComputerLabel.Text = m_label;
            MyWaitCircle.EnableSpinner(TalnerelImages.DellDarkGray);
        }

        public void AllowMeToDie()
        {
            // The wait runs on a background thread so the caller is not blocked, and the thread
            // does not keep the process alive if the app exits first.
            var t = new System.Threading.Thread(KillMeIn3Sec) { IsBackground = true };
            t.Start();
        }

        void KillMeIn3Sec()
        {
            System.Threading.Thread.Sleep(3000);
            try
            {
                // Close must run on the window's UI thread, and BeginInvoke queues it there
                // without making this worker thread wait.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Close();
                }));

            }
            catch(Exception e)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?KillMeIn3Sec] " + e.Message);
            }
        }


        public void ShowPercentage(int percentage)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowPercentageImpl(percentage);
            }));
        }

        void ShowPercentageImpl(int percentage)
        {
            MyPercentage.Visibility = System.Windows.Visibility.Visible;
            // For example, 42 shows "42% completed". The value is not clamped, so any int appears
            // as given.
            MyPercentage.Text = percentage.ToString() + "% completed";
        }
    }
}
