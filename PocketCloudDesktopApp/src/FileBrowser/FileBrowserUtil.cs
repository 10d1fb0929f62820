/*
 * Drives a file-browser window for one remote computer, Dropbox account or cloud bin. It listens
 * for change events from the displayed computer and from the shared activity, share and collection
 * lists, and queues the resulting list, spinner, snapshot and progress-bar updates on the owning
 * window's dispatcher. User actions are open, preview, download, upload, copy, cut and paste,
 * move, delete, rename, new folder, share and drag and drop; most run their checks on the calling
 * thread and send the request to the main window's control component from a background task. An
 * accepted call's transaction id is registered as an activity in the data source component, and
 * later activity events set pending flags under m_updateLock that a one-second timer applies.
 * InitUtil has to set the displayed computer before most members are used, and the static copy and
 * cut items form one clipboard shared by every instance.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Windows.Media;
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.Miscellaneous;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows.Interop;
using System.ComponentModel;
using PocketCloudDesktopApp.Properties;
using AetherServiceLib;
using System.Drawing;
using PocketCloudCommonCode;
using System.Linq;
using System.Timers;
using PocketCloudDesktopApp.ControlComponent;
using System.Collections.ObjectModel;

namespace PocketCloudDesktopApp.FileBrowser
{
    /// <summary>
    /// Instances are reached from several threads: dispatcher callbacks, Task.Factory tasks and the
    /// System.Timers tick all call into the same object. m_LockObj serializes list rebinding and
    /// m_updateLock guards the pending-update flags and progress value. The window fields
    /// themselves are set only in the constructors.
    /// </summary>
    public class FileBrowserUtil
    {
        /// <summary>
        /// Upload progress percentage for the visited folder, or -1 to hide the bar.
        /// SetUploadStatus and the activity handlers write it under m_updateLock;
        /// UpdateGridViewItems, DisplayViewUtil and ClearUploadStatus write it directly before
        /// pushing it to the window.
        /// </summary>
        private double m_UploadProgressValue = -1;
        /// <summary>
        /// Cleared while UpdateGridViewItems rebinds a list and set back afterwards. It is exposed
        /// through CanScroll and is not consulted inside this class.
        /// </summary>
        private bool m_CanScroll = true;
        /// <summary>
        /// Separate window placed beside the browser panel. BlackTriangleLoaded gives it an owner,
        /// and DisplayViewUtil moves it to the panel edge each time a side view is displayed.
        /// </summary>
        private BlackTriangle m_BlackTriangle = new BlackTriangle();

        /// <summary>
        /// Set only by InitUtil. Most members dereference it without a null check, so InitUtil has
        /// to run before them; the search-window constructor does not set it.
        /// </summary>
        private ItemComputer m_DisplayedComputer;
        /// <summary>
        /// Selection that UpdateGridViewItems tries to restore after each rebind; it is reselected
        /// only when the new collection still contains the same item.
        /// </summary>
        private Item m_CurrentSelectedFileItem;
        public ItemComputer DisplayedComputer { get { return m_DisplayedComputer; } set { m_DisplayedComputer = value; } }
        public Item CurrentSelectedFileItem { get { return m_CurrentSelectedFileItem; } set { m_CurrentSelectedFileItem = value; } }

        /// <summary>
        /// Popup listing folders or computers. InitUtil and ShowNavigationFolders point it at a
        /// computer, and the search constructor and ShowSearchComputers set it up for the search
        /// view.
        /// </summary>
        [NonSerialized]
        private NavigationFolders m_NavigationFolder = new NavigationFolders();
        /// <summary>
        /// Static, so a copy made in one browser window can be pasted in another. HandleFileAction
        /// sets it and clears the cut item; DeleteRefrActionBar clears it when the copied item is
        /// deleted.
        /// </summary>
        public static Item SelectedCopyItem;
        /// <summary>
        /// Static cut item paired with SelectedCopyItem. It is cleared once a move, or a queued
        /// cross-device or Dropbox transfer, is accepted, and then every Ex window redraws its
        /// action bar.
        /// </summary>
        public static Item SelectedCutItem;

        [NonSerialized]
        private FileBrowserWindow m_FileBrowserWindow;
        [NonSerialized]
        private FileBrowserWindowEx m_FileBrowserWindowEx;
        [NonSerialized]
        private SearchResultWindow m_SearchResultWindow;
        [NonSerialized]
        private DropboxLogin m_DropboxLoginWindow;

        public FileBrowserWindowEx FileBrowserWindowEx { get { return m_FileBrowserWindowEx; } }
        public FileBrowserWindow FileBrowserWindow { get { return m_FileBrowserWindow; } }

        /// <summary>
        /// The unsupported-operation status as an int, so DownloadFileOnDemand can compare the
        /// control component's integer result against it.
        /// </summary>
        public readonly int TransErrUnSupport = (int)FileExploreErrorStatus.FILEEXPLORE_ERR_UNSUPPORTED;
        /// <summary>
        /// Held while the current folder collection is read and while ItemsSource is swapped, so a
        /// list refresh from the timer and one from a change event cannot interleave their rebinds.
        /// </summary>
        private object m_LockObj = new object();
        /// <summary>
        /// Side on which DisplayViewUtil places a side-view panel: true puts it to the right of the
        /// main window.
        /// </summary>
        private bool m_RightView = true;
        /// <summary>
        /// Guards m_UpdateFileFolderList, m_UpdateUploadprogress and m_UploadProgressValue between
        /// the activity handlers, SetUploadStatus and the timer tick.
        /// </summary>
        private object m_updateLock = new object();

        /// <summary>
        /// Created lazily by InitDisplayThread on the first activity event handled. Its tick
        /// applies whatever the two flags below request.
        /// </summary>
        private Timer m_Timer;

        /// <summary>
        /// Raised when an activity's status was copied onto a listed or searched item; the next
        /// timer tick clears it and queues a list rebind.
        /// </summary>
        private bool m_UpdateFileFolderList = false;
        /// <summary>
        /// Raised by SetUploadStatus; the next timer tick clears it and pushes
        /// m_UploadProgressValue to the progress bar.
        /// </summary>
        private bool m_UpdateUploadprogress = false;

        public bool CanScroll { get { return m_CanScroll; } set { m_CanScroll = value; } }
        /// <summary>
        /// Stored and returned for the window; nothing in this class reads it.
        /// </summary>
        private object m_LastVisibleItem = null;
        private bool m_GetMoreUponScroll = false;
        public object LastVisibleItem { get { return m_LastVisibleItem; } set { m_LastVisibleItem = value; } }
        /// <summary>
        /// Setting this to true immediately requests the next page of the visited folder.
        /// PrepareFileFoldersImpl returns early once FetchedCount reaches TotalCount.
        /// </summary>
        public bool GetMoreUponScroll{ get { return m_GetMoreUponScroll; } set { 
            // Every assignment of true starts a fetch, even when the value was already true;
            // assigning false only stores it.
            m_GetMoreUponScroll = value; 
            if (m_GetMoreUponScroll) {
                try {
                    MainWindow.TheMainWindow.TalnerelMessage("[GetMoreUponScroll-more]");
                    // getMore true skips ClearUploadStatusAll in PrepareFileFolders and makes
                    // PrepareFileFoldersImpl request another page of the visited folder instead of
                    // reloading it. A null displayed computer throws here and lands in the catch.
                    PrepareFileFolders(m_DisplayedComputer.GetVisitedFolder(), true);
                } catch (Exception ex) {
                    MainWindow.TheMainWindow.TalnerelMessage("[?GetMoreUponScroll]" + ex.Message);
                }
            }
        }}

        /// <summary>
        /// Each constructor wires exactly one window kind. The matching field is the only non-null
        /// window field, and every method below branches on which one is set.
        /// </summary>
        public FileBrowserUtil(FileBrowserWindow fileBrowserWindow)
        {
            // Only the window is stored; events, navigation and the displayed computer wait for
            // InitUtil.
            m_FileBrowserWindow = fileBrowserWindow;
            
        }

        public FileBrowserUtil(FileBrowserWindowEx fileBrowserWindowEx)
        {
            m_FileBrowserWindowEx = fileBrowserWindowEx;
        }
        /// <summary>
        /// Only the search variant sets up navigation and activity events here. The other variants
        /// do this in InitUtil once a computer is known.
        /// </summary>
        public FileBrowserUtil(SearchResultWindow searchResultWindow)
        {
            m_SearchResultWindow = searchResultWindow;
            m_NavigationFolder.InitNavigation(this);
            // Activity events then reach UpdateActivityProgress, which queues the work on the
            // search window's dispatcher. InitUtil on this instance removes this same subscription
            // and adds it back only for a remote computer or Dropbox.
            MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.ActivityChanged += new PropertyChangedEventHandler(AhaActivity_Changed);


        }
        public FileBrowserUtil(DropboxLogin dropboxLogin)
        {
            // Only the black-triangle positioning helpers look at the login window; every other
            // method tests just the browser and search window fields.
            m_DropboxLoginWindow = dropboxLogin;
        }
        
        public BlackTriangle TheBlackTriangle { get { return m_BlackTriangle; } }
        public double BlackTriangleTop { get { return m_BlackTriangle.Top; } set { m_BlackTriangle.Top = value; } }
        /// <summary>
        /// Attaches the triangle to the parent window and places it flush against the parent's left
        /// edge. Example: parent Left 600 and triangle Width 20 give triangle Left 580.
        /// </summary>
        public void BlackTriangleLoaded()
        {
            // Owner is set before Show, so WPF keeps the triangle above its owner and minimizes it
            // with it. GetBlackParent throws for an instance built for FileBrowserWindowEx, which
            // ends this method before anything is shown.
            m_BlackTriangle.Owner = GetBlackParent();
            m_BlackTriangle.Left = GetBlackParentLeft() - m_BlackTriangle.Width;
            m_BlackTriangle.Top = BlackTriangleTop;
            // Show makes the triangle visible, then Activate brings it to the foreground over the
            // parent.
            m_BlackTriangle.Show();
            m_BlackTriangle.Activate();
        }
        /// <summary>
        /// When more than one window field is set, the last non-null one wins. FileBrowserWindowEx
        /// is not considered by these helpers.
        /// </summary>
        private double GetBlackParentLeft() { double left = 0.0; if (m_FileBrowserWindow != null) { left = m_FileBrowserWindow.Left; } if (m_SearchResultWindow != null) { left = m_SearchResultWindow.Left; } if (m_DropboxLoginWindow != null) { left = m_DropboxLoginWindow.Left; } return left; }
        private double GetBlackParentTop() { double top = 0.0; if (m_FileBrowserWindow != null) { top = m_FileBrowserWindow.Top; } if (m_SearchResultWindow != null) { top = m_SearchResultWindow.Top; } if (m_DropboxLoginWindow != null) { top = m_DropboxLoginWindow.Top; } return top; }
        private double GetBlackParentHeight() { double height = 0.0; if (m_FileBrowserWindow != null) { height = m_FileBrowserWindow.Height; } if (m_SearchResultWindow != null) { height = m_SearchResultWindow.Height; } if (m_DropboxLoginWindow != null) { height = m_DropboxLoginWindow.Height; } return height; }
        /// <summary>
        /// The first non-null window wins here, the reverse order of the helpers above. It throws
        /// if this instance was built for FileBrowserWindowEx.
        /// </summary>
        private Window GetBlackParent() { if (m_FileBrowserWindow != null) { return m_FileBrowserWindow; } if (m_SearchResultWindow != null) { return m_SearchResultWindow; } if (m_DropboxLoginWindow != null) { return m_DropboxLoginWindow; } throw new Exception("Window was not supposed to be null for BlackWindow"); }
        
        
        /// <summary>
        /// Attaches only the spinner handler and leaves the folder, image and collection events
        /// untouched. The handler still compares the event text with m_DisplayedComputer's id, so
        /// the spinner turns on only when that text names the displayed computer.
        /// </summary>
        public void InitUtilMoreProgress(ItemComputer computer)
        {
            // Removing before adding keeps the handler from being attached twice when this is
            // called repeatedly. -= matches a new delegate with the same target and method.
            computer.FileListDownloadProgressChanged -= new PropertyChangedEventHandler(DisplayedComputer_HomeFileListDownloadProgressChanged);
            computer.FileListDownloadProgressChanged += new PropertyChangedEventHandler(DisplayedComputer_HomeFileListDownloadProgressChanged);
        }
        /// <summary>
        /// Re-targets this instance to another computer. It only rewires events and the navigation
        /// popup; nothing is fetched or drawn, so callers follow up with DisplayViewUtil or
        /// PrepareFileFolders.
        /// </summary>
        public void InitUtil(ItemComputer computer)
        {
            // Detaches from the previous computer's events before switching. Otherwise events from
            // that computer would keep reloading this window.
            if (m_DisplayedComputer != null)
            {
                m_DisplayedComputer.RootfoldersChanged -= new PropertyChangedEventHandler(DisplayedComputer_RootfoldersChanged);
                m_DisplayedComputer.FileFoldersCollectionChanged -= new PropertyChangedEventHandler(DisplayedComputer_FileFoldersCollectionChanged);
                m_DisplayedComputer.ImageDownloadCompleted -= new PropertyChangedEventHandler(DisplayedComputer_ImageDownloadCompleted);
                m_DisplayedComputer.SnapShotDownloadCompleted -= new PropertyChangedEventHandler(DisplayedComputer_SnapshotDownloadCompleted);
                m_DisplayedComputer.FileListDownloadProgressChanged -= new PropertyChangedEventHandler(DisplayedComputer_HomeFileListDownloadProgressChanged);
            }
            // These shared subscriptions are removed every time, whatever the old category was.
            // The category checks below then add back only the ones the new computer needs.
            MainWindow.TheMainWindow.TheMiscellStuff.AhaCollectionChanged -= new PropertyChangedEventHandler(AhaCollection_Changed);
            MainWindow.TheMainWindow.TheDataSourceComponent.MyShareList.ShareChanged -= new PropertyChangedEventHandler(PocketCloudShare_Changed);
            MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.ActivityChanged -= new PropertyChangedEventHandler(AhaActivity_Changed);
            // Assigned only after the removals above, because those must still address the
            // previous computer's events.
            m_DisplayedComputer = computer;
            // Image and snapshot events are attached only for remote computers.
            if (m_DisplayedComputer.Category == ItemCategory.COMPUTER)
            {
                m_DisplayedComputer.ImageDownloadCompleted += new PropertyChangedEventHandler(DisplayedComputer_ImageDownloadCompleted);
                m_DisplayedComputer.SnapShotDownloadCompleted += new PropertyChangedEventHandler(DisplayedComputer_SnapshotDownloadCompleted);
            }
            // Folder-listing and activity events matter only for remote computers and Dropbox. The
            // cloud bin gets its list from the share collection instead.
            if (m_DisplayedComputer.Category == ItemCategory.COMPUTER || m_DisplayedComputer.Category == ItemCategory.DROPBOX)
            {
                m_DisplayedComputer.RootfoldersChanged += new PropertyChangedEventHandler(DisplayedComputer_RootfoldersChanged);
                m_DisplayedComputer.FileFoldersCollectionChanged += new PropertyChangedEventHandler(DisplayedComputer_FileFoldersCollectionChanged);
                MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.ActivityChanged += new PropertyChangedEventHandler(AhaActivity_Changed);
            }
            // A cloud bin listens only to the share list; its rows then come through
            // UpdateShareList rather than DisplayComputerFileExplore.
            if (m_DisplayedComputer.Category == ItemCategory.CLOUBIN)
            {
                MainWindow.TheMainWindow.TheDataSourceComponent.MyShareList.ShareChanged += new PropertyChangedEventHandler(PocketCloudShare_Changed);
            }
            // Added for every category after the unconditional removal above, so repeated InitUtil
            // calls leave one subscription from this instance.
            MainWindow.TheMainWindow.TheMiscellStuff.AhaCollectionChanged += new PropertyChangedEventHandler(AhaCollection_Changed);
            // Attached for every category. When the same computer is passed again, the removal at
            // the top has already detached the earlier handler.
            m_DisplayedComputer.FileListDownloadProgressChanged += new PropertyChangedEventHandler(DisplayedComputer_HomeFileListDownloadProgressChanged);
            // Points the navigation popup at the new computer so its folder list matches what this
            // window shows.
            m_NavigationFolder.InitNavigation(m_DisplayedComputer, this);
        }
        /// <summary>
        /// Only the property name is forwarded; whether the spinner turns on is decided from that
        /// text in DisplayProgressBarForComputerImpl.
        /// </summary>
        private void DisplayedComputer_HomeFileListDownloadProgressChanged(object sender, PropertyChangedEventArgs e)
        {
            DisplayProgressBarForComputer(e.PropertyName, m_DisplayedComputer.Id);
        }
        private void DisplayedComputer_ImageDownloadCompleted(object sender, PropertyChangedEventArgs e)
        {
            // The tag and the property name are joined into one string. ReloadFileFolderPageImpl
            // only checks that this string contains the displayed computer's id, so the refresh
            // happens only when the property name carries that id.
            DisplayComputerFileExplore("ImageDownloadCompleted|" + e.PropertyName);
        }
        private void DisplayedComputer_SnapshotDownloadCompleted(object sender, PropertyChangedEventArgs e)
        {
            // Same joining as the image handler; ReloadDisplayComputerSnapshotImpl applies the
            // same id filter to it.
            DisplayComputerSnapshot("SnapshotDownloadCompleted|" + e.PropertyName);
        }
        private void DisplayedComputer_FileFoldersCollectionChanged(object sender, PropertyChangedEventArgs e) 
        {
            DisplayComputerFileExplore("FileFoldersCollectionChanged|" + e.PropertyName);
        }
        private void DisplayedComputer_RootfoldersChanged(object sender, PropertyChangedEventArgs e)
        {
            DisplayComputerFileExplore("RootfoldersChanged|" + e.PropertyName);
        }
        private void AhaCollection_Changed(object sender, PropertyChangedEventArgs e)
        {
            // Collection-wide changes reuse the folder reload path, so they too redraw only when
            // the text contains the displayed computer's id.
            DisplayComputerFileExplore("AhaCollection|" + e.PropertyName);
        }
        private void AhaActivity_Changed(object sender, PropertyChangedEventArgs e)
        {
            // Activity events take a different route: UpdateActivityProgress adds the computer
            // title and parses a transaction id out of the text instead of filtering by computer
            // id.
            UpdateActivityProgress("AhaActivity|" + e.PropertyName);
        }
        
        /// <summary>
        /// Events arrive on arbitrary threads, so the UI work is marshalled to each window's own
        /// dispatcher.
        /// </summary>
        private void DisplayProgressBarForComputer(string property, string itemId)
        {

            // Each window field that is set gets its own queued call; the Dropbox login variant
            // has no spinner and is skipped. BeginInvoke returns at once, so the spinner changes
            // after this method has returned.
            if (m_FileBrowserWindow != null)
            {
                m_FileBrowserWindow.Dispatcher.BeginInvoke(new Action(() => { DisplayProgressBarForComputerImpl(property, itemId); }));
            }
            if (m_FileBrowserWindowEx != null)
            {
                m_FileBrowserWindowEx.Dispatcher.BeginInvoke(new Action(() => { DisplayProgressBarForComputerImpl(property, itemId); }));
            }
            if (m_SearchResultWindow != null)
            {
                m_SearchResultWindow.Dispatcher.BeginInvoke(new Action(() => { DisplayProgressBarForComputerImpl(property, itemId); }));
            }
            
        }

        /// <summary>
        /// The spinner is shown only while the event text says a download is in progress and names
        /// this computer's id. Any other event hides it.
        /// </summary>
        private void DisplayProgressBarForComputerImpl(string property, string itemId)
        {
            if (m_FileBrowserWindow != null)
            {
                // Both tests are substring checks. Example: with id "pc7", text containing
                // DownloadOnProgress and pc7 enables the spinner, while the same text naming
                // another computer reaches the else branch and stops this window's spinner.
                if (property.Contains("DownloadOnProgress") && property.Contains(itemId))
                {
                    m_FileBrowserWindow.MyWaitCircle.EnableSpinner(TalnerelImages.TorritixDarkGray);
                }
                else
                {
                    m_FileBrowserWindow.MyWaitCircle.DisableSpinner();
                }
            }
            if (m_FileBrowserWindowEx != null)
            {
                if (property.Contains("DownloadOnProgress") && property.Contains(itemId))
                {
                    m_FileBrowserWindowEx.MyWaitCircle.EnableSpinner(TalnerelImages.TorritixDarkGray);
                }
                else
                {
                    m_FileBrowserWindowEx.MyWaitCircle.DisableSpinner();
                }
            }
            if (m_SearchResultWindow != null)
            {
                if (property.Contains("DownloadOnProgress") && property.Contains(itemId))
                {
                    m_SearchResultWindow.MyWaitCircle.EnableSpinner(TalnerelImages.TorritixDarkGray);
                }
                else
                {
                    m_SearchResultWindow.MyWaitCircle.DisableSpinner();
                }
            }
            
        }
        /// <summary>
        /// Only the two browser windows show a snapshot. The lambda reads m_DisplayedComputer when
        /// it runs on the dispatcher, so if InitUtil switched computers in between, the new
        /// computer is the one checked.
        /// </summary>
        private void DisplayComputerSnapshot(string propertyId)
        {
            if (m_FileBrowserWindow != null)
            {
                m_FileBrowserWindow.Dispatcher.BeginInvoke(new Action(() => { ReloadDisplayComputerSnapshotImpl(m_DisplayedComputer, propertyId); }));
            }
            if (m_FileBrowserWindowEx != null)
            {
                m_FileBrowserWindowEx.Dispatcher.BeginInvoke(new Action(() => { ReloadDisplayComputerSnapshotImpl(m_DisplayedComputer, propertyId); }));
            }
        }

        /// <summary>
        /// GDI call that releases the bitmap handle created by GetHbitmap; the .NET bitmap objects
        /// do not release that handle themselves.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Returns null when there are no bytes. Otherwise it goes through a GDI bitmap handle to
        /// build a WPF BitmapSource.
        /// </summary>
        public System.Windows.Media.ImageSource ConvertImageBytetoBitmap(Byte[] imagebytes)
        {
             System.Windows.Media.ImageSource bitmap = null;
             if (imagebytes != null)
             {
                 ImageConverter converter = new ImageConverter();
                 // ImageConverter decodes the encoded image bytes. Bytes it cannot decode throw
                 // out of this method, since nothing here catches.
                 System.Drawing.Image image = (System.Drawing.Image)converter.ConvertFrom(imagebytes);
                 // Copied into a Bitmap because GetHbitmap is defined on Bitmap, not on the base
                 // Image type.
                 Bitmap img = new Bitmap(image);
                 IntPtr hBitmap = img.GetHbitmap();
                 // No palette handle is passed, and Int32Rect.Empty converts the whole bitmap.
                 BitmapSource bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                 // The BitmapSource holds its own copy of the pixels.
                 DeleteObject(hBitmap);
                 // Both GDI+ objects are disposed once the WPF copy exists, so only the returned
                 // BitmapSource keeps the pixels.
                 img.Dispose();
                 image.Dispose();

                 bitmap = bs;
             }
            return bitmap;
        }

        /// <summary>
        /// Runs on the window's dispatcher. The snapshot control's background and image change
        /// together, and only for the browser windows that are set.
        /// </summary>
        private void ReloadDisplayComputerSnapshotImpl(ItemComputer computer, string propertyId)
        {
            // An empty propertyId means "reload unconditionally". Otherwise the event text must
            // contain this computer's id, so events for other computers are ignored.
            if (!string.IsNullOrEmpty(propertyId) && !propertyId.Contains(computer.Id))
            {
                return;
            }
            
            // With no snapshot bytes the current image and background are left unchanged rather
            // than cleared.
            if (computer.SnapshotImage != null && m_FileBrowserWindow != null)
            {
                m_FileBrowserWindow.MyDesktopSnapshot.Background = TalnerelImages.TorritixLightBlue;
                m_FileBrowserWindow.MyRemoteSnapShot.Source = ConvertImageBytetoBitmap(computer.SnapshotImage);
            }
            if (computer.SnapshotImage != null && m_FileBrowserWindowEx != null)
            {
                m_FileBrowserWindowEx.MyDesktopSnapshot.Background = TalnerelImages.TorritixLightBlue;
                m_FileBrowserWindowEx.MyRemoteSnapShot.Source = ConvertImageBytetoBitmap(computer.SnapshotImage);
            }
        }
        /// <summary>
        /// Queues the full page reload on each browser window's dispatcher. As on the snapshot
        /// path, the lambda reads m_DisplayedComputer when it runs.
        /// </summary>
        private void DisplayComputerFileExplore(string propertyId)
        {
            if (m_FileBrowserWindow != null)
            {
                m_FileBrowserWindow.Dispatcher.BeginInvoke(new Action(() => { ReloadFileFolderPageImpl(m_DisplayedComputer, propertyId); }));
            }
            if (m_FileBrowserWindowEx != null)
            {
                m_FileBrowserWindowEx.Dispatcher.BeginInvoke(new Action(() => { ReloadFileFolderPageImpl(m_DisplayedComputer, propertyId); }));
            }
        }
        /// <summary>
        /// Runs on the UI thread. ResetControls sets the name and buttons, DisplayComputerLogo
        /// switches between the computer-level and folder-level header, and UpdateGridViewItems
        /// then rebinds the list.
        /// </summary>
        private void ReloadFileFolderPageImpl(ItemComputer computer, string propertyId)
        {
            // Same filter as the snapshot reload. DisplayViewUtil passes "" to force a reload.
            if (!string.IsNullOrEmpty(propertyId) && !propertyId.Contains(computer.Id))
            {
                return;
            }
            // Exceptions are logged and swallowed so a failed refresh cannot bring down the
            // dispatcher callback.
            try
            {
                // A throw in ResetControls or DisplayComputerLogo skips the list rebind for this
                // event; the catch below only reports it.
                ResetControls(computer);
                DisplayComputerLogo(computer);
                UpdateGridViewItems(computer, propertyId);
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?ReloadFileFolderPageImpl] " + ex.Message);
            }
        }

        /// <summary>
        /// Refreshes header text and the sleep button for the browser windows only. The Ex window
        /// has no sleep button here and just clears its selected-file text.
        /// </summary>
        private void ResetControls(ItemComputer computer) {
            if (m_FileBrowserWindow != null)
            {
                m_FileBrowserWindow.MyComputerName.Text = computer.TitleClean;
                // A wakable computer always shows the button, but this code enables it only when
                // the computer is offline; for an online wakable computer IsEnabled keeps whatever
                // value it had.
                if (computer.IsWakable)
                {
                    m_FileBrowserWindow.MySleepButton.Visibility = Visibility.Visible;
                    if (computer.ComputerPresence == IPresenceState.USER_OFFLINE)
                    {
                        m_FileBrowserWindow.MySleepButton.IsEnabled = true;
                    }
                }
                else
                {
                    m_FileBrowserWindow.MySleepButton.Visibility = Visibility.Hidden;
                }
            }
            if (m_FileBrowserWindowEx != null)
            {
                m_FileBrowserWindowEx.MyComputerName.Text = computer.TitleClean;
                m_FileBrowserWindowEx.MySelectedFile.Text = "";
            } 
        }
        /// <summary>
        /// Runs on the UI thread, since both callers dispatch to it. The current folder collection
        /// is read once, and that same instance is bound to whichever browser window is set.
        /// </summary>
        public void UpdateGridViewItems(ItemComputer computer, string property)
        {
            // Cloud bin contents come from the share list through UpdateShareListImpl, not from
            // the folder collection.
            if (computer.Category == ItemCategory.CLOUBIN) return;

            // Stays null when only a search or login window is set; the bindings below then do
            // nothing because they also need a browser window.
            ItemCollection<Item> newDataSource = null;
            if (m_FileBrowserWindow != null || m_FileBrowserWindowEx != null)
            {
                lock (m_LockObj)
                {
                    // May be null; the count below treats that as empty, and null is then bound as
                    // the ItemsSource.
                    newDataSource = computer.GetCurrentFileFolderCollection();
                    // Transfer status is applied to the new items before they are bound, so rows
                    // first appear with their current state.
                    MainWindow.TheMainWindow.TheDataSourceComponent.UpdateItemsTxnStatus(newDataSource);
                    // The upload bar is recomputed on every list refresh, so it matches the folder
                    // now shown.
                    if (null != m_DisplayedComputer) { m_UploadProgressValue = GetCumulativeProgressValue(m_DisplayedComputer.GetVisitedFolder()); UpdateFolderProgress(m_UploadProgressValue); }
                    int currentCount = (newDataSource == null) ? 0 : newDataSource.Count();
                    // Also clears the selected-file text in each browser window on every refresh.
                    UpdateEmptyLabel(currentCount);
                            
                }
            }
            if (m_FileBrowserWindow != null)
            {
                // Scrolling is suspended while the list is rebound, so the rebind's scroll events
                // do not trigger GetMoreUponScroll.
                m_CanScroll = false;
                lock (m_LockObj)
                {
                    // Clearing ItemsSource first forces a full rebind even when the same
                    // collection instance is assigned again.
                    m_FileBrowserWindow.MyFileFolderList.ItemsSource = null;
                    m_FileBrowserWindow.MyFileFolderList.ItemsSource = newDataSource;
                    // Selection is restored only if the previously selected item is still in the
                    // new collection.
                    if (newDataSource != null && m_CurrentSelectedFileItem != null && newDataSource.Contains<Item>(m_CurrentSelectedFileItem))
                    {
                        m_FileBrowserWindow.MyFileFolderList.SelectedItem = m_CurrentSelectedFileItem;
                    }
                }
                m_CanScroll = true;
            }
            if (m_FileBrowserWindowEx != null)
            {
                m_CanScroll = false;
                lock (m_LockObj)
                {
                    m_FileBrowserWindowEx.MyFileFolderList.ItemsSource = null;
                    m_FileBrowserWindowEx.MyFileFolderList.ItemsSource = newDataSource;
                    if (newDataSource != null && m_CurrentSelectedFileItem != null && newDataSource.Contains<Item>(m_CurrentSelectedFileItem))
                    {
                        m_FileBrowserWindowEx.MyFileFolderList.SelectedItem = m_CurrentSelectedFileItem;
                    }
                }
                // Called after the lock is released, so rebuilding the tree does not hold
                // m_LockObj.
                m_FileBrowserWindowEx.DisplayTreeView();
                m_CanScroll = true;
            }
            
        }
        /// <summary>
        /// The "empty" label appears only after root folders have loaded (RootFoldersUpdated), so
        /// it does not flash before the first fetch. A non-empty list always hides it.
        /// </summary>
        private void UpdateEmptyLabel(int currentCount) {
            
            if (m_FileBrowserWindow != null)
            {
                // Example: a count of 0 with RootFoldersUpdated false leaves label and background
                // as they were; a count of 3 collapses the label and makes the background
                // transparent.
                if (currentCount == 0)
                {
                    if (DisplayedComputer != null)
                    {
                        if (DisplayedComputer.RootFoldersUpdated)
                        {
                            m_FileBrowserWindow.MyEmptyLabel.Visibility = Visibility.Visible;
                            m_FileBrowserWindow.MyFileFolderList.Background = TalnerelImages.TorritixLightGray;
                        }
                    }
                }
                else
                {
                    m_FileBrowserWindow.MyEmptyLabel.Visibility = Visibility.Collapsed;
                    m_FileBrowserWindow.MyFileFolderList.Background = System.Windows.Media.Brushes.Transparent;
                }
                // Runs in both branches, so every refresh clears the selected-file text.
                m_FileBrowserWindow.MySelectedFile.Text = "";
            }
            if (m_FileBrowserWindowEx != null)
            {
                if (currentCount == 0)
                {
                    if (DisplayedComputer != null)
                    {
                        if (DisplayedComputer.RootFoldersUpdated)
                        {
                            m_FileBrowserWindowEx.MyEmptyLabel.Visibility = Visibility.Visible;
                            m_FileBrowserWindowEx.MyFileFolderList.Background = TalnerelImages.TorritixLightGray;
                        }
                    }
                }
                else
                {
                    m_FileBrowserWindowEx.MyEmptyLabel.Visibility = Visibility.Collapsed;
                    m_FileBrowserWindowEx.MyFileFolderList.Background = System.Windows.Media.Brushes.Transparent;
                }
                m_FileBrowserWindowEx.MySelectedFile.Text = "";
            }
        }
        /// <summary>
        /// Called before a fetch starts, so the label from the previous folder does not linger.
        /// </summary>
        private void HideEmptyLabel()
        {
           
            // Only the label is collapsed; the gray list background set by UpdateEmptyLabel stays
            // until the next count is applied.
            if (m_FileBrowserWindow != null)
            {
                m_FileBrowserWindow.MyEmptyLabel.Visibility = Visibility.Collapsed;
            }
            if (m_FileBrowserWindowEx != null)
            {
                m_FileBrowserWindowEx.MyEmptyLabel.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Refreshes by category: a cloud bin asks the control component for its share folders,
        /// while other computers re-prepare the visited folder as a fresh navigation with getMore
        /// false.
        /// </summary>
        private void UpdateComputerFileExplore(string propertyId)
        {
            if (DisplayedComputer.Category == ItemCategory.CLOUBIN)
            {
                MainWindow.TheMainWindow.TheAetherControlComponent.GetShareFolders(DisplayedComputer);
            }
            else 
            {
                PrepareFileFolders(m_DisplayedComputer.GetVisitedFolder(), false);
            }
        }
        /// <summary>
        /// Subscribed by InitUtil only when the displayed computer is a cloud bin.
        /// </summary>
        private void PocketCloudShare_Changed(object sender, PropertyChangedEventArgs e)
        {
            UpdateShareList("PocketCloudShare|" + e.PropertyName);
        }
        /// <summary>
        /// Only the FileBrowserWindow receives the cloud bin list here; an Ex or search instance
        /// ignores share changes.
        /// </summary>
        private void UpdateShareList(string property)
        {
            if (m_FileBrowserWindow != null)
            {
                m_FileBrowserWindow.Dispatcher.BeginInvoke(new Action(() => { UpdateShareListImpl(property); }));
            }
        }
        /// <summary>
        /// Runs on the UI thread and binds the share list's collection instead of a folder
        /// collection. Like UpdateGridViewItems, it clears ItemsSource first and holds m_LockObj
        /// across the swap.
        /// </summary>
        private void UpdateShareListImpl(string property)
        {   
            try
            {
                lock (m_LockObj)
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[UpdateShareListImpl] Updating cloudbin list: "
                        + MainWindow.TheMainWindow.TheDataSourceComponent.MyShareList.Collection.Count()
                        + " property: " + property);
                    // A null collection counts as empty for the label.
                    int currentCount = (MainWindow.TheMainWindow.TheDataSourceComponent.MyShareList.Collection == null) ? 0 : MainWindow.TheMainWindow.TheDataSourceComponent.MyShareList.Collection.Count();
                    UpdateEmptyLabel(currentCount);
                    // The selection is read before the source is replaced, because the rebind
                    // clears it.
                    Item selectedFileItem = m_FileBrowserWindow.MyFileFolderList.SelectedItem as Item;
                    m_FileBrowserWindow.MyFileFolderList.ItemsSource = null;
                    m_FileBrowserWindow.MyFileFolderList.ItemsSource = MainWindow.TheMainWindow.TheDataSourceComponent.MyShareList.Collection;
                    if (selectedFileItem != null)
                    {
                        // The check uses the list's Items after rebinding, so a share no longer in
                        // the collection is not reselected.
                        if (m_FileBrowserWindow.MyFileFolderList.Items.Contains(selectedFileItem))
                        {
                            m_FileBrowserWindow.MyFileFolderList.SelectedItem = selectedFileItem;
                        }
                    }
                }

            }catch(Exception e)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?UpdateShareListImpl] " +  e.Message);
            }
        }

        /// <summary>
        /// Unknown ids are ignored. Only items in the displayed list can be opened this way.
        /// </summary>
        public void HandleFolderSelection(string folderId)
        {
            // Looks the id up only in the displayed list, so a folder outside the current level is
            // ignored.
            Item folderItem = m_DisplayedComputer.GetItemByIdFromDisplayedList(folderId);
            if (folderItem == null) return;
            HandleSelectionChange(m_DisplayedComputer, folderItem);
        }
        /// <summary>
        /// For the Ex window the action bar is reset on every selection, files included, before the
        /// folder test below.
        /// </summary>
        private void HandleSelectionChange(ItemComputer computer, Item item)
        {

            if (m_FileBrowserWindowEx != null) {
                // In the Ex window Dropbox keeps preview, delete and download hidden while a
                // folder is open. Upload and new folder stay available in every case.
                if (IsDropBox())
                {
                    m_FileBrowserWindowEx.MyPreview.Visibility = Visibility.Collapsed;
                    m_FileBrowserWindowEx.MyDelete.Visibility = Visibility.Collapsed;
                    m_FileBrowserWindowEx.MyDownload.Visibility = Visibility.Collapsed;
                    m_FileBrowserWindowEx.MyUpload.Visibility = Visibility.Visible;
                    m_FileBrowserWindowEx.MyNewFolder.Visibility = Visibility.Visible;
                } else {
                    // InvisibleActionBar hides the whole bar first; upload and new folder are then
                    // shown again.
                    m_FileBrowserWindowEx.InvisibleActionBar();
                    m_FileBrowserWindowEx.MyUpload.Visibility = Visibility.Visible;
                    m_FileBrowserWindowEx.MyNewFolder.Visibility = Visibility.Visible;
                }
            }

            // Selecting a file does nothing more here. Only folders trigger a fetch.
            if (item.Category == ItemCategory.FOLDER)
            {
                if (m_FileBrowserWindow != null)
                {
                    // Hides the old folder's upload bar right away; PrepareFileFolders then
                    // recomputes it for the new folder through ClearUploadStatusAll.
                    m_FileBrowserWindow.MyProgressbarUpload.Visibility = Visibility.Collapsed;
                }
                // getMore false makes this a fresh navigation rather than a request for the next
                // page.
                PrepareFileFolders(item, false);
            }
        }

        

        /// <summary>
        /// Opens a file, fetching it first when needed. The remote modification query runs on the
        /// calling thread, so the caller waits for it before anything opens.
        /// </summary>
        public void HandleDoubleClickFile(Item item)
        {
            if (item == null) return;
            // A file with no local copy is downloaded first. Otherwise the remote timestamp is
            // compared with the cached one before opening.
            if (!item.Exists())
            {
                MainWindow.TheMainWindow.TalnerelMessage("[HandleDoubleClickFile] Supposedly not on harddisk. downloading...");
                DownloadFileOnDemand(item, false, null, "HandleDoubleClickFile-1");
            }
            else
            {
                //Is modified?
                string modTimeStr = MainWindow.TheMainWindow.TheAetherControlComponent.GetLatestModificationDate(
                    item.ComputerId, item.Pathname);
                // Both timestamps are compared as "G" strings, which is current-culture,
                // second-precision text. An empty remote value counts as unchanged.
                string modTimeOrg = item.ModificationDate.ToString("G");
                MainWindow.TheMainWindow.TalnerelMessage("[HandleDoubleClickFile] [ModTime=" + modTimeStr + "][modTimeOrg=" + modTimeOrg
                    + "][same=" + (modTimeStr == modTimeOrg).ToString() + "]");
                // On a mismatch, DateTime.Parse below reads the remote string with the current
                // culture; a string it cannot parse throws out of this method.
                if (!string.IsNullOrEmpty(modTimeStr) && modTimeOrg != modTimeStr)
                {
                    // The stored date is updated before downloading again, so the next
                    // double-click sees the copy as current.
                    item.ModificationDate = DateTime.Parse(modTimeStr);
                    MainWindow.TheMainWindow.TalnerelMessage("[HandleDoubleClickFile] File has been modified. Downloading...");
                    // The stale local copy is removed before the new download is requested.
                    item.DeleteLocal();
                    DownloadFileOnDemand(item, false, null, "HandleDoubleClickFile-2");
                }
                else
                {
                    // An up-to-date local copy is handed to Utils.LaunchExe together with
                    // explorer.exe and the local path.
                    Utils.LaunchExe("explorer.exe", item.LocalPath());
                }
            }
        }

        /// <summary>
        /// A fresh navigation (getMore false) recomputes upload progress for this folder in every
        /// open browser showing this computer.
        /// </summary>
        public void PrepareFileFolders(Item visitedFolder, bool getMore)
        {
            // Page requests with getMore true keep the current progress bar; only a fresh
            // navigation recomputes it.
            if (!getMore)
            {
                ClearUploadStatusAll(visitedFolder);
            }
            // Runs on the calling thread before the task starts, so the old label disappears even
            // if the fetch fails.
            HideEmptyLabel();
            // The fetch runs off the UI thread. PrepareFileFoldersImpl touches the spinners from
            // that thread.
            Task.Factory.StartNew(() => { PrepareFileFoldersImpl(m_DisplayedComputer, visitedFolder, getMore); });
        }
        /// <summary>
        /// Chooses among three outcomes: show a cached listing, discard it and request a fresh one,
        /// or request another page. The spinners are turned on before that decision and off in
        /// finally, whichever branch returns.
        /// </summary>
        public void PrepareFileFoldersImpl(ItemComputer computer, Item visitedFolder, bool getMore)
        {
            try
            {
                // Early returns still pass through finally, which turns the spinners off.
                if (computer == null) return;
                if (computer.Category == ItemCategory.CLOUBIN)
                {
                    // The cloud bin fetch ignores visitedFolder and getMore; it always asks for
                    // the whole cloud bin.
                    MainWindow.TheMainWindow.TheAetherControlComponent.AetherGetFileFoldersFromCloudbin(computer);
                }
                else
                {
                    if (visitedFolder == null) return;
                    if (getMore)
                    {
                        // Paging stops once every entry has been fetched. Example: with 100
                        // fetched of 100, nothing is requested.
                        if (visitedFolder.FetchedCount >= visitedFolder.TotalCount) return;
                    }
                    // The folder is recorded in navigation history before fetching, so
                    // GetVisitedFolder returns it afterwards.
                    computer.AddToFolderNavigation(visitedFolder);
                    if (m_FileBrowserWindowEx != null)
                    {
                        // The Ex window's tree selection follows the folder being fetched, for
                        // page requests too.
                        m_FileBrowserWindowEx.CurrentSelectedTreeItem = visitedFolder;
                    }
                    if (m_FileBrowserWindowEx != null) { m_FileBrowserWindowEx.MyWaitCircle.EnableSpinner(TalnerelImages.TorritixDarkGray); }
                    if (m_FileBrowserWindow != null) { m_FileBrowserWindow.MyWaitCircle.EnableSpinner(TalnerelImages.TorritixDarkGray); }
                    // Cached contents from browsing history; null when the folder was never listed
                    // or its history was removed.
                    DataSourceCommon<Item> folderContents = computer.GetFileFolderList(visitedFolder);
                    bool folderModified = false;
                    string latestModTime = "";
                    // Modification times are queried only for remote computers below the computer
                    // level. At the top level the string stays empty, and an empty string counts
                    // as unchanged.
                    if (computer.Category == ItemCategory.COMPUTER && !computer.IsAtComputerLevel())
                    {
                        latestModTime = MainWindow.TheMainWindow.TheAetherControlComponent.GetLatestModificationDate(
                            visitedFolder.ComputerId, visitedFolder.Pathname);
                    }
                    // Compared as "G" text in the same way as HandleDoubleClickFile.
                    string modTimeOrg = visitedFolder.ModificationDate.ToString("G");
                    MainWindow.TheMainWindow.TalnerelMessage("[PrepareFileFoldersImpl] [modTime=" + latestModTime + "][modTimeOrg=" + modTimeOrg
                        + "][same=" + (latestModTime == modTimeOrg).ToString() + "] " + visitedFolder.Title);
                    if (!string.IsNullOrEmpty(latestModTime) && modTimeOrg != latestModTime)
                    {
                        folderModified = true;
                        // The stored date takes the remote value, so the next visit compares
                        // against it and reuses the cache if nothing changed since.
                        visitedFolder.ModificationDate = DateTime.Parse(latestModTime);
                        
                    }
                    // Dropbox listings are always refetched, because no modification check is made
                    // for them.
                    if (computer.Category == ItemCategory.DROPBOX)
                    {
                        folderModified = true;//cannot do 
                    }
                    // Stale or missing contents are discarded. A new empty list is put in history
                    // before the device is asked, and the results fill that list.
                    if (folderContents == null || folderModified)
                    {
                        computer.RemoveBrowsingHistory(visitedFolder.Id);
                        visitedFolder.ClearFetchHistory();
                        folderContents = new DataSourceCommon<Item>(DataSourceType.FILEFOLDERS);
                        computer.AddFileFolderListToBrowsingHistory(visitedFolder, folderContents, false);
                        MainWindow.TheMainWindow.TheAetherControlComponent.AetherGetFileFoldersFromDevice(computer, visitedFolder, visitedFolder.Pathname);
                    }
                    else if (getMore)
                    {
                        if (visitedFolder.FetchedCount < visitedFolder.TotalCount)
                        {
                            if (folderContents == null)
                            {
                                folderContents = new DataSourceCommon<Item>(DataSourceType.FILEFOLDERS);
                                computer.AddFileFolderListToBrowsingHistory(visitedFolder, folderContents, false);
                            }
                            // The cached list is kept, not cleared, so the next page is requested
                            // on top of what is already shown.
                            MainWindow.TheMainWindow.TheAetherControlComponent.AetherGetFileFoldersFromDevice(computer, visitedFolder, visitedFolder.Pathname);
                        }
                    }
                    else
                    {
                        // An unchanged folder with cached contents is shown from history without
                        // contacting the device.
                        computer.AddFileFolderListToBrowsingHistory(visitedFolder, folderContents, true);
                    }
                }
            }
            catch (Exception ex) 
            {
                // Failures are reported through TalnerelMessage and not rethrown; nothing awaits
                // this task.
                MainWindow.TheMainWindow.TalnerelMessage("[?PrepareFileFoldersImpl] " + ex.Message);
            }
            finally
            {
                if (m_FileBrowserWindowEx != null) { m_FileBrowserWindowEx.MyWaitCircle.DisableSpinner(); }
                if (m_FileBrowserWindow != null) { m_FileBrowserWindow.MyWaitCircle.DisableSpinner(); }
            }
        }
        /// <summary>
        /// The "preparing" status is shown only when no transfer is live, so it does not hide an
        /// active transfer's status.
        /// </summary>
        private void ShowPrepare() {
            // Example: while a transfer is live, the status panel keeps that transfer's text and
            // this call does nothing.
            if (!MainWindow.TheMainWindow.TheDataSourceComponent.HasLiveActivity()) {
                MainWindow.TheMainWindow.DisplayStatusPanel(Resources.Inf_PrepareTransfer, true); 
            }
        }
        /// <summary>
        /// Uses the same guard, so a failed request during a live transfer leaves that transfer's
        /// status in place.
        /// </summary>
        private void ClearPrepare() {
            if (!MainWindow.TheMainWindow.TheDataSourceComponent.HasLiveActivity()) {
                MainWindow.TheMainWindow.DisplayStatusPanel("", false);
            }
        }
        /// <summary>
        /// Size and pending checks run on the calling thread and may show message boxes there; the
        /// request itself runs in a task. origTran is passed through to the activity, and fromWhere
        /// appears only in the log.
        /// </summary>
        public void DownloadFileOnDemand(Item item, bool isPreview, string origTran, string fromWhere)
        {
            
            
            if (item == null)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?-?DownloadFileOnDemand] Item unexpectedly found null. Called from: " + fromWhere);
                return;
            }
            // Downloads are checked against DeviceUploadLimit, the same limit used for device
            // uploads.
            if (!IsRightDeviceDownloadSize(item.Filesize))
            {
                return;
            }
            // The same item cannot be queued twice while a transaction for it is still pending.
            if (MainWindow.TheMainWindow.TheDataSourceComponent.HasThisPendingItem(item))
            {
                MessageBox.Show(Resources.Lbl_PleaseWaitTxn, Resources.Lbl_PocketCloud);
                return;
            }
            Task.Factory.StartNew(() => {
                
                // The local target directory must exist before the transfer is requested.
                if (!item.VerifyLocalFolder())
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[DownloadFileOnDemand] Failed to create local directory : " + item.LocalPath());
                    return;
                }
                // Shown only after the local folder exists; an earlier return leaves the status
                // panel untouched.
                ShowPrepare();
                int txnId = 0;
                int result = -1;

                MainWindow.TheMainWindow.TalnerelMessage("[DownloadFileOnDemand] Preparing to download: " + item.LocalPath());
                bool isFolder = false;
                if (item.Category == ItemCategory.FOLDER) { isFolder = true; }
                ItemComputer fromComputer = MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(item.ComputerId);
                // Three separate category tests. A computer matching none of them leaves result at
                // -1, which takes the failure branch below.
                if (fromComputer.Category == ItemCategory.CLOUBIN)
                {
                    result = MainWindow.TheMainWindow.TheAetherControlComponent.DownloadFileFromRemoteDevice(
                    item.ComputerId, item.Pathname, item.LocalPath(), isFolder, out txnId);
                }
                if (fromComputer.Category == ItemCategory.COMPUTER)
                {
                    result = MainWindow.TheMainWindow.TheAetherControlComponent.DownloadFileFromRemoteDevice(
                    item.ComputerId, item.Pathname, item.LocalPath(), isFolder, out txnId);
                }
                if (fromComputer.Category == ItemCategory.DROPBOX)
                {
                    // Dropbox downloads address the account by DropBoxUniqueId instead of the
                    // item's ComputerId, and they also pass the file size.
                    result = MainWindow.TheMainWindow.TheAetherControlComponent.DownloadFileFromDropBox(
                    MainWindow.TheMainWindow.TheMiscellStuff.DropBoxUniqueId, item.Pathname, item.Filesize, item.LocalPath(), out txnId);
                }

                // A result of 0 means accepted. In that case the transaction id is used as the
                // activity key.
                if (result == 0)
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[DownloadFileOnDemand] DownloadFile call accepted with txn id " + txnId);
                    // The action bars are refreshed before the activity is added.
                    RefreshActionBar();
                    ItemActivity.LaunchType launch = ItemActivity.LaunchType.Launch0_NoLaunch;
                    ItemActivity.PreviewDownloadType type = ItemActivity.PreviewDownloadType.Download0_Silent;
                    PropertyChangedEventHandler onPreviewReady = null;
                    if (isPreview)
                    {
                        launch = ItemActivity.LaunchType.Launch2_PreviewLaunch;
                        type = ItemActivity.PreviewDownloadType.Download1_Announce;
                        // In preview mode, PreviewFileReady opens the file once the activity
                        // reports it ready.
                        onPreviewReady = new PropertyChangedEventHandler(PreviewFileReady);
                    }
                    // The activity runs from the item's computer to this computer with no target
                    // folder; launch and type decide what happens when it completes.
                    MainWindow.TheMainWindow.TheDataSourceComponent.AddDownloadItem(
                        txnId.ToString(), item.Title, MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(item.ComputerId),
                        MainWindow.TheMainWindow.TheDataSourceComponent.GetThisComputer(), ItemActivity.TransferType.Download, item, null, launch, type, 
                        onPreviewReady, origTran);
                }
                else
                {
                    // Every failure clears the prepare status. Only the "unsupported" code (12) is
                    // reported to the user.
                    ClearPrepare();
                    if (result == TransErrUnSupport) {
                        MessageBox.Show(Resources.Inf_DownloadFolderUnSupported, Resources.Lbl_PocketCloud);
                        // After the message box, the status panel shows the login footer text.
                        MainWindow.TheMainWindow.DisplayStatusPanel(MainWindow.TheMainWindow.TheMiscellStuff.LoginStateFooter, false);
                    }
                }
                
            });
        }

        /// <summary>
        /// The comparison is strict, so a size equal to the limit passes. Example: with limit 100,
        /// size 100 is allowed; size 101 shows the limit message and returns false.
        /// </summary>
        private bool IsRightDeviceUploadSize(UInt64 size)
        {
            if(MainWindow.TheMainWindow.TheMiscellStuff.DeviceUploadLimit < size)
            {
                Utils.TransferLimitMessage(MainWindow.TheMainWindow.TheMiscellStuff.IsPremium, MainWindow.TheMainWindow.TheMiscellStuff.DeviceUploadLimit, size);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same test and same limit as the upload check, applied to downloads.
        /// </summary>
        private bool IsRightDeviceDownloadSize(UInt64 size)
        {
            if (MainWindow.TheMainWindow.TheMiscellStuff.DeviceUploadLimit < size)
            {
                Utils.TransferLimitMessage(MainWindow.TheMainWindow.TheMiscellStuff.IsPremium, 
                    MainWindow.TheMainWindow.TheMiscellStuff.DeviceUploadLimit, size);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same strict test against CloudUploadLimit, used for cloud bin and Dropbox transfers.
        /// </summary>
        private bool IsRightCloudUploadSize(UInt64 size)
        {
            if (MainWindow.TheMainWindow.TheMiscellStuff.CloudUploadLimit < size)
            {
                Utils.TransferLimitMessage(MainWindow.TheMainWindow.TheMiscellStuff.IsPremium, MainWindow.TheMainWindow.TheMiscellStuff.CloudUploadLimit, size);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Runs on the UI thread because of the modal file dialog. The chosen local file becomes an
        /// Item on this device, and the displayed computer's category picks the upload route.
        /// </summary>
        public void HandleUploadfile()
        {
            MainWindow.TheMainWindow.TalnerelMessage("[HandleUploadfile] Attempting to upload...");
            // The target folder is read before the dialog opens, so navigation during the dialog
            // does not change where the file goes.
            Item visitedFolder = m_DisplayedComputer.GetVisitedFolder();
            OpenFileDialog openDialog = new OpenFileDialog();
            // ShowDialog returns a nullable bool; a cancelled dialog gives false and nothing is
            // uploaded.
            if (openDialog.ShowDialog().Value)
            {
                string fileName = openDialog.FileName;
                FileInfo fileInfo = new FileInfo(fileName);
                Item uploadedFile = new Item(Utils.ThisDeviceId, Utils.ThisDeviceName, ItemCategory.FILE, fileInfo.Name, fileInfo.FullName,
                    (UInt64)fileInfo.Length, fileInfo.LastWriteTime, 0, 0);

                if (DisplayedComputer.Category == ItemCategory.CLOUBIN)
                {
                    // The source is this computer and fromRemoteComputer is false, so
                    // UploadFileToCloudbinImpl actually sends the request.
                    UploadFileToCloudbin(uploadedFile, MainWindow.TheMainWindow.TheDataSourceComponent.GetThisComputer(), null, false);
                }
                else if (DisplayedComputer.Category == ItemCategory.COMPUTER || DisplayedComputer.Category == ItemCategory.DROPBOX)
                {
                    // Uploads to a remote computer or Dropbox go to the visited folder read before
                    // the dialog.
                    UploadFileToRemoteDevice(m_DisplayedComputer, uploadedFile, visitedFolder, null);
                }
            }
        }

        /// <summary>
        /// Only the cloud size limit is checked before the task; this route makes no
        /// pending-transaction check.
        /// </summary>
        public void UploadFileToCloudbin(Item uploadItem, ItemComputer fromComputer, string origTran, bool fromRemoteComputer)
        {
            if (!IsRightCloudUploadSize(uploadItem.Filesize))
            {
                return;
            }
            Task.Factory.StartNew(() => { UploadFileToCloudbinImpl(uploadItem, fromComputer, origTran, fromRemoteComputer); });
        }
        public void UploadFileToCloudbinImpl(Item uploadItem, ItemComputer fromComputer, string origTran, bool fromRemoteComputer)
        {
            // Builds a share request for the item and asks the control component to place it in
            // the cloud. The outcome is taken from the returned record first and from the result
            // code second.
            ISharedFileRequest sharedFileRequest = new ISharedFileRequest();
            // The cloud share key has the form "<user email>$<item id>".
            string companionKey = MiscellStuff.UserEmailDisplay + "$" + uploadItem.Id;
            sharedFileRequest.CompanionKey = companionKey;
            // The display form of the date is sent, and the path is sent as stored, without
            // separator conversion.
            sharedFileRequest.FileDate = uploadItem.ModificationDateDisplay;
            sharedFileRequest.FileSize = uploadItem.Filesize;
            sharedFileRequest.FileType = IFileType.FILETYPE_FILE;
            sharedFileRequest.OnCloud = true;
            sharedFileRequest.Path = uploadItem.Pathname;
            ISharedLinkRecord sharedLinkRecord = null; int txnId = 0;
            int result = -1;
            // Requests coming from a remote computer are not sent. result stays -1 and
            // sharedLinkRecord stays null, so these always end in the failure branch.
            if (fromRemoteComputer)
            {
                result = -1;
            }
            else
            {
                ShowPrepare();
                // Only local requests reach this call; the result, the record and the transaction
                // id all come back from it.
                result = MainWindow.TheMainWindow.TheAetherControlComponent.ShareFromClient(sharedFileRequest, out sharedLinkRecord, out txnId);
            }
            
            // A record with code 0 means the file is already in the cloud. An empty UploadUrl
            // means nothing needs uploading, so success is reported at once. Either way the share
            // list is refreshed.
            if (sharedLinkRecord != null && sharedLinkRecord.Code == 0)
            {
                string message = "[UploadFileToCloudbinImpl] File already exists in Cloud \r\n";
                message += "SharedLink information: Code=" + sharedLinkRecord.Code + ", Message=" + sharedLinkRecord.Message
                    + ", Url=" + sharedLinkRecord.Url + ", UploadUrl=" + sharedLinkRecord.UploadUrl;

                // The success toast needs UploadUrl to be exactly the empty string; a null
                // UploadUrl skips it.
                if (sharedLinkRecord.UploadUrl == "")
                {
                    MainWindow.TheMainWindow.PopToast(Resources.Lbl_UploadToCloudbin, Resources.Lbl_Success + "!");
                }
                // The cloud bin's share folders are requested again so its list shows the file.
                MainWindow.TheMainWindow.TheAetherControlComponent.GetShareFolders(
                    MainWindow.TheMainWindow.TheDataSourceComponent.GetCloudBin());

                ClearPrepare();
            }
            else if(result == 0)
            {
                // The log text in this branch reads sharedLinkRecord fields.
                string message = "[UploadFileToCloudbinImpl] Call accepted with txn id " + txnId + "\r\n";
                message += "SharedLink information: Code=" + sharedLinkRecord.Code + ", Message=" + sharedLinkRecord.Message
                    + ", Url=" + sharedLinkRecord.Url + ", UploadUrl=" + sharedLinkRecord.UploadUrl;
                MainWindow.TheMainWindow.TalnerelMessage(message);
                // Registered as an upload from fromComputer to the cloud bin with
                // Launch3_UpdateFolder.
                MainWindow.TheMainWindow.TheDataSourceComponent.AddUploadItem(
                    txnId.ToString(), uploadItem.Title, fromComputer, MainWindow.TheMainWindow.TheDataSourceComponent.GetCloudBin(),
                    ItemActivity.TransferType.UploadToCloudbin, uploadItem, null, ItemActivity.LaunchType.Launch3_UpdateFolder, "", origTran);
            }
            else
            {
                ClearPrepare();
                MainWindow.TheMainWindow.TalnerelMessage("[UploadFileToCloudbinImpl] Upload to cloudbin bailed out.");
                MainWindow.TheMainWindow.PopToast(Resources.Lbl_UploadToCloudbin, Resources.Lbl_Failed);
            }
        }

        /// <summary>
        /// Checks run on the calling thread and the request runs in a task. The category of
        /// remoteDevice picks between the computer API and the Dropbox API.
        /// </summary>
        public void UploadFileToRemoteDevice(
            ItemComputer remoteDevice, Item uploadItem, Item targetFolderItem, string origTran)
        {
            if (!IsRightDeviceUploadSize(uploadItem.Filesize))
            {
                return;
            }
            // A pending item shows a wait message instead of starting a second transfer.
            if (MainWindow.TheMainWindow.TheDataSourceComponent.HasThisPendingItem(uploadItem))
            {
                MessageBox.Show(Resources.Lbl_PleaseWaitTxn, Resources.Lbl_PocketCloud);
                return;
            }
            // The size and pending checks run before this null check.
            if (targetFolderItem == null) return;
            MainWindow.TheMainWindow.TalnerelMessage("[UploadFileToRemoteDevice] Preparing to upload: " 
                + uploadItem.Pathname + " to " + targetFolderItem.Pathname);
            Task.Factory.StartNew(() =>
            {
                // Shown for every request; the failure branch clears it again.
                ShowPrepare();
                int txnId = 0;
                int result = -1;
                // Computers and Dropbox are two separate tests; any other category leaves result
                // at -1 and ends in the failure branch.
                if (remoteDevice.Category == ItemCategory.COMPUTER)
                {
                    string toPathname = "";
                    // When the drop target is a file, the upload goes to that file's containing
                    // folder.
                    if (targetFolderItem.IsFile)
                    {
                        toPathname = targetFolderItem.PathnameOnly;
                    }
                    else
                    {
                        toPathname = targetFolderItem.Pathname;
                    }
                    // The device receives only the destination folder; the file keeps its name
                    // there.
                    result = MainWindow.TheMainWindow.TheAetherControlComponent.UploadFile(
                        targetFolderItem.ComputerId, uploadItem.Pathname, toPathname, false, out txnId);
                }
                if (remoteDevice.Category == ItemCategory.DROPBOX)
                {
                    string toPathname = "";
                    if (targetFolderItem.IsFile)
                    {
                        // Dropbox paths use "/" and include the file name. The computer API takes
                        // only the destination folder.
                        toPathname = targetFolderItem.PathnameOnly + "/" + uploadItem.Filename;
                    }
                    else
                    {
                        // Example: folder path /Docs and file name a.txt give /Docs/a.txt.
                        toPathname = targetFolderItem.Pathname + "/" + uploadItem.Filename;
                    }
                    result = MainWindow.TheMainWindow.TheAetherControlComponent.UploadFileToDropbox(
                        MainWindow.TheMainWindow.TheMiscellStuff.DropBoxUniqueId, uploadItem.Pathname, toPathname, out txnId);
                }
                if (result == 0)
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[UploadFileToRemoteDevice] call accepted with txn id " + txnId);
                    // Both branches register the same upload activity with Launch3_UpdateFolder,
                    // so the target folder refreshes when it completes.
                    if (remoteDevice.Category == ItemCategory.DROPBOX)
                    {
                        MainWindow.TheMainWindow.TheDataSourceComponent.AddUploadItem(txnId.ToString(), uploadItem.Title,
                        MainWindow.TheMainWindow.TheDataSourceComponent.GetThisComputer(), remoteDevice,
                        ItemActivity.TransferType.Upload, uploadItem, targetFolderItem, ItemActivity.LaunchType.Launch3_UpdateFolder, 
                        "", origTran);
                    }
                    else
                    {
                        MainWindow.TheMainWindow.TheDataSourceComponent.AddUploadItem(txnId.ToString(), uploadItem.Title,
                        MainWindow.TheMainWindow.TheDataSourceComponent.GetThisComputer(), remoteDevice,
                        ItemActivity.TransferType.Upload, uploadItem, targetFolderItem, ItemActivity.LaunchType.Launch3_UpdateFolder, 
                        "", origTran);
                    }
                    // Refreshed once the activity exists, for both categories.
                    RefreshActionBar();
                }
                else
                {
                    // A failure clears the status and is logged; no toast or box is shown.
                    ClearPrepare();
                    MainWindow.TheMainWindow.TalnerelMessage("[UploadFileToRemoteDevice] Failed to upload.");
                }
                    
            });
        }


        /// <summary>
        /// Only the device upload limit is checked before the task; this route makes no
        /// pending-transaction check.
        /// </summary>
        private void CompanionTransfer(ItemComputer srcDevice, Item droppedItem, ItemComputer targetDevice, Item targetFolder, bool isCut)
        {
            if (!IsRightDeviceUploadSize(droppedItem.Filesize))
            {
                return;
            }
            Task.Factory.StartNew(() => { CompanionTransferImpl(srcDevice, droppedItem, targetDevice, targetFolder, isCut); });
        }
        /// <summary>
        /// Runs in a task. The destination path is built first, then the target's category picks
        /// between Dropbox and a device-to-device request.
        /// </summary>
        private void CompanionTransferImpl(ItemComputer srcDevice, Item droppedItem, ItemComputer targetDevice, Item targetFolder, bool isCut)
        {
            try
            {
                int txnId = -1;
                int result = -1;
                string toDest;
                bool isFolder;
                // The destination path is built the same way for files and folders, with "\\"
                // separators. Only isFolder differs.
                if (droppedItem.IsFile)
                {
                    if (targetFolder.IsFile)
                    {
                        toDest = targetFolder.PathnameOnly + "\\" + droppedItem.Filename;
                    }
                    else
                    {
                        // Example: target folder D:\Work and file a.txt give D:\Work\a.txt.
                        toDest = targetFolder.Pathname + "\\" + droppedItem.Filename;
                    }
                    isFolder = false;
                }
                else
                {
                    if (targetFolder.IsFile)
                    {
                        toDest = targetFolder.PathnameOnly + "\\" + droppedItem.Filename;
                    }
                    else
                    {
                        toDest = targetFolder.Pathname + "\\" + droppedItem.Filename;
                    }
                    isFolder = true;
                }

                // Dropbox targets go through AddToDropbox. Folders are rejected there because only
                // single files are supported.
                if (targetDevice.Category == ItemCategory.DROPBOX)
                {
                    if (droppedItem.Category == ItemCategory.FOLDER)
                    {
                        MainWindow.TheMainWindow.TalnerelMessage("[CompanionTransferImpl] Companion to Dropbox transfer for a folder not supported.");
                        MainWindow.TheMainWindow.PopToast(Resources.Lbl_TransferFolderToDropbox, Resources.lbl_NotSupported);
                        
                    } else {
                        // AddToDropbox repeats the cloud size, pending and login checks on this
                        // task's thread and starts its own task; atRoot false puts the file under
                        // targetFolder.
                        AddToDropbox(droppedItem, targetFolder, false, isCut);
                        // A cut is finished once the transfer is queued. The clipboard is cleared
                        // and every Ex window's action bar is redrawn.
                        if (SelectedCutItem != null) { SelectedCutItem = null; RefreshAllExWindow(); }
                    }
                }
                else
                {
                    // Transfers from Dropbox to a computer are rejected before any request is
                    // made.
                    if (srcDevice.Category == ItemCategory.DROPBOX && targetDevice.Category != ItemCategory.DROPBOX)
                    {
                        MainWindow.TheMainWindow.TalnerelMessage("[CompanionTransferImpl] Dropbox To Companion: Not Supported");
                        MainWindow.TheMainWindow.PopToast(Resources.Lbl_DropboxToRemote, Resources.lbl_NotSupported);
                        return;
                    }
                    ShowPrepare();
                    MainWindow.TheMainWindow.PopToast(Resources.Lbl_TransferToRemote, droppedItem.TitleEllipse + " to " + targetDevice.TitleEllipse);
                    // The target device and destination come before the source device and path in
                    // this call.
                    result = MainWindow.TheMainWindow.TheAetherControlComponent.CompanionTransfer(
                    targetDevice.Id, toDest, srcDevice.Id, droppedItem.Pathname, isFolder, out txnId);
                    if (result == 0)
                    {
                        MainWindow.TheMainWindow.TalnerelMessage("[CompanionTransferImpl] Companion transfer call accepted with txn id " + txnId);
                        ItemActivity.TransferType transferType = ItemActivity.TransferType.CompanionTransferCopy;
                        // A cut becomes a move transfer. Otherwise the transfer is a copy.
                        if (isCut) { transferType = ItemActivity.TransferType.CompanionTransferMove; }
                        // Registered through AddDownloadItem with the source and target devices
                        // and the target folder, using Launch3_UpdateFolder.
                        MainWindow.TheMainWindow.TheDataSourceComponent.AddDownloadItem(txnId.ToString(), droppedItem.Title, srcDevice,
                            targetDevice, transferType, droppedItem, targetFolder, 
                            ItemActivity.LaunchType.Launch3_UpdateFolder, ItemActivity.PreviewDownloadType.Download0_Silent, null, null);
                        if (SelectedCutItem != null) { SelectedCutItem = null; RefreshAllExWindow(); }
                    }
                    else
                    {
                        ClearPrepare();
                        MainWindow.TheMainWindow.TalnerelMessage("[CompanionTransferImpl] Failed to obtain a txn id.");
                        MainWindow.TheMainWindow.PopToast(Resources.Lbl_TransferToRemote, Resources.Lbl_Failed);
                    }
                }

            }
            catch (Exception e)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?CompanionTransferImpl] " + e.Message);
            }
        }
        /// <summary>
        /// The item is the paste target and the clipboard supplies the source. Device ids decide
        /// between a transfer across devices and a copy or move on one device.
        /// </summary>
        private void HandlePaste(Item targetFolderItem)
        {
            // With nothing on the clipboard, paste does nothing. Copy takes precedence when both
            // are somehow set.
            if (SelectedCopyItem == null && SelectedCutItem == null)
            {
                return;
            }
            Item srcItem = SelectedCopyItem;
            if (srcItem == null) { srcItem = SelectedCutItem; }

            // Both devices are looked up by id; if either is missing, the paste ends without a
            // message.
            ItemComputer srcDevice = MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(srcItem.ComputerId);
            ItemComputer targetDevice = MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(targetFolderItem.ComputerId);
            if (srcDevice == null || targetDevice == null) return;

            // Pastes across devices become companion transfers, with cut carried as a move. Pastes
            // on the same device use copy or move.
            if (srcDevice.Id != targetDevice.Id)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[HandlePaste] Companion to companion file transfer in progress (1)...");
                // The move flag comes straight from SelectedCutItem being set.
                CompanionTransfer(srcDevice, srcItem, targetDevice, targetFolderItem, (SelectedCutItem != null));
            }
            else {
                if (srcItem.Category == ItemCategory.FOLDER)
                {
                    // A folder cannot be pasted into itself or its descendants; a sibling whose
                    // name merely begins with the folder's name is not one of them.
                    string srcPath = srcItem.Pathname.TrimEnd('\\', '/');
                    // Example: source D:\A blocks the targets D:\A and D:\A\B but allows D:\AB.
                    if (targetFolderItem.Pathname == srcPath || targetFolderItem.Pathname.StartsWith(srcPath + "\\") || targetFolderItem.Pathname.StartsWith(srcPath + "/"))
                    {
                        string message = "Invalid copy paste operation.  Parent cannot be copied inside child folder.\r\n";
                        message += "Parent: " + srcItem.Pathname +"\r\n";
                        message += "Child : " + targetFolderItem.Pathname;
                        MainWindow.TheMainWindow.TalnerelMessage("[HandlePaste] " + message);
                        System.Windows.MessageBox.Show(Resources.Err_InvalidCopyPaste, Resources.Lbl_PocketCloud);
                        return;
                    }
                }
                if (SelectedCopyItem != null)
                {
                    CopyFileToFolder(SelectedCopyItem, targetFolderItem);
                }
                if (SelectedCutItem != null)
                {
                    MoveFileToFolder(SelectedCutItem, targetFolderItem);
                }
            }
        }
  
        /// <summary>
        /// Copies within one device. The displayed computer's category, not the items' own devices,
        /// decides between the Dropbox and computer APIs, and the target listing is refreshed
        /// afterwards.
        /// </summary>
        private void CopyFileToFolder(Item srcItem, Item targetItem)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[CopyFileToFolder] Preparing to copy: "
                        + srcItem.Pathname + " to " + targetItem.Pathname);
                    int err = -1;
                    // Copying into the folder that already holds the item is treated as done.
                    if (srcItem.PathnameOnly == targetItem.Pathname)
                    {
                        RefreshActionBar();
                        return;//both are the same folder
                    }
                    // The toast announcing the copy is shown before the request, so it appears
                    // even if the request then fails.
                    MainWindow.TheMainWindow.PopToast(
                        (srcItem.Category == ItemCategory.FILE) ? Resources.Lbl_CopyFile : Resources.Lbl_CopyFolder, 
                        srcItem.TitleEllipse + " to " + targetItem.TitleEllipse);
                    

                    // Which API is used depends on the displayed computer's category, not on the
                    // item's device.
                    if (IsDropBox())
                    {
                        // Dropbox needs the full destination path: the target folder plus the
                        // source's FilenameOnly, joined with "/".
                        string newPath = targetItem.Pathname + "/" + srcItem.FilenameOnly;
                        err = MainWindow.TheMainWindow.TheAetherControlComponent.DropboxCopy(
                            srcItem.ComputerId, srcItem.Pathname, newPath);
                    }
                    // A cloud bin display matches neither test, so err stays -1 and the failure
                    // toast is shown.
                    if (IsRemoteComputer())
                    {
                        err = MainWindow.TheMainWindow.TheAetherControlComponent.CopyFile(
                        srcItem.ComputerId, srcItem.Pathname, targetItem.ComputerId, targetItem.Pathname);
                    }
                    // Only an accepted request looks up the target computer and refreshes its
                    // listing.
                    if (err == 0)
                    {
                        MainWindow.TheMainWindow.TalnerelMessage("[CopyFileToFolder] CopyFile call accepted");
                        ItemComputer tComputer = null;
                        if (IsDropBox())
                        {
                            tComputer = MainWindow.TheMainWindow.TheDataSourceComponent.MyComputerList.FindDropBoxComputer();
                        }
                        if (IsRemoteComputer())
                        {
                            tComputer = MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(targetItem.ComputerId);
                        }
                        // The target listing is cleared and paging is reset to 0 so the device
                        // returns the full updated contents. Nothing is fetched if the folder was
                        // never listed.
                        DataSourceCommon<Item> targetFolderContents = tComputer.GetFileFolderList(targetItem);
                        if (targetFolderContents != null)
                        {
                            targetFolderContents.Collection.RemoveAll();
                            targetItem.FetchedCount = 0;
                            MainWindow.TheMainWindow.TheAetherControlComponent.AetherGetFileFoldersFromDevice(tComputer, targetItem, targetItem.Pathname);
                        }
                        // The action bars refresh whether or not the target listing was cached.
                        RefreshActionBar();
                    }
                    else 
                    {
                        MainWindow.TheMainWindow.TalnerelMessage("[CopyFileToFolder] CopyFile call not accepted");
                        MainWindow.TheMainWindow.PopToast(
                        (srcItem.Category == ItemCategory.FILE) ? Resources.Lbl_CopyFile : Resources.Lbl_CopyFolder,
                        Resources.Lbl_Failed);
                    }
                }
                catch (Exception e)
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[?CopyFileToFolder] " + e.Message);
                }
            });
        }
        /// <summary>
        /// Refreshes every open Ex browser showing the same computer as this one, each on its own
        /// dispatcher.
        /// </summary>
        public void RefreshActionBar() {
            
            // Iterates the open Ex windows on the calling thread and queues each window's update
            // on its own dispatcher. Only windows whose displayed computer has this instance's id
            // are touched.
            foreach (FileBrowserWindowEx fileBrowserWindowEx in MainWindow.TheMainWindow.MyMainWindowComputer.OpenedFileBrowsers)
            {
                if (fileBrowserWindowEx.FileBrowserUtil.DisplayedComputer.Id == m_DisplayedComputer.Id)
                {
                    fileBrowserWindowEx.Dispatcher.BeginInvoke(new Action(() => { 
                        // The file selection is cleared first, so the rebuilt bar describes the
                        // selected tree folder.
                        fileBrowserWindowEx.ClearFileFolderSelectItem();
                        fileBrowserWindowEx.DisplayActionBar(fileBrowserWindowEx.CurrentSelectedTreeItem, true);
                        }));
                }
            }
        }
        private void RefreshAllExWindow()
        {
            // No computer filter here, because the clipboard is shared by every window.
            foreach (FileBrowserWindowEx fileBrowserWindowEx in MainWindow.TheMainWindow.MyMainWindowComputer.OpenedFileBrowsers)
            {
                fileBrowserWindowEx.Dispatcher.BeginInvoke(new Action(() => { 
                    fileBrowserWindowEx.DisplayActionBar(fileBrowserWindowEx.CurrentSelectedTreeItem, true);
                }));
            }
        }

        /// <summary>
        /// Moves within one device. It makes the same API choice and target refresh as
        /// CopyFileToFolder and also drops the moved item from the source computer's cached
        /// listings.
        /// </summary>
        private void MoveFileToFolder(Item srcItem, Item targetItem)
        {
            Task.Factory.StartNew(() =>
            {
                    MainWindow.TheMainWindow.TalnerelMessage("[MoveFileToFolder] Preparing to move: " + srcItem.Pathname + " to " + targetItem.Pathname);
                    int err = -1;
                    // A move into the item's own folder only clears the cut state.
                    if (srcItem.PathnameOnly == targetItem.Pathname)
                    {
                        SelectedCutItem = null;
                        RefreshAllExWindow();
                        return;//both are the same folder
                    }
                    MainWindow.TheMainWindow.PopToast(
                        (srcItem.Category == ItemCategory.FILE) ? Resources.Lbl_MoveFile : Resources.Lbl_MoveFolder,
                        srcItem.TitleEllipse + " to " + targetItem.TitleEllipse);
                    if (IsDropBox())
                    {
                        // Dropbox takes the move as a rename to the target folder plus the source
                        // Filename, joined with "/".
                        string newPath = targetItem.Pathname + "/" + srcItem.Filename;
                        // On Dropbox a move is a rename to the new path.
                        err = MainWindow.TheMainWindow.TheAetherControlComponent.DropboxRename(
                            targetItem.ComputerId, srcItem.Pathname, newPath);
                    }
                    if (IsRemoteComputer())
                    {
                        // Computer moves name the source and target devices and paths, in the same
                        // order as CopyFile.
                        err = MainWindow.TheMainWindow.TheAetherControlComponent.MoveFile(
                        srcItem.ComputerId, srcItem.Pathname, targetItem.ComputerId, targetItem.Pathname);
                    }
                    if (err == 0)
                    {
                        MainWindow.TheMainWindow.TalnerelMessage("[MoveFileToFolder] MoveFile call accepted");
                        ItemComputer tComputer = null;
                        if (IsDropBox())
                        {
                            tComputer = MainWindow.TheMainWindow.TheDataSourceComponent.MyComputerList.FindDropBoxComputer();
                        }
                        if (IsRemoteComputer())
                        {
                            tComputer = MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(targetItem.ComputerId);
                        }
                        // The cut is done once the move is accepted, so every Ex window's action
                        // bar is redrawn without a paste target.
                        if (SelectedCutItem != null)
                        {
                            SelectedCutItem = null;
                            RefreshAllExWindow();
                        }
                        // The target listing is cleared and re-requested from a fetched count of
                        // 0, as in CopyFileToFolder.
                        DataSourceCommon<Item> targetFolderContents = tComputer.GetFileFolderList(targetItem);
                        if (targetFolderContents != null)
                        {
                            targetFolderContents.Collection.RemoveAll();
                            targetItem.FetchedCount = 0;
                            MainWindow.TheMainWindow.TheAetherControlComponent.AetherGetFileFoldersFromDevice(tComputer, targetItem, targetItem.Pathname);
                        }
                        // The variable is reused for the source computer, whose cached listings
                        // may still hold the moved item.
                        tComputer = MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(srcItem.ComputerId);
                        // Removes the moved item from the first cached listing that holds its
                        // path, then ends the task. Later listings are not searched.
                        foreach (DataSourceCommon<Item> fileFoldersAtLevelList in tComputer.BrowsingHistory.Values)
                        {
                            foreach (Item item in fileFoldersAtLevelList.Collection)
                            {
                                if (item.Pathname == srcItem.Pathname)
                                {
                                    fileFoldersAtLevelList.Collection.Remove(item);
                                    tComputer.FileFoldersOperationChangedToBrowsingHistory(item);
                                    // Returning right after Remove also means the enumeration
                                    // never advances over the collection it just changed.
                                    return;
                                }
                            }
                        }
                    }
                    else
                    {
                        MainWindow.TheMainWindow.TalnerelMessage("[MoveFileToFolder] MoveFile call not accepted");
                        MainWindow.TheMainWindow.PopToast(
                        (srcItem.Category == ItemCategory.FILE) ? Resources.Lbl_MoveFile : Resources.Lbl_MoveFolder,
                        Resources.Lbl_Failed);
                    }
            });
        }

        /// <summary>
        /// The delete runs in a task with no confirmation step here; DeleteFileImpl reports
        /// failures itself.
        /// </summary>
        public void DeleteFileOnDemand(Item item)
        {
            Task.Factory.StartNew(() =>
            {
                DeleteFileImpl(item);
            });
        }
        private void DeleteFileImpl(Item item)
        {
            int err = -1;
            // An item is deleted through the Dropbox API only when the displayed computer is
            // Dropbox.
            if (IsDropBox())
            {
                err = MainWindow.TheMainWindow.TheAetherControlComponent.DropboxDeleteFile(item);
            }
            else
            {
                // Computer deletes address the item's own device id and path.
                err = MainWindow.TheMainWindow.TheAetherControlComponent.DeleteFile(item.ComputerId, item.Pathname);
            }
            string errorMessage = string.Empty;
            // Success leaves errorMessage empty, so no box is shown at the end.
            if (err == 0)
            {
                // Dropbox refetches the visited folder. Computers remove the item locally and
                // relabel the cached list without a round trip.
                if (IsDropBox())
                {
                    DeleteRefrActionBar(item);

                    // The Dropbox listing refreshed is the visited folder, where the deleted item
                    // was shown.
                    ItemComputer tComputer = MainWindow.TheMainWindow.TheDataSourceComponent.MyComputerList.FindDropBoxComputer();
                    Item visitedFolder = m_DisplayedComputer.GetVisitedFolder();
                    DataSourceCommon<Item> targetFolderContents = tComputer.GetFileFolderList(visitedFolder);
                    if (targetFolderContents != null)
                    {
                        targetFolderContents.Collection.RemoveAll();
                        visitedFolder.FetchedCount = 0;
                        MainWindow.TheMainWindow.TheAetherControlComponent.AetherGetFileFoldersFromDevice(tComputer, visitedFolder, visitedFolder.Pathname);
                    }

                }
                else
                {
                    DeleteRefrActionBar(item);
                    // The item is removed from the current collection in place, without waiting
                    // for a new listing.
                    ItemCollection<Item> list = m_DisplayedComputer.GetCurrentFileFolderCollection();
                    list.Remove(item);

                    Item visitedFolder = m_DisplayedComputer.GetVisitedFolder();
                    DataSourceCommon<Item> targetFolderContents = m_DisplayedComputer.GetFileFolderList(visitedFolder);
                    m_DisplayedComputer.AnnexFileFolderLabel(targetFolderContents);
                    try
                    {
                        // null is passed as the changed item; any exception here is only reported.
                        m_DisplayedComputer.FileFoldersOperationChangedToBrowsingHistory(null);
                        MainWindow.TheMainWindow.TalnerelMessage("[DeleteFileImpl] DeleteFile: " + item.Pathname + " sucessfully");
                    }
                    catch (Exception e)
                    {
                        MainWindow.TheMainWindow.TalnerelMessage("[DeleteFileImpl] DeleteFile" + e.Message);
                    }
                }
            }
            else if (err == (int)FileExploreErrorStatus.FILEEXPLORE_ERR_ACCESS_DENIED)
            {
                errorMessage = Resources.Err_DeleteFileAccessDenied;
            }
            else if (err == (int)FileExploreErrorStatus.FILEEXPLORE_ERR_PATH_INVALID)
            {
                // An invalid path and an invalid parameter both map to the not-found message.
                errorMessage = Resources.Err_DeleteFileNotFound;
            }
            else if (err == (int)FileExploreErrorStatus.FILEEXPLORE_ERR_PARAMETER_INVALID)
            {
                errorMessage = Resources.Err_DeleteFileNotFound;
            }
            else
            {
                // Any other code, including the -1 left when no API was called, gives the generic
                // failure message.
                errorMessage = Resources.Err_DeleteFileFailed;
            }

            // Only failure codes set a message, which is then logged and shown in a box.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                MainWindow.TheMainWindow.TalnerelMessage("[+]DeleteFile: " + item.Pathname + " " + errorMessage);
                MessageBox.Show(errorMessage, Resources.Lbl_PocketCloud);
            }
        }
        private void DeleteRefrActionBar(Item item) {
            // Deleting the item on the clipboard clears both copy and cut, so a later paste cannot
            // reference it.
            if (FileBrowserUtil.SelectedCutItem == item || FileBrowserUtil.SelectedCopyItem == item)
            {
                FileBrowserUtil.SelectedCutItem = null;
                FileBrowserUtil.SelectedCopyItem = null;
            }
            // The action bars are refreshed whether or not the clipboard held the item.
            RefreshActionBar();
        }

        /// <summary>
        /// Checks run in order: cloud size limit, pending transaction, then the rule against
        /// Dropbox sources; only after all of them pass does the task start.
        /// </summary>
        public void AddToCloud(Item file)
        {
            if (!IsRightCloudUploadSize(file.Filesize))
            {
                return;
            }
            if (MainWindow.TheMainWindow.TheDataSourceComponent.HasThisPendingItem(file))
            {
                MessageBox.Show(Resources.Lbl_PleaseWaitTxn, Resources.Lbl_PocketCloud);
                return;
            }
            //Transfer From Dropbox loaded to cloudbin not supported.
            ItemComputer fromDevice = MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(file.ComputerId);
            // Cloud bin transfers from a Dropbox item are rejected before any request is made.
            if (fromDevice != null && fromDevice.Category == ItemCategory.DROPBOX)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[AddToCloud] Transfer from Dropbox to Cloudbin not supported.");
                MainWindow.TheMainWindow.PopToast(Resources.Lbl_DropboxToCloudbin, Resources.lbl_NotSupported);
                return;
            }
            // The cloud bin and the source computer are looked up again inside the task.
            Task.Factory.StartNew(() => { AddToCloudImpl(file); });
        }
        private void AddToCloudImpl(Item file)
        {
            int txnId = -1;
            int result = -1;
            ItemComputer cloudbin = MainWindow.TheMainWindow.TheDataSourceComponent.GetCloudBin();
            // A missing cloud bin or source computer ends the task silently, before the prepare
            // status is shown.
            if (cloudbin == null) return;
            ItemComputer fromComputer = MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(file.ComputerId);
            if (fromComputer == null) return;
            ShowPrepare();
            result = MainWindow.TheMainWindow.TheAetherControlComponent.AddtoCloudbinTransfer(
                file.ComputerId, file.Pathname, out txnId);
            if (result == 0)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[AddToCloudImpl] Cloudbin transfer call accepted with txn id " + txnId);
                // Registered with RemoteUploadToCloudbin from the source computer to the cloud
                // bin.
                ItemActivity.TransferType transferType = ItemActivity.TransferType.RemoteUploadToCloudbin;
                MainWindow.TheMainWindow.TheDataSourceComponent.AddDownloadItem(txnId.ToString(), file.Title, fromComputer,
                        cloudbin, transferType, file, null, ItemActivity.LaunchType.Launch3_UpdateFolder, 
                        ItemActivity.PreviewDownloadType.Download0_Silent, null, null);
            }
            else
            {
                ClearPrepare();
                MainWindow.TheMainWindow.TalnerelMessage("[AddToCloudImpl] Failed to obtain a txn id.");
                MainWindow.TheMainWindow.PopToast(Resources.Lbl_AddToCloud, Resources.Lbl_Failed);
            }
        }

        /// <summary>
        /// Uses the cloud limit, not the device limit. A missing login or account id opens the
        /// login flow and drops this request, so the user repeats the action after signing in.
        /// </summary>
        public void AddToDropbox(Item file, Item targetFolder, bool atRoot, bool isCut)
        {
            if (!IsRightCloudUploadSize(file.Filesize))
            {
                return;
            }
            if (MainWindow.TheMainWindow.TheDataSourceComponent.HasThisPendingItem(file))
            {
                MessageBox.Show(Resources.Lbl_PleaseWaitTxn, Resources.Lbl_PocketCloud);
                return;
            }
            // Without a Dropbox login or id, the login flow starts instead of the transfer.
            if (!MainWindow.TheMainWindow.TheMiscellStuff.DropBoxLoggedIn ||
                string.IsNullOrEmpty(MainWindow.TheMainWindow.TheMiscellStuff.DropBoxUniqueId))
            {
                // The login flow is started on the calling thread and this request ends here.
                MainWindow.TheMainWindow.MyMainWindowComputer.DropboxLogin();
                return;
            }
            Task.Factory.StartNew(() => { AddToDropboxImpl(file, targetFolder,atRoot, isCut); });
        }
        private void AddToDropboxImpl(Item file, Item targetFolder, bool atRoot, bool isCut)
        {
            try
            {
                int txnId = -1;
                int result = -1;

                // Without a Dropbox computer in the data source, the task ends silently.
                ItemComputer dropbox = MainWindow.TheMainWindow.TheDataSourceComponent.GetDropbox();
                if (dropbox == null) return;
                // Login state is checked again inside the task, because it may have changed since
                // the request was queued.
                if (!MainWindow.TheMainWindow.TheMiscellStuff.DropBoxLoggedIn ||
                    string.IsNullOrEmpty(MainWindow.TheMainWindow.TheMiscellStuff.DropBoxUniqueId))
                {
                    MainWindow.TheMainWindow.MyMainWindowComputer.DropboxLogin();
                    return;
                }
                string dropboxUniqueId = MainWindow.TheMainWindow.TheMiscellStuff.DropBoxUniqueId;
                if (string.IsNullOrEmpty(dropboxUniqueId)) return;
                // The local folder behind file.LocalPath() has to exist, since that path is passed
                // to the transfer request.
                if (!file.VerifyLocalFolder())
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[AddToDropboxImpl] Failed to create local directory : " + file.LocalPath());
                    return;
                }

                string fromDeviceId = file.ComputerId;
                string localPath = file.LocalPath();
                // Starts as "/", so the atRoot branch only appends the title.
                string toDropboxPath = "/";
                // With no target folder given, the current Dropbox navigation folder is used. The
                // transfer is dropped if none exists yet.
                if (targetFolder == null)
                {
                    // The root folders are requested first, then the current navigation folder is
                    // read from the Dropbox computer.
                    MainWindow.TheMainWindow.TheAetherControlComponent.AetherGetRootFoldersFromDropbox(dropbox);
                    targetFolder = dropbox.GetCurrentNavigationFolder();
                    if (targetFolder == null)
                    {
                        MainWindow.TheMainWindow.TalnerelMessage("[AddToDropboxImpl] Failed to determine target folder. Navigate to a Dropbox folder first.");
                        return;
                    }
                }
                // atRoot puts the file directly under "/", for example "/report.pdf". Otherwise
                // the file goes under the target folder's path.
                if (atRoot)
                {
                    toDropboxPath += file.Title;
                }
                else
                {
                    // Example: target folder /Docs and title a.txt give /Docs/a.txt.
                    toDropboxPath = targetFolder.Pathname + "/" + file.Title;
                }
                ShowPrepare();

                MainWindow.TheMainWindow.PopToast(Resources.Lbl_AddToDropbox, file.Title);

                // The request carries the account id, the source device and path, the local path
                // and the Dropbox destination.
                result = MainWindow.TheMainWindow.TheAetherControlComponent.AddtoDropboxTransfer(
                    dropboxUniqueId, fromDeviceId, file.Pathname, localPath, toDropboxPath, out txnId);
                if (result == 0)
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[AddToDropboxImpl] Add to Dropbox call accepted with txn id " + txnId);
                    ItemActivity.TransferType transferType = ItemActivity.TransferType.Upload;
                    // A cut becomes a move; every other request is registered as an upload.
                    if (isCut) { transferType = ItemActivity.TransferType.CompanionTransferMove; }
                    ItemComputer fromComputer = MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(file.ComputerId);
                    MainWindow.TheMainWindow.TheDataSourceComponent.AddDownloadItem(txnId.ToString(), file.Title, fromComputer,
                           dropbox, transferType, file, targetFolder, ItemActivity.LaunchType.Launch3_UpdateFolder, 
                           ItemActivity.PreviewDownloadType.Download0_Silent, null, null);
                }
                else
                {
                    ClearPrepare();
                    MainWindow.TheMainWindow.TalnerelMessage("[AddToDropboxImpl] Failed to obtain a txn id.");
                    MainWindow.TheMainWindow.PopToast(Resources.Lbl_AddToDropbox, Resources.Lbl_Failed);
                    
                }
            }catch(Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?AddToDropboxImpl] " + ex.Message);
            }
        }
        /// <summary>
        /// This route makes no size, pending or login check; the request starts at once in a task.
        /// </summary>
        public void ShareToCloudBin(Item file)
        {
            Task.Factory.StartNew(() => { ShareToCloudBinImpl(file); });
        }
        public void ShareToCloudBinImpl(Item file)
        {
            ISharedFileRequest sharedFileRequest = new ISharedFileRequest();
            // Unlike UploadFileToCloudbinImpl, the key here ends with the item's ComputerId, not
            // the item id.
            string companionKey = MiscellStuff.UserEmailDisplay + "$" + file.ComputerId;
            sharedFileRequest.CompanionKey = companionKey;
            sharedFileRequest.FileDate = file.ModificationDate.ToString("yyyy-MM-dd hh:mm:ss");
            sharedFileRequest.FileSize = file.Filesize;
            sharedFileRequest.FileType = IFileType.FILETYPE_FILE;
            // ImageIndex is cast to int for the request's icon index.
            sharedFileRequest.IconIndex = (int)file.ImageIndex;
            sharedFileRequest.Index = 0;
            sharedFileRequest.OnCloud = true;
            // Share paths use "/" separators, so Windows backslashes are converted.
            sharedFileRequest.Path = file.Pathname.Replace("\\", "/");
            ISharedLinkRecord sharedLinkRecord; int txnId = 0;
            // sharedLinkRecord is read only when the result is 0.
            int result = MainWindow.TheMainWindow.TheAetherControlComponent.Share(sharedFileRequest, out sharedLinkRecord, out txnId);
            if (result == 0)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[ShareToCloudBinImpl] Call accepted with txn id: " + txnId);
                MainWindow.TheMainWindow.TalnerelMessage("[ShareToCloudBinImpl] SharedLink information: Code " + sharedLinkRecord.Code
                    + ", Message " + sharedLinkRecord.Message + ", Url " + sharedLinkRecord.Url);
            }
            else
            {
                MainWindow.TheMainWindow.TalnerelMessage("[ShareToCloudBinImpl] failure." + result);
                MainWindow.TheMainWindow.PopToast(Resources.Lbl_ShareToCloudbin, Resources.Lbl_Failed);
            }
        }
        public void ShareFromPC(Item file)
        {
            Task.Factory.StartNew(() => { ShareFromPcImpl(file); });
        }
        public void ShareFromPcImpl(Item file)
        {
            ISharedFileRequest sharedFileRequest = new ISharedFileRequest();
            string companionKey = MiscellStuff.UserEmailDisplay + "$" + file.ComputerId;
            sharedFileRequest.CompanionKey = companionKey;
            sharedFileRequest.FileDate = file.ModificationDate.ToString("yyyy-MM-dd hh:mm:ss");
            sharedFileRequest.FileSize = file.Filesize;
            sharedFileRequest.FileType = IFileType.FILETYPE_FILE;
            sharedFileRequest.IconIndex = (int)file.ImageIndex;
            sharedFileRequest.Index = 0;
            // This differs from ShareToCloudBinImpl only in OnCloud = false and the failure toast.
            sharedFileRequest.OnCloud = false;
            sharedFileRequest.Path = file.Pathname.Replace("\\", "/");
            ISharedLinkRecord sharedLinkRecord; int txnId = 0;
            int result = MainWindow.TheMainWindow.TheAetherControlComponent.Share(sharedFileRequest, out sharedLinkRecord, out txnId);
            if (result == 0)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[ShareFromPcImpl] Call accepted with txn id: " + txnId);
                MainWindow.TheMainWindow.TalnerelMessage("[ShareFromPcImpl] SharedLink information: Code " + sharedLinkRecord.Code
                    + ", Message " + sharedLinkRecord.Message + ", Url " + sharedLinkRecord.Url);
            }
            else
            {
                // On failure this method only shows the toast; nothing is logged.
                MainWindow.TheMainWindow.PopToast(Resources.Lbl_ShareFromPC, Resources.Lbl_Failed);
            }
        }
        /// <summary>
        /// Replaced by every rename or new-folder dialog, so it holds the last one created.
        /// </summary>
        public InputBox inputbox;
        /// <summary>
        /// The dialog runs modally on the calling thread; the request runs in a task once a name is
        /// confirmed.
        /// </summary>
        private void RenameFileImpl(Window window, Item file)
        {
            // The dialog starts with the current name without its folder.
            inputbox = new InputBox(file.FilenameOnly);
            inputbox.MyTitle.Text = Resources.Lbl_LowerRename;
            inputbox.Owner = window;
            // The dialog result must be true. A cancelled or closed dialog does nothing.
            if (inputbox.ShowDialog() == true)
            {
                string newFileName = inputbox.NewName;
                string oldPathName = file.Pathname;
                // The new path keeps the old folder and replaces only the name.
                string newPathName = file.PathnameOnly + "\\" + newFileName;

                Task.Factory.StartNew(() =>
                {
                    int err = -1;
                    if (IsDropBox())
                    {
                        // Dropbox paths need "/" separators.
                        newPathName = newPathName.Replace("\\", "/");
                        // Example: PathnameOnly /Docs and new name b.txt are joined above as
                        // /Docs\b.txt and sent to Dropbox as /Docs/b.txt.
                        err = MainWindow.TheMainWindow.TheAetherControlComponent.DropboxRename(file.ComputerId, oldPathName, newPathName);
                    }
                    // A cloud bin display matches neither test, so err stays -1 and the
                    // unknown-error message is shown.
                    if (IsRemoteComputer())
                    {
                        err = MainWindow.TheMainWindow.TheAetherControlComponent.RenameFile(file.ComputerId, oldPathName, newPathName);
                    }
                    if (err == 0)
                    {
                        // The item is updated locally only after the device accepts the rename,
                        // and then history listeners are notified.
                        file.Title = newFileName;
                        file.Filename = newFileName;
                        file.Pathname = newPathName;
                        // The renamed item itself is passed so browsing history can update its
                        // entry.
                        m_DisplayedComputer.FileFoldersOperationChangedToBrowsingHistory(file);

                    }
                    else
                    {
                        string message = null;
                        // Rename error codes: 2 means invalid path, 3 access denied, 5 record not
                        // found, 8 invalid parameter.
                        switch (err)
                        {
                            case (int)FileExploreErrorStatus.FILEEXPLORE_ERR_PATH_INVALID:
                                message = Resources.Err_RenamePathInvalid;
                                break;
                            case (int)FileExploreErrorStatus.FILEEXPLORE_ERR_ACCESS_DENIED:
                                message = Resources.Err_RenameAccessDenied;
                                break;
                            case (int)FileExploreErrorStatus.FILEEXPLORE_ERR_FILERECORD_NOTFOUND:
                                message = Resources.Err_RenameFileRecordNotFound;
                                break;
                            case (int)FileExploreErrorStatus.FILEEXPLORE_ERR_PARAMETER_INVALID:
                                message = Resources.Err_RenameParameterInvalid;
                                break;
                            default:
                                message = Resources.Err_RenameUnknownError;
                                break;
                        }
                        MessageBox.Show(message, Resources.Lbl_PocketCloud);
                    }
                });
            }
        }

        /// <summary>
        /// The dialog owner is the browser window that is set; a search or login instance does
        /// nothing.
        /// </summary>
        public void RenameFile(Item file)
        {
            if (m_FileBrowserWindow != null)
            {
                RenameFileImpl(m_FileBrowserWindow, file);
            }
            if (m_FileBrowserWindowEx != null)
            {
                RenameFileImpl(m_FileBrowserWindowEx, file);
            }
        }
        /// <summary>
        /// This route makes no size or pending check. The local folder is verified inside the task
        /// before the download is requested.
        /// </summary>
        public void DownloadSharedFile(ItemShare file)
        {
            Task.Factory.StartNew(() =>
            {
                if (!file.VerifyLocalFolder())
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[DownloadSharedFile] Failed to create local directory : " + file.LocalPath());
                    return;
                }
                DownloadSharedFileImpl(file);
            });
        }
        /// <summary>
        /// Copies the share item's fields, including its Url, into a file record and asks for that
        /// record to be written to the item's local path.
        /// </summary>
        private void DownloadSharedFileImpl(ItemShare file)
        {
            IFileRecord fileRecord = new IFileRecord();
            fileRecord.CompanionKey = file.CompanionKey;
            fileRecord.ContentFtype = file.ContentFtype;
            fileRecord.FileDate = file.ModificationDateDisplay;
            fileRecord.FileSize = file.Filesize;
            fileRecord.FileState = file.FileState;
            fileRecord.FileType = file.FileType;
            fileRecord.IsPublicFile = file.IsPublicFile;
            fileRecord.OnCloud = file.OnCloud;
            fileRecord.Path = file.Pathname;
            fileRecord.Url = file.Url;
            int txnId = 0;
            // The local path comes from the share item itself.
            int result = MainWindow.TheMainWindow.TheAetherControlComponent.DownloadLinkedFile(fileRecord, file.LocalPath(), out txnId);
            if (result == 0)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[DownloadSharedFileImpl] Call accepted with txn id " + txnId);
                // Registered as a silent download from the cloud bin to this computer that
                // launches nothing on completion.
                MainWindow.TheMainWindow.TheDataSourceComponent.AddDownloadItem(txnId.ToString(), file.Title, 
                    MainWindow.TheMainWindow.TheDataSourceComponent.GetCloudBin(),
                    MainWindow.TheMainWindow.TheDataSourceComponent.GetThisComputer(), ItemActivity.TransferType.Download,
                    file, null, ItemActivity.LaunchType.Launch0_NoLaunch, ItemActivity.PreviewDownloadType.Download0_Silent, null, null);
            }
            else
            {
                MainWindow.TheMainWindow.TalnerelMessage("[DownloadSharedFileImpl] Call got no txn id.");
                MainWindow.TheMainWindow.PopToast(Resources.Lbl_DownloadSharedFile, Resources.Lbl_Failed);
            }
        }
        public void UnShareFile(ItemShare file)
        {
            Task.Factory.StartNew(() => { UnShareFileImpl(file); });
        }
        /// <summary>
        /// On success the share is removed from the share list and GetCloudBinStorageTask is
        /// called. Only the Unshare call and what follows it are inside the try.
        /// </summary>
        public void UnShareFileImpl(ItemShare file)
        {
            ISharedFileRequest sharedFileRequest = new ISharedFileRequest();
            sharedFileRequest.CompanionKey = file.CompanionKey;
            sharedFileRequest.FileDate = file.ModificationDateDisplay;
            sharedFileRequest.FileSize = file.Filesize;
            // The stored file type is cast directly to IFileType.
            sharedFileRequest.FileType = (IFileType)file.FileType;
            sharedFileRequest.OnCloud = file.OnCloud;
            sharedFileRequest.Path = file.Pathname;
            try
            {
                int result = MainWindow.TheMainWindow.TheAetherControlComponent.Unshare(sharedFileRequest);
                if (result == 0)
                {
                    MainWindow.TheMainWindow.TheDataSourceComponent.RemoveShareItem(file);
                    MainWindow.TheMainWindow.GetCloudBinStorageTask();
                    MainWindow.TheMainWindow.TalnerelMessage("[UnShareFileImpl] call ");
                }
                else
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[UnShareFileImpl] call failed.");
                    MainWindow.TheMainWindow.PopToast(Resources.Lbl_UnshareFile, Resources.Lbl_Failed);
                }
            }
            catch (Exception e)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?UnShareFileImpl] " + e.Message);
            }
        }

        /// <summary>
        /// The item is the parent folder; the dialog owner is the browser window that is set.
        /// </summary>
        private void CreateFolder(Item file)
        {
            if (m_FileBrowserWindow != null)
            {
                CreateFolderImpl(m_FileBrowserWindow, file);
            }
            if (m_FileBrowserWindowEx != null)
            {
                CreateFolderImpl(m_FileBrowserWindowEx, file);
            }
        }
        /// <summary>
        /// These checks use the displayed computer, not the item's own device.
        /// </summary>
        public bool IsDropBox() { return m_DisplayedComputer.Category == ItemCategory.DROPBOX; }
        public bool IsCloudBin() { return m_DisplayedComputer.Category == ItemCategory.CLOUBIN; }
        public bool IsRemoteComputer() { return m_DisplayedComputer.Category == ItemCategory.COMPUTER; }

        /// <summary>
        /// Shows a modal name dialog on the calling thread, then sends the create request in a
        /// task. An accepted request clears and re-lists the parent folder if it was cached.
        /// </summary>
        private void CreateFolderImpl(Window window, Item file)
        {
            inputbox = new InputBox("");
            inputbox.MyTitle.Text = Resources.Lbl_SetUpFolder;
            inputbox.Owner = window;
            if (inputbox.ShowDialog() == true)
            {
                // The folder path passed to the computer API ends in a trailing separator.
                string filePath = file.Pathname + "\\";
                // Read once after the dialog closes; the task uses this captured value.
                string fileName = inputbox.NewName;

                Task.Factory.StartNew(() =>
                {
                    int err = -1;
                    if (IsDropBox())
                    {
                        // Dropbox takes the account id, the parent path with a suffix, and the
                        // name as separate arguments.
                        err = MainWindow.TheMainWindow.TheAetherControlComponent.DropboxCreateFolder(
                            MainWindow.TheMainWindow.TheMiscellStuff.DropBoxUniqueId, file.Pathname + "//", fileName);
                    }
                    else
                    {

                        // Computers take the device id, the parent path ending in a separator, and
                        // the name.
                        err = MainWindow.TheMainWindow.TheAetherControlComponent.CreateFolder(
                        file.ComputerId, filePath, fileName);
                    }
                    if (err == 0)
                    {
                        ItemComputer tComputer = null;
                        if (IsDropBox())
                        {
                            tComputer = MainWindow.TheMainWindow.TheDataSourceComponent.MyComputerList.FindDropBoxComputer();
                        }
                        else
                        {
                            tComputer = MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(file.ComputerId);
                        }
                        // The target computer is found by category, as in CopyFileToFolder: the
                        // Dropbox computer or the item's own device.
                        DataSourceCommon<Item> targetFolderContents = tComputer.GetFileFolderList(file);
                        if (targetFolderContents != null)
                        {
                            targetFolderContents.Collection.RemoveAll();
                            file.FetchedCount = 0;
                            MainWindow.TheMainWindow.TheAetherControlComponent.AetherGetFileFoldersFromDevice(tComputer, file, file.Pathname);
                            // The action bars refresh only when the parent listing was cached and
                            // re-requested.
                            RefreshActionBar();
                        }
                    }
                    else
                    {
                        // Code 13 means the folder already exists.
                        if ((int)FileExploreErrorStatus.FILEEXPLORE_ERR_DIRECTORY_EXIST == err)
                        {
                            MessageBox.Show(Resources.Err_CreateFolderExist, Resources.Lbl_PocketCloud);
                        }
                        else
                        {
                            MessageBox.Show(Resources.Err_CreateFolderFailed, Resources.Lbl_PocketCloud);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// A local copy opens at once, without the modification check that HandleDoubleClickFile
        /// makes; otherwise the file is downloaded in preview mode.
        /// </summary>
        private void PreviewFile(Item item)
        {
            if (!item.Exists())
            {
                MainWindow.TheMainWindow.TalnerelMessage("[PreviewFile] Supposedly not on harddisk. downloading...");
                // Preview mode makes the activity announce itself and attaches PreviewFileReady,
                // which opens the file when it is ready.
                DownloadFileOnDemand(item, true, null,"PreviewFile");
            }
            else
            {
                RefreshActionBar();
                // The action bars refresh before the file opens.
                Utils.LaunchExe("explorer.exe", item.LocalPath());
            }
        }
        /// <summary>
        /// Attached by DownloadFileOnDemand in preview mode; the sender is the ItemActivity that
        /// became ready.
        /// </summary>
        private void PreviewFileReady(object sender, PropertyChangedEventArgs e)
        {
            ItemActivity act = sender as ItemActivity;
            // The handler unsubscribes on its first call, so a preview opens at most once per
            // activity.
            act.ItemActivityPreviewReady -= new PropertyChangedEventHandler(PreviewFileReady);
            if(act != null)
            {
                // The file opens only if it exists locally by the time the event fires.
                Item preview = act.TransferItem;
                if (preview.Exists())
                {
                    Utils.LaunchExe("explorer.exe", preview.LocalPath());
                }
            }
        }

        /// <summary>
        /// Maps the action names to operations; an unknown name does nothing. The item means
        /// different things per action: the paste target, the parent of a new folder, and nothing
        /// for upload, which uses the visited folder.
        /// </summary>
        public void HandleFileAction(string actionType, Item item)
        {
            switch (actionType)
            {
                // Preview either downloads a missing file in preview mode or opens the local copy.
                case "MyPreview":
                    PreviewFile(item);
                    break;
                // Copy and cut exclude each other. Both are static, so they act as one clipboard
                // shared by every browser window.
                case "MyCopy":
                    SelectedCopyItem = item;
                    SelectedCutItem = null;
                    break;
                case "MyCut":
                    SelectedCutItem = item;
                    SelectedCopyItem = null;
                    break;
                // Paste uses the item as the destination folder.
                case "MyPaste":
                    HandlePaste(item);
                    break;
                // Each transfer action runs its own checks; this switch only routes.
                case "MyAddToCloud":
                    AddToCloud(item);
                    break;
                // The context-menu route always targets the Dropbox root and never moves.
                case "MyAddToDropbox":
                    AddToDropbox(item, null, true, false);
                    break;
                case "MyRename":
                    RenameFile(item);
                    break;
                // Download passes no origTran and logs HandleFileAction as its caller.
                case "MyDownload":
                    DownloadFileOnDemand(item, false, null, "HandleFileAction");
                    break;
                case "MyDelete":
                    DeleteFileOnDemand(item);
                    break;
                case "MyShareFromPC":
                    ShareFromPC(item);
                    break;
                case "MyUpload":
                    HandleUploadfile();
                    break;
                // New folder uses the item as the parent.
                case "MyNewFolder":
                    CreateFolder(item);
                    break;
            }
        }

        /// <summary>
        /// Raises the window, optionally reloads its contents, then shows it either centered for
        /// the large view or beside the main window with the triangle.
        /// </summary>
        public void DisplayViewUtil(Window fileExplorer, bool updateContents, bool forLargeView)
        {
            try
            {
                // The navigation popup is hidden before the window is raised.
                CloseNavigationFolder();
                // Switching Topmost on and off brings the window to the front without leaving it
                // pinned above others.
                fileExplorer.Topmost = true;
                fileExplorer.Topmost = false;
                // Reset on every call, so the side is decided afresh from the main window's
                // current position.
                m_RightView = true;

                // The triangle is hidden before repositioning; only the side view shows it again.
                TheBlackTriangle.VisibleNone();
                // The progress bar is recomputed before the reload, so a reopened window does not
                // show a stale value.
                if (updateContents)
                {

                    m_UploadProgressValue = -1;
                    if (DisplayedComputer != null) 
                    {
                        Item visitedFolder = m_DisplayedComputer.GetVisitedFolder();
                        if (visitedFolder != null)
                        {
                            m_UploadProgressValue = GetCumulativeProgressValue(visitedFolder);
                        }
                    }
                    UpdateFolderProgress(m_UploadProgressValue);

                    // A cloud bin only gets its title here; its list comes from the share-list
                    // path.
                    if (DisplayedComputer != null && DisplayedComputer.Category == ItemCategory.CLOUBIN)
                    {
                        if (m_FileBrowserWindow != null)
                        {
                            m_FileBrowserWindow.MyComputerName.Text = DisplayedComputer.TitleClean;
                        }
                    }
                    else
                    {
                        DisplayComputerFileExplore("");
                    }
                }
                
                if (forLargeView)
                {
                    // The large view is centered and shows no triangle.
                    fileExplorer.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    fileExplorer.Show();
                }
                else
                {
                    // The left-side check below only runs while the main window's Left is inside
                    // the primary screen's working width; a main window further right keeps the
                    // right-hand placement.
                    fileExplorer.WindowStartupLocation = WindowStartupLocation.Manual;
                    //For side view
                    if (MainWindow.TheMainWindow.Left < System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width)
                    {
                        // The panel goes on the left when the main window's right edge plus 30
                        // scaled units would pass the primary screen's working width. Example:
                        // Left 1500 + Width 400 + 30 = 1930 > 1920, so it goes left.
                        if (MainWindow.TheMainWindow.Left + MainWindow.TheMainWindow.Width + Utils.DpiFactor * 30 >
                            System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width)
                        {
                            m_RightView = false;
                        }
                    }
                    // The panel's top matches the main window's top. Example for the right side:
                    // main Left 100, Width 400 and DpiFactor 1 give panel Left 100 + 400 + 15 =
                    // 515.
                    fileExplorer.Top = MainWindow.TheMainWindow.Top;
                    if (m_RightView)
                    {
                        // There is a 15-unit (DPI-scaled) gap between the main window and the side
                        // panel on either side.
                        fileExplorer.Left = MainWindow.TheMainWindow.Left + MainWindow.TheMainWindow.Width + Utils.DpiFactor * 15;
                    }
                    else
                    {
                        // Example: main Left 1500, panel Width 300 and DpiFactor 1 give panel Left
                        // 1500 - 300 - 15 = 1185.
                        fileExplorer.Left = MainWindow.TheMainWindow.Left - fileExplorer.Width - Utils.DpiFactor * 15;
                    }
                    fileExplorer.Show();
                    if (m_RightView)
                    {
                        // The triangle sits just outside the panel edge that faces the main
                        // window.
                        m_BlackTriangle.Left = GetBlackParentLeft() - m_BlackTriangle.Width;
                        m_BlackTriangle.VisibleRight();
                    }
                    else
                    {
                        // On the left side the triangle sits at the panel's right edge. Example:
                        // panel Left 1185 and Width 300 put it at 1485.
                        m_BlackTriangle.Left = GetBlackParentLeft() + GetBlackParent().Width;
                        m_BlackTriangle.VisibleLeft();
                    }
                    // Shown after its side and position are set.
                    m_BlackTriangle.Show();
                }

            }
            catch (Exception e)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?FileBrowserUtil.DisplayViewUtil]" + e.Message);
            }
        }

        /// <summary>
        /// Updates the header of whichever browser window is set. Images come from
        /// m_DisplayedComputer, while the level test and the title come from the computer argument.
        /// </summary>
        public void DisplayComputerLogo(ItemComputer computer)
        {
            StackPanel compLogoStackPanel = null;
            System.Windows.Controls.Image myImageLogo = null;
            System.Windows.Controls.Image myImageBack = null;
            Button myBackNavigateBack = null;
            TextBlock myFolderName = null;
            Button uploadButton = null;

            // Both window kinds expose the same header controls; only FileBrowserWindow supplies
            // an upload button.
            if (m_FileBrowserWindow != null)
            {
                compLogoStackPanel = m_FileBrowserWindow.MyComputerLogo;
                myImageLogo = m_FileBrowserWindow.MyImageLogo;
                myImageBack = m_FileBrowserWindow.MyImageBack;
                myBackNavigateBack = m_FileBrowserWindow.MyBackNavigateBack;
                myFolderName = m_FileBrowserWindow.MyFolderName;
                uploadButton = m_FileBrowserWindow.MyUploadButton;
            }
            if (m_FileBrowserWindowEx != null)
            {
                compLogoStackPanel = m_FileBrowserWindowEx.MyComputerLogo;
                myImageLogo = m_FileBrowserWindowEx.MyImageLogo;
                myImageBack = m_FileBrowserWindowEx.MyImageBack;
                myBackNavigateBack = m_FileBrowserWindowEx.MyBackNavigateBack;
                myFolderName = m_FileBrowserWindowEx.MyFolderName;
            }

            // Only FileBrowserWindow has an upload button, so uploadButton stays null for the Ex
            // window.
            if (compLogoStackPanel == null || myBackNavigateBack == null || myFolderName == null) return;

            // At computer level the logo panel replaces the back button; below it, the back button
            // and the folder title are shown.
            if (computer.IsAtComputerLevel())
            {
                compLogoStackPanel.Visibility = Visibility.Visible;                
                myImageLogo.Source = m_DisplayedComputer.Image;
                myImageBack.Source = m_DisplayedComputer.ImageBack;
                myBackNavigateBack.Visibility = System.Windows.Visibility.Collapsed;
                myFolderName.Text = computer.Title;
                if (uploadButton != null) {
                    // At computer level, upload is hidden for remote computers and shown for other
                    // kinds.
                    if (computer.Category == ItemCategory.COMPUTER)
                    {
                        uploadButton.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    else
                    {
                        uploadButton.Visibility = Visibility.Visible;
                    }
                }
            }
            else
            {
                compLogoStackPanel.Visibility = Visibility.Collapsed;
                myBackNavigateBack.Visibility = Visibility.Visible;
                // A null navigation folder leaves the previous folder name in place.
                Item visitedFolder = computer.GetCurrentNavigationFolder();
                if (visitedFolder != null)
                {
                    myFolderName.Text = visitedFolder.Title;
                }
                if (uploadButton != null)
                {
                    uploadButton.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Re-targeted on every call, so the popup lists folders of the computer shown now.
        /// </summary>
        public void ShowNavigationFolders(double x, double y)
        {
            m_NavigationFolder.InitNavigation(m_DisplayedComputer, this);
            m_NavigationFolder.DisplayNavigationView();
            m_NavigationFolder.DisplayView(x, y);
        }

        /// <summary>
        /// Same popup, set up for the search view instead of a computer.
        /// </summary>
        public void ShowSearchComputers(double x, double y)
        {
            m_NavigationFolder.InitNavigation(this);
            m_NavigationFolder.DisplayNavigationView();
            m_NavigationFolder.DisplayView(x, y);

        }
        public void PopulateNavigationBar()
        {
            m_NavigationFolder.PopulateComputerList();
        }

        public void CloseNavigationFolder()
        {
            m_NavigationFolder.Hide();
        }

        /// <summary>
        /// Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread. That is why the
        /// tick handler only dispatches work to the windows. The timer is created once per instance
        /// and ticks every 1000 ms.
        /// </summary>
        private void InitDisplayThread()
        {

            // Example: the first activity event creates the timer; later events find it already
            // set and only change the flags.
            if (m_Timer == null)
            {
                m_Timer = new Timer();
                m_Timer.Enabled = true;
                m_Timer.Elapsed += new ElapsedEventHandler(OnUpdateUIIfNeeded);
                m_Timer.Interval = 1000;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Each flag is handled on its own, so one tick can both
        /// rebind the list and update the progress bar.
        /// </summary>
        private void OnUpdateUIIfNeeded(object sender, System.Timers.ElapsedEventArgs e)
        {

            // The flag is read without the lock; a value set just after this check waits for the
            // next tick.
            if (m_UpdateFileFolderList)
            {
                // The flag is cleared before the update is queued. A request raised while the
                // update runs sets it again and is picked up on the next tick.
                lock (m_updateLock) { m_UpdateFileFolderList = false; }
                try
                {
                    // Each browser window rebinds on its own dispatcher with the computer
                    // displayed at that moment.
                    if (m_FileBrowserWindow != null)
                    {
                        m_FileBrowserWindow.Dispatcher.BeginInvoke(new Action(() => { UpdateGridViewItems(m_DisplayedComputer, "OnDemand");}));
                    }
                    if (m_FileBrowserWindowEx != null)
                    {
                        m_FileBrowserWindowEx.Dispatcher.BeginInvoke(new Action(() => { UpdateGridViewItems(m_DisplayedComputer, "OnDemand"); }));
                    }

                    if (m_SearchResultWindow != null)
                    {
                        // Dispatched to the window thread like the two list updates above it.
                        m_SearchResultWindow.Dispatcher.BeginInvoke(new Action(() => { m_SearchResultWindow.PopulateSearchListTxn(); }));
                    }
                }
                catch (Exception ex)
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[?OnUpdateUIIfNeeded] 1. " + ex.Message);
                }
            }

            if (m_UpdateUploadprogress)
            {
                // m_UploadProgressValue is read after the lock is released. It may already hold a
                // newer value set by SetUploadStatus, and that newer value is the one shown.
                lock (m_updateLock) { m_UpdateUploadprogress = false; }
                // UpdateFolderProgress dispatches to each window itself, so no dispatcher call is
                // needed here.
                UpdateFolderProgress(m_UploadProgressValue);
            }
        }
        /// <summary>
        /// Sends the value to each browser window's dispatcher. The value is captured per call, so
        /// a later change to m_UploadProgressValue does not affect an update already queued.
        /// </summary>
        private void UpdateFolderProgress(double progressValue) {
            try
            {
                if (m_FileBrowserWindow != null)
                {
                    m_FileBrowserWindow.Dispatcher.BeginInvoke(new Action(() => { UpdateFolderProgressQuick(progressValue); }));
                }
                if (m_FileBrowserWindowEx != null)
                {
                    m_FileBrowserWindowEx.Dispatcher.BeginInvoke(new Action(() => { UpdateFolderProgressEx(progressValue); }));
                }
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?OnUpdateUIIfNeeded] 2. " + ex.Message);
            }
        }
        /// <summary>
        /// Any negative value hides the bar. Zero or more shows it with that percentage.
        /// </summary>
        private void UpdateFolderProgressQuick(double progressValue)
        {
            if (m_FileBrowserWindow != null)
            {
                // Example: 0 shows an empty bar, 42.5 shows 42.5, and -1 hides the bar.
                if (0 <= progressValue)
                {
                    m_FileBrowserWindow.MyProgressbarUpload.Visibility = System.Windows.Visibility.Visible;
                    m_FileBrowserWindow.MyProgressbarUploadX.Value = progressValue;
                }
                else
                {
                    m_FileBrowserWindow.MyProgressbarUpload.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// Reads the bar's value from the first browser window that is set, or returns -1 without
        /// one.
        /// </summary>
        private double GetCurrentProgressValue() {
            if (m_FileBrowserWindow != null)
            {
                return m_FileBrowserWindow.MyProgressbarUploadX.Value;
            }
            if (m_FileBrowserWindowEx != null)
            {
                return m_FileBrowserWindowEx.MyProgressbarUploadX.Value;
            }
            return -1;
        }
        /// <summary>
        /// Ex-window counterpart of UpdateFolderProgressQuick with the same sign rule.
        /// </summary>
        private void UpdateFolderProgressEx(double progressValue)
        {
            if (m_FileBrowserWindowEx != null)
            {
                if (0 <= progressValue)
                {
                    m_FileBrowserWindowEx.MyProgressbarUpload.Visibility = System.Windows.Visibility.Visible;
                    m_FileBrowserWindowEx.MyProgressbarUploadX.Value = progressValue;
                }
                else
                {
                    m_FileBrowserWindowEx.MyProgressbarUpload.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Adds the displayed computer's title and queues the parsing on each window that is set.
        /// Example: a property name txn=42 and title PC1 give "AhaActivity|txn=42|PC1", so the
        /// parser finds a "|" after the id.
        /// </summary>
        private void UpdateActivityProgress(string property) {
            // The title becomes text after the id, so it never ends up inside the parsed
            // transaction id.
            property = property + "|" + DisplayedComputer.Title;
            if (m_FileBrowserWindow != null)
            {
                m_FileBrowserWindow.Dispatcher.BeginInvoke(
                    new Action(() => { UpdateActivityProgressImpl(property); }));
            }
            if (m_FileBrowserWindowEx != null)
            {
                m_FileBrowserWindowEx.Dispatcher.BeginInvoke(
                    new Action(() => { UpdateActivityProgressImpl(property); }));
            }
            if (m_SearchResultWindow != null)
            {
                m_SearchResultWindow.Dispatcher.BeginInvoke(
                    new Action(() => { UpdateActivityProgressImpl(property); }));
            }
        }
        /// <summary>
        /// Handles only the activity named in the event text: it copies that activity's status onto
        /// its item, sets folder progress for a visible matching upload, and flags a list rebind
        /// when the listed or searched item matches.
        /// </summary>
        private void UpdateActivityProgressImplOld(string property) {
            lock (m_updateLock) { 
                m_UpdateFileFolderList = false;
                m_UploadProgressValue = -1;
                m_UpdateUploadprogress = false;
            }
            string txnMarker = "txn=";
            string txnId = "";
            int txnIndex = property.IndexOf(txnMarker);
            if(0 < txnIndex)
            {
                int endIndex = property.IndexOf("|", txnIndex);
                if(endIndex < txnIndex)
                {
                    endIndex = property.Length;
                }
                txnId = property.Substring(txnIndex + txnMarker.Length, endIndex - txnIndex - txnMarker.Length);
            }

            // No id or an unknown activity ends this method before any flag is raised.
            if (string.IsNullOrEmpty(txnId)) return;
            ItemActivity activity = MainWindow.TheMainWindow.TheDataSourceComponent.GetActivity(txnId);
            if (activity == null) return;

            Item uploadFile = activity.TransferItem;
            if (uploadFile == null) return;
            uploadFile.CopyTxnStatus(activity);
            bool bShowProgress = false;
            Item targetFolder = null;
            // The three target tests mirror those in UpdateActivityProgressImpl, applied to this
            // one activity.
            if (activity.IsOfUploadType())
            {
                if (activity.TransferTargetComputer.Category == ItemCategory.CLOUBIN && DisplayedComputer.Category == ItemCategory.CLOUBIN)
                {
                    if (m_FileBrowserWindow != null && m_FileBrowserWindow.IsVisible)
                    {
                        bShowProgress = true;
                    }
                }
                if (activity.TransferTargetComputer.Category == ItemCategory.DROPBOX && DisplayedComputer.Category == ItemCategory.DROPBOX)
                {
                    if ((m_FileBrowserWindow != null && m_FileBrowserWindow.IsVisible)
                        || (m_FileBrowserWindowEx != null && m_FileBrowserWindowEx.IsVisible))
                    {
                        Item visitedFolder = m_DisplayedComputer.GetVisitedFolder();
                        if (visitedFolder != null && activity.TransferItemFolder.Id == visitedFolder.Id)
                        {
                            bShowProgress = true;
                            targetFolder = visitedFolder;
                        }
                    }
                }
                if (activity.TransferTargetComputer.Category == ItemCategory.COMPUTER && DisplayedComputer.Category == ItemCategory.COMPUTER
                    && activity.TransferTargetComputer.Id == DisplayedComputer.Id)
                {
                    if ((m_FileBrowserWindow != null && m_FileBrowserWindow.IsVisible)
                        || (m_FileBrowserWindowEx != null && m_FileBrowserWindowEx.IsVisible))
                    {
                        Item visitedFolder = m_DisplayedComputer.GetVisitedFolder();
                        if (visitedFolder != null && activity.TransferItemFolder.Id == visitedFolder.Id)
                        {
                            bShowProgress = true;
                            targetFolder = visitedFolder;
                        }
                    }
                }
                if (bShowProgress)
                {
                    SetUploadStatus(activity, targetFolder);
                }
            }
            bool bUpdateUI = false;
            if (DisplayedComputer != null && 
                DisplayedComputer.Category == ItemCategory.COMPUTER || DisplayedComputer.Category == ItemCategory.DROPBOX)
            {
                Item listedFile = m_DisplayedComputer.GetItemByIdFromDisplayedList(activity.TransferItem.Id);
                if (listedFile != null)
                {
                    bUpdateUI = true;
                    listedFile.CopyTxnStatus(activity);
                }
                if (m_SearchResultWindow != null && m_SearchResultWindow.Visibility == Visibility.Visible)
                {
                    string dictionaryKey = Utils.KeyOfSearch("no-need", "", MainWindow.TheMainWindow.QueryText);
                    Item resultFile = DisplayedComputer.GetSearchItem(dictionaryKey, activity.TransferItem.Id);
                    if (resultFile != null)
                    {
                        bUpdateUI = true;
                        resultFile.CopyTxnStatus(activity);
                    }
                }
            }
            if (bUpdateUI)
            {
                lock (m_updateLock) { m_UpdateFileFolderList = true; }
            }
            // The timer is created on first use, as in UpdateActivityProgressImpl.
            InitDisplayThread();
        }

        private void UpdateActivityProgressImpl(string property)
        {
            try
            {
                // Resets the pending UI flags first, so nothing from an earlier event is replayed.
                // The code below sets only what this event calls for.
                lock (m_updateLock)
                {
                    m_UpdateFileFolderList = false;
                    m_UploadProgressValue = -1;
                    m_UpdateUploadprogress = false;
                }
                string txnMarker = "txn=";
                string txnId = "";
                // Pulls the activity id out of the event text. For "AhaActivity|txn=42|Title" this
                // gives "42". A "txn=" at index 0 is not matched. Callers always prefix
                // "AhaActivity|", so that case does not come up here.
                int txnIndex = property.IndexOf(txnMarker);
                if (0 < txnIndex)
                {
                    int endIndex = property.IndexOf("|", txnIndex);
                    // IndexOf returns -1 when no "|" follows the id. -1 is less than txnIndex,
                    // so the id then runs to the end of the string.
                    if (endIndex < txnIndex)
                    {
                        endIndex = property.Length;
                    }
                    txnId = property.Substring(txnIndex + txnMarker.Length, endIndex - txnIndex - txnMarker.Length);
                }
                // GetActivity receives "" when no id was found. The loops below run whether or not
                // an activity was found.
                ItemActivity activity = MainWindow.TheMainWindow.TheDataSourceComponent.GetActivity(txnId);
                // An empty id or an unknown activity skips this block.
                if (activity != null)
                {
                    // Only uploads that have left the pending state are handled here. The item
                    // takes its final transfer status, and the folder bar is recomputed, which
                    // usually hides it.
                    if (activity.IsOfUploadType() && !activity.IsOfPendingStatus())
                    {
                        // A null transfer item is skipped, but the folder progress below still
                        // runs.
                        if (activity.TransferItem != null)
                        {
                            activity.TransferItem.CopyTxnStatus(activity);
                        }
                        Item visitedFolder = m_DisplayedComputer.GetVisitedFolder();
                        if (visitedFolder != null && activity.TransferItemFolder.Id == visitedFolder.Id)
                        {
                            // The activity is no longer pending, so SetUploadStatus queues -1
                            // here; the loop below may then replace it with the sum of uploads
                            // still pending into this folder.
                            SetUploadStatus(activity, visitedFolder);
                        }
                    }
                }
                // Declared outside the loop; the break on the first match means a true value is
                // never carried into another iteration.
                bool bShowProgress = false;
                Item targetFolder = null;
                // Shows progress for the first pending upload that targets what this window is
                // displaying. The break stops after one match, because SetUploadStatus already
                // sums every pending upload into the folder.
                foreach (ItemActivity thisActivity in MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection)
                {
                    // Only pending uploads count here; finished ones were handled above.
                    if (thisActivity.IsOfUploadType() && thisActivity.IsOfPendingStatus())
                    {
                        // For the cloud bin only visibility is checked. There is no folder match,
                        // so targetFolder stays null and GetCumulativeProgressValue returns -1 for
                        // it.
                        if (thisActivity.TransferTargetComputer.Category == ItemCategory.CLOUBIN && DisplayedComputer.Category == ItemCategory.CLOUBIN)
                        {
                            if (m_FileBrowserWindow != null && m_FileBrowserWindow.IsVisible)
                            {
                                bShowProgress = true;
                            }
                        }
                        if (thisActivity.TransferTargetComputer.Category == ItemCategory.DROPBOX && DisplayedComputer.Category == ItemCategory.DROPBOX)
                        {
                            if ((m_FileBrowserWindow != null && m_FileBrowserWindow.IsVisible)
                                || (m_FileBrowserWindowEx != null && m_FileBrowserWindowEx.IsVisible))
                            {
                                Item visitedFolder = m_DisplayedComputer.GetVisitedFolder();
                                if (visitedFolder != null && thisActivity.TransferItemFolder.Id == visitedFolder.Id)
                                {
                                    bShowProgress = true;
                                    targetFolder = visitedFolder;
                                }
                            }
                        }
                        // Remote computer uploads must target this exact computer, not only the
                        // same category. Dropbox has a single account, so category alone is enough
                        // there.
                        if (thisActivity.TransferTargetComputer.Category == ItemCategory.COMPUTER && DisplayedComputer.Category == ItemCategory.COMPUTER
                            && thisActivity.TransferTargetComputer.Id == DisplayedComputer.Id)
                        {
                            if ((m_FileBrowserWindow != null && m_FileBrowserWindow.IsVisible)
                                || (m_FileBrowserWindowEx != null && m_FileBrowserWindowEx.IsVisible))
                            {
                                Item visitedFolder = m_DisplayedComputer.GetVisitedFolder();
                                if (visitedFolder != null && thisActivity.TransferItemFolder.Id == visitedFolder.Id)
                                {
                                    bShowProgress = true;
                                    targetFolder = visitedFolder;
                                }
                            }
                        }
                        if (bShowProgress)
                        {
                            SetUploadStatus(thisActivity, targetFolder);
                            break;
                        }
                    }
                }
                bool bUpdateUI = false;
                if (!bUpdateUI)
                {
                    // Every activity goes through UpdateForThisActivity and the results are ORed,
                    // so one match anywhere flags a rebind.
                    foreach (ItemActivity thisActivity in MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection)
                    {
                        bUpdateUI |= UpdateForThisActivity(thisActivity, "for-loop");
                    }
                }
                if (bUpdateUI)
                {
                    lock (m_updateLock)
                    {
                        m_UpdateFileFolderList = true;
                    }
                }
                // Starts the one-second refresh timer on first use. Later calls do nothing because
                // the timer already exists.
                InitDisplayThread();
            }
            catch (Exception ex) 
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?UpdateActivityProgressImpl] " + ex.Message);
            }
        }
        /// <summary>
        /// Copies transfer status onto the matching item in the displayed list and onto the
        /// matching search result. Returns true if either was found. The titles must also match, so
        /// an id reused by a different file is not updated.
        /// </summary>
        private bool UpdateForThisActivity(ItemActivity activity, string fromwhere)
        {
            // A null activity updates nothing.
            if (activity == null) return false;
            bool bUpdateUI = false;
            Item listedFile = m_DisplayedComputer.GetItemByIdFromDisplayedList(activity.TransferItem.Id);
            if (listedFile != null && listedFile.Title == activity.TransferItem.Title)
            {
                bUpdateUI = true;
                listedFile.CopyTxnStatus(activity);
            }
            // The search key is built from the main window's current query text, so only results
            // of the current search are found.
            string dictionaryKey = Utils.KeyOfSearch("no-need", "", MainWindow.TheMainWindow.QueryText);
            // The search result is matched by id alone, without the title test used for the listed
            // item.
            Item resultFile = DisplayedComputer.GetSearchItem(dictionaryKey, activity.TransferItem.Id);
            if (resultFile != null)
            {
                bUpdateUI = true;
                resultFile.CopyTxnStatus(activity);
            }
            return bUpdateUI;
        }
        /// <summary>
        /// Only records the new value and raises a flag. The UI is updated later by the timer tick
        /// in OnUpdateUIIfNeeded, on the window's dispatcher.
        /// </summary>
        private void SetUploadStatus(ItemActivity activity, Item targetFolder)
        {
            lock (m_updateLock)
            {
                // A pending activity shows the folder's combined progress; any other status hides
                // the bar.
                if (activity.IsOfPendingStatus())
                {
                    m_UpdateUploadprogress = true;
                    // targetFolder may be null, as for the cloud bin; the value is then -1 and the
                    // bar stays hidden.
                    m_UploadProgressValue = GetCumulativeProgressValue(targetFolder);
                }
                else
                {
                    m_UpdateUploadprogress = true;
                    m_UploadProgressValue = -1;
                }
            }
        }
        /// <summary>
        /// A browser that has no computer yet is skipped, so it cannot stop the others from
        /// clearing.
        /// </summary>
        private void ClearUploadStatusAll(Item visitedFolder)
        {
            // Any exception is swallowed without a report, so PrepareFileFolders goes on to start
            // the fetch.
            try
            {
                // Only Ex windows showing the folder's computer are updated.
                foreach (FileBrowserWindowEx fileBrowserWindowEx in MainWindow.TheMainWindow.MyMainWindowComputer.OpenedFileBrowsers)
                {
                    if (fileBrowserWindowEx.FileBrowserUtil.DisplayedComputer != null && fileBrowserWindowEx.FileBrowserUtil.DisplayedComputer.Id == visitedFolder.ComputerId)
                    {
                        fileBrowserWindowEx.FileBrowserUtil.ClearUploadStatus(visitedFolder);
                    }
                }
                // The single FileBrowserWindow's util is recomputed whatever computer that window
                // shows.
                if (MainWindow.TheMainWindow.MyMainWindowComputer.TheFileBrowserWindow != null)
                {
                    MainWindow.TheMainWindow.MyMainWindowComputer.TheFileBrowserWindow.TheFileBrowserUtil.ClearUploadStatus(visitedFolder);
                }
            }catch {}
        }
        /// <summary>
        /// Recomputes rather than zeroing: the bar disappears only when no pending upload targets
        /// this folder.
        /// </summary>
        public void ClearUploadStatus(Item visitedFolder) {
            m_UploadProgressValue = GetCumulativeProgressValue(visitedFolder);
            UpdateFolderProgress(m_UploadProgressValue);
        }
        /// <summary>
        /// Returns the combined percentage of all pending uploads whose target folder is the given
        /// folder, or -1 if there are none. Callers treat any negative value as "hide the upload
        /// progress bar".
        /// </summary>
        private double GetCumulativeProgressValue(Item targetFolder)
        {
            // A null folder gives -1, which hides the bar.
            if (targetFolder == null) return -1;
            double retVal = -1;
            // The denominator starts at 1, not 0, so the division can never be by zero even when
            // nothing matches. That extra 1 stays in the total: 50 bytes done of a 200-byte upload
            // gives 50 / 201 * 100 ≈ 24.88, not 25.
            double totalDownloaded = 0;double totalToDownload = 1;
            bool foundPendingItem = false;
            // Example: uploads at 50 of 100 and 30 of 100 into the folder give 80 / 201 * 100,
            // about 39.8.
            foreach (ItemActivity activity in MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection)
            {
                if (activity.IsOfUploadType() && activity.IsOfPendingStatus())
                {
                    // Uploads without a target folder never count.
                    if (activity.TransferItemFolder != null && activity.TransferItemFolder.Id == targetFolder.Id)
                    {
                        totalDownloaded = totalDownloaded + activity.CurrentDownloaded;
                        totalToDownload = totalToDownload + activity.TotalToDownload;
                        foundPendingItem = true;
                    }
                }
            }
            // This is floating-point division, so it yields a value rather than throwing. The try
            // only matters if the fields being read throw.
            try { retVal = totalDownloaded / totalToDownload * 100; }
            catch { }
            // Without a pending upload into this folder the computed ratio is 0 / 1 = 0. Returning
            // it would show an empty bar, so -1 is returned instead.
            if(foundPendingItem)
            {
                return retVal;
            }
            return -1;
        }

        /// <summary>
        /// Turns a drop into an Item: Explorer file drops become items on this device, and drags
        /// from inside the app are resolved from JSON. Anything else, or any exception, gives null.
        /// </summary>
        public Item GetDroppedItem(DragEventArgs e)
        {
            try
            {
                
                // Explorer drops are tested first, so a drop carrying both formats is treated as a
                // local file.
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    // FileDrop data is an array of path strings.
                    System.Array files = (System.Array)e.Data.GetData(DataFormats.FileDrop);
                    // Only the first of several dropped files is taken. It becomes an item on this
                    // device.
                    string fileName = files.GetValue(0).ToString();
                    MainWindow.TheMainWindow.TalnerelMessage("Dropped from windows explore: " + fileName);
                    // A dropped folder makes FileInfo.Length throw, and the catch below turns that
                    // into a null result.
                    FileInfo fileInfo = new FileInfo(fileName);
                    Item uploadedFile = new Item(Utils.ThisDeviceId, Utils.ThisDeviceName, ItemCategory.FILE, fileInfo.Name, fileInfo.FullName,
                        (UInt64)fileInfo.Length, fileInfo.LastWriteTime, 0, 0);

                    return uploadedFile;
                }
                // Drags inside the app carry JSON naming the computer and item. The item is looked
                // up in that computer's current folder, and null is returned if it is not found.
                if (e.Data.GetDataPresent(DataFormats.StringFormat))
                {
                    string dropText = (string)e.Data.GetData(DataFormats.StringFormat);
                    DragFileObject dragFileObject = new DragFileObject();
                    object dropObject = dragFileObject;
                    // The JSON fills the object through the ref parameter; dragFileObject and
                    // dropObject refer to the same instance.
                    AppConfiguration.GetObjectFromJson(dropText, ref dropObject);
                    MainWindow.TheMainWindow.TalnerelMessage("Dropped " + dragFileObject.ComputerId + " : " + dragFileObject.ItemId + " - " + dragFileObject.FilePath);
                    ItemComputer fromComputer = MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(dragFileObject.ComputerId);
                    // An unknown computer id ends the drop with null.
                    if (fromComputer == null) return null;
                    return fromComputer.GetItemFromCurrentFolder(dragFileObject.ItemId);
                }
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage(ex.Message);
            }
            return null;
        }

        public void TransferItemFromTo(Item droppedItem, Item targetFolder)
        {
            // Items from this device are uploaded. Items from one device go to a folder on the
            // same device by copy, and items between devices go by companion transfer.
            if (droppedItem.ComputerId == Utils.ThisDeviceId)
            {
                //upload this computer to targetFolder
                ItemComputer toComputer = MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(targetFolder.ComputerId);
                // An unknown target computer ends the transfer without a message.
                if (toComputer == null) return;
                // Uploading to a remote computer's root folder is refused.
                if (toComputer.Category == ItemCategory.COMPUTER && toComputer.TheRootFolder.Id == targetFolder.Id)
                {
                    // The refusal only reaches TalnerelMessage; no dialog or toast is shown.
                    MainWindow.TheMainWindow.TalnerelMessage("Upload on root folder of remote device not allowed.");
                }
                else
                {
                    UploadFileToRemoteDevice(toComputer, droppedItem, targetFolder, null);
                }
            }
            else
            {
                // Same-device drags copy through CopyFileToFolder, which picks its API from the
                // displayed computer.
                if (droppedItem.ComputerId == targetFolder.ComputerId)
                {
                    // copy folder to folder.
                    CopyFileToFolder(droppedItem, targetFolder);
                }
                else
                {
                    MainWindow.TheMainWindow.TalnerelMessage("Companion to companion file transfer in progress (2)...");
                    ItemComputer fromComputer = MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(droppedItem.ComputerId);
                    ItemComputer targetComputer = MainWindow.TheMainWindow.TheDataSourceComponent.GetComputer(targetFolder.ComputerId);
                    // If either device is missing, the drop ends without a message.
                    if (fromComputer == null || targetComputer == null) return;
                    // Drag and drop always copies: isCut is false.
                    CompanionTransfer(fromComputer, droppedItem, targetComputer, targetFolder, false);
                }
            }
        }
    }
}
