/*
 * Shows an update notice in the bottom-right corner of the primary screen's working area and fades
 * it out over about five seconds on a background thread. The result is reported through two static
 * events. A click on the grid or the update button sets isSelected, raises UpdateRequested and
 * closes the window. If the fade runs out without a click, NotificationClosed is raised and
 * closing is queued on the Dispatcher. Hovering the grid restarts the fade, and because the events
 * are static, a handler attached once hears every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;

namespace Updater
{
    /// <summary>
    /// Interaction logic for UpdaterNotification.xaml
    /// </summary>
    public partial class UpdaterNotification : Window
    {
        /// <summary>
        /// Backing delegate for UpdateRequested; the custom accessors below change it without a
        /// lock.
        /// </summary>
        private static PropertyChangedEventHandler updateRequestedHandlers;
        public static event PropertyChangedEventHandler UpdateRequested
        {
            add
            {
                // Compare-and-swap loop: combine with the value read, then store it only if no
                // other thread replaced the field in the meantime. On a race, CompareExchange
                // returns the newer value, and the loop retries with it.
                PropertyChangedEventHandler expected;
                PropertyChangedEventHandler current = UpdaterNotification.updateRequestedHandlers;
                do
                {
                    expected = current;
                    PropertyChangedEventHandler combined = ((PropertyChangedEventHandler)Delegate.Combine(expected, value));
                    current = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref UpdaterNotification.updateRequestedHandlers, combined, expected);
                }
                while ((object)current != (object)expected);
            }
            remove
            {
                // Same retry loop as in add, using Delegate.Remove. Removing a handler that is not
                // in the list leaves the list unchanged.
                PropertyChangedEventHandler expected;
                PropertyChangedEventHandler current = UpdaterNotification.updateRequestedHandlers;
                do
                {
                    expected = current;
                    PropertyChangedEventHandler combined = ((PropertyChangedEventHandler)Delegate.Remove(expected, value));
                    current = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref UpdaterNotification.updateRequestedHandlers, combined, expected);
                }
                while ((object)current != (object)expected);
            }

        }

        protected void OnPropertyUpdateRequested(string propertyName)
        {
            // Raises UpdateRequested with this window as sender; nothing happens when no handler
            // is attached.
            if (UpdaterNotification.updateRequestedHandlers != null)
            {
                UpdaterNotification.updateRequestedHandlers(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Backing delegate for NotificationClosed, kept in the same lock-free way as
        /// updateRequestedHandlers.
        /// </summary>
        private static PropertyChangedEventHandler notificationClosedHandlers;
        public static event PropertyChangedEventHandler NotificationClosed
        {
            add
            {
                PropertyChangedEventHandler expected;
                PropertyChangedEventHandler current = UpdaterNotification.notificationClosedHandlers;
                do
                {
                    expected = current;
                    PropertyChangedEventHandler combined = ((PropertyChangedEventHandler)Delegate.Combine(expected, value));
                    current = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref UpdaterNotification.notificationClosedHandlers, combined, expected);
                }
                while ((object)current != (object)expected);
            }
            remove
            {
                PropertyChangedEventHandler expected;
                PropertyChangedEventHandler current = UpdaterNotification.notificationClosedHandlers;
                do
                {
                    expected = current;
                    PropertyChangedEventHandler combined = ((PropertyChangedEventHandler)Delegate.Remove(expected, value));
                    current = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref UpdaterNotification.notificationClosedHandlers, combined, expected);
                }
                while ((object)current != (object)expected);
            }

        }

        protected void OnPropertyNotificationClosed(string propertyName)
        {
            // Only DiminishMe raises this, when the fade ends without a click.
            if (UpdaterNotification.notificationClosedHandlers != null)
            {
                UpdaterNotification.notificationClosedHandlers(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// isSelected is set by the click handlers and read by the fade thread to stop its loop.
        /// m_letsPause is set by mouse enter and leave and makes the fade counter restart.
        /// </summary>
        bool isSelected;
        bool m_letsPause;

        public UpdaterNotification(ImageSource cloudLogo)
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(UpdateAppNotification_Loaded);
            this.MyCloudLogoImage.Source = cloudLogo;
        }

        private static float _DpiFactor = 1f;
        /// <summary>
        /// Specify DpiFactor
        /// </summary>
        public static float DpiFactor
        {
            get
            {
                #region
                // Each read recomputes the factor from the screen device context as 96 divided by
                // the smaller of DpiX and DpiY; for example, 144 dpi gives 96 / 144 ≈ 0.667.
                float theFactor = 1f;
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    float dpiX = graphics.DpiX;
                    float dpiY = graphics.DpiY;

                    theFactor = Math.Min(dpiX, dpiY);
                    _DpiFactor = 96f / theFactor;
                }
                #endregion region
                return _DpiFactor;
            }
            set { _DpiFactor = value; }
        }

        public void CloseNotificationForm()
        {
            // Closing is queued on the Dispatcher because DiminishMe calls this from the fade
            // thread.
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                Close();

            }), null);

        }

        /// <summary>
        /// Load to initiate UI and thread
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateAppNotification_Loaded(object sender, RoutedEventArgs e)
        {
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            // The working area is measured in device pixels, and DpiFactor converts it to WPF
            // units. For example, a 2880-pixel width at 144 dpi gives 2880 × 0.667 ≈ 1920, minus
            // the window width.
            this.Left = Screen.PrimaryScreen.WorkingArea.Width * DpiFactor - this.Width;
            this.Top = Screen.PrimaryScreen.WorkingArea.Height * DpiFactor - this.Height;
            isSelected = false;
            Topmost = true;
            this.Show();
            // The fade thread starts only after the window has been positioned and shown.
            LaunchDiminishThread();
        }

        /// <summary>
        /// Update button clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // isSelected is set before closing so that the fade thread leaves its loop without
            // raising NotificationClosed.
            isSelected = true;
            this.OnPropertyUpdateRequested("[UpdateRequested]");
            Close();
        }

        /// <summary>
        /// The whole grid is selected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyMainGrid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            isSelected = true;
            this.OnPropertyUpdateRequested("[UpdateRequested]");
            Close();
        }

        /// <summary>
        /// Open a new thread to avoid freezing main window
        /// </summary>
        private void LaunchDiminishThread()
        {
            Thread diminishThread = new Thread(new ThreadStart(DiminishMe));
            // As a background thread it does not keep the process alive if the application exits
            // during the fade.
            diminishThread.IsBackground = true;
            diminishThread.Start();
        }

        /// <summary>
        /// Run a thread to dim the notification
        /// </summary>
        private void DiminishMe()
        {
            // Fifty ticks of 100 ms make about five seconds of fading while the mouse stays away; a
            // click, which closes the window, ends the loop.
            int i = 1;
            while (i <= 50 && !isSelected)
            {
                // Each tick queues one opacity step on the UI thread and sleeps 100 ms. While the
                // mouse is over the grid, i goes back to 1, so the full fade starts over after the
                // mouse leaves.
                this.Dispatcher.BeginInvoke(new Action(()=>{
                    DiminishMePartly(i);
                }),null);
                Thread.Sleep(100);
                if (m_letsPause == true)
                {
                    i = 1;
                }
                else
                {
                    i++;
                }
            }

            // The loop ends after fifty ticks or after a click. Only the timeout path raises the
            // event and closes, because the click handlers have already closed the window.
            if (isSelected == false)
            {
                this.OnPropertyNotificationClosed("[NotificationClosed]");
                CloseNotificationForm();
            }
        }

        /// <summary>
        /// Dim the Maingrid and window a notch
        /// </summary>
        /// <param name="i"></param>
        private void DiminishMePartly(int i)
        {
            // Opacity drops 0.02 per step: step 1 gives 0.98 and step 47 gives 0.06. From step 48
            // (0.04) it is below 0.05, so the window is hidden before the last ticks.
            this.MyMainGrid.Opacity = 1.0 - i * 0.02;
            if (this.MyMainGrid.Opacity < 0.05)
            {
                this.Hide();
            }
        }

        private void MyMainGrid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // While this is true, DiminishMe resets its counter each tick, so the grid goes back
            // to near full opacity.
            m_letsPause = true;
        }

        private void MyMainGrid_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            m_letsPause = false;
        }

    }
}
