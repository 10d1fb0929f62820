/*
 * A waiting overlay that shows a mode-specific message with a spinner and starts a 10-second
 * watchdog each time it is shown. HideMe stops the spinner and cancels the watchdog. If the
 * watchdog runs out while the mode is SIGNING_OUT_EXIT, it forces the application to shut down
 * through the main window. The mode is kept in a static field, so every instance shares it, and
 * the background task reads it only when the timer expires.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.Properties;

namespace PocketCloudDesktopApp
{
    /// <summary>
    /// Interaction logic for MainWindowWaiting.xaml
    /// </summary>
    public partial class MainWindowWaiting : UserControl
    {
        public MainWindowWaiting()
        {
            InitializeComponent();
            Loaded += MainWindowWaiting_Loaded;
        }

        void ButtonSupport_Click(object sender, RoutedEventArgs e)
        {
            Miscellaneous.Utils.RunDiagnostics();
        }

        void ButtonBegin_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(Properties.Resources.Wrn_NotImplemented, Properties.Resources.Lbl_PocketCloud);
        }

        Task m_TimeOutTask;
        CancellationTokenSource m_tokenSource;
        /// <summary>
        /// Static, so a ShowMe on any instance changes the mode a pending watchdog will see when it
        /// expires.
        /// </summary>
        static WaitingMode m_WaitMode;
        public void ShowMe(WaitingMode waitMode)
        {
            m_WaitMode = waitMode;
            var displayWaitingMessage = Properties.Resources.Lbl_Waiting;
            // Modes without a case here keep the generic Lbl_Waiting text.
            switch (m_WaitMode)
            {
                case WaitingMode.SIGNING_IN:
                    displayWaitingMessage = Properties.Resources.Inf_SigningYouIn;
                    break;
                case WaitingMode.SIGNING_OUT:
                    displayWaitingMessage = Properties.Resources.Inf_SigningYouOut;
                    break;
                case WaitingMode.PREP_CLOUD:
                    displayWaitingMessage = Properties.Resources.Inf_PreparingYourPocketCloud;
                    break;
                case WaitingMode.SIGNING_OUT_EXIT:
                    displayWaitingMessage = Properties.Resources.Lbl_Exiting;
                    break;
            }
            MyWaitingMessage.Text = displayWaitingMessage;

            // EnableSpinner only queues its work on the dispatcher, so the spinner starts after
            // this method returns.
            MyWaitCircle.EnableSpinner(TalnerelImages.TorritixDarkGray);
            Visibility = Visibility.Visible;

            MyTaskTimer();
        }

        public void HideMe()
        {
            MyWaitCircle.DisableSpinner();
            Visibility = Visibility.Hidden;
            // The source is null until the first ShowMe. It is cancelled here but only disposed by
            // the next MyTaskTimer.
            if (m_tokenSource != null)
            {
                m_tokenSource.Cancel();
            }
        }

        void MainWindowWaiting_Loaded(object sender, RoutedEventArgs e)
        {
        }


        private void MyTaskTimer()
        {
            // Each ShowMe cancels and releases the previous source before creating a new one, so
            // only the latest timer can run out; HideMe cancels that one.
            if (m_tokenSource != null)
            {
                m_tokenSource.Cancel();
                m_tokenSource.Dispose();
            }
            m_tokenSource = new CancellationTokenSource();
            var token = m_tokenSource.Token;

            // The body runs on a thread-pool thread, so the shutdown path below runs off the UI
            // thread.
            m_TimeOutTask = Task.Factory.StartNew(() =>
            {
                try
                {
                    // Waits up to 10 seconds but wakes early when HideMe or a later ShowMe cancels
                    // the token; the next line then throws and the empty catch ends the task
                    // quietly.
                    token.WaitHandle.WaitOne(10000);
                    token.ThrowIfCancellationRequested();

                    // The shared mode is read at expiry, not when the timer started, so only a
                    // timer that is still running in exit mode forces termination.
                    if (m_WaitMode == WaitingMode.SIGNING_OUT_EXIT)
                    {
                        // force terminate the app
                        MainWindow.TheMainWindow.TalnerelMessage("[MyTaskTimer] ~*~ ~*~ (" + m_WaitMode + ") Forced to terminate after 10 sec.");
                        MainWindow.TheMainWindow.SimplyShutDownApp("FORCED");
                    }
                }
                catch
                {
                }
            });
        }
    }
}
