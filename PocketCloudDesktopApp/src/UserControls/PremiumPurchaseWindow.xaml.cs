/*
 * Hosts a purchase page in a WebBrowser control inside a draggable window and checks every page
 * that finishes loading. When a loaded page's title contains "success" in any letter case, the
 * window asks MainWindow.TheMainWindow to refresh the premium information.
 */
namespace PocketCloudDesktopApp.UserControls
{
    public partial class PremiumPurchaseWindow
    {
        public void HideScriptErrors(System.Windows.Controls.WebBrowser wb, bool Hide)
        {
            // Reads the WPF control's private ActiveX field by reflection and sets its Silent
            // property late-bound; it returns quietly when the field is missing or still null.
            var fiComWebBrowser = typeof (System.Windows.Controls.WebBrowser).GetField(
                "_axIWebBrowser2",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (fiComWebBrowser == null)
                return;
            var objComWebBrowser = fiComWebBrowser.GetValue(wb);
            if (objComWebBrowser == null)
                return;
            objComWebBrowser.GetType().InvokeMember(
                "Silent",
                System.Reflection.BindingFlags.SetProperty,
                null, objComWebBrowser, new object[] {Hide});
        }

        public PremiumPurchaseWindow(string url)
        {
            InitializeComponent();

            try
            {
                // Navigation failures are swallowed, and the window stays open with whatever the
                // control shows.
                premiumWebControl.Navigate(url);
            }
            catch
            {
            }

            MouseDown += (sender, e) => { DragMove(); };
        }

        /// <summary>
        /// Hides Window.DragMove to swallow the exception it throws when the left button is not
        /// down, since every MouseDown calls it.
        /// </summary>
        public void DragMove()
        {
            try
            {
                base.DragMove();
            }
            catch
            {
            }
        }


        private void CloseSettings_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            base.Close();
        }

        private void MinimizeSettings_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
            // ShowInTaskbar is set so the minimized window can be restored from the taskbar.
            ShowInTaskbar = true;
        }

        private void premiumWebControl_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
        }

        private void premiumWebControl_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            if (premiumWebControl == null)
                return;
            // The document is accessed as dynamic, so its title is resolved at run time.
            dynamic browser = premiumWebControl.Document;
            if (browser != null && !string.IsNullOrEmpty(browser.title))
            {
                string data = browser.title;
                if (data.ToLower().Contains("success"))
                {
                    try
                    {
                        MainWindow.TheMainWindow.GetPremiumInfoTask("[PremiumPurchase]");
                    }
                    catch
                    {
                    }
                  
                }
            }
        }

        private void MyOK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
