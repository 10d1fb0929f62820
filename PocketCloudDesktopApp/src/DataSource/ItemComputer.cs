using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PocketCloudDesktopApp.Miscellaneous;
using PocketCloudDesktopApp.Properties;
using AetherServiceLib;

namespace PocketCloudDesktopApp.DataSource
{
    /// <summary>
    /// Only fields without [NonSerialized] are persisted: the address, the saved user and domain
    /// names, the encrypted password, Gmail, Wakeable, the three bool settings and the search
    /// history. After deserialization every [NonSerialized] field holds its type's default (null,
    /// 0, false) rather than the initializer written here, because field initializers run only
    /// through a constructor. For that reason PendingTaskList and UpdateRootFolders re-create
    /// collections that are null.
    /// </summary>
    [Serializable]
    public class ItemComputer : Item
    {
        /// <summary>
        /// Backing delegate for RootfoldersChanged. It is excluded from serialization, so
        /// subscribers are never written out with the item and are null after a reload.
        /// </summary>
        [NonSerialized]
        PropertyChangedEventHandler m_RootfoldersChanged;

        public event PropertyChangedEventHandler RootfoldersChanged
        {
            // Lock-free subscribe: read the current delegate, build a combined copy, and publish
            // it with CompareExchange only if the field still holds what was read. If another
            // thread changed the field in between, the loop retries against the newer value, so no
            // concurrent subscription is lost.
            add
            {
                PropertyChangedEventHandler current = m_RootfoldersChanged;
                PropertyChangedEventHandler expected;
                do
                {
                    expected = current;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Combine(expected, value);
                    // CompareExchange returns the field's value from before the call, and that
                    // value equals expected exactly when the swap took place, which ends the loop.
                    current = System.Threading.Interlocked.CompareExchange(ref m_RootfoldersChanged, updated, expected);
                }
                while (current != expected);
            }
            // Same retry loop as add, but with Delegate.Remove. It takes out the last matching
            // occurrence of value and yields null once no handler is left, so the raise methods
            // then skip the call.
            remove
            {
                PropertyChangedEventHandler current = m_RootfoldersChanged;
                PropertyChangedEventHandler expected;
                do
                {
                    expected = current;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref m_RootfoldersChanged, updated, expected);
                }
                while (current != expected);
            }
        }

        /// <summary>
        /// Backing delegate for FileFoldersCollectionChanged, raised through
        /// OnPropertyChangedCollectionItems by the navigation and browsing-history methods further
        /// down.
        /// </summary>
        [NonSerialized]
        PropertyChangedEventHandler m_FileFoldersCollectionChanged;

        public event PropertyChangedEventHandler FileFoldersCollectionChanged
        {
            // Uses the same compare-and-swap subscription loop as RootfoldersChanged, as do the
            // remove accessor and the two events below.
            add
            {
                PropertyChangedEventHandler current = m_FileFoldersCollectionChanged;
                PropertyChangedEventHandler expected;
                do
                {
                    expected = current;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref m_FileFoldersCollectionChanged, updated, expected);
                }
                while (current != expected);
            }
            remove
            {
                PropertyChangedEventHandler current = m_FileFoldersCollectionChanged;
                PropertyChangedEventHandler expected;
                do
                {
                    expected = current;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref m_FileFoldersCollectionChanged, updated, expected);
                }
                while (current != expected);
            }
        }

        /// <summary>
        /// Backing delegate for ImageDownloadCompleted, raised only when ImageDownloaded is set to
        /// true.
        /// </summary>
        [NonSerialized]
        PropertyChangedEventHandler m_ImageDownloadCompleted;

        public event PropertyChangedEventHandler ImageDownloadCompleted
        {
            add
            {
                PropertyChangedEventHandler current = m_ImageDownloadCompleted;
                PropertyChangedEventHandler expected;
                do
                {
                    expected = current;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref m_ImageDownloadCompleted, updated, expected);
                }
                while (current != expected);
            }
            remove
            {
                PropertyChangedEventHandler current = m_ImageDownloadCompleted;
                PropertyChangedEventHandler expected;
                do
                {
                    expected = current;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref m_ImageDownloadCompleted, updated, expected);
                }
                while (current != expected);
            }
        }

        /// <summary>
        /// Backing delegate for SnapShotDownloadCompleted, raised only through SetSnapshotAether.
        /// </summary>
        [NonSerialized]
        PropertyChangedEventHandler m_SnapShotDownloadCompleted;

        public event PropertyChangedEventHandler SnapShotDownloadCompleted
        {
            add
            {
                PropertyChangedEventHandler current = m_SnapShotDownloadCompleted;
                PropertyChangedEventHandler expected;
                do
                {
                    expected = current;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref m_SnapShotDownloadCompleted, updated, expected);
                }
                while (current != expected);
            }
            remove
            {
                PropertyChangedEventHandler current = m_SnapShotDownloadCompleted;
                PropertyChangedEventHandler expected;
                do
                {
                    expected = current;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref m_SnapShotDownloadCompleted, updated, expected);
                }
                while (current != expected);
            }
        }


        //============================================
        protected void OnPropertyChangedCollectionItems(string propertyName)
        {
            // Each raise method passes this item as sender and packs its payload into PropertyName
            // as '|'-separated text, e.g. "FileFoldersAppended|" followed by the computer Id, so
            // handlers split the string rather than read a real property name. Nothing is raised
            // while no handler is attached.
            if (m_FileFoldersCollectionChanged != null)
                m_FileFoldersCollectionChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChangedRootFolders(string propertyName)
        {
            if (m_RootfoldersChanged != null)
                m_RootfoldersChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChangedImageDownloadCompleted(string propertyName)
        {
            if (m_ImageDownloadCompleted != null)
                m_ImageDownloadCompleted(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChangedSnapShotDownloadCompleted(string propertyName)
        {
            if (m_SnapShotDownloadCompleted != null)
                m_SnapShotDownloadCompleted(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Defaults to the loopback address. The plain _UserName, _Password and _DomainName below
        /// are [NonSerialized], so after deserialization they come back null while their ...Saved
        /// and ...Encrypted counterparts keep their stored values.
        /// </summary>
        private string _IpAddress = "127.0.0.1";
        [NonSerialized]
        private string _UserName = "";
        private string _UserNameSaved = "";
        [NonSerialized]
        private string _Password = "";
        private string _PasswordEncrypted = "";
        [NonSerialized]
        private string _DomainName = "";
        private string _DomainNameSaved = "";
        private string _Gmail = "";

        private string _Wakeable = "Not";
        [NonSerialized]
        private string _Bewakeup = "yyyy";

        /// <summary>
        /// Runtime-only connection details: the port and the connecting flag come back as 0 and
        /// false after a reload.
        /// </summary>
        [NonSerialized]
        private int _AetherPort = 0;
        [NonSerialized]
        private bool _IsConnecting = false;
        private bool _SaveLoginInfo = false;
        private bool _RdpEnabled = false;
        private bool _VncEnabled = false;

        /// <summary>
        /// The stored text is returned only for CLOUBIN items; ComputerStatus overwrites it for
        /// DROPBOX and THISDEVICE and ignores it for every other category.
        /// </summary>
        [NonSerialized]
        private string _ComputerStatus = Resources.Inf_Retrieving;
        /// <summary>
        /// Presence starts as offline on constructed items and is the main input to ComputerStatus,
        /// the visibility properties, the icon choice, SetPremiumStatus and
        /// SetCompanionVersionStatus.
        /// </summary>
        [NonSerialized]
        private IPresenceState _ComputerPresence = IPresenceState.USER_OFFLINE;
        [NonSerialized]
        IApplicationVersion _CompanionVersion = null;
        [NonSerialized]
        IClientOSVersion _ClientOSVersion = null;

        /// <summary>
        /// Most of these visibility and brush fields act as caches that their getters recompute on
        /// each read, so a value set through a setter lasts only until the next get.
        /// NonPremiumLock, OldCompanion and OptionsNotSelected are the exceptions: their getters
        /// return the stored field.
        /// </summary>
        [NonSerialized]
        private Visibility _ShowWhenAlive = Visibility.Visible;
        [NonSerialized]
        private Visibility _ShowWhenDead = Visibility.Visible;
        [NonSerialized]
        private Visibility _OldCompanion = Visibility.Collapsed;
        [NonSerialized]
        private Visibility _NonPremiumLock = Visibility.Visible;
        [NonSerialized]
        private Visibility _OptionsNotSelected = Visibility.Visible;

        [NonSerialized]
        private Brush _OptionsSelectedBackground = Brushes.Transparent;
        [NonSerialized]
        private Brush _OptionsSelectedForeground1 = Brushes.Black;
        [NonSerialized]
        private Brush _OptionsSelectedForeground2 = Brushes.Gray;
        [NonSerialized]
        private Brush _OptionsSelectedForeground3 = Brushes.Gray;



        /// <summary>
        /// Leaves Id, Title and the images to the base constructor and the field initializers.
        /// </summary>
        public ItemComputer()
            : base()
        { }
        /// <summary>
        /// Shows a new computer with the Windows logo on the grey background until CompanionVersion
        /// or a presence change picks the icon for its platform and state.
        /// </summary>
        public ItemComputer(string id, string title)
        {
            Id = id;
            Title = title;
            Image = TalnerelImages.WindowLogo;
            ImageBack = TalnerelImages.GreyBack;
        }
        public ItemComputer(string title, string path, ImageSource image, ImageSource imageBack)
        {
            Title = title;
            Pathname = path;
            Image = image;
            ImageBack = imageBack;
        }
        /// <summary>
        /// The category set here decides which branch ComputerStatus, SetComputerIconByPresence and
        /// the visibility getters take for this entry.
        /// </summary>
        public ItemComputer(string title, ItemCategory category, ImageSource image, ImageSource imageBack)
        {
            Title = title;
            Category = category;
            Image = image;
            ImageBack = imageBack;
        }

        public string IpAddress
        {
            get { return _IpAddress; }
            set { _IpAddress = value; }
        }

        public string UserName
        {
            get { return _UserName; }
            set { _UserName = value; }
        }
        public string UserNameSaved
        {
            get { return _UserNameSaved; }
            set { _UserNameSaved = value; }
        }
        /// <summary>
        /// Wraps the user name in double quotes, e.g. admin becomes "admin", so that it forms one
        /// quoted token. A null name yields just the two quotes, because string concatenation
        /// treats null as empty.
        /// </summary>
        public string UserNameQt
        {
            get { return "\""+_UserName+"\""; }
        }

        public string Password
        {
            get { return _Password; }
            set { _Password = value; }
        }
        /// <summary>
        /// Same quoting as UserNameQt, applied to the plain Password.
        /// </summary>
        public string PasswordQt
        {
            get { return "\"" + _Password + "\""; }
        }
        public string PasswordEncrypted
        {
            get { return _PasswordEncrypted; }
            set { _PasswordEncrypted = value; }
        }

        public string DomainName
        {
            get { return _DomainName; }
            set { _DomainName = value; }
        }
        public string DomainNameSaved
        {
            get { return _DomainNameSaved; }
            set { _DomainNameSaved = value; }
        }

        public string Gmail
        {
            get
            {
                // A null backing value is replaced by an empty string and stored, so readers never
                // receive null.
                if (_Gmail==null)
                {
                    _Gmail = "";
                }
                return _Gmail;
            }
            set { _Gmail = value; }
        }

        public int AetherPort
        {
            get { return _AetherPort; }
            set { _AetherPort = value; }
        }

        public bool IsConnecting
        {
            get { return _IsConnecting; }
            set { _IsConnecting = value; }
        }

        public bool SaveLoginInfo
        {
            get { return _SaveLoginInfo; }
            set { _SaveLoginInfo = value; }
        }

        public bool RdpEnabled
        {
            get { return _RdpEnabled; }
            set { _RdpEnabled = value; }
        }
        public bool VncEnabled
        {
            get { return _VncEnabled; }
            set { _VncEnabled = value; }
        }
        public string Wakeable
        {
            get
            {
                return _Wakeable;
            }
            set { _Wakeable = value; }
        }
        public bool IsWakable
        {
            get
            {
                return false;
            }
        }
        public string Bewakeup
        {
            get { return _Bewakeup; }
            set { _Bewakeup = value; }
        }
        
        //================================================================================
        public IApplicationVersion CompanionVersion
        {
            get { return _CompanionVersion; }
            set
            {
                // The value must not be null, because its Type is read right after it is stored.
                // APPTYPE_MACCOMP switches the item to AppleLogo and any other type to WindowLogo;
                // the background is left to SetComputerIconByPresence.
                _CompanionVersion = value;
                if (_CompanionVersion.Type == IApplicationType.APPTYPE_MACCOMP)
                {
                    Image = TalnerelImages.AppleLogo;
                }
                else
                {
                    Image = TalnerelImages.WindowLogo;
                }
            }
        }
        public IClientOSVersion ClientOSVersion
        {
            get { return _ClientOSVersion; }
            set
            {
                _ClientOSVersion = value;
            }
        }
        //================================================================================
        public bool IsWinXP64or2003
        {
            // Windows reports NT version 5.2 for both XP x64 and Server 2003, so the test is Major
            // == 5 and Minor == 2. An unknown OS version (null) counts as false.
            get
            {
                if (ClientOSVersion == null)
                {
                    return false;
                }
                else if ((ClientOSVersion.Major == 5) && (ClientOSVersion.Minor == 2))
                {
                    return true;
                }
                return false;
            }
        }
        public bool IsNlaEnabled
        {
            // NlaEnabled is read as a flag: any non-zero value gives true, and a missing
            // ClientOSVersion gives false.
            get
            {
                if (ClientOSVersion == null)
                {
                    return false;
                }
                else if (ClientOSVersion.NlaEnabled != 0)
                {
                    return true;
                }
                return false;
            }
        }
        //================================================================================
        public string ComputerStatus
        {
            // Picks the text by category first. CLOUBIN returns whatever was last set. DROPBOX
            // shows the signed-in display name or the sign-in label. THISDEVICE shows the local OS
            // name with its bitness, e.g. an OSInfo.Arch of 64 produces "<OS name> (64-Bit)". Only
            // the remaining categories fall through to the presence switch.
            get
            {
                if (Category == ItemCategory.CLOUBIN)
                {
                    return _ComputerStatus;
                }

                if (Category == ItemCategory.DROPBOX)
                {
                    // Sign-in state is read from the main window on every call, so the text
                    // follows the DROPBOX sign-in without anyone setting ComputerStatus.
                    if (MainWindow.TheMainWindow.TheMiscellStuff.DropBoxLoggedIn)
                    {
                        _ComputerStatus = MainWindow.TheMainWindow.TheMiscellStuff.DropBoxDisplayedName;
                    }
                    else
                    {
                        _ComputerStatus = Resources.Lbl_SignIn;
                    }
                    return _ComputerStatus;
                }

                if (Category == ItemCategory.THISDEVICE)
                {
                    _ComputerStatus = OSInfo.CurrentOSName + " (" + OSInfo.Arch + "-Bit)";
                    
                    return _ComputerStatus;
                }


                // Both verify states map to an empty string, so no status text shows while they
                // last. Any value not listed falls to the unknown label.
                switch (_ComputerPresence)
                {
                    case IPresenceState.USER_ONLINE:
                        return Resources.Lbl_Online;
                    case IPresenceState.USER_OFFLINE:
                        return Resources.Lbl_Offline;
                    case IPresenceState.USER_SLEEPING:
                        return Resources.Lbl_Available;
                    case IPresenceState.TRY_TO_SLEEP:
                        return Resources.Lbl_TryToSleep;
                    case IPresenceState.WAKING_UP:
                        return Resources.Lbl_WakingUp;
                    case IPresenceState.SLEEPING_VERIFY:
                        return "";
                    case IPresenceState.WAKE_UP_VERIFY:
                        return "";
                    default:
                        return Resources.Lbl_Unknown;
                }
            }
            // Stores the text, but only the CLOUBIN branch returns it unchanged; the DROPBOX and
            // THISDEVICE branches overwrite it on the next read.
            set { _ComputerStatus = value; }
        }

        public FontWeight TitleFontWeight
        {
            // Only the local device's entry has a bold title.
            get
            {
                if (Category == ItemCategory.THISDEVICE)
                {
                    return FontWeights.Bold;
                }
                return FontWeights.Regular;
            }
        }
        //================================================================
        public Visibility ShowWhenAlive
        {
            // Recomputed from presence on every read and visible only while USER_ONLINE.
            get
            {
                if (_ComputerPresence == IPresenceState.USER_ONLINE)
                {
                    _ShowWhenAlive = Visibility.Visible;
                }
                else
                {
                    _ShowWhenAlive = Visibility.Collapsed;
                }
                return _ShowWhenAlive;
            }
            set
            {
                _ShowWhenAlive = value;
            }
        }
        public Visibility ShowWhenDead
        {
            get
            {
                // Entries that are not COMPUTER never show this content. For computers it is the
                // inverse of ShowWhenAlive: collapsed when online and visible in every other
                // state.
                if (Category != ItemCategory.COMPUTER)
                {
                    return Visibility.Collapsed;
                }
                if (_ComputerPresence == IPresenceState.USER_ONLINE)
                {
                    _ShowWhenDead = Visibility.Collapsed;
                }
                else
                {
                    _ShowWhenDead = Visibility.Visible;
                }
                return _ShowWhenDead;
            }
            set
            {
                _ShowWhenDead = value;
            }
        }
        public Visibility ShowSleepButton
        {
            get
            {
                // Visible in every state except USER_ONLINE, which includes offline, sleeping and
                // the transition states.
                if (_ComputerPresence == IPresenceState.USER_ONLINE)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public Visibility ShowWakeUpButton
        {
            get
            {
                // Only USER_SLEEPING shows the wake-up button.
                if (_ComputerPresence == IPresenceState.USER_SLEEPING)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        public Visibility ShowProgressBar
        {
            get
            {
                // Collapsed in the three settled states (offline, online, sleeping) and visible in
                // the try-to-sleep, waking-up and verify states and in any other value.
                if (_ComputerPresence == IPresenceState.USER_OFFLINE)
                {
                    return Visibility.Collapsed;
                }
                else if (_ComputerPresence == IPresenceState.USER_ONLINE)
                {
                    return Visibility.Collapsed;
                }
                else if (_ComputerPresence == IPresenceState.USER_SLEEPING)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        //================================================================
        public IPresenceState ComputerPresence
        {
            get
            {
                return _ComputerPresence;
            }
            set
            {
                // Any state other than online drops the cached listings, empties the breadcrumb
                // and resets RootFoldersUpdated, so browsing must be seeded again through
                // UpdateRootFolders. Exceptions are swallowed, so the new presence stays stored
                // even when a collection is null, as it is after deserialization. In that case the
                // remaining steps of this block are skipped.
                _ComputerPresence = value;
                if (_ComputerPresence != IPresenceState.USER_ONLINE)
                {
                    try
                    {
                        BrowsingHistory.Clear();
                        FolderNavigation.Collection.RemoveAll();
                        RootFoldersUpdated = false;
                    }
                    catch
                    {
                    }
                }
                // Icons are refreshed on every presence change, including a change to online. An
                // exception here, such as a COMPUTER entry whose CompanionVersion was never set,
                // is swallowed and leaves the previous icon in place.
                try
                {
                    SetComputerIconByPresence();
                    SetComputerIconBySelection();
                }
                catch
                {
                }
            }
        }
        
        public bool IsLive
        {
            get
            {
                // True only for USER_ONLINE; sleeping and transition states count as not live.
                if (_ComputerPresence == IPresenceState.USER_ONLINE)
                {
                    return true;
                }
                return false;
            }
        }
        //================================================================
        public new Visibility OptionsWhenSelected
        {
            // Hides Item.OptionsWhenSelected with new, so the icon refresh in this setter runs
            // only when the property is set through an ItemComputer reference. A set through an
            // Item-typed reference goes straight to the base and skips the refresh.
            get
            {
                return base.OptionsWhenSelected;
            }
            set
            {
                base.OptionsWhenSelected = value;
                try
                {
                    SetComputerIconByPresence();
                    SetComputerIconBySelection();
                }
                catch
                {
                }
            }
        }
        //================================================================
        public Visibility NonPremiumLock
        {
            // Non-COMPUTER entries never show the lock. For computers the stored value comes from
            // SetPremiumStatus, which must run again whenever presence, Ordinal or the machine
            // count changes.
            get
            {
                if (Category != ItemCategory.COMPUTER)
                {
                    return Visibility.Collapsed;
                }
                return _NonPremiumLock;
            }
            set
            {
                _NonPremiumLock = value;
            }
        }
        public void SetPremiumStatus()
        {
            if (Category != ItemCategory.COMPUTER)
            {
                NonPremiumLock = Visibility.Collapsed;
                return;
            }
            // Ordinal > MachineCount - 1 means Ordinal >= MachineCount. For example, with
            // MachineCount 2, ordinals 0 and 1 stay unlocked and ordinal 2 is locked while online.
            // A computer that is not online is never locked.
            if (Ordinal > (MainWindow.TheMainWindow.TheMiscellStuff.MachineCount - 1) && _ComputerPresence == IPresenceState.USER_ONLINE)
            {
                NonPremiumLock = Visibility.Visible;
                return;
            }
            NonPremiumLock = Visibility.Collapsed;
        }
        //================================================================
        public Visibility OldCompanion
        {
            get
            {
                return _OldCompanion;
            }
            set
            {
                _OldCompanion = value;
            }
        }
        public void SetCompanionVersionStatus()
        {
            // Starts from hidden, so every early return leaves the warning off: non-computers,
            // APPTYPE_MACCOMP companions and computers that are not online never show it. For
            // COMPUTER entries CompanionVersion must be set, since its Type is read next.
            OldCompanion = Visibility.Collapsed;
            if (Category != ItemCategory.COMPUTER)
            {
                return;
            }
            if (CompanionVersion.Type == IApplicationType.APPTYPE_MACCOMP)
            {
                return;
            }
            if (_ComputerPresence != IPresenceState.USER_ONLINE)
            {
                return;
            }

            // Compares Major, then Minor, then Build against Utils.ThisVersion and stops at the
            // first field that differs. For example, companion 3.1.9 against 3.2.0 is older at
            // Minor and shows the warning, while 3.2.0 against 3.2.0, or 4.0.0 against 3.2.0,
            // leaves it hidden.
            if (CompanionVersion.Major < Utils.ThisVersion.Major)
            {
                OldCompanion = Visibility.Visible;
            }
            else if (CompanionVersion.Major == Utils.ThisVersion.Major)
            {
                if (CompanionVersion.Minor < Utils.ThisVersion.Minor)
                {
                    OldCompanion = Visibility.Visible;
                }
                else if (CompanionVersion.Minor == Utils.ThisVersion.Minor)
                {
                    if (CompanionVersion.Build < Utils.ThisVersion.Build)
                    {
                        OldCompanion = Visibility.Visible;
                    }
                }
            }
        }
        //================================================================
        private void SetComputerIconByPresence()
        {
            // CLOUBIN and DROPBOX entries get fixed logos whatever their presence; a DROPBOX
            // background switches to CloudBack once signed in. Any other non-COMPUTER category
            // keeps its current images.
            if (Category == ItemCategory.CLOUBIN)
            {
                Image = TalnerelImages.CloudLogo;
                ImageBack = TalnerelImages.CloudBack;
                return;
            }
            if (Category == ItemCategory.DROPBOX)
            {
                Image = TalnerelImages.DropboxLogo;
                if (MainWindow.TheMainWindow.TheMiscellStuff.DropBoxLoggedIn)
                {
                    ImageBack = TalnerelImages.CloudBack;
                }
                else
                {
                    ImageBack = TalnerelImages.DropboxBack;                    
                }
                return;
            }

            if (Category != ItemCategory.COMPUTER)
            {
                return;
            }

            // For computers the background shows presence and platform: GreyBack when offline,
            // otherwise AppleBack or WindowBack, which also covers sleeping and transition states.
            // The logo depends only on the companion type, so CompanionVersion is read even for an
            // offline computer.
            if (_ComputerPresence == IPresenceState.USER_OFFLINE)
            {
                ImageBack = TalnerelImages.GreyBack;                
            }
            else if (CompanionVersion.Type == IApplicationType.APPTYPE_MACCOMP)
            {
                ImageBack = TalnerelImages.AppleBack;
            }
            else
            {
                ImageBack = TalnerelImages.WindowBack;               
            }
            if (CompanionVersion.Type == IApplicationType.APPTYPE_MACCOMP)
            {
                Image = TalnerelImages.AppleLogo;
            }
            else
            {
                Image = TalnerelImages.WindowLogo;
            }
        }

        private void SetComputerIconBySelection()
        {
        }
        //================================================
        public Visibility OptionsNotSelected
        {
            // A plain stored value; unlike the selection brushes, nothing derives it from
            // OptionsWhenSelected.
            get
            {
                return _OptionsNotSelected;
            }
            set
            {
                _OptionsNotSelected = value;
            }
        }

        public Thickness MarginWhenSelected
        {
            get
            {
                // Pushes the content down by 65 device-independent units while OptionsWhenSelected
                // is Visible, and adds no margin otherwise.
                if (OptionsWhenSelected==Visibility.Visible)
                {
                    return new Thickness(0, 65, 0, 0);
                }
                return new Thickness(0, 0, 0, 0);
            }
            
        }

        public Brush OptionsSelectedBackground
        {
            get
            {
                // LABEL rows are always dark grey. Otherwise a selected, online computer gets the
                // transparent brush, a selected computer that is not online gets dark grey, and an
                // unselected one gets WhiteSmoke.
                if (Category == ItemCategory.LABEL)
                {
                    return Brushes.DarkGray;
                }
                if (OptionsWhenSelected==Visibility.Visible)
                {
                    if (_ComputerPresence == IPresenceState.USER_ONLINE)
                    {
                        _OptionsSelectedBackground = TalnerelImages.TransparentBrush;
                    }
                    else
                    {
                        _OptionsSelectedBackground = Brushes.DarkGray;
                    }
                }
                else
                {
                    _OptionsSelectedBackground = Brushes.WhiteSmoke;
                }
                return _OptionsSelectedBackground;
            }
            
        }

        public Brush OptionsSelectedForeground1
        {
            get
            {
                if (OptionsWhenSelected == Visibility.Visible)
                {
                    _OptionsSelectedForeground1 = Brushes.Black;
                }
                else
                {
                    _OptionsSelectedForeground1 = Brushes.Black;
                }
                return _OptionsSelectedForeground1; 
            }
            
        }

        public Brush OptionsSelectedForeground2
        {
            get
            {
                // Secondary text turns white while selected and grey otherwise.
                // OptionsSelectedForeground3 below does the same but uses the app's light grey
                // brush when unselected.
                if (OptionsWhenSelected == Visibility.Visible)
                {
                    _OptionsSelectedForeground2 = Brushes.White;
                }
                else
                {
                    _OptionsSelectedForeground2 = Brushes.Gray;
                }
                return _OptionsSelectedForeground2;
            }
            
        }

        public Brush OptionsSelectedForeground3
        {
            get
            {
                if (OptionsWhenSelected == Visibility.Visible)
                {
                    _OptionsSelectedForeground3 = Brushes.White;
                }
                else
                {
                    _OptionsSelectedForeground3 = TalnerelImages.TorritixLightGray;
                }
                return _OptionsSelectedForeground3;
            }
            
        }
        //================================================
        [NonSerialized]
        private DataSourceCommon<Item> m_FolderNavigation = new DataSourceCommon<Item>();
        /// <summary>
        /// Breadcrumb of visited folders. Index 0 is the root folder that UpdateRootFolders adds,
        /// and the last index is the folder on screen. AddToFolderNavigation pushes entries, while
        /// SetFolderNavigation and SetPreviousFolderNavigation pop them.
        /// </summary>
        public DataSourceCommon<Item> FolderNavigation
        {
            get
            {
                return m_FolderNavigation;
            }
            set
            {
                m_FolderNavigation = value;
            }
        }        

        //============================================================
        public void SetSnapshotAether()
        {
            // Only raises SnapShotDownloadCompleted with "SnapShotDownloadCompleted|" plus this
            // computer's Id; no state changes.
            OnPropertyChangedSnapShotDownloadCompleted("SnapShotDownloadCompleted|" + this.Id);
        }
        //============================================================
        [NonSerialized]
        private Dictionary<string, DataSourceCommon<Item>> m_browsingHistory = new Dictionary<string, DataSourceCommon<Item>>();
        /// <summary>
        /// Cache of folder listings keyed by folder Id, each already split into labelled Folders
        /// and Files sections by AnnexFileFolderLabel. UpdateRootFolders also stores a one-item
        /// listing holding the root folder under this computer's own Id, which lets
        /// GetContainingFolder return the root as the parent of top-level items.
        /// </summary>
        public Dictionary<string, DataSourceCommon<Item>> BrowsingHistory
        {
            get
            {
                return m_browsingHistory;
            }
            set
            {
                m_browsingHistory = value;
            }
        }

        public Item GetCurrentNavigationFolder()
        {
            // Returns the last breadcrumb entry, or null when the breadcrumb is missing or empty.
            if (FolderNavigation == null)
            {
                return null;
            }
            else if (FolderNavigation.Collection.Count() == 0)
            {
                return null;
            }
            int lastindex = FolderNavigation.Collection.Count() - 1;

            // get last item
            Item selectedFolder = FolderNavigation.Collection.ElementAt(lastindex);
            return selectedFolder;
        }

        public Item GetItemFromCurrentFolder(string id)
        {
            // get current folder
            Item currentFolder = GetCurrentNavigationFolder();
            if (currentFolder == null)
            {
                return null;
            }

            // Looks only in the cached listing of the folder on screen, so a folder that was never
            // cached, or an Id not in its listing, gives null.
            if (BrowsingHistory.ContainsKey(currentFolder.Id))
            {
                // get file folders in curretn folder
                DataSourceCommon<Item> currentFileFolder = BrowsingHistory[currentFolder.Id];
                foreach (Item selectedItem in currentFileFolder.Collection)
                {
                    if (id == selectedItem.Id)
                    {
                        return selectedItem;
                    }
                }
            }
            return null;
        }

        public Item GetContainingFolder(string id)
        {
            // Works in two passes. The first finds the key of a listing that contains an item with
            // this Id; that key is the parent's folder Id. The second finds, in any listing, the
            // item whose own Id equals that key. Example: file f sits in folder A's listing and A
            // sits in the root's listing, so the result is A. When an Id appears in several
            // listings, the dictionary's enumeration order decides which one wins.
            string parentFolderId = "";
            foreach (string folderId in this.BrowsingHistory.Keys)
            {
                DataSourceCommon<Item> listing = this.BrowsingHistory[folderId];
                foreach (Item item in listing.Collection)
                {
                    if (item.Id == id)
                    {
                        parentFolderId = folderId;
                        // break leaves only the inner loop; the check after it then stops the
                        // outer loop as well.
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(parentFolderId))
                {
                    break;
                }
            }

            // No cached listing holds the item, so no parent can be found.
            if (string.IsNullOrEmpty(parentFolderId))
                return null;

            foreach (string folderId in this.BrowsingHistory.Keys)
            {
                DataSourceCommon<Item> listing = this.BrowsingHistory[folderId];
                foreach (Item item in listing.Collection)
                {
                    if (item.Id == parentFolderId)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A folder already in the breadcrumb, as judged by Collection.Contains, is not added a
        /// second time; instead the breadcrumb is cut back to it. Otherwise the folder becomes the
        /// new last entry.
        /// </summary>
        public void AddToFolderNavigation(Item visitedFolder)
        {
            // check if exists
            if (FolderNavigation.Collection.Contains(visitedFolder))
            {
                SetFolderNavigation(visitedFolder);
                return;
            }
            
            // add to navi
            FolderNavigation.Collection.Add(visitedFolder);
        }

        public void SetFolderNavigation(Item selectedItem)
        {
            // Pops entries from the end until the last one has selectedItem's Id. Example: [root,
            // A, B, C] with A selected becomes [root, A]. If no entry matches, every entry is
            // removed and the breadcrumb ends up empty. Matching here is by Id, unlike the
            // Contains check in AddToFolderNavigation.
            while (true)
            {
                int lastindex = FolderNavigation.Collection.Count() - 1;
                if (lastindex < 0)
                {
                    break;
                }
                // The tail is read again on each pass, since Remove shrinks the collection by one.
                Item check = FolderNavigation.Collection.ElementAt(lastindex);
                if (check.Id.Equals(selectedItem.Id))
                {
                    break;
                }
                FolderNavigation.Collection.Remove(check);
            }
        }

        public Item SetPreviousFolderNavigation()
        {
            // remove current one
            int lastindex = FolderNavigation.Collection.Count() - 1;
            // At least two entries are needed: the root alone, or an empty breadcrumb, has nothing
            // to go back to, so null is returned and nothing changes.
            if (lastindex<1)
            {
                return null;
            }
            Item currentItem = FolderNavigation.Collection.ElementAt(lastindex);
            // Removes the current folder, then reports the new last entry both as the return value
            // and through FileFoldersCollectionChanged with the payload "<previous folder
            // Id>|<computer Id>".
            FolderNavigation.Collection.Remove(currentItem);


            // if not more left
            lastindex = FolderNavigation.Collection.Count() - 1;
            if (lastindex<0)
            {
                return null;
            }
            Item previousItem = FolderNavigation.Collection.ElementAt(lastindex);

            OnPropertyChangedCollectionItems(previousItem.Id + "|" + Id);

            return previousItem;
        }

        public void RefreshCurrentFolder()
        {
            // Re-announces the folder on screen with the same payload format as
            // SetPreviousFolderNavigation. With an empty breadcrumb the null folder throws, and
            // the catch turns the call into a no-op.
            try
            {
                Item currentItem = GetCurrentNavigationFolder();
                OnPropertyChangedCollectionItems(currentItem.Id + "|" + Id);
            }
            catch
            {
            }
        }

        public void AnnexFileFolderLabel(DataSourceCommon<Item> fileFolderList)
        {
            // seperate folder and file
            List<Item> folderitems = new List<Item>();
            List<Item> fileitems = new List<Item>();
            // Rebuilds the listing in place as [Folders label, folders..., Files label, files...],
            // each group sorted by ComparisonByTitle. Only FOLDER and FILE items are kept, so
            // label rows from an earlier pass are dropped and created again; running the call on a
            // merged list therefore still gives one label per group. A group with no items gets no
            // label, and an empty input stays empty.
            foreach (Item selectedItem in fileFolderList.Collection)
            {
                if (selectedItem.Category == ItemCategory.FOLDER)
                {
                    folderitems.Add(selectedItem);
                }
                if (selectedItem.Category == ItemCategory.FILE)
                {
                    fileitems.Add(selectedItem);
                }
            }
            // From here the kept items survive only through the two local lists.
            fileFolderList.Collection.RemoveAll();

            if (folderitems.Count() > 0)
            {
                // Label rows are plain Items titled Folders or Files, with category LABEL and no
                // image; fresh ones are created on every call.
                Item category_item = new Item("Folders", ItemCategory.LABEL, null);
                fileFolderList.Collection.Add(category_item);

                // An ordinal sort orders by character code, so upper case comes before lower case:
                // the titles b, A, C come out as A, C, b.
                folderitems.Sort(ComparisonByTitle);
                foreach (Item selectedItem in folderitems)
                {
                    fileFolderList.Collection.Add(selectedItem);
                }
            }

            if (fileitems.Count() > 0)
            {
                Item category_item = new Item("Files", ItemCategory.LABEL, null);
                fileFolderList.Collection.Add(category_item);

                fileitems.Sort(ComparisonByTitle);
                foreach (Item selectedItem in fileitems)
                {
                    fileFolderList.Collection.Add(selectedItem);
                }
            }            
        }

        /// <summary>
        /// Ordinal, culture-independent comparison of titles. Two null titles compare equal, and a
        /// null title sorts before any non-null one.
        /// </summary>
        public static int ComparisonByTitle(Item a, Item b)
        {
            return String.Compare(a.Title, b.Title, StringComparison.Ordinal);
        }
        //============================================================
        public void AddFileFolderListToBrowsingHistory(Item visitedFolder, DataSourceCommon<Item> fileFolderList, bool fireUpdated)
        {
            // check issue
            if (visitedFolder == null || fileFolderList == null)
            {
                // A missing folder or listing makes the call a no-op. The listing is labelled and
                // sorted in place before it is stored, and it replaces any earlier listing for the
                // same folder Id rather than merging with it.
                return;
            }
            
            // seperate the folders and files
            AnnexFileFolderLabel(fileFolderList);

            // save into the browsing history
            if (BrowsingHistory.ContainsKey(visitedFolder.Id))
            {
                BrowsingHistory[visitedFolder.Id] = fileFolderList;
            }
            else
            {
                BrowsingHistory.Add(visitedFolder.Id, fileFolderList);
            }

            // update UI
            if (fireUpdated)
            {
                // Listeners hear of the change only when fireUpdated is true, through a payload
                // such as "FileFoldersAdded|<computer Id>|VisitedFolder=<folder Id>".
                OnPropertyChangedCollectionItems("FileFoldersAdded|" + Id + "|VisitedFolder=" + visitedFolder.Id);
            }            
        }

        public void AppendFileFolderListToBrowsingHistory(Item visitedFolder, DataSourceCommon<Item> fileFolderList)
        {
            // Adds another page of results to a folder that is already cached. The new items are
            // appended to the stored list, and then the whole list is labelled and sorted again,
            // so arrival order is not kept. No duplicate check is made, and visitedFolder must not
            // be null.
            if (BrowsingHistory.ContainsKey(visitedFolder.Id))
            {
                DataSourceCommon<Item> consolidated = BrowsingHistory[visitedFolder.Id];
                foreach (Item netItem in fileFolderList.Collection)
                {
                    consolidated.Collection.Add(netItem);
                }
                AnnexFileFolderLabel(consolidated);
                // VirtualCount takes the folder's TotalCount, cast to int, however many items have
                // actually been fetched so far.
                consolidated.Collection.VirtualCount = (int)visitedFolder.TotalCount;
            }
            else
            {
                AnnexFileFolderLabel(fileFolderList);
                fileFolderList.Collection.VirtualCount = (int)visitedFolder.TotalCount;
                BrowsingHistory.Add(visitedFolder.Id, fileFolderList);
            }
            // The appended event carries only the computer Id, not the folder Id.
            OnPropertyChangedCollectionItems("FileFoldersAppended|" + Id);
        }

        public bool RemoveBrowsingHistory(string folderGuid)
        {
            // Returns whether a listing was removed; an unknown Id changes nothing.
            if (BrowsingHistory.ContainsKey(folderGuid))
            {
                BrowsingHistory.Remove(folderGuid);
                return true;
            }
            return false;
        }

        public void FileFoldersOperationChangedToBrowsingHistory(Item operationFileFolder)
        {
            // Signals a change after a file operation. The folder Id is added to the payload only
            // when a folder is given.
            if (operationFileFolder != null)
            {
                OnPropertyChangedCollectionItems("FileFoldersOperationChanged|" + Id + "|VisitedFolder=" + operationFileFolder.Id);
            }
            else
            {
                OnPropertyChangedCollectionItems("FileFoldersOperationChanged|" + Id);
            }
        }
        //======================================================================
        /// <summary>
        /// add an entry to search history.
        /// updating items in same folder search would append searchResult to the existing files found in that folder.
        /// </summary>
        public void AppendResultToSearchHistory(string folder, string query, DataSourceCommon<Item> searchResult, uint totalcount)
        {
            // Results are keyed by Utils.KeyOfSearch over the computer Id, folder and query, so
            // repeating the same search appends to the earlier results, while a new query gets its
            // own entry. No duplicate check is made on append. TotalSearchItems_ is overwritten
            // with totalcount on every call and is one value for the whole computer, not one per
            // key.
            String kos = Utils.KeyOfSearch(Id, folder, query);
            MainWindow.TheMainWindow.TalnerelMessage("[AppendResultToSearchHistory] {kos}=" + kos);
            if (DictionarySearchHistory.ContainsKey(kos))
            {
                MainWindow.TheMainWindow.TalnerelMessage("[AppendResultToSearchHistory] Existing {kos}");
                DataSourceCommon<Item> consolidated = DictionarySearchHistory[kos];
                foreach (Item selectedItem in searchResult.Collection)
                {
                    consolidated.Collection.Add(selectedItem);
                }
            }
            else
            {
                MainWindow.TheMainWindow.TalnerelMessage("[AppendResultToSearchHistory] New {kos}");
                DictionarySearchHistory.Add(kos, searchResult);
            }
            TotalSearchItems_ = totalcount;
        }

        /// <summary>
        /// Calls SetImageAether on every row of every cached listing, label rows included; null
        /// listings are skipped.
        /// </summary>
        public void UpdateItemIconsInBrowsingHistory()
        {
            // get all folders
            foreach (String key in BrowsingHistory.Keys)
            {
                // get the file folders
                DataSourceCommon<Item> fileFolderList = BrowsingHistory[key];
                if (fileFolderList != null)
                {
                    foreach (Item selectedItem in fileFolderList.Collection)
                    {
                        selectedItem.SetImageAether();
                    }
                }
            }
        }

        /// <summary>
        /// The same icon pass as UpdateItemIconsInBrowsingHistory, run over the search-result
        /// cache.
        /// </summary>
        public void UpdateItemIconsInSearchHistory()
        {
            // get all folders
            foreach (String key in DictionarySearchHistory.Keys)
            {
                // get the file folders
                DataSourceCommon<Item> fileFolderList = DictionarySearchHistory[key];
                if (fileFolderList != null)
                {
                    foreach (Item selectedItem in fileFolderList.Collection)
                    {
                        selectedItem.SetImageAether();
                    }
                }
            }
        }

        public int GetStaleImageCountOfCurrentFolder()
        {
            // Counts the rows of the displayed folder's cached listing whose ImageAetherUpdated is
            // false, label rows included. An empty breadcrumb or an uncached folder yields 0.
            int totalStaleImages = 0;

            int lastindex = FolderNavigation.Collection.Count() - 1;
            if (lastindex < 0)
            {
                return 0;
            }

            // retrieve selected folder
            Item selectedFolder = FolderNavigation.Collection.ElementAt(lastindex);

            // retrieve the folder collections
            DataSourceCommon<Item> fileFolderList = null;
            if (BrowsingHistory.Keys.Contains(selectedFolder.Id))
            {
                fileFolderList = BrowsingHistory[selectedFolder.Id];
            }

            if (fileFolderList != null)
            {
                foreach (Item selectedItem in fileFolderList.Collection)
                {
                    if (!selectedItem.ImageAetherUpdated)
                    {
                        totalStaleImages++;
                    }
                }
            }

            return totalStaleImages;
        }

        public DataSourceCommon<Item> GetFileFolderList(Item selectedItem)
        {
            // Returns null when the breadcrumb is empty. A null selectedItem falls back to index
            // 0, the root folder, and a folder with no cached listing also gives null.
            if (FolderNavigation.Collection.Count() == 0)
            {
                return null;
            }
            if (selectedItem == null)
            {
                // pick the first one
                selectedItem = FolderNavigation.Collection.ElementAt(0);
            }
            if (BrowsingHistory.Keys.Contains(selectedItem.Id))
            {
                return BrowsingHistory[selectedItem.Id];
            }
            return null;
        }

        public DataSourceCommon<Item> GetFolderList(Item visitedFolder)
        {
            // visitedFolder must not be null. Builds a new list with only the FOLDER rows of the
            // cached listing, in stored order, and returns null when nothing is cached or the
            // listing holds no folder.
            if (BrowsingHistory.Keys.Contains(visitedFolder.Id))
            {
                DataSourceCommon<Item> fileFolderList = BrowsingHistory[visitedFolder.Id];
                if (fileFolderList == null)
                {
                    return null;
                }
                
                DataSourceCommon<Item> folderList = new DataSourceCommon<Item>();
                foreach (Item folder in fileFolderList.Collection)
                {
                    if (folder.Category == ItemCategory.FOLDER)
                    {
                        folderList.Collection.Add(folder);
                    }
                }
                if (folderList.Collection.Count() == 0)
                    return null;
                return folderList;
            }            
            return null;
        }

        public Item GetVisitedFolder()
        {
            // Gives the same result as GetCurrentNavigationFolder: the last breadcrumb entry, or
            // null.
            if (FolderNavigation == null)
            {
                return null;
            }
            int lastindex = FolderNavigation.Collection.Count() - 1;
            if (lastindex < 0)
            {
                return null;
            }
            Item visitedFolder = FolderNavigation.Collection.ElementAt(lastindex);
            return visitedFolder;
        }

        private DataSourceCommon<Item> GetCurrentFileFolderList()
        {
            // Returns the cached listing of the folder on screen, or null when no folder is shown
            // or it was never cached; the public getters below build on it.
            Item visitedFolder = GetVisitedFolder();
            if (visitedFolder == null)
            {
                return null;
            }
            if (BrowsingHistory.Keys.Contains(visitedFolder.Id))
            {
                DataSourceCommon<Item> fileFolderList = BrowsingHistory[visitedFolder.Id];
                return fileFolderList;
            }
            return null;
        }

        public ItemCollection<Item> GetCurrentFileFolderCollection()
        {
            DataSourceCommon<Item> fileFolderList = GetCurrentFileFolderList();
            if (fileFolderList == null)
            {
                return null;
            }
            return fileFolderList.Collection;
        }

        public ItemCollection<Item> GetCurrentFolderCollection()
        {
            DataSourceCommon<Item> fileFolderList = GetCurrentFileFolderList();
            if (fileFolderList == null)
            {
                return null;
            }

            // A new collection holding only the FOLDER rows, so label and file rows are left out.
            ItemCollection<Item> folderCollection = new ItemCollection<Item>();
            foreach (Item selectedItem in fileFolderList.Collection)
            {
                if (selectedItem.Category == ItemCategory.FOLDER)
                {
                    folderCollection.Add(selectedItem);
                }
            }

            return folderCollection;
        }

        public string GetCurrentFileFolderCollectionCount()
        {
            DataSourceCommon<Item> fileFolderList = GetCurrentFileFolderList();
            if (fileFolderList == null)
            {
                return "";
            }
            // The count covers every row, labels included: 3 folders and 2 files give "7". A
            // folder that is absent or uncached gives an empty string rather than "0".
            string itemcount = fileFolderList.Collection.Count().ToString();
            return itemcount;
        }

        public Item GetItemByIdFromDisplayedList(string id)
        {
            DataSourceCommon<Item> fileFolderList = GetCurrentFileFolderList();
            if (fileFolderList == null)
            {
                return null;
            }

            // Searches only the displayed listing and compares Ids with Equals.
            foreach (Item selectedItem in fileFolderList.Collection)
            {
                if (selectedItem.Id.Equals(id))
                {
                    return selectedItem;
                }
            }
            return null;
        }

        public Item GetFolderByIdFromNavigationList(string id)
        {
            // Looks for the Id among the breadcrumb entries only, not in any listing.
            if (this.FolderNavigation != null)
            {
                foreach (Item selectedItem in this.FolderNavigation.Collection)
                {
                    if (selectedItem.Id.Equals(id))
                    {
                        return selectedItem;
                    }
                }
            }
            return null;
        }
        //================================================
        public DataSourceCommon<Item> GetCurrentPreviewList()
        {
            // Never returns null; it gives an empty list instead. Keeps the file rows whose
            // Filename has an extension that Utils counts as an image, in listing order.
            DataSourceCommon<Item> fileFolderList = GetCurrentFileFolderList();
            DataSourceCommon<Item> previewList = new DataSourceCommon<Item>();
            if (fileFolderList == null)
            {
                return previewList;
            }
            foreach (Item item in fileFolderList.Collection)
            {
                if (
                    item.IsFile 
                    && Utils.IsOfExtension(item.Filename, Utils.FileExtType.IMAGEFILES) 
                    )
                {
                    previewList.Collection.Add(item);
                }
            }
            return previewList;
        }
        //================================================
        public bool IsAtComputerLevel()
        {
            // A missing breadcrumb counts as computer level, as does one that holds only the root
            // folder or nothing at all.
            if (FolderNavigation == null || FolderNavigation.Collection == null)
            {
                return true;
            }
            return FolderNavigation.Collection.Count() <= 1;
        }
        //================================================
        [NonSerialized]
        private bool m_RootFoldersUpdated = false;
        /// <summary>
        /// Set to true by UpdateRootFolders and reset to false when presence leaves online.
        /// </summary>
        public bool RootFoldersUpdated
        {
            get
            {
                return m_RootFoldersUpdated;
            }
            set
            {
                m_RootFoldersUpdated = value;
            }
        }
        //================================================
        [NonSerialized]
        private bool m_ImageDownloaded = false;
        /// <summary>
        /// Setting true refreshes every cached item's icon and then raises ImageDownloadCompleted
        /// with "ImageDownloadCompleted|" plus the computer Id; setting it true again repeats both
        /// steps. Setting false only stores the flag.
        /// </summary>
        public bool ImageDownloaded
        {
            get
            {
                return m_ImageDownloaded;
            }
            set
            {
                m_ImageDownloaded = value;
                if (m_ImageDownloaded)
                {
                    UpdateItemIconsInBrowsingHistory();
                    OnPropertyChangedImageDownloadCompleted("ImageDownloadCompleted|" + Id);
                }
            }
        }
        //================================================
        [NonSerialized]
        private Item m_TheRootFolder;
        /// <summary>
        /// The root folder item created by the first UpdateRootFolders call. It is not serialized,
        /// so after a reload it stays null until UpdateRootFolders creates it again.
        /// </summary>
        public Item TheRootFolder
        {
            get
            {
                return m_TheRootFolder;
            }
            set
            {
                m_TheRootFolder = value;
            }
        }
        /// <summary>
        /// This rootFolders only pertains to the root folder as listed in the remote session and not the foot items.
        /// </summary>
        /// <param name="rootFolders"></param>
        public void UpdateRootFolders(DataSourceCommon<Item> rootFolders)
        {
            // check issue
            if (BrowsingHistory == null)
            {
                // Recreates collections that are null, as they are after deserialization, before
                // anything reads them.
                BrowsingHistory = new Dictionary<string, DataSourceCommon<Item>>();
            }
            if (FolderNavigation == null)
            {
                FolderNavigation = new DataSourceCommon<Item>();
            }
            
            // Only a call on an empty breadcrumb creates the root folder item, titled like the
            // computer and tagged with its Id and name. Later calls reuse index 0, so the root
            // item keeps its identity across refreshes.
            if (FolderNavigation.Collection.Count() == 0)
            {
                // add a root folder
                m_TheRootFolder = new Item(Title, TalnerelFiles.FolderClosed);
                m_TheRootFolder.ComputerId = Id;
                m_TheRootFolder.ComputerName = Title;
                FolderNavigation.Collection.Add(m_TheRootFolder);
            }

            // prepare for file folders of root
            Item rootFolder = FolderNavigation.Collection.ElementAt(0);

            // insert or replace
            if (BrowsingHistory.Keys.Contains(rootFolder.Id))
            {
                // Removing first turns the Add below into an insert-or-replace, because
                // Dictionary.Add throws on a key that already exists.
                BrowsingHistory.Remove(rootFolder.Id);
            }
            AnnexFileFolderLabel(rootFolders);

            // The count leaves out the "Folders" and "Files" label rows that AnnexFileFolderLabel
            // adds; for example 3 folders and 2 files give 5.
            rootFolder.FetchedCount = (uint)rootFolders.Collection.Count(item => item.Category != ItemCategory.LABEL);

            BrowsingHistory.Add(rootFolder.Id, rootFolders);

            // The listing under the computer's own Id holds just the root folder and is added only
            // once; GetContainingFolder uses it to return the root as the parent of top-level
            // items.
            if (!BrowsingHistory.ContainsKey(Id))
            {
                DataSourceCommon<Item> rootlist = new DataSourceCommon<Item>();
                rootlist.Collection.Add(m_TheRootFolder);
                BrowsingHistory.Add(Id, rootlist);
            }
            // notify UI
            OnPropertyChangedRootFolders("RootfoldersChanged|" + Id);
            // The flag is set after the event is raised, so handlers that run synchronously still
            // read the old value.
            RootFoldersUpdated = true;
        }

        public bool IsRootFolder(Item folder)
        {
            // Tests whether the folder appears in the cached listing of TheRootFolder, which makes
            // it true for top-level entries but not for the root item itself. A null TheRootFolder
            // or a missing listing throws inside the try and yields false.
            try
            {
                if (BrowsingHistory[this.TheRootFolder.Id].Collection.Contains(folder))
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }
        //================================================
        private Dictionary<string, DataSourceCommon<Item>> m_searchHistoryDictionary = new Dictionary<string, DataSourceCommon<Item>>();
        /// <summary>
        /// This dictionary has no [NonSerialized] mark, unlike the browsing cache, so cached search
        /// results are written out with the item. It has no setter and is emptied only through
        /// ClearSearchHistory.
        /// </summary>
        public Dictionary<string, DataSourceCommon<Item>> DictionarySearchHistory
        {
            get
            {
                return m_searchHistoryDictionary;
            }
        }
        public DataSourceCommon<Item> GetSearchHistory(string keyOfSearch)
        {
            if (m_searchHistoryDictionary.Keys.Contains(keyOfSearch))
            {
                return m_searchHistoryDictionary[keyOfSearch];
            }
            return null;
        }

        public Item GetSearchItem(string keyOfSearch, string id)
        {
            // Scans one cached search result for the Id and returns null when the key or the Id is
            // unknown.
            DataSourceCommon<Item> searchHistory = GetSearchHistory(keyOfSearch);

            if (searchHistory != null)
            {
                foreach (Item selectedItem in searchHistory.Collection)
                {
                    if (selectedItem.Id.Equals(id))
                    {
                        return selectedItem;
                    }
                }
            }

            return null;
        }

        public bool HasSearchHistory(string keyOfSearch)
        {
            if (m_searchHistoryDictionary.Keys.Contains(keyOfSearch))
            {
                return true;
            }
            return false;
        }

        public void ClearSearchHistory()
        {
            m_searchHistoryDictionary.Clear();
        }

        public string GetComputerSearchResult(string kos)
        {
            // Formats the count for one search key as "(fetched/total)", e.g. 20 cached results
            // out of 57 give "(20/57)", where the total is the computer-wide TotalSearchItems_. An
            // unknown key gives "(None)".
            string message = "(None)";
            DataSourceCommon<Item> searchItems = GetSearchHistory(kos);
            if (searchItems == null)
            {
                return message;
            }
            message = "(" + searchItems.Collection.Count() + "/" + TotalSearchItems_ + ")";
            return message;
        }
        //================================================
        [NonSerialized]
        private uint CurrentSearchOffset_ = 0;
        /// <summary>
        /// Runtime-only paging offset, stored as given; no method here changes it.
        /// </summary>
        public uint CurrentSearchOffset
        {
            get
            {
                return CurrentSearchOffset_;
            }
            set
            {
                CurrentSearchOffset_ = value;
            }
        }
        //================================================
        [NonSerialized]
        private uint TotalSearchItems_ = 0;
        public uint TotalSearchItems
        {
            get
            {
                return TotalSearchItems_;
            }
            set
            {
                TotalSearchItems_ = value;
            }
        }
        //================================================
        [NonSerialized]
        private SearchStatusType CurrentSearchStatus_ = SearchStatusType.TOBE_SEARCHED;
        /// <summary>
        /// Starts as TOBE_SEARCHED on constructed items; the two search visibilities and
        /// SearchStatusDescription below are derived from it.
        /// </summary>
        public SearchStatusType CurrentSearchStatus
        {
            get
            {
                return CurrentSearchStatus_;
            }
            set
            {
                CurrentSearchStatus_ = value;
            }
        }
        //================================================
        public Visibility ShowWhenSearching
        {
            // ShowWhenSearching and ShowWhenNotSearching are exact opposites, and only
            // BEING_SEARCHED switches them.
            get
            {
                if (CurrentSearchStatus == SearchStatusType.BEING_SEARCHED)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        //================================================
        public Visibility ShowWhenNotSearching
        {
            get
            {
                if (CurrentSearchStatus == SearchStatusType.BEING_SEARCHED)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        //================================================
        public string SearchStatusDescription
        {
            // A finished search shows the total with a plural: 1 gives "1 item", while 0 or 5 give
            // "0 items" and "5 items". A search that is running or waiting shows the ellipsis
            // label, and any other status falls back to ComputerStatus.
            get
            {
                if (CurrentSearchStatus == SearchStatusType.DONE_SEARCH)
                {
                    string itemlabel = (TotalSearchItems != 1) ? "s" : "";
                    return TotalSearchItems.ToString() + " item" + itemlabel;
                }
                else if (
                    CurrentSearchStatus == SearchStatusType.BEING_SEARCHED
                    || CurrentSearchStatus == SearchStatusType.TOBE_SEARCHED
                    )
                {
                    return Resources.Lbl_SearchEllipse;
                }
                return ComputerStatus;
            }
        }
        //================================================
        [NonSerialized]
        private List<PendingTaskType> PendingTaskList_ = new List<PendingTaskType>();
        /// <summary>
        /// Re-created on first use when null, which is its state after deserialization because the
        /// field is [NonSerialized].
        /// </summary>
        public List<PendingTaskType> PendingTaskList
        {
            get
            {
                if (PendingTaskList_ == null)
                {
                    PendingTaskList_ = new List<PendingTaskType>();
                }
                return PendingTaskList_;
            }
        }

        public void RequestBrowseAfterWake()
        {
            // The Contains check keeps each task type in the list at most once, so repeated
            // requests add nothing and a single cancel removes the entry.
            if (!PendingTaskList.Contains(PendingTaskType.FILE_BROWSE))
            {
                PendingTaskList.Add(PendingTaskType.FILE_BROWSE);
            }
        }
        public void CancelBrowseAfterWake()
        {
            // List.Remove takes out the first match and does nothing when the type is absent.
            PendingTaskList.Remove(PendingTaskType.FILE_BROWSE);
        }
        public void RequestSearchAfterWake()
        {
            if (!PendingTaskList.Contains(PendingTaskType.SEARCH))
            {
                PendingTaskList.Add(PendingTaskType.SEARCH);
            }
        }
        public void CancelSearchAfterWake()
        {
            PendingTaskList.Remove(PendingTaskType.SEARCH);
        }
        public bool HasPendingBrowse()
        {
            if (PendingTaskList.Contains(PendingTaskType.FILE_BROWSE))
            {
                return true;
            }
            return false;
        }
        public bool HasPendingSearch()
        {
            if (PendingTaskList.Contains(PendingTaskType.SEARCH))
            {
                return true;
            }
            return false;
        }
    }
}
