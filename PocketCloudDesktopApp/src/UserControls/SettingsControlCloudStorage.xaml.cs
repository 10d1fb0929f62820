/*
 * Shows the cloud storage part of a settings page: text and two bars for used and total cloud
 * space, plus either the signed-in Dropbox account or a setup panel. While loaded, the control
 * listens to two events on the main window's shared TheMiscellStuff object and queues each redraw
 * through its own Dispatcher so it runs on the UI thread. The setup button makes sure a file
 * browser window exists and opens the Dropbox login view. The sign-out button first detaches
 * Dropbox from every browser and from the computer list, then asks the main window to log out.
 */
using PocketCloudDesktopApp.FileBrowser;
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using PocketCloudDesktopApp.DataSource;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Collections.ObjectModel;
namespace PocketCloudDesktopApp.UserControls
{
    /// <summary>
    /// Interaction logic for SettingsControlCloudStorage.xaml
    /// </summary>
    public partial class SettingsControlCloudStorage : UserControl
    {
        public SettingsControlCloudStorage()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(SettingsControlCloudStorage_Loaded);
            this.Unloaded += new RoutedEventHandler(SettingsControlCloudStorage_Unloaded);

        }

        private void SettingsControlCloudStorage_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribes to events on a shared object on every Loaded event; Unloaded removes the
            // handlers again, so the control is not kept alive by that object.
            MainWindow.TheMainWindow.TheMiscellStuff.CloudBinObtained += new PropertyChangedEventHandler(MiscellStuff_CloudBinObtained);
            MainWindow.TheMainWindow.TheMiscellStuff.DropboxLoginChanged += new PropertyChangedEventHandler(TheMiscellStuff_DropboxLoginChanged);
            // Any exception from UpdateDropboxUI is swallowed here, while UpdateCloudBinUI already
            // reports its own errors.
            try
            {
                // Usage is drawn only when the used space is already known; otherwise CloudBinObtained
                // triggers the drawing later.
                if (MainWindow.TheMainWindow.TheMiscellStuff.CloudUsedSpace > 0)
                    this.UpdateCloudBinUI();
                this.UpdateDropboxUI();
            }
            catch { }
        }

        private void SettingsControlCloudStorage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removing works with a newly built delegate because delegates compare equal when they
            // wrap the same method on the same target.
            MainWindow.TheMainWindow.TheMiscellStuff.CloudBinObtained -= new PropertyChangedEventHandler(MiscellStuff_CloudBinObtained);
            MainWindow.TheMainWindow.TheMiscellStuff.DropboxLoginChanged -= new PropertyChangedEventHandler(TheMiscellStuff_DropboxLoginChanged);
        }

        private void MiscellStuff_CloudBinObtained(Object sender, PropertyChangedEventArgs e)
        {
            // BeginInvoke queues the redraw on the control's UI thread and returns at once, so the
            // code raising the event does not wait for the drawing.
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                this.UpdateCloudBinUI();
            }), null);
        }

        /// <summary>
        /// Update the ui for cloud bin, initialized to width 0, so it animates
        /// </summary>
        private void UpdateCloudBinUI()
        {
            try
            {
                // The texts arrive already formatted from the shared object. The total bar gets
                // the fixed static length and the usage bar a length computed by the shared
                // object, so the ratio of the two widths shows how full the storage is.
                this.MyStorageUsed.Text = MainWindow.TheMainWindow.TheMiscellStuff.CloudUsageStr;

                this.MyStorageTotal.Text = MainWindow.TheMainWindow.TheMiscellStuff.CloudTotalSpaceStr;

                this.MyCloudRectTotal.Width = DataSource.MiscellStuff.TotalRectLen;
                this.MyCloudRectUsage.Width = MainWindow.TheMainWindow.TheMiscellStuff.CloudUsedRectLen;
            }
            catch (Exception ex)
            {
                // Errors are shown to the user through the main window instead of being rethrown.
                MainWindow.TheMainWindow.TalnerelMessage(ex.Message);
            }
        }

        private void TheMiscellStuff_DropboxLoginChanged(Object sender, PropertyChangedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                this.UpdateDropboxUI();
            }), null);
        }

        private void UpdateDropboxUI()
        {
            // Exactly one of the two panels is visible. The account name is only written when
            // logged in; when logged out the old text stays but is collapsed with its panel.
            if (MainWindow.TheMainWindow.TheMiscellStuff.DropBoxLoggedIn)
            {
                this.MyStackDropboxInfo.Visibility = Visibility.Visible;
                this.MyStackDropboxSetting.Visibility = Visibility.Collapsed;
                this.MyDropboxAccount.Text = MainWindow.TheMainWindow.TheMiscellStuff.DropBoxDisplayedName;
            }
            else
            {
                this.MyStackDropboxInfo.Visibility = Visibility.Collapsed;
                this.MyStackDropboxSetting.Visibility = Visibility.Visible;
            }
        }

        private void MySetupDropbox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The file browser window is created here if it is missing, before the login view
                // opens.
                if (MainWindow.TheMainWindow.MyMainWindowComputer.TheFileBrowserWindow == null)
                    MainWindow.TheMainWindow.MyMainWindowComputer.TheFileBrowserWindow = new FileBrowserWindow();
                
                // Sets the shared DropBoxLoggedInBySettings flag before the login view is shown.
                MainWindow.TheMainWindow.TheMiscellStuff.DropBoxLoggedInBySettings = true;

                DropboxLogin dropboxLogin = new DropboxLogin();
                dropboxLogin.DisplayView();

            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?MySetupDropbox_Click] " + ex.Message);
            }
        }

        private void MyDropboxSignout_Click(object sender, RoutedEventArgs e)
        {
            #region
            // Sign-out first hides the shared file browser window and its TheBlackTriangle, but
            // only when that window is showing the Dropbox item.
            FileBrowserWindow thefb = MainWindow.TheMainWindow.MyMainWindowComputer.TheFileBrowserWindow;
            if (thefb != null)
            {
                if (thefb.TheFileBrowserUtil.DisplayedComputer.Category == ItemCategory.DROPBOX)
                {
                    thefb.Hide();
                    thefb.TheFileBrowserUtil.TheBlackTriangle.Hide();
                }
            }

            // Closes the first extra browser that shows Dropbox and then stops. An exception from
            // any browser is ignored, so the loop goes on to the next one.
            foreach (FileBrowserWindowEx openedBrowser in MainWindow.TheMainWindow.MyMainWindowComputer.OpenedFileBrowsers)
            {
                try
                {
                    if (openedBrowser.FileBrowserUtil.DisplayedComputer.Category == ItemCategory.DROPBOX)
                    {
                        openedBrowser.Close();
                        break;
                    }
                }
                catch { }
            }
            // Clears navigation and history on the first Dropbox entry in the computer list, so no
            // earlier Dropbox browsing state stays on that item.
            foreach (ItemComputer computer in MainWindow.TheMainWindow.TheDataSourceComponent.MyComputerList.Collection)
            {
                if (computer.Category == ItemCategory.DROPBOX)
                {
                    computer.FolderNavigation = null;
                    computer.BrowsingHistory = null;
                    break;
                }
            }

            // The logout itself is left to the main window, after the UI has been detached from
            // Dropbox.
            MainWindow.TheMainWindow.DropboxLogoutTask();
            #endregion

        }
    }
}
