/*
 * Runs a small popup menu for settings, sign-in or sign-out, exit, a support link and a premium
 * purchase, and hands each action to MainWindow.TheMainWindow. ShowForTaskIcon places the window
 * near the mouse pointer and ShowForAppContext places it at given coordinates. Both first refresh
 * the menu items through UpdateLogoutMenuItem, which UpdateContextMenu also queues on the
 * dispatcher. Clicking an item closes the window and losing activation hides it. The mouse
 * handlers share m_letsPause with the DiminishMe background countdown, which closes the window
 * after enough ticks.
 */
using System;
using System.Windows;

namespace PocketCloudDesktopApp.UserControls
{
    public partial class PreferenceMenuWindow
    {
        /// <summary>
        /// Number of 100 ms ticks DiminishMe counts before DiminishMePartly closes the window; with
        /// 30 that is about three seconds while the pointer stays off the window.
        /// </summary>
        private int m_iter = 30;
        /// <summary>
        /// Written by the mouse enter and leave handlers on the UI thread and read by the
        /// DiminishMe background thread; while it is true the count restarts.
        /// </summary>
        private bool m_letsPause;

        public PreferenceMenuWindow()
        {
            InitializeComponent();
            Loaded += PreferenceMenuWindow_Loaded;
        }

        private void PreferenceMenuWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void UpdateContextMenu(string fromwhere)
        {
            // Queued asynchronously on the dispatcher, so callers on any thread can ask for the
            // refresh without touching the controls themselves.
            Dispatcher.BeginInvoke(new Action(() => UpdateLogoutMenuItem(fromwhere)), null);
        }

        private void MenuItemSettings_Click(object sender, RoutedEventArgs e)
        {
            Close();
            MainWindow.TheMainWindow.OpenGlobalSettings();
        }

        private void MyLoginStatusChange_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.TheMainWindow.TalnerelMessage(
                "[MyLoginStatusChange_Click] Login/Logout invoked");
            // When signed in, any open settings and premium windows are closed before logout
            // starts; otherwise the login wizard opens. The menu closes in both cases.
            if (MainWindow.TheMainWindow.TheMiscellStuff.LoginState == AetherServiceLib.ILoginState.LOGGED_IN)
            {
                if (MainWindow.TheMainWindow.SettingWindow != null)
                {
                    MainWindow.TheMainWindow.SettingWindow.Close();
                }
                if (MainWindow.TheMainWindow.PremiumWindow != null)
                {
                    MainWindow.TheMainWindow.PremiumWindow.Close();
                }
                MainWindow.TheMainWindow.LogoutTask();
            }
            else
            {
                MainWindow.TheMainWindow.ShowLoginWizard();
            }
            Close();
        }

        private void MenuItemExit_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.TheMainWindow.ShutDownApp();
            Close();
        }

        private void MySupportLink_Click(object sender, RoutedEventArgs e)
        {
            Close();
            var action = new Action<object>(obj =>
            {
                System.Diagnostics.Process.Start(
                    "http://support.example/home");
            });
            // Process.Start runs on a task, so starting the browser does not hold up the UI
            // thread.
            var t = new System.Threading.Tasks.Task(action, null);
            t.Start();
        }

        private void MyGoPremium_Click(object sender, RoutedEventArgs e)
        {
            Close();
            MainWindow.TheMainWindow.OpenPremiumPurchaseWindow();
        }

        public void ShowForTaskIcon()
        {
            try
            {
                UpdateLogoutMenuItem("ShowForTaskIcon");
                WindowStartupLocation = WindowStartupLocation.Manual;

                // Example with DpiFactor 1, the pointer at (1000, 1040), Height 200 and a working
                // area 1040 high: Left is 992, adjustedy is 840 and screeny is 839, so Top becomes
                // 839 and the window stays above the bottom of the working area.
                var adjustedx =
                    System.Windows.Forms.Control.MousePosition.X*
                    PocketCloudDesktopApp.Miscellaneous.Utils.DpiFactor -
                    8f;
                var adjustedy =
                    System.Windows.Forms.Control.MousePosition.Y*
                    PocketCloudDesktopApp.Miscellaneous.Utils.DpiFactor - Height;

                var screeny =
                    System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height *
                    PocketCloudDesktopApp.Miscellaneous.Utils.DpiFactor -
                    Height - 1;

                Left = adjustedx;
                Top = Math.Min(adjustedy, screeny);

                Topmost = true;
                Show();
                Activate();
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage(
                    "[?ShowForTaskIcon]" + ex.Message);
            }
        }

        public void ShowForAppContext(double x, double y)
        {
            try
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                UpdateLogoutMenuItem("ShowForAppContext");

                // Shifts the window left by 48 and up by its height plus 32, with the offsets
                // scaled by DpiFactor; with x 500, y 400, factor 1 and Height 200 this gives Left
                // 452 and Top 168.
                var adjustedx = x - PocketCloudDesktopApp.Miscellaneous.Utils.DpiFactor*48;

                var adjustedy = y - Height - PocketCloudDesktopApp.Miscellaneous.Utils.DpiFactor*32;

                Left = adjustedx;
                Top = adjustedy;

                // Setting Topmost and then clearing it raises the window to the front once without
                // leaving it always on top.
                Topmost = true;
                Topmost = false;
                Show();
                Activate();
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage(
                    "[?PreferenceMenuWindow.ShowForAppContext]" + ex.Message);
            }
        }

        private void UpdateLogoutMenuItem(string fromwhere)
        {
            try
            {
                MainWindow.TheMainWindow.TalnerelMessage(
                    "[UpdateLogoutMenuItem] Email]: " +
                    PocketCloudDesktopApp.DataSource.MiscellStuff.UserEmailDisplay + "(" + fromwhere + ")");
                // Non-admin users get settings, subscription and sign-in/out disabled, and the
                // label is left unchanged.
                if (!PocketCloudDesktopApp.DataSource.MiscellStuff.IsThisUserAdmin)
                {
                    MainWindow.TheMainWindow.TalnerelMessage(
                        "[UpdateLogoutMenuItem] No Admin privilege.");
                    MySettings.IsEnabled = false;
                    MySubscription.IsEnabled = false;
                    MySignInOut.IsEnabled = false;
                    return; // ok for restricted user
                }

                MyLoginMenu.Text = MainWindow.TheMainWindow.TheMiscellStuff.LoginStateMenu;

                // Sign-in/out is enabled only when the label from LoginStateMenu matches one of
                // the two resource labels; any other state text disables it.
                if ((MyLoginMenu.Text == Properties.Resources.Lbl_SignOut) ||
                    (MyLoginMenu.Text == Properties.Resources.Lbl_SignIn))
                {
                    MySignInOut.IsEnabled = true;
                }
                else
                {
                    MySignInOut.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage(
                    "[?UpdateLogoutMenuItem] " + ex.Message);
            }
        }

        private void Window_MouseLeave_1(object sender, System.Windows.Input.MouseEventArgs e)
        {
            m_letsPause = false;
        }

        private void Window_MouseEnter_1(object sender, System.Windows.Input.MouseEventArgs e)
        {
            m_letsPause = true;
        }

        private void LaunchDiminishThread()
        {
            // A background thread does not keep the process alive on exit.
            var t = new System.Threading.Thread(DiminishMe)
                {IsBackground = true};
            t.Start();
        }

        /// <summary>
        /// Counts i from 1 to m_iter, one tick every 100 ms, and posts DiminishMePartly(i) to the
        /// UI thread on each tick; i drops back to 1 while the pointer is over the window. The loop
        /// ends early once the window is Hidden, which Window_Deactivated causes.
        /// </summary>
        private void DiminishMe()
        {
            var i = 1;
            while (i <= m_iter)
            {
                if (Dispatcher.Invoke(() => Visibility) == Visibility.Hidden) // 2014.06.09 When a user clicked on the app link to launch, the preference-menu is closed by calling Close() method.
                    return; // When this function is executed the second time, we experienced the following crash....
                // So, for simplicity avoid crash if the menu is closed before it automatically fades away.
                // The exception: "Invalid Cross-thread access"
                // 	at System.Windows.Threading.Dispatcher.VerifyAccess()
                // 	at System.Windows.DependencyObject.SetValue(DependencyProperty dp, Object value)
                // 	at System.Windows.Window.Close()
                // 	at PocketCloudDesktopApp.UserControls.PreferenceMenuWindow.DiminishMePartly(Int32 i)
                Dispatcher.BeginInvoke(new Action(() => DiminishMePartly(i)), null);

                System.Threading.Thread.Sleep(100);
                if (m_letsPause)
                    i = 1; // back to the top.
                else
                    i++;
            }
        }

        /// <summary>
        /// Closes only on a tick where i has reached m_iter; earlier ticks do nothing.
        /// </summary>
        private void DiminishMePartly(int i)
        {
            if (m_iter <= i)
            {
                Close();
            }
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Hides rather than closes when focus moves away, which also ends a running DiminishMe
            // loop.
            Hide();
        }
    }
}
