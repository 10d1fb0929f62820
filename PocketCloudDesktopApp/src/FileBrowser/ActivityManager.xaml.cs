/*
 * Shows a window listing the data source's transfer activities, with row buttons to suspend,
 * resume, cancel, retry, delete or open each one. Change events from the activity list only set a
 * dirty flag. A one-second timer checks that flag on a worker thread and posts a full rebuild of
 * the list and its counters to the dispatcher, so a burst of changes is merged into one redraw.
 * Row buttons carry the activity id as their CommandParameter, which GetItemActivity resolves, and
 * each action sets the activity's status before handing it to the main window. The close button
 * only hides the window; the Closed handler is where the subscription is removed and the timer
 * disposed.
 */
namespace PocketCloudDesktopApp.FileBrowser
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using PocketCloudDesktopApp.DataSource;
    using System.Diagnostics;

    /// <summary>
    /// Interaction logic for ActivityManager.xaml
    /// </summary>
    public partial class ActivityManager : Window
    {
        public ActivityManager()
        {
            InitializeComponent();

            this.MouseDown += (sender, e) => DragMove();

            this.Loaded += ActivityManager_Loaded;
        }

        /// <summary>
        /// Hides Window.DragMove so the MouseDown handler can call it for any button: the base call
        /// throws when the left button is not pressed, as on a right-click, and that exception is
        /// dropped here.
        /// </summary>
        public void DragMove()
        {
            try
            {
                base.DragMove();
            }
            catch { }
        }

        /// <summary>
        /// Once Loaded has run it ticks every 1000 ms, and Elapsed runs on a thread-pool thread,
        /// which is why the refresh goes through the dispatcher.
        /// </summary>
        private System.Timers.Timer m_Timer = new System.Timers.Timer();
        /// <summary>
        /// Dirty flag: change events, deletes and history clears set it, and the timer clears it
        /// just before it queues a refresh.
        /// </summary>
        private bool m_UpdateUI = false;
        private Object m_ActivityItemLock = new Object();

        /// <summary>
        /// Subscribes first so no change is missed, draws once right away, then starts the timer
        /// that handles later changes.
        /// </summary>
        private void ActivityManager_Loaded(object sender, RoutedEventArgs e)
        {
            // Hook activity added/removed.
            MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.ActivityChanged += AhaActivity_Changed;

            // First time UI updating.
            UpdateActivityList("AhaActivity|");

            // Setup timer.
            m_Timer.Enabled = true;
            m_Timer.Elapsed += OnUpdateUIIfNeeded;
            m_Timer.Interval = 1000;
        }

        private void OnUpdateUIIfNeeded(Object sender, System.Timers.ElapsedEventArgs e)
        {
            // Example: ten change events within one second set the flag ten times but lead to one
            // rebuild at the next tick; a tick with no changes does nothing.
            if (m_UpdateUI)
            {
                m_UpdateUI = false;
                UpdateActivityList("[Timer]");
            }
        }

        private void AhaActivity_Changed(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Don't really update now.
            m_UpdateUI = true;
        }

        // Update UI mostly.
        private void UpdateActivityList(string property)
        {
            // Queued with BeginInvoke so the rebuild runs on the UI thread and the caller, which
            // may be the timer thread, does not wait for it.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateActivityListImpl();
            }));
        }

        /// <summary>
        /// Rebuilds from scratch. Both counter texts are emptied and refilled only when their count
        /// is above zero: 3 downloads gives "3" followed by the transferred label, while 0 leaves
        /// the line blank.
        /// </summary>
        private void UpdateActivityListImpl()
        {
            try
            {
                MyTotalDownloaded.Text = "";
                MyCurrentDownload.Text = "";

                ItemCollection<ItemActivity> activitylist = null;

                int downloadCount = MainWindow.TheMainWindow.TheDataSourceComponent.GetDownloadedCount();
                if (0 < downloadCount)
                {
                    MyTotalDownloaded.Text = downloadCount + Properties.Resources.Lbl_Transferred;
                }
                int liveActivityCount = MainWindow.TheMainWindow.TheDataSourceComponent.GetLiveActivityCount();
                if (0 < liveActivityCount)
                {
                    MyCurrentDownload.Text = Properties.Resources.Lbl_NowTransferring + liveActivityCount;
                }

                lock (m_ActivityItemLock)
                {
                    // The selection is read before the binding is dropped. Setting ItemsSource to
                    // null and back makes the list re-read the collection even when the same
                    // collection object comes back.
                    Item item = MyActivityManagerList.SelectedItem as Item;
                    // Stop the binding.
                    MyActivityManagerList.ItemsSource = null;
                    // Get activity list.
                    activitylist = MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection;
                    // Set it.
                    MyActivityManagerList.ItemsSource = activitylist;
                    // A null collection counts as not empty here, so the empty-state label shows
                    // only for a list that exists and has zero items.
                    if (activitylist != null && activitylist.Count() == 0)
                    {
                        MyEmptyLabel.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        MyEmptyLabel.Visibility = Visibility.Collapsed;
                    }

                    // Restore selection.
                    if (item != null && MyActivityManagerList.Items.Contains(item))
                        MyActivityManagerList.SelectedItem = item;
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged, and the window keeps whatever was set before the
                // exception.
                MainWindow.TheMainWindow.TalnerelMessage("[?UpdateUIImpl] " + ex.Message);
            }

        }
        
        // Get button's parameter then process
        // method from main window
        private void MyButtonSuspendItem_Click(object sender, RoutedEventArgs e)
        {
            ItemActivity activity = this.GetItemActivity(sender);

            if (activity == null) return;
            // Suspend is allowed only from Pending, and other states are ignored. The status is
            // set before the main window is called, then TransactionNotified with the id refreshes
            // the row.
            if (activity.CurrentStatus != ItemActivity.ActivityStatus.Pending) return;

            // Set status.
            activity.CurrentStatus = ItemActivity.ActivityStatus.SuspendRequested;

            // Process.
            MainWindow.TheMainWindow.SuspendTransaction(activity);

            // Update UI.
            MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.TransactionNotified(activity.Id);
        }

        private void MyButtonResumeItem_Click(object sender, RoutedEventArgs e)
        {
            ItemActivity activity = this.GetItemActivity(sender);

            if (activity == null) return;
            if (activity.CurrentStatus != ItemActivity.ActivityStatus.Suspended) return;

            // Set status.
            activity.CurrentStatus = ItemActivity.ActivityStatus.ResumeRequested;

            // Process.
            MainWindow.TheMainWindow.ResumeTransaction(activity);

            // Update UI.
            MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.TransactionNotified(activity.Id);
        }

        private void MyButtonCancelItem_Click(object sender, RoutedEventArgs e)
        {
            ItemActivity activity = this.GetItemActivity(sender);

            if (activity == null) return;
            // Cancel is refused only for Success; every other status, including Suspended and
            // Cancelled, is set to Cancelled and passed on.
            if (activity.CurrentStatus == ItemActivity.ActivityStatus.Success) return;

            // Set status.
            activity.CurrentStatus = ItemActivity.ActivityStatus.Cancelled;

            // Process.
            MainWindow.TheMainWindow.CancelTransaction(activity);

            // Update UI.
            MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.TransactionNotified(activity.Id);
        }

        /// <summary>
        /// The button's CommandParameter holds the activity id as a string. Returns null when the
        /// sender is not a Button; otherwise returns whatever GetActivity gives for that id.
        /// </summary>
        private ItemActivity GetItemActivity(object sender)
        {
            Button button = sender as Button;
            if (button == null) return null;

            string actId = button.CommandParameter as string;
            return MainWindow.TheMainWindow.TheDataSourceComponent.GetActivity(actId);
        }

        /// <summary>
        /// Only hides, so the subscription and timer stay alive and the window can be shown again.
        /// </summary>
        private void MyCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }

        private void MyOpenPocketcloudLocation_Click(object sender, RoutedEventArgs e)
        {
            ItemActivity lastActivity = null;
            int count = MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection.Count();

            if (count > 0)
            {
                // Uses the newest activity, which is the collection's last element. If its file
                // exists, Explorer's /select switch highlights it; with an empty list or a missing
                // file, Explorer opens the download area instead.
                lastActivity = MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection.ElementAt(count - 1);
            }

            if (lastActivity != null && lastActivity.TransferItem.Exists())
            {
                Miscellaneous.Utils.LaunchExe("explorer.exe", "/select," + lastActivity.TransferItem.LocalPath());
            }
            else
            {
                Miscellaneous.Utils.LaunchExe("explorer.exe", Miscellaneous.Utils.AppDownloadArea);
            }
        }

        private void MyClearHistory_Click(object sender, RoutedEventArgs e)
        {
            ClearHistory();
        }

        private void MyDeleteActivity_Click(object sender, RoutedEventArgs e)
        {
            ItemActivity activity = this.GetItemActivity(sender as Button);
            if (activity == null) return;
            
            // Removes the row from the shared collection, calls UpdateActivityManagerStatus(false)
            // on the main window, and sets the dirty flag so the next tick redraws the list.
            MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection.Remove(activity);
            MainWindow.TheMainWindow.UpdateActivityManagerStatus(false);
            m_UpdateUI = true;
        }

        private void FilenameLinkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ItemActivity activity = GetItemActivity(sender as Button);
                if (activity == null) return;
            
                Item transferItem = activity.TransferItem;
                if (activity.FileTransferType == ItemActivity.TransferType.Download)
                {
                    // The path is joined by plain concatenation with no separators added, so
                    // AppDownloadArea and DownloadLocation must already end in one. Uploads open
                    // their Pathname instead.
                    string file = Miscellaneous.Utils.AppDownloadArea + transferItem.DownloadLocation + transferItem.FilenameOnly;
                    Miscellaneous.Utils.LaunchExe("explorer.exe", file);
                }
                else // upload
                {
                    Miscellaneous.Utils.LaunchExe("explorer.exe", transferItem.Pathname);
                }

            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?FilenameLinkButton] " + ex.Message);
            }
        }

        private void TryAgain_Click(object sender, RoutedEventArgs e)
        {
            ItemActivity activityItem = this.GetItemActivity(sender as Button);
            if (activityItem == null) return;

            // The task only posts back to the dispatcher, so the retry itself, including creating
            // the FileBrowserWindow, runs on the UI thread.
            Task.Factory.StartNew(() =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // A transfer type with no case matches nothing here, and nothing is
                        // retried. Each case builds a fresh FileBrowserUtil and passes the
                        // activity's existing id.
                        switch (activityItem.FileTransferType)
                        {
                            case ItemActivity.TransferType.Download:
                                {
                                    FileBrowserUtil fileBrowser = new FileBrowserUtil(new FileBrowserWindow());
                                    bool isStreaming = false;
                                    // A download is retried as a stream when the activity's
                                    // preview is ready.
                                    if (activityItem.IsActivityPreviewReady()) isStreaming = true;
                                    fileBrowser.DownloadFileOnDemand(activityItem.TransferItem, isStreaming, activityItem.Id, "TryAgain_Click");
                                    break;
                                }
                            case ItemActivity.TransferType.Upload:
                                {
                                    ItemComputer computer = null;
                                    // An empty ComputerId sends the upload to the computer
                                    // returned by FindDropBoxComputer; any other id is looked up
                                    // directly.
                                    if (activityItem.TransferItemFolder.ComputerId == "")
                                    {
                                        computer = MainWindow.TheMainWindow.TheDataSourceComponent.MyComputerList.FindDropBoxComputer();
                                    }
                                    else
                                        computer = MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(activityItem.TransferItemFolder.ComputerId);

                                    FileBrowserUtil fileBrowser = new FileBrowserUtil(new FileBrowserWindow());
                                    fileBrowser.UploadFileToRemoteDevice(computer, activityItem.TransferItem, activityItem.TransferItemFolder, activityItem.Id);
                                    break;
                                }
                            case ItemActivity.TransferType.UploadToCloudbin:
                                {
                                    FileBrowserUtil fileBrowser = new FileBrowserUtil(new FileBrowserWindow());
                                    fileBrowser.UploadFileToCloudbin(activityItem.TransferItem, MainWindow.TheMainWindow.TheDataSourceComponent.GetThisComputer(), activityItem.Id, false);
                                    break;
                                }
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindow.TheMainWindow.TalnerelMessage("[?TryAgain_Click] " + ex.Message);
                    }
                }));
            });
        }

        public void ClearHistory()
        {
            try
            {
                // The in-memory cleanse runs before CleanActivityManually; any exception from
                // either is logged.
                MainWindow.TheMainWindow.TheDataSourceComponent.CleanseOldActivities();
                // The flag is set before the save, so the list still redraws on the next tick even
                // if CleanActivityManually throws.
                m_UpdateUI = true;

                // Save to file.
                MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.CleanActivityManually();
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?ClearHistory] " + ex.Message);
            }
        }

        public void HideMe()
        {
            // Dispatched so it can be called from any thread; the hide happens later, on the UI
            // thread.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.Hide();
            }));
        }

        private void ActivityWindowMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }
        #region Window Events
        private void MyActivityManagerWindow_Closed(object sender, EventArgs e)
        {
            // Clears the main window's reference once this window has closed; a closed window is
            // not shown again, so it also lets go of the activity list and stops its timer.
            MainWindow.TheMainWindow.ActivityManager = null;
            MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.ActivityChanged -= AhaActivity_Changed;
            m_Timer.Dispose();
        }
        #endregion

    }
}
