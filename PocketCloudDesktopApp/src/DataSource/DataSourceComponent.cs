/*
 * Holds the GUI's data in one object: the computer tree (this device, remote machines, cloud bin,
 * Dropbox), the exposed-folder list, the transfer activity history and the share history, plus a
 * static icon cache shared by every instance. The constructor builds the computer, activity and
 * share lists, but the exposed-folder list stays null until LoadConfiguredFolderList or one of the
 * MyExposedFolders factory methods runs. Most queries scan one of these collections in order and
 * return the first match or a count. Structural changes to the computer and share lists, and
 * clearing activity history, are serialized on a private lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AetherServiceLib;
using PocketCloudDesktopApp.Miscellaneous;


namespace PocketCloudDesktopApp.DataSource
{
    /// <summary>
    /// This class acts as data source for the GUI.
    /// </summary>
    public class DataSourceComponent
    {
        #region Events

        /// <summary>
        /// Static, so subscribers hear about downloads from any instance; the sender is always null
        /// and the property name travels in the event args.
        /// </summary>
        public static event PropertyChangedEventHandler ImageDownloadCompleted;
        /// <summary>
        /// Copies nothing; raises the event only when at least one handler is attached, so a raise
        /// with no subscribers does nothing.
        /// </summary>
        protected static void OnPropertyChangedImageDownloadCompleted(String propertyName)
        {
            if (ImageDownloadCompleted != null)
            {
                ImageDownloadCompleted(null, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// A second static notification with the same null-sender shape, kept separate from
        /// ImageDownloadCompleted so handlers can be attached to each on its own.
        /// </summary>
        public static event PropertyChangedEventHandler ImageDownloadCompletedPostUI;
        protected static void OnPropertyChangedImageDownloadCompletedPostUI(String propertyName)
        {
            if (ImageDownloadCompletedPostUI != null)
            {
                ImageDownloadCompletedPostUI(null, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region Global Image
        /// <summary>
        /// Process-wide cache keyed by image index; it lives in a static field, so entries outlive
        /// any one DataSourceComponent and are shared by all of them.
        /// </summary>
        public static Dictionary<uint, ImageSource> ImageIcons => m_ImageIcons;
        private static Dictionary<uint, ImageSource> m_ImageIcons = new Dictionary<uint, ImageSource>();
        /// <summary>
        /// Returns null on a miss, unlike the Item overload, which always returns an image.
        /// </summary>
        public static ImageSource GetImage(uint imageIndex)
        {
            if (ImageIcons.Keys.Contains(imageIndex))
            {
                return ImageIcons[imageIndex];
            }
            return null;
        }
        /// <summary>
        /// Looks first in the cache by the item's ImageIndex; on a miss it falls back by category:
        /// folder icon for FOLDER, file icon for FILE, and a third packaged image for any other
        /// category. Each fallback call builds a new BitmapImage from the application's pack
        /// resources.
        /// </summary>
        public static ImageSource GetImage(Item item)
        {
            if (ImageIcons.Keys.Contains(item.ImageIndex))
            {
                return ImageIcons[item.ImageIndex];
            }
            if (item.Category == ItemCategory.FOLDER)
            {
                return new BitmapImage(new Uri(new Uri("pack://application:,,,/"), "Images/folder.png"));
            }
            else if (item.Category == ItemCategory.FILE)
            {
                return new BitmapImage(new Uri(new Uri("pack://application:,,,/"), "Images/files.png"));
            }
            return new BitmapImage(new Uri(new Uri("pack://application:,,,/"), "Images/lightred.png"));
        }
        /// <summary>
        /// First write wins: adding an index that is already cached is silently ignored, so
        /// replacing an image needs a different index.
        /// </summary>
        public static void AddImage(uint imageIndex, ImageSource image)
        {
            if (!ImageIcons.Keys.Contains(imageIndex))
            {
                ImageIcons.Add(imageIndex, image);
            }
        }
        public static bool HasImage(uint imageIndex)
        {
            return ImageIcons.Keys.Contains(imageIndex);
        }
        #endregion
        
        #region Computer List

        /// <summary>
        /// Computer tree shown in the tree panel; replaced wholesale by the MyComputerList setter.
        /// </summary>
        private DataSourceComputers m_myComputersList;

        /// <summary>
        /// Per-instance lock object, so it serializes only callers that go through this same
        /// DataSourceComponent.
        /// </summary>
        private object TheLock = new Object();

        /// <summary>
        /// Builds the computer, activity and share lists; the exposed-folder field is left null
        /// here.
        /// </summary>
        public DataSourceComponent()
        {
            m_myComputersList = new DataSourceComputers(true); // computer list in treepanel
            InitActivityHistory(); // in my folder
            InitShareHistory();  // in my folder

        }
        /// <summary>
        /// call this first to load file exposure list
        /// </summary>
        public void LoadConfiguredFolderList()
        {
            // Must run before ContainsFolder or SaveFolderList, which dereference
            // m_myExposedFolders.
            m_myExposedFolders = new DataSourceExposedFolders(true);
        }
        /// <summary>
        /// Complex fields in the GUI(Union of me and computer list) to this data source list
        /// </summary>
        public DataSourceComputers MyComputerList
        {
            get
            {
                return m_myComputersList;
            }
            set
            {
                m_myComputersList = value;
            }
        }
        /// <summary>
        /// Counts only entries with category COMPUTER, so this device, the cloud bin and Dropbox
        /// are excluded; for example, a tree holding this device, Dropbox and two remote machines
        /// gives 2.
        /// </summary>
        public int RemoteComputerCount
        {
            get
            {
                int count = 0;
                foreach (ItemComputer item in MyComputerList.Collection)
                {
                    if (item.Category == ItemCategory.COMPUTER)
                        ++count;
                }
                return count;
            }
        }

        /// <summary>
        /// Builds a fresh list of the computer entries whose search status is not NONE. A COMPUTER
        /// entry qualifies if it is wakeable or online; a DROPBOX entry only while the main window
        /// reports Dropbox as logged in. THISDEVICE and cloud-bin entries are never included.
        /// </summary>
        public DataSourceComputers GetSearchedComputers()
        {
            DataSourceComputers searchResult = new DataSourceComputers(false);
            foreach (ItemComputer item in m_myComputersList.Collection)
            {
                if (item.CurrentSearchStatus != SearchStatusType.NONE)
                {
                    if (item.Category == ItemCategory.COMPUTER)
                    {
                        if (item.IsWakable)    //show wakable machines
                        {
                            searchResult.Collection.Add(item);
                        }
                        else if (item.ComputerPresence == IPresenceState.USER_ONLINE)   //or machine is online
                        {
                            searchResult.Collection.Add(item);
                        }
                    }
                    else if (item.Category == ItemCategory.DROPBOX && MainWindow.TheMainWindow.TheMiscellStuff.DropBoxLoggedIn)
                    {
                        searchResult.Collection.Add(item);
                    }
                }
            }
            return searchResult;
        }

        /// <summary>
        /// Clears the whole tree under the lock; any exception from the clear is swallowed so
        /// repeated calls don't surface errors.
        /// </summary>
        public void RemoveAllComputers()
        {
            try
            {
                lock (TheLock) // operates only one at a time across the whole application
                {
                    MyComputerList.Collection.RemoveAll();                    
                }
            }
            catch // to avoid exception when called multiple times.
            {

            }
        }
        /// <summary>
        /// Collapses the per-computer options panel on every entry, skipping null slots.
        /// </summary>
        public void HideComputerSetting()
        {
            foreach (ItemComputer comp in MyComputerList.Collection)
            {
                if (comp != null)
                {
                    comp.OptionsWhenSelected = Visibility.Collapsed;
                }
            }
        }
        
        #endregion

        #region Folder Expose List


        /// <summary>
        /// Null until one of the loading methods assigns it.
        /// </summary>
        private DataSourceExposedFolders m_myExposedFolders;

        /// <summary>
        ///  Folder exposure management
        /// </summary>
        public DataSourceExposedFolders MyExposedFolders
        {
            get
            {
                return m_myExposedFolders;
            }
            set
            {
                m_myExposedFolders = value;
            }
        }
        /// <summary>
        /// Discards the in-memory list, edits included, and reloads it through the true constructor
        /// argument.
        /// </summary>
        public DataSourceExposedFolders MyExposedFoldersCurrent()
        {
            m_myExposedFolders = new DataSourceExposedFolders(true);
            return m_myExposedFolders;
        }
        /// <summary>
        /// Replaces the in-memory list with the one built from the false constructor argument;
        /// compare it against the true variant in IsDefaultFolderList.
        /// </summary>
        public DataSourceExposedFolders MyExposedFoldersDefault()
        {
            m_myExposedFolders = new DataSourceExposedFolders(false);
            return m_myExposedFolders;
        }
        /// <summary>
        /// Builds two fresh lists and compares their string forms, so it never reads
        /// m_myExposedFolders; unsaved edits held there don't affect the result.
        /// </summary>
        public bool IsDefaultFolderList()
        {
            DataSourceExposedFolders itemList = new DataSourceExposedFolders(true);
            DataSourceExposedFolders defaultItemList = new DataSourceExposedFolders(false);
            return (itemList.FolderListAsString().Equals(defaultItemList.FolderListAsString()));
        }
        /// <summary>
        /// Exact Equals match on Pathname, so two spellings of the same folder (differing case or a
        /// trailing separator) count as different.
        /// </summary>
        public bool ContainsFolder(string path)
        {
            foreach (Item item in m_myExposedFolders.Collection)
            {
                if (item.Pathname.Equals(path))
                    return true;
            }
            return false;
        }
        #endregion

        #region Activity List

        private DataSourceActivities m_myActivityList;

        public DataSourceActivities MyActivityList
        {
            get
            {
                return m_myActivityList;
            }
            set
            {
                m_myActivityList = value;
            }
        }

        /// <summary>
        /// Walks backwards so each removal doesn't shift the indices still to visit. It keeps only
        /// the four live states (Pending, SuspendRequested, Suspended, ResumeRequested) and removes
        /// everything else, including Failed, Success and Cancelled.
        /// </summary>
        public void CleanseOldActivities()
        {
            int count = m_myActivityList.Collection.Count();

            for (int i = count - 1; 0 <= i; i--)
            {
                var item = m_myActivityList.Collection.ElementAt(i);
                if (item.CurrentStatus != ItemActivity.ActivityStatus.Pending
                    && item.CurrentStatus != ItemActivity.ActivityStatus.SuspendRequested
                    && item.CurrentStatus != ItemActivity.ActivityStatus.Suspended
                    && item.CurrentStatus != ItemActivity.ActivityStatus.ResumeRequested
                    )
                {
                    m_myActivityList.Collection.Remove(item);
                }
            }
        }

        /// <summary>
        /// Only Pending entries become Failed; suspended or resume-requested ones are left alone.
        /// </summary>
        public void SetActivitiesFailedIfNetworkDown()
        {
            int count = m_myActivityList.Collection.Count();
            
            bool bUpdated = false;
            ItemActivity item = null;
            
            // Because the loop runs backwards, item ends up as the lowest-index Pending entry.
            // With Pending entries at positions 1 and 3, both become Failed and only the one at
            // position 1 is passed on.
            for (int i = count - 1; 0 <= i; i--)
            {
                var current = m_myActivityList.Collection.ElementAt(i);
                if (current.CurrentStatus == ItemActivity.ActivityStatus.Pending)
                {
                    current.CurrentStatus = ItemActivity.ActivityStatus.Failed;
                    bUpdated = true;
                    item = current;
                }
            }

            if (bUpdated && item != null)
            {
                // One notification per call, however many entries changed. It goes through the
                // main window's DataSourceComponent, not necessarily this instance.
                MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.TransactionNotified(item.Id);
            }
        }
        /// <summary>
        /// Matches the activity's own Id (the transaction id); a null or empty id returns null
        /// without scanning.
        /// </summary>
        public ItemActivity GetActivity(string txnid)
        {
            if (String.IsNullOrEmpty(txnid))
                return null;
            foreach (var activityItem in m_myActivityList.Collection)
            {
                if (activityItem.Id.Equals(txnid))
                {
                    return activityItem;
                }
            }
            return null;
        }
        /// <summary>
        /// Matches the transferred item's Id rather than the transaction id, and only while the
        /// activity is Pending; the first such entry wins.
        /// </summary>
        public ItemActivity GetPendingActivity(string id)
        {
            foreach (var activityItem in m_myActivityList.Collection)
            {
                if ((activityItem.TransferItem.Id.Equals(id)) && (activityItem.CurrentStatus == ItemActivity.ActivityStatus.Pending))
                {
                    return activityItem;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same four live states that CleanseOldActivities keeps, so after a cleanse this
        /// equals the collection count.
        /// </summary>
        public int GetLiveActivityCount()
        {
            int count = 0;
            foreach (var item in m_myActivityList.Collection)
            {
                if (item.CurrentStatus == ItemActivity.ActivityStatus.Pending
                    || item.CurrentStatus == ItemActivity.ActivityStatus.SuspendRequested
                    || item.CurrentStatus == ItemActivity.ActivityStatus.Suspended
                    || item.CurrentStatus == ItemActivity.ActivityStatus.ResumeRequested
                    )
                {
                    count++;
                }
            }
            return count;
        }
        /// <summary>
        /// Counts every Success activity whatever its transfer type, uploads included.
        /// </summary>
        public int GetDownloadedCount()
        {
            int count = 0;
            foreach (var item in m_myActivityList.Collection)
            {
                if (item.CurrentStatus == ItemActivity.ActivityStatus.Success)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Looks only for Pending, so it can be false while GetLiveActivityCount is positive; a
        /// list holding just one Suspended activity gives false here and 1 there.
        /// </summary>
        public bool HasLiveActivity()
        {
            foreach (var item in m_myActivityList.Collection)
            {
                if ((item.CurrentStatus == ItemActivity.ActivityStatus.Pending))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// An item matches by Id or by Pathname, so a file re-listed under a new Id but the same
        /// path still counts as in progress in any of the four live states.
        /// </summary>
        public bool HasThisPendingItem(Item item)
        {
            foreach (var activityItem in m_myActivityList.Collection)
            {
                if (((activityItem.TransferItem.Id == item.Id) || (activityItem.TransferItem.Pathname == item.Pathname)) &&
                    ((activityItem.CurrentStatus == ItemActivity.ActivityStatus.Pending) ||
                     (activityItem.CurrentStatus == ItemActivity.ActivityStatus.Suspended) ||
                     (activityItem.CurrentStatus == ItemActivity.ActivityStatus.ResumeRequested) ||
                     (activityItem.CurrentStatus == ItemActivity.ActivityStatus.SuspendRequested)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Null input or a null activity collection returns without doing anything. Otherwise, for
        /// each item, CopyTxnStatus is called once per activity whose TransferItem Id matches, in
        /// collection order.
        /// </summary>
        public void UpdateItemsTxnStatus(ItemCollection<Item> coll)
        {
            if (coll == null)
                return;
            if (m_myActivityList.Collection == null)
                return;
            foreach (var item in coll)
            {
                foreach (var activityItem in m_myActivityList.Collection)
                {
                    if (item.Id == activityItem.TransferItem.Id)
                    {
                        item.CopyTxnStatus(activityItem);
                    }
                }
            }
        }
        #endregion

        #region Share List

        private DataSourceShare m_myShareList;

        public DataSourceShare MyShareList
        {
            get
            {
                return m_myShareList;
            }
            set
            {
                m_myShareList = value;
            }
        }
        /// <summary>
        /// Match by share Id; returns null when nothing matches.
        /// </summary>
        public ItemShare GetShareItem(string guid)
        {
            foreach (var shareItem in m_myShareList.Collection)
            {
                if (shareItem.Id.Equals(guid))
                {
                    return shareItem;
                }
            }
            return null;
        }

        /// <summary>
        /// Entries with a null TransactionId are skipped so the Equals call can't throw on them.
        /// </summary>
        public ItemShare GetShareItemByTransId(string transid)
        {
            foreach (var shareItem in m_myShareList.Collection)
            {
                if ((shareItem.TransactionId != null) && (shareItem.TransactionId.Equals(transid)))
                {
                    return shareItem;
                }
            }
            return null;
        }

        #endregion

        #region Public API

        /// <summary>
        /// id is the receiver of Equals, so a null id throws instead of returning null.
        /// </summary>
        public ItemComputer GetComputer(string id)
        {
            foreach (var item in this.MyComputerList.Collection)
            {
                if (id.Equals(item.Id))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first THISDEVICE entry, or null if the tree has none, for example right
        /// after RemoveAllComputers.
        /// </summary>
        public ItemComputer GetThisComputer()
        {
            foreach (var item in this.MyComputerList.Collection)
            {
                if (item.Category == ItemCategory.THISDEVICE)
                {
                    return item;
                }
            }
            return null;
        }
        /// <summary>
        /// First CLOUBIN entry or null, the same way as GetThisComputer.
        /// </summary>
        public ItemComputer GetCloudBin()
        {
            foreach (var item in this.MyComputerList.Collection)
            {
                if (item.Category == ItemCategory.CLOUBIN)
                {
                    return item;
                }
            }
            return null;
        }
        /// <summary>
        /// First DROPBOX entry or null; presence here doesn't mean Dropbox is logged in.
        /// </summary>
        public ItemComputer GetDropbox()
        {
            foreach (var item in this.MyComputerList.Collection)
            {
                if (item.Category == ItemCategory.DROPBOX)
                {
                    return item;
                }
            }
            return null;
        }
        /// <summary>
        /// True only for an activity that is of upload type, in pending status, and targeting this
        /// computer's Id; the first hit stops the scan.
        /// </summary>
        public bool HasPendingUploadTransaction(ItemComputer computer)// Eg. button enabled stuffs
        {
            foreach (var item in MyActivityList.Collection)
            {
                if (item.IsOfUploadType())
                {
                    if (item.IsOfPendingStatus())
                    {
                        if (item.TransferTargetComputer.Id == computer.Id)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// No transfer-type check here: any pending activity whose origin computer matches counts.
        /// </summary>
        public bool HasPendingDownloadTransaction(ItemComputer computer)// Eg. button enabled stuffs
        {
            foreach (var item in MyActivityList.Collection)
            {
                if (item.IsOfPendingStatus())
                {
                    if (item.TransferOriginComputer.Id == computer.Id)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public bool HasPendingUploadDownloadTxn(ItemComputer computer)
        {
            return HasPendingUploadTransaction(computer) || HasPendingDownloadTransaction(computer);
        }

        /// <summary>
        /// Public API for data source - called in Main window. for Presence API event
        /// </summary>
        public string AddOrModifyComputerFromPresence(string uniqueid, string devicename, IPresenceState state, IApplicationVersion version, IClientOSVersion osversion, bool rdpenabled, bool vncenabled, string wakeable, string bewakeup)
        {
            try
            {
                lock (TheLock) // operates only one at a time across the whole application
                {
                    ItemComputer item = new ItemComputer();
                    item.Id = uniqueid;
                    item.Gmail = MiscellStuff.UserEmailDisplay;
                    item.Image = TalnerelImages.WindowLogo;
                    item.Title = devicename;
                    item.CompanionVersion = version;
                    item.ClientOSVersion = osversion;
                    item.RdpEnabled = rdpenabled;
                    item.VncEnabled = vncenabled;
                    item.Wakeable = wakeable;
                    item.Bewakeup = bewakeup;
                    item.Category = ItemCategory.COMPUTER;
                    item.ComputerPresence = state;
                    // Called only after CompanionVersion and ClientOSVersion are set on the new
                    // item.
                    item.SetCompanionVersionStatus();
                    return MyComputerList.AddOrModifyComputer(item);
                }
            }
            catch (Exception e)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?AddOrModifyComputerFromPresence] " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Despite the name, the entry stays in the tree: it is only marked offline.
        /// RemoveComputerPermanently is the call that deletes it.
        /// </summary>
        public bool RemoveComputer(string uniqId)
        {
            return MyComputerList.MarkComputerOffline(uniqId);
        }
        public bool RemoveComputerPermanently(string uniqId)
        {
            return MyComputerList.RemoveComputerPermanently(uniqId);
        }


        /// <summary>
        /// To show off all computers after network becomes unavailable.
        /// </summary>
        public void TurnOffAllPresence()
        {
            foreach (var item in this.MyComputerList.Collection)
            {
                item.ComputerPresence = IPresenceState.USER_OFFLINE;
            }
        }

        /// <summary>
        /// Writes the usage text into the status of the first CLOUBIN entry only, then stops; with
        /// no cloud bin nothing happens.
        /// </summary>
        public void UpdateCloudbinUsage(string usageStr)
        {
            foreach (var comp in this.MyComputerList.Collection)
            {
                if (comp.Category == ItemCategory.CLOUBIN)
                {
                    comp.ComputerStatus = usageStr;
                    break;
                }
            }
        }
        /// <summary>
        /// Exposed Folders saving.
        /// </summary>
        public void SaveFolderList()
        {
            List<Item> itemArray = new List<Item>();
            foreach (var item in MyExposedFolders.Collection)
            {
                itemArray.Add(item);
            }
            Utils.ApplyChangesToConfigFile(itemArray);
        }
        #endregion

        #region ActivityTab public API

        /// <summary>
        /// Under the lock, scans backwards and removes only Cancelled and Success entries. Failed
        /// entries survive here, unlike in CleanseOldActivities.
        /// </summary>
        public void ClearCompletedActivityHistory()
        {
            lock (TheLock)
            {
                int count = MyActivityList.Collection.Count();

                for (int i = count - 1; 0 <= i; i--)
                {
                    var item = MyActivityList.Collection.ElementAt(i);
                    if (item != null)
                    {
                        if (item.CurrentStatus == ItemActivity.ActivityStatus.Cancelled
                            || item.CurrentStatus == ItemActivity.ActivityStatus.Success
                            )
                        {
                            MyActivityList.Collection.Remove(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the activity list with an empty one, dropping all history, live transfers
        /// included.
        /// </summary>
        public void InitActivityHistory()
        {
            m_myActivityList = new DataSourceActivities();
        }

        /// <summary>
        /// Pure pass-through to the activity list; the arguments are forwarded unchanged and in the
        /// same order.
        /// </summary>
        public void AddDownloadItem(string tranId, string fileName, ItemComputer transferOriginComputer, ItemComputer transferTargetComputer,
                                        ItemActivity.TransferType fileTransferType, Item downloadItem,
                                        Item downloadItemFolder, ItemActivity.LaunchType launchAfterwards, ItemActivity.PreviewDownloadType downloadType, PropertyChangedEventHandler previewHandler, string origTran
                                        )
        {
            this.MyActivityList.AddDownloadItem(tranId, fileName, transferOriginComputer, transferTargetComputer, fileTransferType,
                                                    downloadItem, downloadItemFolder, launchAfterwards, downloadType, previewHandler, origTran);
        }

        /// <summary>
        /// Pass-through like AddDownloadItem, with a storage file in place of the preview
        /// arguments.
        /// </summary>
        public void AddUploadItem(string tranId, string fileName, ItemComputer transferOriginComputer, ItemComputer transferTargetComputer,
                                                                   ItemActivity.TransferType fileTransferType, Item uploadItem,
                                                                   Item targetFolderItemFolder, ItemActivity.LaunchType launchAfterwards, string storageFile, string origTran
                                                                   )
        {
            this.MyActivityList.AddUploadItem(tranId, fileName, transferOriginComputer, transferTargetComputer, fileTransferType,
                                                    uploadItem, targetFolderItemFolder, launchAfterwards, storageFile, origTran);
        }

        /// <summary>
        /// Only the first activity whose TransferItem Id matches decides. Success or Cancelled give
        /// false, and any other status, Failed included, gives true; no match gives false.
        /// </summary>
        public bool IsAliveOnActivityList(string guid)
        {
            foreach (var activity in MyActivityList.Collection)
            {
                if (guid.Equals(activity.TransferItem.Id))
                {
                    if (activity.CurrentStatus == ItemActivity.ActivityStatus.Success)
                        return false;
                    else if (activity.CurrentStatus == ItemActivity.ActivityStatus.Cancelled)
                        return false;
                    else
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches the computer id on either the transferred item or its folder. Any status other
        /// than Success or Cancelled, Failed included, makes that activity's FileTransferType the
        /// answer; otherwise the result is Unknown.
        /// </summary>
        public ItemActivity.TransferType ComputerHasActiveItem(string computerId)
        {
            foreach (var item in MyActivityList.Collection)
            {
                if ((computerId.Equals(item.TransferItem.ComputerId)) || (computerId.Equals(item.TransferItemFolder.ComputerId)))
                {
                    if ((item.CurrentStatus != ItemActivity.ActivityStatus.Success) && (item.CurrentStatus != ItemActivity.ActivityStatus.Cancelled))
                    {
                        return item.FileTransferType;
                    }
                }
            }
            return ItemActivity.TransferType.Unknown;
        }
        /// <summary>
        /// First Pending activity in collection order, or null if none is pending.
        /// </summary>
        public ItemActivity GetFirstActiveTask()
        {
            foreach (var item in MyActivityList.Collection)
            {
                if (item.CurrentStatus == ItemActivity.ActivityStatus.Pending)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetActivity but without the empty-id guard; a null transId simply matches
        /// nothing.
        /// </summary>
        public ItemActivity GetActivityItem(string transId)
        {
            foreach (var item in MyActivityList.Collection)
            {
                if (item.Id.Equals(transId))
                {
                    return item;
                }
            }
            return null;
        }
        #endregion

        #region ShareTab API

        /// <summary>
        /// Replaces the share list with an empty one.
        /// </summary>
        public void InitShareHistory()
        {
            m_myShareList = new DataSourceShare();
        }

        /// <summary>
        /// Adds and removes on the share list are serialized on the same lock as the computer-list
        /// changes.
        /// </summary>
        public void AddShareItem(ItemShare itemShare)
        {
            lock (TheLock)
            {
                this.MyShareList.AddItem(itemShare);
            }
        }

        public void RemoveShareItem(ItemShare itemShare)
        {
            lock (TheLock)
            {
                this.MyShareList.RemoveItem(itemShare);
            }
        }
        public void RemoveAllShareItem()
        {
            lock (TheLock)
            {
                this.MyShareList.Collection.RemoveAll();
            }
        }
        /// <summary>
        /// Delegates to the share list, which signals the UI that its items changed.
        /// </summary>
        public void UpdateShareItemToUI()
        {
            this.MyShareList.ItemShareChangedToUI();
        }
        /// <summary>
        /// HomePageSearch
        /// </summary>
        public DataSourceCommon<ItemComputer> GetComputerListWithSearchResult(string keyOfSearch)
        {
            DataSourceCommon<ItemComputer> dsCom = new DataSourceCommon<ItemComputer>();
            foreach (var item in this.MyComputerList.Collection)
            {
                if ((item.Category == ItemCategory.COMPUTER) && (item.HasSearchHistory(keyOfSearch)))
                {
                    dsCom.Collection.Add(item);
                }
            }
            return dsCom;
        }
        #endregion
    }
}
