/*
 * Represents one file transfer in the activity list. It stores the transferred item, the target
 * folder, the origin and target computers, the transfer type and the status, and derives from them
 * the text, progress and WPF Visibility values that bindings read. Progress comes in through
 * CurrentDownloaded, which updates the percentage field and raises ItemActivityTransferChanged,
 * but only while the status is Pending. Setting CurrentStatus to Success on a preview-launch
 * activity raises ItemActivityPreviewReady with a flag chosen by DownloadType, followed by the
 * item id. Several getters dereference TransferItem and both computers without checks.
 */
using System.ComponentModel;
using Util = PocketCloudDesktopApp.Miscellaneous.Utils;
using TalnerelVals = PocketCloudDesktopApp.Miscellaneous.Utils.TalnerelVals;

namespace PocketCloudDesktopApp.DataSource
{
    public class ItemActivity : Item
    {
        /// <summary>
        /// IsOfUploadType treats Upload, UploadToCloudbin, both companion transfers and
        /// RemoteUploadToCloudbin as uploads; every other value counts as a download for paths and
        /// direction text.
        /// </summary>
        public enum TransferType
        {
            Unknown,
            FileCopy,
            FileMove,
            FielDelete,
            Upload,
            Download,
            UploadToCloudbin,
            CompanionTransferCopy,
            CompanionTransferMove,
            RemoteUploadToCloudbin
        }

        /// <summary>
        /// Pending, SuspendRequested, Suspended and ResumeRequested are the in-progress states used
        /// by IsOfPendingStatus and ItemBeingDownloaded; ItemCancelled treats every other
        /// non-Success value as ended.
        /// </summary>
        public enum ActivityStatus
        {
            Unknown,
            ResumeRequested,
            Pending,
            Cancelled,
            FileDeleted,
            SuspendRequested,
            Suspended,
            Success,
            Failed,
            LimitExceeded
        }

        /// <summary>
        /// Only Launch2_PreviewLaunch changes behaviour in this code: it triggers the preview-ready
        /// event on success, and it makes the data source attach a preview handler.
        /// </summary>
        public enum LaunchType
        {
            Launch0_NoLaunch,
            Launch1_WinLaunch,
            Launch2_PreviewLaunch,
            Launch3_UpdateFolder
        }

        /// <summary>
        /// Chooses which flag string accompanies the preview-ready event; uploads are always
        /// created with Download0_Silent.
        /// </summary>
        public enum PreviewDownloadType
        {
            Download0_Silent,
            Download1_Announce
        }

        #region Events

        public event PropertyChangedEventHandler ItemActivityTransferChanged;
        public event PropertyChangedEventHandler ItemActivityPreviewReady;

        protected void OnPropertyItemActivityTransferChanged(string propertyName)
        {
            var eh = ItemActivityTransferChanged;
            if (eh != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                eh(this, e);
            }
        }

        protected void OnPropertyItemActivityPreviewReady(string propertyName)
        {
            var eh = ItemActivityPreviewReady;
            if (eh != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                eh(this, e);
            }
        }

        /// <summary>
        /// True when any handler is attached to ItemActivityPreviewReady; the activity data source
        /// attaches one only for preview-launch downloads.
        /// </summary>
        public bool IsActivityPreviewReady()
        {
            if (ItemActivityPreviewReady == null)
            {
                return false;
            }
            return true;
        }

        #endregion

        #region Classproperties

        // Computer in which the task was transfered.
        private ItemComputer transferOriginComputer_;
        public ItemComputer TransferOriginComputer
        {
            get { return transferOriginComputer_; }
            set { transferOriginComputer_ = value; }
        }

        // Computer in which the task should be completed.
        private ItemComputer transferTargetComputer_;
        public ItemComputer TransferTargetComputer
        {
            get { return transferTargetComputer_; }
            set { transferTargetComputer_ = value; }
        }

        //Origin computer Name
        public string TransferOriginComputerStr
        {
            get { return TransferOriginComputer.Title; }
        }

        public string TransferTargetComputerStr
        {
            get { return TransferTargetComputer.Title; }
        }

        public string PathOnlyFrom
        {
            get
            {
                if (TransferItem != null)
                {
                    return TransferItem.PathnameOnly;
                }
                return "";
            }
        }

        /// <summary>
        /// Uploads show the target folder's path, and downloads show the item's local path from
        /// LocalPath; a missing item or folder gives an empty string.
        /// </summary>
        public string PathOnlyTo
        {
            get
            {
                if (IsOfUploadType())
                {
                    if (TransferItemFolder != null)
                    {
                        return TransferItemFolder.PathnameOnly;
                    }
                }
                else
                {
                    if (TransferItem != null)
                    {
                        return TransferItem.LocalPath();
                    }
                }
                return "";
            }
        }

        private TransferType fileTransferType_;
        public TransferType FileTransferType
        {
            get { return fileTransferType_; }
            set { fileTransferType_ = value; }
        }
        private long currentDownloaded_;
        public long CurrentDownloaded
        {
            get { return currentDownloaded_; }
            set
            {
                // Progress reported after the activity has left Pending is ignored, so a late
                // update cannot change a suspended or finished activity.
                if (status_ != ActivityStatus.Pending)
                {
                    return;
                }
                // While the total is still 0, which is how both add methods create activities, the
                // bar stays at 0 instead of dividing by zero.
                if (totalToDownload_ > 0)
                {
                    // The percentage comes from the incoming value; for example 60 of 200 bytes
                    // gives 30.
                    progressCurrentValue_ = (double)value / totalToDownload_ * 100;
                }
                else
                {
                    progressCurrentValue_ = 0;
                }

                // The percentage is recomputed even when the value is unchanged, but the event
                // fires only when the byte count actually changes.
                if (currentDownloaded_ != value)
                {
                    currentDownloaded_ = value;
                    OnPropertyItemActivityTransferChanged("CurrentDownloaded");
                }
            }
        }

        public ActivityStatus CurrentStatus
        {
            get { return status_; }
            set 
            {
                // Equal values are ignored, so setting Success twice raises the preview-ready
                // event only once.
                if (status_ != value)
                {
                    status_ = value;
                    // The event name is the flag string followed by TransferItem.Id, which tells a
                    // handler both which item is ready and whether the preview is silent or
                    // announced.
                    if (status_ == ActivityStatus.Success && launchAfterwards_ == LaunchType.Launch2_PreviewLaunch)
                    {
                        if (downloadType_ == PreviewDownloadType.Download0_Silent)
                        {
                            OnPropertyItemActivityPreviewReady(TalnerelVals.PreviewReadySilentEventFlag + TransferItem.Id);
                        }
                        else
                        {
                            OnPropertyItemActivityPreviewReady(TalnerelVals.PreviewReadyLoudEventFlag + TransferItem.Id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps each status to a localized label. Pending puts the direction first, giving "Upload
        /// " or "Download " followed by the in-progress label, and LimitExceeded shows the
        /// file-size-too-big label.
        /// </summary>
        public string StatusStr
        {
            get
            {
                switch (status_)
                {
                    case ActivityStatus.Cancelled:
                        return Properties.Resources.Lbl_Cancelled;
                    case ActivityStatus.FileDeleted:
                        return Properties.Resources.Lbl_Deleted;
                    case ActivityStatus.Pending:
                        return TransferDirection + " " + Properties.Resources.Lbl_InProgress;
                    case ActivityStatus.ResumeRequested:
                        return Properties.Resources.Lbl_Resuming;
                    case ActivityStatus.Success:
                        return Properties.Resources.Lbl_Success;
                    case ActivityStatus.Suspended:
                        return Properties.Resources.Lbl_Suspended;
                    case ActivityStatus.SuspendRequested:
                        return Properties.Resources.Lbl_Suspending;
                    case ActivityStatus.Unknown:
                        return Properties.Resources.Lbl_Unknown;
                    case ActivityStatus.Failed:
                        return Properties.Resources.Lbl_Failed;
                    case ActivityStatus.LimitExceeded:
                        return Properties.Resources.Lbl_FileSizeTooBig;
                    default: return Properties.Resources.Lbl_Unknown;
                }
            }
        }

        public string TransferDirection
        {
            get
            {
                if (IsOfUploadType())
                    return "Upload";
                return "Download";
            }
        }

        /// <summary>
        /// While Pending, shows "Preparing..." until a total is known, then the downloaded and
        /// total sizes joined by " of ". Otherwise it shows the file size text, except for folders,
        /// which show nothing.
        /// </summary>
        public string StatusSizeProgress
        {
            get
            {
                string sizeText = FilesizeStr;
                if (status_ == ActivityStatus.Pending)
                {
                    if (totalToDownload_ == 0)
                        sizeText = "Preparing...";
                    else
                        sizeText = Util.SizeFormatKMGFull((ulong)CurrentDownloaded) + " of " + Util.SizeFormatKMGFull((ulong)totalToDownload_);
                }
                else if (TransferItem.Category == ItemCategory.FOLDER)
                {
                    sizeText = "";
                }
                return sizeText;
            }
        }

        /// <summary>
        /// The initializer is overwritten by the constructor, which both add methods call with 0.
        /// </summary>
        private long totalToDownload_ = 100;
        public long TotalToDownload
        {
            get { return totalToDownload_; }
            // Stores the value without raising an event or recomputing ProgressCurrentValue; the
            // bar catches up on the next CurrentDownloaded update.
            set
            {
                if (totalToDownload_ != value)
                {
                    totalToDownload_ = value;
                }
            }
        }

        /// <summary>
        /// Success always reads "100%", whatever the counts, and a zero total reads "0 Bytes".
        /// </summary>
        public string Percentage
        {
            get
            {
                if (status_ == ActivityStatus.Success)
                {
                    return "100%";
                }
                if (totalToDownload_ == 0)
                {
                    return "0 Bytes";
                }
                double percent;
                // The division happens in long arithmetic before conversion, so fractions are
                // dropped: 150 of 200 gives 75, and 1 of 3 gives 33. Counts past the total are
                // capped at 100.
                percent = 100 * CurrentDownloaded / totalToDownload_;
                if (percent > 100.0) percent = 100.0;
                return percent + "%";
            }
        }
        public bool IsProgressRingActive
        {
            get 
            {
                return (status_ == ActivityStatus.Pending);
            }
        }
        /// <summary>
        /// Both Pending and Suspended keep the ring shown, while IsProgressRingActive is true only
        /// for Pending, so a suspended ring is visible but not spinning.
        /// </summary>
        public System.Windows.Visibility IsProgressRingVisible
        {
            get
            {
                if (status_== ActivityStatus.Pending)
                {
                    return System.Windows.Visibility.Visible;
                }
                if (status_== ActivityStatus.Suspended)
                {
                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility IsCancelVisible
        {
            get 
            {
                if (status_ == ActivityStatus.Pending)
                {
                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility IsResumeVisible
        {
            get
            {
                // Resume and suspend buttons stay hidden for UploadToCloudbin transfers in every
                // status.
                if (FileTransferType == TransferType.UploadToCloudbin)
                    return System.Windows.Visibility.Collapsed;
                if (status_ == ActivityStatus.Suspended)
                {
                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility IsSuspendVisible
        {
            get
            {
                if (FileTransferType == TransferType.UploadToCloudbin)
                    return System.Windows.Visibility.Collapsed;
                if (status_ == ActivityStatus.Pending)
                {
                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility ProgressVisible
        {
            get 
            {
                if (CurrentStatus == ActivityStatus.Suspended)
                {
                    return System.Windows.Visibility.Visible;
                }
                if (CurrentStatus == ActivityStatus.Pending)
                {
                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }
        }

        private double progressCurrentValue_ = 0;
        public double ProgressCurrentValue
        {
            get { return progressCurrentValue_; }
            set { progressCurrentValue_ = value; }
        }

        /// <summary>
        /// Only Upload and Download get a size-and-computer text, such as "(&lt;size&gt; to
        /// &lt;target title&gt;)"; every other transfer type keeps "Transfer task...".
        /// </summary>
        public string Description
        {
            get
            {
                string description = "Transfer task...";
                switch (FileTransferType)
                {
                    case TransferType.Upload:
                        // Upload ...
                        description = "(" + TransferItem.FilePropertySize + " to " + TransferTargetComputer.Title + ")";
                        break;
                    case TransferType.Download:
                        // Download...
                        description = "(" + TransferItem.FilePropertySize + " from " + TransferOriginComputer.Title + ")";
                        break;
                }
                return description;
            }
        }

        // Item to be downloaded
        private Item transferItem_;
        public Item TransferItem
        {
            get { return transferItem_; }
            set { transferItem_ = value; }
        }

        // Item Folder in which to be uploaded
        private Item transferItemFolder_;
        public Item TransferItemFolder
        {
            get { return transferItemFolder_; }
            set { transferItemFolder_ = value; }
        }

        private LaunchType launchAfterwards_;
        public LaunchType LaunchAfterwards
        {
            get { return launchAfterwards_; }
            set { launchAfterwards_ = value; }
        }

        /// <summary>
        /// Defaults to Pending, but the constructor always assigns it, and afterwards it changes
        /// only through the CurrentStatus setter.
        /// </summary>
        private ActivityStatus status_ = ActivityStatus.Pending;


        private PreviewDownloadType downloadType_;
        public PreviewDownloadType DownloadType
        {
            get { return downloadType_; }
            set { downloadType_ = value; }
        }

        #endregion
        #region Bindings

        public System.Windows.Visibility TryAgainAvailable
        {
            get
            {
                if (CurrentStatus == ActivityStatus.Failed)
                {
                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Visible for the same four in-progress statuses that IsOfPendingStatus accepts, for
        /// uploads as well as downloads.
        /// </summary>
        public System.Windows.Visibility ItemBeingDownloaded
        {
            get
            {
                if (CurrentStatus != ActivityStatus.Pending
                        && CurrentStatus != ActivityStatus.ResumeRequested
                        && CurrentStatus != ActivityStatus.Suspended
                        && CurrentStatus != ActivityStatus.SuspendRequested)
                {
                    return System.Windows.Visibility.Collapsed;
                }
                return System.Windows.Visibility.Visible;
            }
        }

        public bool IsOfUploadType()
        {
            if ((FileTransferType == TransferType.Upload)
                || (FileTransferType == TransferType.UploadToCloudbin)
                || (FileTransferType == TransferType.CompanionTransferCopy)
                || (FileTransferType == TransferType.CompanionTransferMove)
                || (FileTransferType == TransferType.RemoteUploadToCloudbin))
            {
                return true;
            }
            return false;
        }

        public bool IsOfPendingStatus()
        {
            if (CurrentStatus != ActivityStatus.Pending
                && CurrentStatus != ActivityStatus.SuspendRequested
                && CurrentStatus != ActivityStatus.Suspended
                && CurrentStatus != ActivityStatus.ResumeRequested)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// On Success exactly one of ItemAvailable and ItemCancelled is visible: ItemAvailable when
        /// either computer is this device, ItemCancelled when neither is.
        /// </summary>
        public System.Windows.Visibility ItemAvailable
        {
            get
            {
                if (CurrentStatus == ActivityStatus.Success)
                {
                    if (TransferTargetComputer.Category == ItemCategory.THISDEVICE
                        || TransferOriginComputer.Category == ItemCategory.THISDEVICE)
                    {
                        return System.Windows.Visibility.Visible;
                    }
                }
                return System.Windows.Visibility.Collapsed;
            }
        }

        public System.Windows.Visibility ItemCancelled
        {
            get
            {
                if (CurrentStatus == ActivityStatus.Success
                      && TransferOriginComputer.Category != ItemCategory.THISDEVICE
                      && TransferTargetComputer.Category != ItemCategory.THISDEVICE)
                {
                    return System.Windows.Visibility.Visible;
                }
                // Any status outside Success and the four in-progress ones, such as Cancelled,
                // Failed, FileDeleted, LimitExceeded or Unknown, also shows this indicator.
                if     (CurrentStatus != ActivityStatus.Success
                        && CurrentStatus != ActivityStatus.Pending
                        && CurrentStatus != ActivityStatus.SuspendRequested
                        && CurrentStatus != ActivityStatus.Suspended
                        && CurrentStatus != ActivityStatus.ResumeRequested)
                {
                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }
        }
        #endregion

        /// <summary>
        /// transferItem must be non-null because its Image, Filesize and ComputerId are copied; the
        /// transaction id becomes Id and the file name becomes Title.
        /// </summary>
        public ItemActivity(string tranId, string fileName, ItemComputer transferOriginComputer, ItemComputer transferTargetComputer, TransferType fileTransferType, long totalToDownload, ActivityStatus status, Item transferItem, Item transferItemFolder, LaunchType launchAfterwards, PreviewDownloadType downloadType, string storagefile)
        {
            this.Id = tranId;
            this.Title = fileName;
            this.transferOriginComputer_ = transferOriginComputer;
            this.transferTargetComputer_ = transferTargetComputer;
            this.Image = transferItem.Image;
            this.Filesize = transferItem.Filesize;
            this.fileTransferType_ = fileTransferType;
            this.totalToDownload_ = totalToDownload;
            this.status_ = status;
            this.transferItem_ = transferItem;
            this.transferItemFolder_ = transferItemFolder;
            this.launchAfterwards_ = launchAfterwards;
            this.downloadType_ = downloadType;            
            
            // Only plain Upload takes the computer id from the target folder, falling back to
            // Util.CloudId when there is no folder. Every other type, the other upload kinds
            // included, uses the transferred item's computer id.
            if (fileTransferType == TransferType.Upload)
            {
                if (transferItemFolder == null)
                    this.ComputerId = Util.CloudId;
                else
                    this.ComputerId = transferItemFolder.ComputerId;
            }
            else
                this.ComputerId = transferItem.ComputerId;
        }
    }
}
