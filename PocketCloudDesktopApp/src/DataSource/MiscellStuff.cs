/*
 * Holds the desktop app's shared session state (login state and status, cloud storage usage,
 * subscription details, VNC, sleep, startup and remote-wake settings) and announces changes
 * through a set of PropertyChangedEventHandler events. Instance setters store the value, some log
 * a line through the main window, then raise the matching event, whose PropertyChangedEventArgs
 * carries a tag string rather than a real property name. Static settings come in pairs: a cached
 * field and a *Config getter that rereads the stored setting on every call; LoadConfigValues
 * copies one into the other, so until it runs the cached values keep their field defaults. Display
 * getters such as LoginStateMenu and CloudUsageLabelPercentage rebuild their text from the current
 * fields on every read. The two after-wake methods cancel a computer's pending request and then
 * raise their event with the computer's Id in the tag.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using PocketCloudDesktopApp.Miscellaneous;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;
using AetherServiceLib;
using PocketCloudCommonCode;

namespace PocketCloudDesktopApp.DataSource
{
    public class MiscellStuff
    {
        public event PropertyChangedEventHandler AuthCodeObtained;
        /// <summary>
        /// Every On... helper follows one pattern: it raises its event only when a handler is
        /// attached, since invoking a null event would throw. The tag string becomes PropertyName,
        /// and most helpers pass null as the sender, so handlers cannot use the sender to find this
        /// instance.
        /// </summary>
        protected void OnPropertyChangedAuthCodeObtained(String propertyName)
        {
            if (AuthCodeObtained != null)
            {
                AuthCodeObtained(null, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler ServiceDown;
        protected void OnPropertyChangedServiceDown(String propertyName)
        {
            if (ServiceDown != null)
            {
                ServiceDown(null, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler VncPortChanged;
        protected void OnPropertyChangedVncPort(String propertyName)
        {
            if (VncPortChanged != null)
            {
                VncPortChanged(null, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler DebugEnabledChanged;
        protected void OnPropertyChangedDebugEnabled(String propertyName)
        {
            if (DebugEnabledChanged != null)
            {
                DebugEnabledChanged(null, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler LoginStateChanged;
        protected void OnPropertyChangedLoginStateObtained(String propertyName)
        {
            if (LoginStateChanged != null)
            {
                LoginStateChanged(null, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler DropboxLoginChanged;
        protected void OnPropertyChangedDropboxLogin(String propertyName)
        {
            if (DropboxLoginChanged != null)
            {
                DropboxLoginChanged(null, new PropertyChangedEventArgs(propertyName));
            }
        }
        public event PropertyChangedEventHandler LoginStatusChanged;
        protected void OnPropertyChangedLoginStatusObtained(String propertyName)
        {
            if (LoginStatusChanged != null)
            {
                LoginStatusChanged(null, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler CloudBinObtained;
        protected void OnPropertyChangedCloudBinObtained(String propertyName)
        {
            if (CloudBinObtained != null)
            {
                CloudBinObtained(null, new PropertyChangedEventArgs(propertyName));
            }
        }
        public event PropertyChangedEventHandler AhaCollectionChanged;
        protected void OnPropertyAhaCollectionChanged(String propertyName)
        {
            if (AhaCollectionChanged != null)
            {
                AhaCollectionChanged(null, new PropertyChangedEventArgs(propertyName));
            }
        }
        public event PropertyChangedEventHandler PremiumInfoObtained;
        protected void OnPropertyChangedPremiumInfo(String propertyName)
        {
            if (PremiumInfoObtained != null)
            {
                PremiumInfoObtained(null, new PropertyChangedEventArgs(propertyName));
            }
        }
        public event PropertyChangedEventHandler RemoteWakeInfoObtained;
        protected void OnPropertyChangedRemoteWakeInfo(String propertyName)
        {
            if (RemoteWakeInfoObtained != null)
            {
                RemoteWakeInfoObtained(null, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler ServiceInfoObtained;
        protected void OnPropertyChangedServiceInfo(String propertyName)
        {
            if (ServiceInfoObtained != null)
            {
                ServiceInfoObtained(null, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler SystemInfoLoaded;
        protected void OnPropertyChangedSystemInfoLoaded(String propertyName)
        {
            if (SystemInfoLoaded != null)
            {
                SystemInfoLoaded(null, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler AhaSearchCollectionChanged;
        protected void OnPropertyChangedSearchCollection(String propertyName)
        {
            if (AhaSearchCollectionChanged != null)
            {
                // Unlike the helpers above, this one and the three after it pass this as the
                // sender.
                AhaSearchCollectionChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public event PropertyChangedEventHandler AhaSearchComputerChanged;
        protected void OnPropertyChangedSearchComputer(String propertyName)
        {
            if (AhaSearchComputerChanged != null)
            {
                AhaSearchComputerChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler BrowseAfterWakeIssued;
        protected void OnPropertyChangedBrowseAfterWakeIssued(String propertyName)
        {
            if (BrowseAfterWakeIssued != null)
            {
                BrowseAfterWakeIssued(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler SearchAfterWakeIssued;
        protected void OnPropertyChangedSearchAfterWakeIssued(String propertyName)
        {
            if (SearchAfterWakeIssued != null)
            {
                SearchAfterWakeIssued(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public static bool UpdateFirstTimeFlag
        {
            get { return m_UpdateFirstTimeFlag; }
            set { m_UpdateFirstTimeFlag = value; }
        }

        public static bool ConfigureOnProgress
        {
            get { return m_ConfigureOnProgress; }
            set { m_ConfigureOnProgress = value; }
        }

        public static WizardMode CurrentWizardMode
        {
            get { return m_CurrentWizardMode; }
            set { m_CurrentWizardMode = value; }
        }
        private static bool m_UpdateFirstTimeFlag = false;
        private static bool m_ConfigureOnProgress = false;
        /// <summary>
        /// These three flags are static, so every instance and caller sees one shared value; the
        /// wizard mode stays UNKNOWN until something assigns it.
        /// </summary>
        private static WizardMode m_CurrentWizardMode = WizardMode.UNKNOWN;

        /// <summary>
        /// One static AppConfiguration, created when the type is first used, serves every *Config
        /// getter below.
        /// </summary>
        private static AppConfiguration m_appconfig = new AppConfiguration();

        //Login States
        private ILoginState _LoginState = ILoginState.LOGGED_OUT_AUTO;
        public ILoginState LoginState
        {
            get { return _LoginState; }
            // Setting the state requires MainWindow.TheMainWindow to exist, because it is used for
            // logging before the event fires. Only LOGGED_IN is logged as GOOD; every other value,
            // including the in-progress LOGGING_IN and LOGGING_OUT states, is logged as ERR. The
            // event fires on every assignment, even when the value is unchanged.
            set
            {
                _LoginState = value;
                if (_LoginState == ILoginState.LOGGED_IN)
                    MainWindow.TheMainWindow.TalnerelMessage("[LoginState] (GOOD) Login State = " + value);
                else
                    MainWindow.TheMainWindow.TalnerelMessage("[LoginState] (ERR) Login State = " + value);
                OnPropertyChangedLoginStateObtained("[LoginStateChanged]");
            }
        }
        private ILoginStatus _LoginStatus = ILoginStatus.LOGINERR_UNKNOWN;
        public ILoginStatus LoginStatus
        {
            get { return _LoginStatus; }
            // Same shape as LoginState: only LOGINERR_SUCCESS logs as GOOD, anything else as ERR,
            // and LoginStatusChanged fires on every assignment.
            set
            {
                _LoginStatus = value;
                if (_LoginStatus == ILoginStatus.LOGINERR_SUCCESS)
                    MainWindow.TheMainWindow.TalnerelMessage("[LoginStatus] (GOOD) Login Status = " + value);
                else
                    MainWindow.TheMainWindow.TalnerelMessage("[LoginStatus] (ERR) Login Status = " + value);
                OnPropertyChangedLoginStatusObtained("[LoginStatusChanged]");
            }
        }

        // Dropbox login/logout
        private bool _DropBoxLoggedIn = false;
        public bool DropBoxLoggedIn
        {
            // DebuggerHidden keeps the debugger from stopping in or stepping into these accessors.
            [System.Diagnostics.DebuggerHidden]
            get { return _DropBoxLoggedIn; }
            [System.Diagnostics.DebuggerHidden]
            set
            {
                // Two events fire here: DropboxLoginChanged, then AhaCollectionChanged with the
                // tag "Yes|Noserialize". The tag contains "Yes", the same marker CollectionChanged
                // checks before raising that event, but it goes straight to the helper, so
                // _CollectionChanged itself is left unchanged.
                _DropBoxLoggedIn = value;
                MainWindow.TheMainWindow.TalnerelMessage("[DropBoxLoggedIn] DropBoxLoggedIn = " + value);

                OnPropertyChangedDropboxLogin("[DropBoxLoggedIn]");
                OnPropertyAhaCollectionChanged("Yes|Noserialize");

            }
        }
        private bool _DropBoxLoggedInBySettings = false;
        /// <summary>
        /// Unlike DropBoxLoggedIn, this flag only stores the value and raises no event.
        /// </summary>
        public bool DropBoxLoggedInBySettings
        {
            [System.Diagnostics.DebuggerHidden]
            get { return _DropBoxLoggedInBySettings; }
            [System.Diagnostics.DebuggerHidden]
            set
            {
                _DropBoxLoggedInBySettings = value;
            }

        }

        /// <summary>
        /// These four strings start empty, are plain stored values and raise no events; a change to
        /// any of them goes unnoticed until someone reads it.
        /// </summary>
        private string _DropBoxAccessToken = "";
        public string DropBoxAccessToken
        {
            get { return _DropBoxAccessToken; }
            set { _DropBoxAccessToken = value; }
        }
        private string _DropBoxTokentype = "";
        public string DropBoxTokentype
        {
            get { return _DropBoxTokentype; }
            set { _DropBoxTokentype = value; }
        }
        private string _DropBoxUniqueId = "";
        public string DropBoxUniqueId
        {
            get { return _DropBoxUniqueId; }
            set { _DropBoxUniqueId = value; }
        }
        private string _DropBoxDisplayedName = "";
        public string DropBoxDisplayedName
        {
            get { return _DropBoxDisplayedName; }
            set { _DropBoxDisplayedName = value; }
        }
        public string LoginStateMenu
        {
            get
            {
                // Status errors are checked first and win over any login state: with status
                // LOGINERR_INTERNET and state LOGGED_IN, the menu shows Lbl_NoNetwork, not Sign
                // Out.
                if (_LoginStatus == ILoginStatus.LOGINERR_INTERNET)
                {
                    return Properties.Resources.Lbl_NoNetwork;
                }

                if (_LoginStatus == ILoginStatus.LOGINERR_INVALID_CREDS)
                {
                    return Properties.Resources.Inf_InvalidCredentialsBrief;
                }


                // The service check reads IsServiceRunning from the main window's shared instance,
                // not from this object's own field, and shows Checking whenever the service is not
                // running.
                if (MainWindow.TheMainWindow.TheMiscellStuff.IsServiceRunning == false)
                {
                    return Properties.Resources.Lbl_Checking;
                }

                if (_LoginState == ILoginState.LOGGED_IN)
                {
                    return Properties.Resources.Lbl_SignOut;
                }
                else if (_LoginState == ILoginState.LOGGING_IN_USER || _LoginState == ILoginState.LOGGING_IN_AUTO)
                {
                    return Properties.Resources.Inf_SigningIn;
                }
                else if (_LoginState == ILoginState.LOGGING_OUT_USER || _LoginState == ILoginState.LOGGING_OUT_AUTO)
                {
                    return Properties.Resources.Inf_SigningOut;
                }

                // The enum's zero value is treated the same as LOGGED_OUT_AUTO; any state not
                // matched so far falls through to Checking on the last line.
                if (_LoginState == ILoginState.LOGGED_OUT_AUTO || _LoginState == 0)
                {
                    return Properties.Resources.Lbl_SignIn;
                }

                return Properties.Resources.Lbl_Checking;
            }
        }

        public string LoginStateFooter
        {
            get
            {
                string lblStatus = LoginStateMenu;
                // The footer matches the menu text except when logged in, where it shows Online
                // instead of Sign Out. Because this check comes after the menu lookup and ignores
                // its result, LOGINERR_INTERNET with LOGGED_IN gives Online here, although the
                // menu shows No Network.
                if (_LoginState == ILoginState.LOGGED_IN)
                {
                    return Properties.Resources.Lbl_Online;
                }
                return lblStatus;
            }
        }
        // The logged in user's email address..
        static string _UserEmailCurrent = "";
        public static string UserEmailCurrent
        {
            get { return _UserEmailCurrent; }
            set { _UserEmailCurrent = value; }
        }


        static string _UserEmailDisplay = "";
        public static string UserEmailDisplay
        {
            get
            {

                // The getter cuts the current email at its first '/' and writes the result back
                // into _UserEmailDisplay on every read. A value assigned through the setter is
                // therefore replaced on the next read: "abc/xyz" gives "abc", and a string with no
                // '/' comes back whole. If UserEmailCurrent is set to null, this getter and
                // UserEmailDisplayContext throw, because both call IndexOf on it.
                int index = _UserEmailCurrent.IndexOf('/');
                if (index >= 0)
                {
                    _UserEmailDisplay = _UserEmailCurrent.Substring(0, index);

                }
                else
                {
                    _UserEmailDisplay = _UserEmailCurrent;
                }

                return _UserEmailDisplay;
            }

            set { _UserEmailDisplay = value; }
        }

        public static string UserEmailDisplayContext
        {
            get
            {
                string email = _UserEmailCurrent;
                // Returns the part before the first '@', or the whole string when there is no '@'.
                int index = email.IndexOf('@');
                if (index >= 0)
                {
                    return email.Substring(0, index);
                }
                return email;
            }
        }

        private string _AuthCode = "";
        public string AuthCode
        {
            get { return _AuthCode; }

            // AuthCodeObtained fires on every assignment, even an empty or repeated code;
            // RefreshCode below stores silently.
            set
            {
                _AuthCode = value;
                OnPropertyChangedAuthCodeObtained("AuthCodeObtained");
            }
        }

        private string _RefreshCode = "";
        public string RefreshCode
        {
            get { return _RefreshCode; }
            set
            {
                _RefreshCode = value;
            }


        }
        private string _CollectionChanged = "";
        public string CollectionChanged
        {
            get { return _CollectionChanged; }
            set
            {
                // The value is always stored, but the event fires only when it contains "Yes"
                // anywhere, as a case-sensitive match, so "Yes|Noserialize" raises it and "No" is
                // stored silently.
                _CollectionChanged = value;
                if (_CollectionChanged.Contains("Yes")) // might be Yes23 even
                    OnPropertyAhaCollectionChanged(_CollectionChanged);
            }
        }

        private string _SearchCollectionChanged = "";
        public string SearchCollectionChanged
        {
            get { return _SearchCollectionChanged; }
            // Fires on every assignment, and the assigned value itself is the event's tag.
            set
            {
                _SearchCollectionChanged = value;
                OnPropertyChangedSearchCollection(_SearchCollectionChanged);
            }
        }

        private string _SearchComputerChanged = "";
        public string SearchComputerChanged
        {
            get { return _SearchComputerChanged; }
            set
            {
                _SearchComputerChanged = value;
                OnPropertyChangedSearchComputer(_SearchComputerChanged);
            }
        }

        /// <summary>
        /// The default total is 1073741824 bytes, 1 GiB. This setter raises nothing; only setting
        /// CloudUsedSpace fires CloudBinObtained. Set the total before the used space so that
        /// handlers of that event read the new total.
        /// </summary>
        private ulong _CloudTotalSpace = 1073741824;
        public ulong CloudTotalSpace
        {
            get { return _CloudTotalSpace; }
            set
            {
                _CloudTotalSpace = value;
            }
        }
        private ulong _CloudUsedSpace = 0;
        public ulong CloudUsedSpace
        {
            get { return _CloudUsedSpace; }
            set
            {
                _CloudUsedSpace = value;
                OnPropertyChangedCloudBinObtained("[Cloudbin]");
            }
        }

        /// <summary>
        /// The bar width is static and shared by every instance; CloudUsedRectLen scales against it
        /// on each read.
        /// </summary>
        static int _CloudTotalRectLen = 200;
        public static int TotalRectLen
        {
            get { return _CloudTotalRectLen; }
            set
            {
                _CloudTotalRectLen = value;

            }
        }
        private int _CloudUsedRectLen = 0;
        public int CloudUsedRectLen
        {

            get
            {
                // The used space is scaled onto the TotalRectLen bar, so
                // 536870912 of 1073741824 gives 0.5 * 200 = 100.
                _CloudUsedRectLen = (int)((double)(_CloudUsedSpace) / (double)(_CloudTotalSpace) * TotalRectLen);
                // This also covers a zero total: 0 of 0 would divide to NaN, but 0 >= 0 sets the
                // bar to full, TotalRectLen.
                if (_CloudUsedSpace >= _CloudTotalSpace)
                    _CloudUsedRectLen = TotalRectLen;
                // Negative results are clamped to 0, so the returned length stays within 0 to TotalRectLen.
                if (_CloudUsedRectLen <= 0)
                {
                    _CloudUsedRectLen = 0;
                }
                else if (_CloudUsedRectLen < 1)
                {
                    _CloudUsedRectLen = 1;
                }
                return _CloudUsedRectLen;
            }
            // A value set here lasts only until the next read, because the getter recomputes it
            // from the space values.
            set { _CloudUsedRectLen = value; }
        }

        public string CloudUsageLabel
        {
            get
            {
                // Only strictly greater usage counts as all used; used equal to total falls
                // through to the normal text. Unlike the percentage label, this one has no
                // Retrieving case, so 0 of 0 is formatted as usage.
                if (_CloudUsedSpace > _CloudTotalSpace) //overused or not created
                {
                    return Properties.Resources.Inf_AllSpaceUsed;
                }

                // The used space is shown, e.g. "512 MB of 1 GB used."
                // (exact text depends on Utils.SizeFormatKMG).
                return Utils.SizeFormatKMG(_CloudUsedSpace) + " of " + Utils.SizeFormatKMG(_CloudTotalSpace) + " used.";
            }
        }
        public string CloudUsageStr
        {
            get
            {
                return Utils.SizeFormatKMG(_CloudUsedSpace);
            }
        }
        public string CloudTotalSpaceStr
        {
            get
            {
                return Utils.SizeFormatKMG(_CloudTotalSpace);
            }
        }
        public string CloudUsageLabelPercentage
        {
            get
            {
                // The order matters: overuse is checked before the 0-and-0 case. Used 5 with total
                // 0 gives AllSpaceUsed because 5 > 0; 0 of 0 gives Retrieving; 0 of 1 GiB reaches
                // the percentage text.
                if (_CloudUsedSpace > _CloudTotalSpace) //overused or not created
                {
                    return Properties.Resources.Inf_AllSpaceUsed;
                }
                if (_CloudUsedSpace == 0 && _CloudTotalSpace == 0)
                {
                    return Properties.Resources.Inf_Retrieving;
                }

                return Utils.AsPercentage(_CloudUsedSpace, _CloudTotalSpace) + " of " + Utils.SizeFormatKMG(_CloudTotalSpace) + " used.";
            }
        }

        private bool _SettingsModified = false;
        public bool SettingsModified
        {
            get { return _SettingsModified; }
            set { _SettingsModified = value; }
        }

        private bool _IsServiceRunning = true; //Setting this to default TRUE, as startup auto-checking is taking too long
        public bool IsServiceRunning
        {
            get { return _IsServiceRunning; }
            set
            {
                // Only a change to false is announced, and every false assignment announces it
                // again; setting true is silent, so listeners learn of a recovery some other way.
                _IsServiceRunning = value;
                if (_IsServiceRunning == false)
                {
                    OnPropertyChangedServiceDown("[servicedown]");

                }
            }
        }
        private static bool _IsThisUserAdmin = false;
        public static bool IsThisUserAdmin
        {
            get { return _IsThisUserAdmin; }
            set { _IsThisUserAdmin = value; }
        }

        static bool _VncChoice = false;
        public static bool VncChoice
        {
            get { return _VncChoice; }
            set { _VncChoice = value; }
        }

        public static bool VncChoiceConfig
        {
            get
            {
                // Any positive stored integer means on; 0, a negative value, or the default 0
                // passed here means off. Most of the *Config flags below use the same <= 0 test.
                int vncchoice = m_appconfig.ReadSettingsInteger("VncChoice", 0);
                if (vncchoice <= 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        private string _VncPortOld = "5900";
        public string VncPortOld
        {
            get { return _VncPortOld; }
            set
            {
                // Only this instance property raises VncPortChanged; the static VncPort below
                // stores without any event.
                _VncPortOld = value;
                OnPropertyChangedVncPort("[vncport]");
            }
        }

        static string _VncPort = "5900";
        public static string VncPort
        {
            get { return _VncPort; }
            set { _VncPort = value; }
        }


        public static string VncPortConfig
        {
            get
            {
                // A null or empty setting gives "5900"; any other string is returned as stored,
                // without checking that it is a number.
                string vncport = m_appconfig.ReadSettings("VncPort");
                if (string.IsNullOrEmpty(vncport))
                {
                    return "5900";
                }
                else
                {
                    return vncport;
                }
            }
        }

        static bool _IsDebugEnable = false;
        public static bool IsDebugEnable
        {
            get { return _IsDebugEnable; }
            set { _IsDebugEnable = value; }
        }

        public static bool IsDebugEnableConfig
        {
            get
            {
                // This flag comes from a registry DWORD under HKEY_LOCAL_MACHINE, not from the app
                // configuration. Any nonzero value, including a negative one, turns debug on,
                // unlike the <= 0 test the other flags use.
                int debugEnabled = Utils.GetDWORDFromRegistry(Registry.LocalMachine, @"SOFTWARE\Talnerel\PocketCloud", "DebugEnable", 0);
                if (debugEnabled != 0)
                    return true;
                else
                    return false;
            }
        }

        static bool _IsRememberMe = true;
        public static bool IsRememberMe
        {
            get { return _IsRememberMe; }
            set { _IsRememberMe = value; }
        }

        public static bool IsRememberMeInConfig
        {
            get
            {
                // The stored key is DropboxStartupType, and 1 is passed as the default, so an
                // unset value reads as remember-me on.
                int rememberme = m_appconfig.ReadSettingsInteger("DropboxStartupType", 1);
                if (rememberme <= 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        static bool _IsKeepSignedIn = true;
        public static bool IsKeepSignedIn
        {
            get { return _IsKeepSignedIn; }
            set { _IsKeepSignedIn = value; }
        }
        public static bool IsKeepSignedInConfig
        {
            get
            {
                // Reads StartupType with 1 passed as the default, so an unset value means stay
                // signed in.
                int keepsignedin = m_appconfig.ReadSettingsInteger("StartupType", 1);
                if (keepsignedin <= 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        public static string UserEmailConfig
        {
            get
            {
                // Null becomes "", and an empty stored string is returned as is. This getter and
                // the two below are not part of LoadConfigValues, so callers read them directly.
                string settingsusername = m_appconfig.ReadSettings("Username");
                if (settingsusername == null)
                {
                    return "";
                }
                else
                {
                    return settingsusername;
                }
            }
        }
        public static string AuthcodeConfig
        {
            get
            {

                // The auth code is stored under the key ConnString; null becomes "".
                string conn = m_appconfig.ReadSettings("ConnString");
                if (conn == null)
                {
                    return "";
                }
                else
                {
                    return conn;
                }
            }
        }

        public static string RefreshCodeConfig
        {
            get
            {
                // The refresh code is stored under the key RefreshString; null becomes "".
                string refresh = m_appconfig.ReadSettings("RefreshString");
                if (refresh == null)
                {
                    return "";
                }
                else
                {
                    return refresh;
                }
            }
        }

        public static bool DisableSleep
        {
            get { return _DisableSleep; }
            set { _DisableSleep = value; }
        }


        /// <summary>
        /// _ExpiryDate is a public field, so code can change it without going through ExpiryDate;
        /// neither path raises an event.
        /// </summary>
        public string _ExpiryDate = "";
        /// <summary>
        /// The cached default is true, but DisableSleepConfig passes 0 as its default, so after
        /// LoadConfigValues an unset setting turns this to false.
        /// </summary>
        static bool _DisableSleep = true;
        public static bool DisableSleepConfig
        {
            get
            {
                int disablesleep = m_appconfig.ReadSettingsInteger("DisableSleep", 0);
                if (disablesleep <= 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        static bool _LaunchApp = true;
        public static bool LaunchApp
        {
            get { return _LaunchApp; }
            set { _LaunchApp = value; }
        }

        public static bool LaunchAppConfig
        {
            get
            {
                // The logic is inverted: the key disables startup, so 0, a negative value or unset
                // means launch (true), and any positive value means don't launch.
                int disableappstartup = m_appconfig.ReadSettingsInteger("DisableAppStartup", 0);
                if (disableappstartup <= 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        static bool _EnabledRemoteWake = false;
        public static bool EnabledRemoteWake
        {
            get { return _EnabledRemoteWake; }
            set { _EnabledRemoteWake = value; }
        }

        public static bool RemoteWakeEnabledConfig
        {
            get
            {
                int enableremotewake = m_appconfig.ReadSettingsInteger("EnableRemoteWake", 0);
                if (enableremotewake <= 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }
        static int _talnerelRemoteAccessPort = -1;
        static public int TalnerelRemoteAccessPort
        {
            get
            {
                // Each read queries the registry again and overwrites the cached field, so the
                // field never serves as a cache; -1 is passed as the default for a missing value.
                _talnerelRemoteAccessPort = Utils.GetDWORDFromRegistry(Registry.LocalMachine, @"SOFTWARE\Talnerel\PocketCloud Windows Companion\RemoteAccess", "RfbPort", -1);
                return _talnerelRemoteAccessPort;
            }
        }

        public static void LoadConfigValues()
        {
            // Refreshes every cached static flag and the VNC port from its *Config source, plus
            // the admin check. None of these steps depends on another, so their order is free. The
            // user email, auth code, refresh code and remote-access port are not loaded here.
            // Until this runs, readers get the field defaults, such as IsKeepSignedIn true and
            // DisableSleep true.
            IsThisUserAdmin = Utils.UserHasAdminPrivilege();
            IsDebugEnable = IsDebugEnableConfig;
            IsKeepSignedIn = IsKeepSignedInConfig;
            IsRememberMe = IsRememberMeInConfig;
            LaunchApp = LaunchAppConfig;
            DisableSleep = DisableSleepConfig;
            EnabledRemoteWake = RemoteWakeEnabledConfig;
            VncPort = VncPortConfig;
            VncChoice = VncChoiceConfig;
        }


        /// <summary>
        /// The machine count starts at 1, and the two upload limits start from the shared default
        /// values in Utils. All three are stored silently, without events.
        /// </summary>
        private uint _MachineCount = 1;
        public uint MachineCount
        {
            get { return _MachineCount; }
            set { _MachineCount = value; }
        }

        private ulong _DeviceUploadLimit = Utils.TalnerelVals.DefaultDeviceUploadLimit;
        public ulong DeviceUploadLimit
        {
            get { return _DeviceUploadLimit; }
            set { _DeviceUploadLimit = value; }
        }

        private ulong _CloudUploadLimit = Utils.TalnerelVals.DefaultCloudUploadLimit;
        public ulong CloudUploadLimit
        {
            get { return _CloudUploadLimit; }
            set { _CloudUploadLimit = value; }
        }

        private bool _IsPremium = false;
        public bool IsPremium
        {
            get { return _IsPremium; }
            set
            {
                // PremiumInfoObtained fires on every assignment, whether or not the value changed;
                // IsRemoteWakeFeasible below works the same way with RemoteWakeInfoObtained.
                _IsPremium = value;
                OnPropertyChangedPremiumInfo("[PremiumInfo]");
            }
        }

        private bool _IsRemoteWakeFeasible = false;
        public bool IsRemoteWakeFeasible
        {
            get { return _IsRemoteWakeFeasible; }
            set
            {
                _IsRemoteWakeFeasible = value;
                OnPropertyChangedRemoteWakeInfo("[RemoteWake]");
            }
        }

        public string ExpiryDate
        {
            get { return _ExpiryDate; }
            set { _ExpiryDate = value; }
        }

        public string SubscriptionStatus1
        {
            get
            {
                // Not premium gives "Standard."; premium with no expiry date gives "Premium.";
                // otherwise the text is the resource string, a space, the date and ").".
                if (_IsPremium)
                {
                    string strLine1 = "Premium.";
                    if (String.IsNullOrEmpty(ExpiryDate) == false)
                    {
                        strLine1 = Properties.Resources.Inf_PremiumExpiresOn + " " + ExpiryDate + ").";
                    }
                    return strLine1;
                }
                else
                {
                    return "Standard.";
                }
            }

        }

        public string SubscriptionStatus2
        {
            get
            {
                // Counts of 0 and 1 take this branch, with the resource appended directly after
                // the number and no space; 1000 or more reads as unlimited; 2 to 999 give the
                // number, a space and the plural resource, e.g. "5 " plus the text.
                if (_MachineCount <= 1)
                {
                    return _MachineCount + Properties.Resources.Inf_ComputerAllowed;
                }

                if (_MachineCount >= 1000)
                {
                    return Properties.Resources.Inf_UnlimitedComputersAllowed;
                }

                return _MachineCount + " " + Properties.Resources.Inf_ComputersAllowed;
            }
        }
        public string SubscriptionStatus3
        {
            get
            {
                // CloudTotalSpace keeps its 1 GiB default until it is set, so this line shows that
                // size before real data arrives.
                return Utils.SizeFormatKMG(CloudTotalSpace) + " " + Properties.Resources.Inf_CloudbinStorage;
            }
        }

        public void BrowseAfterWakeEvent(ItemComputer computer)
        {
            // A computer with no pending browse produces no event. Otherwise the pending browse is
            // cancelled before the event fires, and the tag names the computer: for Id 42 it reads
            // "BrowseAfterWake|ComputerId=42|". A null computer throws here.
            if (computer.HasPendingBrowse() == false)
            {
                return;
            }

            computer.CancelBrowseAfterWake();
            OnPropertyChangedBrowseAfterWakeIssued("BrowseAfterWake" + "|" + "ComputerId=" + computer.Id + "|");

        }

        public void SearchAfterWakeEvent(ItemComputer computer)
        {
            // Mirrors BrowseAfterWakeEvent for searches: it returns early when nothing is pending,
            // cancels the pending search and then raises the event with a
            // "SearchAfterWake|ComputerId=<Id>|" tag.
            if (computer.HasPendingSearch() == false)
            {
                return;
            }

            computer.CancelSearchAfterWake();
            OnPropertyChangedSearchAfterWakeIssued("SearchAfterWake" + "|" + "ComputerId=" + computer.Id + "|");
        }
    }
}
