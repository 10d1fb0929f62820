#region Includes
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using AetherServiceLib;
using PocketCloudDesktopApp.AetherWork;
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.Miscellaneous;
using PocketCloudDesktopApp.UserControls;
using PocketCloudDesktopApp.WizardControls;
using PocketCloudDesktopApp.FileBrowser;
using Microsoft.Win32;
#endregion


namespace PocketCloudDesktopApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Local Variables
        /// <summary>
        /// Diagnostic window; when non-null it is shown by PlaceUI and receives every line passed
        /// to TalnerelMessage.
        /// </summary>
        MainWindowDiag m_DiagWindow;
        UserControls.SettingsWindow m_winSettings;
        PocketCloudDesktopApp.FileBrowser.ActivityManager m_ActivityManager;
        WizardWindow m_Wizard;
        /// <summary>
        /// Created up front so UpdateContextMenu has a target before the menu is first opened; each
        /// tray right-click or options click closes the current instance and creates a new one, and
        /// moving the main window closes it.
        /// </summary>
        PreferenceMenuWindow m_PreferanceWindow = new PreferenceMenuWindow();
        /// <summary>
        /// Set in the constructor and used by this class and others as the single access point to
        /// the window and its components, so only one MainWindow is expected per process.
        /// </summary>
        public static MainWindow TheMainWindow;
        /// <summary>
        /// Created in InstatiateTrayIcon during load; ShowBallonTip and the shutdown paths rely on
        /// it having been created.
        /// </summary>
        System.Windows.Forms.NotifyIcon m_NotifyIcon;

        // Settings serialization helpers.
        readonly BackgroundWorker m_settingsserializer = new BackgroundWorker();
        /// <summary>
        /// Dirty flag behind IsSettingsDirty: RunComputerSettingsSerializer sets it,
        /// Serializer_Worker clears it just before saving, and Serializer_RunWorkerCompleted starts
        /// another pass while it is still set.
        /// </summary>
        bool m_doSerealize;

        DataSourceComponent m_dataSourceComponent;
        DataSource.MiscellStuff m_MiscellStuff;
        string m_QueryText = "";
        AetherControlComponent m_aetherControlComponent;
        object m_stateLock = new object();
        /// <summary>
        /// Held for the whole of SimplyShutDownAppImpl so overlapping shutdown requests run their
        /// cleanup one after another.
        /// </summary>
        object m_shutDownObj = new object();
        /// <summary>
        /// Makes the "still running" balloon appear only on the first close-button hide of each
        /// run.
        /// </summary>
        bool messageGiven = false;
        /// <summary>
        /// Set when the user hides the window with the close button; while true ShowMe returns
        /// without showing anything, so automatic screen changes do not bring the window back.
        /// OpenUpApp, a left tray click and ShowLoginWizardImpl clear it.
        /// </summary>
        bool m_HiddenByUser;
        /// <summary>
        /// Guards log file appends, which run on separate tasks and could otherwise open the file
        /// at the same time.
        /// </summary>
        object writeObj = new object();
        PremiumPurchaseWindow m_premium_window;
        /// <summary>
        /// Computer id to open RDP window; lets a second launch for the same computer shut the old
        /// session down first, and RemoveComputer uses it to end sessions of computers that go
        /// offline.
        /// </summary>
        Dictionary<string, RemoteWindow> m_RemoteWindowsRdp = new Dictionary<string, RemoteWindow>();
        /// <summary>
        /// Computer id to process id of the VNC viewer started for it; used to kill the previous
        /// viewer on relaunch and every viewer at shutdown.
        /// </summary>
        Dictionary<string, int> m_RemoteWindowsVnc = new Dictionary<string, int>();

        /// <summary>
        /// Lock taken by each GetCloudBinStorageTask run so overlapping queries fetch and store the
        /// storage totals one at a time.
        /// </summary>
        object m_gettingCloudBinInfo = new object();
        #endregion

        /// <summary>
        /// Backed by a window created lazily in ShowTxnHistoryImpl, so it is null until the
        /// transaction history is first opened and callers check for null.
        /// </summary>
        public ActivityManager ActivityManager
        {
            get { return m_ActivityManager; }
            set { m_ActivityManager = value; }
        }

        public SettingsWindow SettingWindow
        {
            get { return m_winSettings; }
        }

        /// <summary>
        /// Read and written by the serializer loop; setting it to true is what requests another
        /// save pass.
        /// </summary>
        public bool IsSettingsDirty
        {
            get { return m_doSerealize; }
            set { m_doSerealize = value; }
        }

        public DataSourceComponent TheDataSourceComponent
        {
            get { return m_dataSourceComponent; }
        }

        public MiscellStuff TheMiscellStuff
        {
            get { return m_MiscellStuff; }
        }

        public string QueryText
        {
            get { return m_QueryText; }
            set { m_QueryText = value; }
        }

        public AetherControlComponent TheAetherControlComponent
        {
            get { return m_aetherControlComponent; }
            set { m_aetherControlComponent = value; }
        }

        public WizardWindow TheWizard
        {
            get
            {
                return m_Wizard;
            }
            set
            {
                m_Wizard = value;
            }
        }

        /// <summary>
        /// Pop up balloon
        /// </summary>
        /// <param name="msg"></param>
        public void ShowBallonTip(string msg)
        {
            // Needs m_NotifyIcon, which exists only after the Loaded handler has run. The 4000
            // passed to ShowBalloonTip is a timeout in milliseconds, which Windows may override
            // with its own notification settings.
            m_NotifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            m_NotifyIcon.BalloonTipTitle = "PocketCloud";
            m_NotifyIcon.BalloonTipText = msg;
            m_NotifyIcon.ShowBalloonTip(4000);
        }

        public MainWindow()
        {
            // Lets the borderless window be dragged from anywhere; the DragMove override below
            // swallows the exception WPF throws when the left button is not actually down.
            this.MouseDown += (_, __) => DragMove();

            InitializeComponent();
            // Startup work waits for Loaded so named elements and the window handle exist before
            // LoadUpProcess touches them.
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
            this.Closed += MainWindow_Closed;
            // Assigned before any component is created, because the load sequence and the
            // components reach the window through this static.
            TheMainWindow = this;

            // The window starts off the taskbar; ShowMe and the minimize button turn the taskbar
            // entry back on.
            ShowInTaskbar = false;
        }


        void MainWindow_Closed(object sender, EventArgs e)
        {
            // Closing the window ends the whole process through the same queued path as other
            // exits, with no cloud logout.
            SimplyShutDownApp("MainClosed");
        }



        /// <summary>
        /// Force all the application to load up initial image.So that we wont get a crash if we go to offline.
        /// This is very important.
        /// The other option is to loads these images in initial fetching. 
        /// It may reduce some load in startup.
        /// </summary> 
        private void LoadImagesOnMainThread()
        {
            // Each read forces the static image to be created now, on the UI thread. WPF image
            // sources and brushes belong to the thread that creates them unless frozen, so
            // creating them first from a worker task would leave them unusable by the UI; the
            // assigned values themselves are discarded.
            ImageSource icon = TalnerelImages.CloudLogo;
            icon = TalnerelImages.CloudBack;

            icon = TalnerelImages.DropboxLogo;
            icon = TalnerelImages.DropboxBack;

            icon = TalnerelImages.WindowLogo;
            icon = TalnerelImages.WindowBack;

            icon = TalnerelImages.AppleLogo;
            icon = TalnerelImages.AppleBack;

            icon = TalnerelImages.GreyBack;
            icon = TalnerelImages.UpdaterLogo;
            icon = TalnerelImages.RemoteDesktopApple;
            icon = TalnerelImages.RemoteDesktopWindows;

            SolidColorBrush brush = TalnerelImages.TorritixBrush;
            brush = TalnerelImages.TransparentBrush;
            brush = TalnerelImages.TorritixLightGray;
            brush = TalnerelImages.TorritixMediumGray;
            brush = TalnerelImages.TorritixDarkGray;
            brush = TalnerelImages.TorritixDarkBlue;
            brush = TalnerelImages.TorritixLightBlue;
            brush = TalnerelImages.TorritixTeal;
            brush = TalnerelImages.TorritixBurgandy;
            brush = TalnerelImages.TorritixDropHue;
            brush = TalnerelImages.TorritixDropHueBorder;

            #region Some initial selected images. Its important to load images on main application thread

            // File and folder icons are forced into existence the same way so later list and
            // browser views on the UI thread can use them.
            icon = TalnerelFiles.Desktop;
            icon = TalnerelFiles.FileGeneric;

            icon = TalnerelFiles.FiletypeDoc;
            icon = TalnerelFiles.FiletypeMusic;
            icon = TalnerelFiles.FiletypePdf;
            icon = TalnerelFiles.FiletypePictures;
            icon = TalnerelFiles.FiletypePpt;
            icon = TalnerelFiles.FiletypeText;
            icon = TalnerelFiles.FiletypeVideo;
            icon = TalnerelFiles.FiletypeXls;
            icon = TalnerelFiles.FiletypeZip;

            icon = TalnerelFiles.FolderClosed;
            icon = TalnerelFiles.FolderDownload;
            icon = TalnerelFiles.FolderMusic;
            icon = TalnerelFiles.FolderOpen;
            icon = TalnerelFiles.FolderPictures;
            icon = TalnerelFiles.FolderPocketcloud;
            icon = TalnerelFiles.FolderPodcast;
            icon = TalnerelFiles.FolderVideo;

            icon = TalnerelFiles.Harddrive;
            #endregion
        }

        /// <summary>
        /// ALPHE-1125 ,ALEXP-802
        /// Clears mutex and launches new app instance cleanly.
        /// </summary>
        public void SetHasBeenUsed()
        {
            // Wait blocks the caller until the cloud component has cleared the first-launch flag,
            // so the relaunched instance starts with it cleared. The single-instance mutex is
            // released next so the new process does not find this one still registered. Shutdown
            // is queued on the dispatcher and therefore runs after this method returns.
            DisableFirstTimeUsedToRegistry().Wait();
            ClearMutex();
            ConfigApp.ExitThisAppAndRelaunch();
            this.Dispatcher.BeginInvoke((Action)(() => { ShutdownForced(); }));
        }

        private static void ClearMutex()
        {
            try
            {
                // Releases the single-instance registration; a failure is reported in a message
                // box prefixed with "[2]" instead of being thrown.
                Microsoft.Shell.SingleInstance<App>.Cleanup();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("[2]" + ex.Message, Properties.Resources.Lbl_PocketCloud);
            }
        }

        void MiscellStuff_AuthCodeObtained(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // A newly obtained auth code starts a background login; any exception while
                // starting it is discarded.
                LoginTask();
            }
            catch
            {
            }
        }

        bool IsLoggingIn(ILoginState state)
        {
            return state == ILoginState.LOGGING_IN_AUTO || state == ILoginState.LOGGING_IN_USER;
        }

        bool IsLoggedOut(ILoginState state)
        {
            return state == ILoginState.LOGGED_OUT_AUTO || state == ILoginState.LOGGED_OUT_USER;
        }

        void MiscellStuff_LoginStateChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // While the configuration wizard is in progress it owns the screen, so state
                // changes are only logged and no panel is switched.
                if (MiscellStuff.ConfigureOnProgress)
                {
                    TalnerelMessage("[MiscellStuff_LoginStateChanged] ConfigureOnProgress is found true. Current Login state is: "
                        + TheMainWindow.TheMiscellStuff.LoginState);
                    return;
                }

                // On sign-in, storage, premium, remote-wake and Dropbox information are fetched on
                // background tasks, the menu is refreshed, cached computers belonging to a
                // different account are dropped, and the main app and presence refresh follow. The
                // premium and remote-wake tasks check for LOGGED_IN themselves, which holds at
                // this point.
                if (TheMainWindow.TheMiscellStuff.LoginState == ILoginState.LOGGED_IN)
                {
                    GetCloudBinStorageTask();
                    GetPremiumInfoTask("[LoginStateChanged]");
                    GetRemoteWakeInfoTask();
                    GetDropboxLoginTask();
                    UpdateContextMenu("LoginStateChanged");
                    FilterComputerCache("LoginStateChanged");
                    ShowMainAppWaitingPresence();
                    HideLoginWizard();
                    TheAetherControlComponent.RefreshPresenceForAllComputers();

                    // The sleep-state query for all computers is started last, after the presence
                    // refresh request.
                    GetQuerySleepTask();
                }
                else if (IsLoggingIn(TheMainWindow.TheMiscellStuff.LoginState))
                {
                    TalnerelMessage("[MiscellStuff_LoginStateChanged] Logging In [ Hide Login Wizard + Show Main App Waiting(SIGNING_IN)]");
                    HideLoginWizard();
                    ShowMainAppWaitingWithSpinner(WaitingMode.SIGNING_IN);
                }
                else if (TheMainWindow.TheMiscellStuff.LoginState == ILoginState.LOGGED_OUT_AUTO)
                {
                    TalnerelMessage("[MiscellStuff_LoginStateChanged] Logged out auto [ Hide Login Wizard + Show Main App Waiting(PREP_CLOUD)]");
                    HideLoginWizard();

                    //Forward user to proper screen
                    if (TheMainWindow.TheMiscellStuff.LoginStatus == ILoginStatus.LOGINERR_INTERNET)
                    {
                        ShowNetworkDown();
                    }
                    else if (TheMainWindow.TheMiscellStuff.LoginStatus == ILoginStatus.LOGINERR_INVALID_CREDS)
                    {
                        HideMe();
                        ShowLoginWizard();
                    }
                    else
                    {
                        ShowMainAppWaitingWithSpinner(WaitingMode.PREP_CLOUD);
                    }
                }
                else if (TheMainWindow.TheMiscellStuff.LoginState == ILoginState.LOGGED_OUT_USER)
                {
                    // A user logout hides the main window, clears and hides the activity history
                    // if it was ever opened, and opens the sign-in wizard.
                    TalnerelMessage("[MiscellStuff_LoginStateChanged] Logged out user [ Hide Main Window + Show Wizard]");
                    HideMe();
                    if (m_ActivityManager != null)
                    {
                        m_ActivityManager.ClearHistory();
                        m_ActivityManager.HideMe();
                    }
                    ShowLoginWizard();
                }
                else if (TheMainWindow.TheMiscellStuff.LoginState == ILoginState.INAVLID_STATE)
                {
                    TalnerelMessage("[MiscellStuff_LoginStateChanged] Invalid state [ Hide Login Wizard + Show Main App Waiting(Spinner unknown)]");
                    HideLoginWizard();
                    ShowMainAppWaitingWithSpinner(WaitingMode.UNKNOWN);
                }
                else
                {
                    // States not listed above, such as LOGGING_OUT_USER set by LogoutTask, reach
                    // this branch and are only logged.
                    TalnerelMessage("[MiscellStuff_LoginStateChanged] Default else case hit here. Current Login state is: " + TheMainWindow.TheMiscellStuff.LoginState);
                }
            }
            catch (Exception ex)
            {
                TheMainWindow.TalnerelMessage("[?MiscellStuff_LoginStateChanged]" + ex.Message);
            }
        }

        void MiscellStuff_LoginStatusChanged(object sender, PropertyChangedEventArgs e)
        {
            HandleLoginStatusChanged(sender, e);
        }

        public void HandleLoginStatusChanged(object sender, PropertyChangedEventArgs e)
        {
            // Maps each handled login result to a login state; unhandled statuses leave the state
            // unchanged and are only logged. The LoginStateChanged handler above then picks the
            // screen.
            switch (TheMainWindow.TheMiscellStuff.LoginStatus)
            {
                case ILoginStatus.LOGINERR_SUCCESS:
                    // Implicit-Handler only for "logged in": Get the current login state to get the email addr.
                    string emailAddr = "";
                    // On success the signed-in address is read back from the cloud component; an
                    // empty result keeps the address already stored.
                    TheAetherControlComponent.GetCurrentLoginState(out emailAddr);
                    if (emailAddr != "")
                    {
                        MiscellStuff.UserEmailCurrent = emailAddr;
                    }
                    TheMainWindow.TheMiscellStuff.LoginState = ILoginState.LOGGED_IN;
                    break;

                case ILoginStatus.LOGINERR_INTERNET:
                    TheMainWindow.TheMiscellStuff.LoginState = ILoginState.LOGGED_OUT_AUTO;
                    break;

                case ILoginStatus.LOGINERR_INVALID_CREDS:
                    TheMainWindow.TheMiscellStuff.LoginState = ILoginState.LOGGED_OUT_USER;
                    break;

                default:
                    TalnerelMessage("[HandleLoginStatusChanged] Unhandled login status: " + TheMainWindow.TheMiscellStuff.LoginStatus);
                    break;
            }

            // The status bar is reset to its default look on every call, whichever branch ran.
            UpdateActivityManagerStatus(true);
        }

        void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
        }

        void MiscellStuff_ServiceDown(object sender, PropertyChangedEventArgs e)
        {
            ShowServiceDown();
        }

        /// <summary>
        /// Hides Window.DragMove so the constructor's mouse-down handler can call it without
        /// crashing when the mouse button is not the left one.
        /// </summary>
        public void DragMove()
        {
            try
            {
                base.DragMove();
            }//focibly ignore dragmove exception
            catch { }
        }


        private void MoveQuickBrowserWindows()
        {
            // Each step has its own try so a failure moving one popup does not stop the others;
            // the preference menu is closed because its position no longer matches the moved
            // window.
            try {   MyMainWindowComputer.MoveFileBrowser();   }
            catch { }

            try {   MyMainWindowComputer.MoveSearchResult();   }
            catch { }

            try
            {
                if (m_PreferanceWindow != null)
                {
                    m_PreferanceWindow.Close();
                }
            }
            catch { }

        }
        /// <summary>
        /// Brings the browser window to a place as same as when you dragged the main window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Window_LocationChanged(object sender, EventArgs e)
        {
            // Keeps the file browser and search result popups attached to the main window while it
            // is dragged.
            MoveQuickBrowserWindows();
        }

        /// <summary>
        /// If we are really logged then show app up or show the login wizard window.
        /// </summary>
        public void OpenUpApp()
        {
            // Clearing the user-hidden flag first lets the ShowMe call below actually show the
            // window.
            m_HiddenByUser = false;
            // During configuration the existing wizard is restored and shown; if there is no
            // wizard, nothing is shown.
            if (MiscellStuff.ConfigureOnProgress)
            {
                if (m_Wizard != null)
                {
                    if (m_Wizard.WindowState == WindowState.Minimized)
                    {
                        m_Wizard.WindowState = System.Windows.WindowState.Normal;
                    }
                    m_Wizard.Show();
                }
            }
            else
            {
                // Outside configuration the login state decides: signed in shows the main window,
                // anything else opens the sign-in wizard.
                if (TheMiscellStuff.LoginState == ILoginState.LOGGED_IN)
                {
                    ShowMe();
                }
                else
                {
                    ShowLoginWizard();
                }
            }
        }

        /// <summary>
        /// Shows Desktop
        /// </summary>
        public void ShowMe()
        {
            try
            {
                // Exceptions from showing are swallowed, so a failed show leaves the window as it
                // was.
                if (m_HiddenByUser)
                {
                    /*
                     * The way today's Window actions work, we are expecting the following as a rule when the main window is hidden ~
                     * 1) If the user has explicitly hidden it (using Close button, Hide <whichever other os the other button is> etc
                     * 2) There's a relevant Balloon popup about it being hidden [this should be in sync, secondary item]
                     * 
                     * This flag identifies this as one such situation - User has hidden main window then NW state change tries to bring it up.
                     * Return if this flag is set
                     */
                    return;
                }
                // A minimized window is restored first, then put back on the taskbar, shown and
                // scrolled into view.
                if (WindowState == System.Windows.WindowState.Minimized)
                {
                    WindowState = System.Windows.WindowState.Normal;
                }
                ShowInTaskbar = true;
                this.Show();
                this.BringIntoView();
            }

            catch
            {
            }

        }




        /// <summary>
        /// Hides Desktop
        /// </summary>
        public void HideMe()
        {
            try
            {
                // Hides the window and every panel inside it, which also closes the settings and
                // premium windows and resets the status bar.
                Hide();
                HideAllWindows();
            }

            catch
            {
            }
        }

        /// <summary>
        /// User administratively shutdown the app.
        /// </summary>
        public void ShutDownApp()
        {
            // Detach early. whether this runs in background or not, the user intent is to
            // log out and shut down, and we shouldn't unnecessarily fire login state changes.
            TheMiscellStuff.LoginStateChanged -= MiscellStuff_LoginStateChanged;
            // Both login handlers are detached; the service-down, auth-code and cloud-bin handlers
            // stay attached.
            TheMiscellStuff.LoginStatusChanged -= MiscellStuff_LoginStatusChanged;

            // Do not show waiting panels in the background case.
            if (!MiscellStuff.ConfigureOnProgress)
            {
                ShowMainAppWaitingWithSpinner(WaitingMode.SIGNING_OUT_EXIT);
            }

            // Decoupled work flow: start a task and immediately return from calling
            // thread (the UI thread/main context, when ShutDownApp() is called from the UI).

            Task.Factory.StartNew(() =>
            {
                // On a pool thread: the cloud cache is cleared, the session logged out, and
                // Dropbox logged out only when remember-me is off; the final shutdown is then
                // queued back to the UI thread.
                TheAetherControlComponent.ClearFsmCache();
                TheAetherControlComponent.Logout();

                if (!MiscellStuff.IsRememberMe)
                {
                    TheAetherControlComponent.DropboxLogout();
                }

                // Fire the UI close from the main context, and not from calling thread [which is a task context, here].
                SimplyShutDownApp("SHUTDOWNAPP");
            });
        }

        /// <summary>
        /// Shuts down app normally. but also clears static var on exit and remove mutex.
        /// </summary>
        public void SimplyShutDownApp(string fromWhere)
        {
            // Fire this from the main UI thread.
            this.Dispatcher.BeginInvoke((Action)(() => { SimplyShutDownAppImpl(fromWhere); }));
        }

        private void SimplyShutDownAppImpl(string fromWhere)
        {
            // The lock covers the whole cleanup so two queued shutdown requests do not interleave
            // their steps.
            lock (m_shutDownObj)
            {
                try
                {
                    // The tray icon is hidden before disposal so no stale icon stays in the
                    // notification area after exit.
                    if (m_NotifyIcon != null)
                    {
                        m_NotifyIcon.Visible = false;
                    }
                    m_NotifyIcon.Dispose();

                    // VNC viewers are killed and the computer list saved before exit; if any of
                    // these steps throws, the catch skips the rest but the application is still
                    // shut down below.
                    ShutdownAllVncProcess();
                    Serialize();
                    TheMainWindow.TalnerelMessage("------------------------ ~o~ ~o~ ------------------------(Program Exited - " + fromWhere + ")");
                }
                catch
                {
                }
                // Application.Current can be null once the application object is already gone, so
                // the shutdown call is guarded.
                if (Application.Current != null)
                {
                    Application.Current.Shutdown();
                }
            }
        }

        /// <summary>
		/// Only when wizard config is in progress and user hit close button.
        /// </summary>
        public void ShutdownForced()
        {
            // Unlike SimplyShutDownApp this runs synchronously on the calling thread and does not
            // kill VNC viewers or save the computer list.
            TalnerelMessage("[ShutdownForced] DURING WIZARD MODE.");
            try
            {
                if (m_NotifyIcon != null)
                {
                    m_NotifyIcon.Visible = false;
                }
                m_NotifyIcon.Dispose();
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                TalnerelMessage("[?ShutdownForced] " + ex.Message);
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The whole startup sequence runs from Loaded, once the window's elements exist.
            LoadUpProcess();
        }

        #region InitialLoading
        /// <summary>
        /// Creates start up sequence
        /// </summary>
        private void LoadUpProcess()
        {
            // Order matters: images are created on the UI thread before any background task needs
            // them, the tray icon is created before anything can show a balloon, and the wizard
            // mode is decided before CreateAether reads UpdateFirstTimeFlag.
            LoadImagesOnMainThread();
            InstatiateTrayIcon();
            DetermineWizardMode();


            // The cloud control component is built on top of the data-source component, so the
            // data source must exist first.
            m_dataSourceComponent = new DataSourceComponent();
            m_aetherControlComponent = new AetherControlComponent(m_dataSourceComponent);
            m_MiscellStuff = new MiscellStuff();
            // Config values are loaded before the first log line, because TalnerelMessage reads
            // IsDebugEnable to decide whether to write the log file.
            MiscellStuff.LoadConfigValues();


            TalnerelMessage("------------------------ ~*~ ~*~ ------------------------(Program Launched on " + OSInfo.Arch + "-bit OS)");

            TheMainWindow.TalnerelMessage("[LoadUpProcess] UserHasAdminPrivilage: " + MiscellStuff.IsThisUserAdmin);

            // Handlers are attached before CreateAether starts, so the login state it sets is
            // already observed.
            TheMiscellStuff.LoginStateChanged += new PropertyChangedEventHandler(MiscellStuff_LoginStateChanged);
            TheMiscellStuff.LoginStatusChanged += new PropertyChangedEventHandler(MiscellStuff_LoginStatusChanged);
			TheMiscellStuff.ServiceDown += new PropertyChangedEventHandler(MiscellStuff_ServiceDown);
            TheMiscellStuff.AuthCodeObtained += new PropertyChangedEventHandler(MiscellStuff_AuthCodeObtained);
            TheMiscellStuff.CloudBinObtained += new PropertyChangedEventHandler(MiscellStuff_CloudBinObtained);

            // Initialization completion is a static event; its handler configures the folder list
            // and places the window.
            AetherControlComponent.AetherInitializeCompleted += new PropertyChangedEventHandler(AetherControlComponent_AetherInitializeCompleted);

            // The saved computer list is read on a background task while the rest of startup
            // continues.
            LoadUpTaskThreaded();

            //We hide the main window, but do NOT call ShutdownApp. This basically means that the cloud session is kept alive even after hide (normal case)
            HideMe();

            // First-run and user wizard modes open the wizard at its main page right away; other
            // modes leave sign-in to the login state handling.
            if (MiscellStuff.CurrentWizardMode == WizardMode.NONE || MiscellStuff.CurrentWizardMode == WizardMode.USER_WIZARD)
            {
                m_Wizard = new WizardWindow();
                m_Wizard.Show01MainPage();
            }

            // Cloud initialization and any automatic sign-in start last, after handlers and the
            // wizard are in place.
            CreateAether();
        }

        public void CreateAether()
        {
            Task.Factory.StartNew(() =>
            {
                // Starts as INAVLID_STATE and is overwritten by the component's initialization
                // through the out parameter.
                ILoginState aetherState = ILoginState.INAVLID_STATE;

                m_aetherControlComponent.InitAetherControlComponent(out aetherState);

                // When initialization already reports LOGGED_IN, no state is set here.
                if (aetherState != ILoginState.LOGGED_IN)
                {
                    //No cloud read/writes are performed (explicit aether operations) until this point
                    //Initial cloud read operations performed in login workflow.

                    if (MiscellStuff.IsKeepSignedInConfig && !MiscellStuff.UpdateFirstTimeFlag)
                    {
                        TalnerelMessage("[CreateAether] Auto Sign-in requested...");

                        TheMainWindow.TheMiscellStuff.LoginState = ILoginState.LOGGING_IN_AUTO;

                        //This is the first read/write op on the cloud.
                        TheAetherControlComponent.AutoLogin();

                        TalnerelMessage("[CreateAether] Auto Sign-in (login) performed.");
                    }
                    else
                    {
                        // Without automatic sign-in the state becomes LOGGED_OUT_USER, which the
                        // state handler turns into the sign-in wizard.
                        TheMainWindow.TheMiscellStuff.LoginState = ILoginState.LOGGED_OUT_USER;
                    }
                }
            });
        }

        void MiscellStuff_CloudBinObtained(object sender, PropertyChangedEventArgs e)
        {
			// Forwards the obtained cloud bin information to the computer panel.
			MyMainWindowComputer.CloudBinObtained();
        }

        void AetherControlComponent_AetherInitializeCompleted(object sender, PropertyChangedEventArgs e)
        {
            // Folder list configuration runs on a pool thread while window placement is queued on
            // the UI thread, so the two are not ordered against each other.
            Task.Factory.StartNew(() =>
            {
                FileFolderListConfigTask();
            });

            this.Dispatcher.BeginInvoke((Action)(() => { PlaceUI(); }));
        }

        private void FileFolderListConfigTask()
        {
            try
            {
                // The configured folder list is loaded and then written back; a failure in either
                // is logged and not rethrown.
                m_dataSourceComponent.LoadConfiguredFolderList();
                m_dataSourceComponent.SaveFolderList();
            }
            catch (Exception ex)
            {
                TalnerelMessage("[AetherControlComponent_AetherInitializeCompleted] - Save FolderList Exception - " + ex.Message);
            }
        }

        private void DetermineWizardMode()
        {
            // Simple sign-in is the default. Example: no wizard command and HasBeenUsed true
            // leaves SIMPLE_SIGNIN with UpdateFirstTimeFlag unchanged; HasBeenUsed false gives
            // USER_WIZARD with the flag set.
            PocketCloudDesktopApp.DataSource.MiscellStuff.CurrentWizardMode = PocketCloudDesktopApp.DataSource.WizardMode.SIMPLE_SIGNIN;

            // The wizard command line forces the cirrus wizard and marks first-time use, skipping
            // the has-been-used check.
            if (App.UsingWizardCmd)
            {
				PocketCloudDesktopApp.DataSource.MiscellStuff.CurrentWizardMode = PocketCloudDesktopApp.DataSource.WizardMode.CIRRUS_WIZARD; // Force cirrus wizard mode.
				PocketCloudDesktopApp.DataSource.MiscellStuff.UpdateFirstTimeFlag = true;

                return;
            }

            bool hasBeenUsed = PocketCloudDesktopApp.Miscellaneous.Utils.HasBeenUsed();
            if (!hasBeenUsed)
            {
                PocketCloudDesktopApp.DataSource.MiscellStuff.CurrentWizardMode = PocketCloudDesktopApp.DataSource.WizardMode.USER_WIZARD;
				
				PocketCloudDesktopApp.DataSource.MiscellStuff.UpdateFirstTimeFlag = true;
            }
        }

        private void PlaceUI()
        {
            try
            {
                // The diagnostic window, when present, is shown together with the main window.
                if (m_DiagWindow != null)
                {
                    m_DiagWindow.Show();
                }

				WindowStartupLocation = WindowStartupLocation.CenterScreen;

                // Setting Topmost on and straight off raises the window above others without
                // leaving it pinned on top; the same pair is used for other windows below.
                Topmost = true;
                Topmost = false;
                BringIntoView();
            }
            catch (Exception ex)
            {
                TheMainWindow.TalnerelMessage("[?PlaceUI]" + ex.Message);
            }
        }
        #endregion


        #region TrayIconInstance
        /// <summary>
        /// Create the tray icon instance.
        /// </summary>
        private void InstatiateTrayIcon()
        {
            try
            {
                m_NotifyIcon = new System.Windows.Forms.NotifyIcon();
                // The tray icon image is read from the application's embedded resource through a
                // pack URI.
                System.IO.Stream iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/PocketCloud Icon.ico", UriKind.RelativeOrAbsolute)).Stream;
                m_NotifyIcon.Icon = new System.Drawing.Icon(iconStream);
                m_NotifyIcon.Text = Properties.Resources.Lbl_PocketCloud;
                m_NotifyIcon.Visible = true;
                // WinForms raises Click with MouseEventArgs for mouse clicks; other argument types
                // fail the cast and the click is ignored.
                m_NotifyIcon.Click += (sender, args) =>
                {
                    System.Windows.Forms.MouseEventArgs me = args as System.Windows.Forms.MouseEventArgs;
                    if (me != null)
                    {
                        if (me.Button == System.Windows.Forms.MouseButtons.Left)
                        {
                            try
                            {
                                // Left click: signed in, signing in or auto-logged-out outside
                                // configuration shows and raises the main window and returns.
                                // Every other case goes to the wizard and hides the main window;
                                // for example LOGGED_OUT_USER skips the first check and reaches
                                // the wizard code.
                                m_HiddenByUser = false;
                                if (TheMainWindow.TheMiscellStuff.LoginState == ILoginState.LOGGING_IN_USER ||
                                    TheMainWindow.TheMiscellStuff.LoginState == ILoginState.LOGGING_IN_AUTO ||
                                    TheMainWindow.TheMiscellStuff.LoginState == ILoginState.LOGGED_OUT_AUTO ||
                                    TheMainWindow.TheMiscellStuff.LoginState == ILoginState.LOGGED_IN)
                                {
                                    if (false == MiscellStuff.ConfigureOnProgress)
                                    {
                                        ShowMe();
                                        WindowState = System.Windows.WindowState.Normal;
                                        this.BringIntoView();
                                        Topmost = true;
                                        Topmost = false;
                                        return;
                                    }
                                }
                                if (m_Wizard != null)
                                {
                                    // A wizard that reports it cannot be shown is replaced by a
                                    // new instance before being restored.
                                    if (!m_Wizard.ShowMe())
                                    {
                                        //This condition is hit in M11 or M13. When the wizard reference pointer is not null. However the wizard is taken by user 
                                        //manually to the deadly screen state.
                                        m_Wizard = new WizardWindow();
                                    }
                                    m_Wizard.WindowState = System.Windows.WindowState.Normal;
                                }
                                else
                                {
                                    // A new wizard picks its start page: main page for NONE or
                                    // USER_WIZARD, diagnostics while configuration is in progress,
                                    // otherwise the sign-in return page.
                                    m_Wizard = new WizardWindow();
                                    // In M13 code app can get miscconfigure flag which is not supposed to be. To overcome this wizard will check on title itself for the mode.
                                    if (PocketCloudDesktopApp.DataSource.MiscellStuff.CurrentWizardMode == PocketCloudDesktopApp.DataSource.WizardMode.NONE ||
                                        PocketCloudDesktopApp.DataSource.MiscellStuff.CurrentWizardMode == PocketCloudDesktopApp.DataSource.WizardMode.USER_WIZARD)
                                    {
                                        m_Wizard.Show01MainPage();
                                    }
                                    else if (PocketCloudDesktopApp.DataSource.MiscellStuff.ConfigureOnProgress)
                                    {
                                        m_Wizard.Show03CnxRundiagnostics();
                                    }
                                    else
                                    {
                                        m_Wizard.Show06SigInReturn();
                                    }
                                }
                                HideMe();
                            }
                            catch (Exception ex)
                            {
                                TalnerelMessage("--(IconClick-Left)--" + ex.Message);
                            }
                        }
                        // Right click replaces any open preference menu with a new one positioned
                        // for the tray icon.
                        if (me.Button == System.Windows.Forms.MouseButtons.Right)
                        {
                            try
                            {
                                if (m_PreferanceWindow != null)
                                {
                                    m_PreferanceWindow.Close();
                                }
                                m_PreferanceWindow = new PreferenceMenuWindow();
                                m_PreferanceWindow.ShowForTaskIcon();
                            }
                            catch (Exception ex)
                            {
                                TalnerelMessage("--(IconClick-Right)--" + ex.Message);
                            }
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
        }
        #endregion

        #region UI Button Click Handlers
        /// <summary>
        /// Minimize button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MinimizeMain_Click(object sender, RoutedEventArgs e)
        {
            // Popups are hidden and the window goes to the taskbar so the minimized window can be
            // restored from there.
            MyMainWindowComputer.HideStrayWindows();
            WindowState = WindowState.Minimized;
            ShowInTaskbar = true;
        }

        /// <summary>
        /// Close button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseMain_Click(object sender, RoutedEventArgs e)
        {

            // The close button only hides: the cloud session and tray icon stay alive, and the
            // user-hidden flag stops automatic screen changes from reshowing the window.
            MyMainWindowComputer.HideStrayWindows();
            Hide();
            if (!messageGiven)
            {
                ShowBallonTip(Properties.Resources.Inf_PocketCloudRunning);
                messageGiven = true;
            }
            m_HiddenByUser = true;
        }
        #endregion




        #region Test and Utility
        /// <summary>
        /// Appends the Message to the Log File
        /// </summary>
        /// <param name="msg"></param>
        private void AppendTextToLogFile(string msg)
        {
            try
            {
                lock (writeObj)
                {
                    // Each line is long date, long time, the managed thread id in brackets, a
                    // colon and the message; for example thread 7 logging "[Serialize] Serialize
                    // successful." gets "[7]: " in front of the message.
                    string str = System.DateTime.Now.ToLongDateString() + " " + System.DateTime.Now.ToLongTimeString() + "[" + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + "]: " + msg;
                    // AppendText creates the file if missing and appends otherwise; any I/O error
                    // is swallowed so logging never reaches the caller.
                    using (StreamWriter fs = System.IO.File.AppendText(Utils.DiagnosticFileApp))
                    {
                        fs.WriteLine(str);
                        fs.Close();
                    };
                }
            }
            catch { }
        }

        /// <summary>
        /// Passes the Message to the Log Writer
        /// </summary>
        /// <param name="msg"></param>
        public void TalnerelMessage(string msg)
        {
            try
            {
                // File logging happens only with debug enabled and on its own task, so lines can
                // reach the file in a different order than they were logged.
                if (MiscellStuff.IsDebugEnable)
                {
                    // Offload it to another task/thread to boost performance
                    Task.Factory.StartNew(() => { AppendTextToLogFile(msg); });
                }

                // The diagnostic window is fed on the caller's thread, whether or not debug
                // logging is on.
                if (m_DiagWindow != null)
                {
                    m_DiagWindow.TalnerelMessage(msg);
                }
            }
            catch (Exception ex)
            {
                string msg1 = ex.Message;
            }
        }

        /// <summary>
        /// Toast Mechanism
        /// </summary>
        /// <param name="action"></param>
        /// <param name="msg"></param>
        public void PopToast(string action, string msg)
        {
            this.Dispatcher.BeginInvoke((Action)(() => { PopToastImpl(action, msg); }));
        }

        private void PopToastImpl(string action, string msg)
        {
            // A toast appears only when both the action and the message are non-empty.
            if (action.Length > 0 && msg.Length > 0)
            {
                Miscellaneous.ToastNotify alert = new ToastNotify(action, msg);
                alert.Show();
            }
        }

        /// <summary>
        /// Used to show and hide the settings
        /// </summary>
        public void OpenGlobalSettings()
        {
            try
            {
                // Any open settings window is closed first so only one is open at a time.
                if (m_winSettings != null)
                {
                    m_winSettings.Close();
                }

                m_winSettings = new UserControls.SettingsWindow();
                m_winSettings.Show();
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
        }

        public void CloseGlobalSettings()
        {
            try
            {
                if (m_winSettings != null)
                {
                    m_winSettings.Close();
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
        }
        #endregion

        #region AutomatedClicks

        public void ShowMainApp()
        {
            this.Dispatcher.BeginInvoke((Action)(() => { ShowMainAppImpl(); }));
        }
        private void ShowMainAppImpl()
        {
            // All panels are hidden before the computer panel is shown, so it is the only one
            // visible.
            HideAllWindows();
            MyMainWindowComputer.ShowMe();
            ShowMe();
        }

        /// <summary>
        /// Image if not loaded, Loads at first
        /// </summary>
        public void ShowMainAppWithRightStatus()
        {
            this.Dispatcher.BeginInvoke((Action)(() => { ShowMainAppWithRightStatusImpl(); }));
        }

        private void ShowMainAppWithRightStatusImpl()
        {
            // A first-time run returns without changing any panel.
            if (MiscellStuff.UpdateFirstTimeFlag)
            {
                return; //This is NOT an actual login
            }
            HideAllWindows();
            //Not every platform reliably reports whether the user is an admin,
            //so show a message to make sure the app runs as expected.
            //This message is an example: This app requiers admin previlage
            if (!MiscellStuff.IsThisUserAdmin)
            {
                ShowNotAnAdmin();
            }
            else
            {
                if (this.TheMiscellStuff.LoginState == ILoginState.LOGGED_IN)
                {
                    MyMainWindowComputer.ShowMe();
                }
                else
                {
                    MyMainWindowWaiting.ShowMe(WaitingMode.PREP_CLOUD);
                }
                ShowMe();
            }
        }

        public void ShowMainAppWaitingWithSpinner(WaitingMode waitMode)
        {
            this.Dispatcher.BeginInvoke((Action)(() => { ShowMainAppWaitingImpl(waitMode); }));
        }
        private void ShowMainAppWaitingImpl(WaitingMode waitMode)
        {
            // The requested waiting panel replaces whatever panel was visible.
            HideAllWindows();
            MyMainWindowWaiting.ShowMe(waitMode);
            ShowMe();
        }

        public void ShowMainAppWaitingPresence()
        {
            //We need to add this condition to make sure the app doesnot shows waiting 
            //while the default primary computer is in waking up.
            if (MiscellStuff.IsThisUserAdmin)
            {
                ShowMainApp();
            }
            else
            {
                ShowNotAnAdmin();
            }
        }

        public void HideMainAppWaitingGoogle()
        {
            // Queued on the UI thread because callers may be on worker tasks.
            this.Dispatcher.BeginInvoke((Action)(() => { MyMainWindowWaitingGoogle.HideMe(); }));
        }

        public void ShowMainAppWaitingGoogle()
        {
            // ConfigureOnProgress is cleared immediately on the calling thread, before the panel
            // change is queued, so login state changes from then on are no longer suppressed.
            MiscellStuff.ConfigureOnProgress = false;
            this.Dispatcher.BeginInvoke((Action)(() => { ShowMainAppWaitingGoogleImpl(); }));
        }
        private void ShowMainAppWaitingGoogleImpl()
        {
            HideAllWindows();
            MyMainWindowWaitingGoogle.ShowMe();
            ShowMe();
        }

        /// <summary>
        /// Ignore all and off only the service is down screen
        /// </summary>
        public void ShowServiceDown()
        {
            this.Dispatcher.BeginInvoke((Action)(() => { ShowServiceDownUIImpl(); }));
        }

        private void ShowServiceDownUIImpl()
        {
            try
            {
                // Skipped while configuration is in progress; otherwise the service panel is
                // shown, a repair attempt started, and the activity manager closed.
                if (!MiscellStuff.ConfigureOnProgress)
                {
                    HideAllWindows();
                    MyMainWindowWaitingService.ShowMe();
                    MyMainWindowWaitingService.TryToRepair();
                    ShowMe();
                    CloseActivityManagerWindow();
                }
            }
            catch (Exception ex)
            {
                TheMainWindow.TalnerelMessage("[?ShowServiceDownUIImpl] " + ex.Message);
            }
        }

        private void CloseActivityManagerWindow()
        {
            // Pending activities are marked failed before the activity manager closes, so none of
            // them stays shown as in progress.
            foreach (ItemActivity item in TheDataSourceComponent.MyActivityList.Collection)
            {
                if (item.CurrentStatus == ItemActivity.ActivityStatus.Pending)
                {
                    item.CurrentStatus = ItemActivity.ActivityStatus.Failed;
                }
            }

            if (ActivityManager != null)
            {
                ActivityManager.Close();
            }

            // The status bar spinner is stopped since no transfer continues.
            MyWaitDot.DisableSpinner();
        }

        public void ShowRepairChoice()
        {
            this.Dispatcher.BeginInvoke((Action)(() => { ShowRepairChoiceImpl(); }));
        }

        /// <summary>
        /// Ignore all and off only the service is down screen
        /// </summary>
        private void ShowRepairChoiceImpl()
        {
            try
            {
                // Same guard as the service-down screen, but offers the repair choice instead of
                // starting a repair.
                if (!MiscellStuff.ConfigureOnProgress)
                {
                    HideAllWindows();
                    MyMainWindowWaitingService.ShowMe();
                    MyMainWindowWaitingService.ShowRepairChoice();
                    ShowMe();
                }
            }
            catch
            {
            }
        }

        public void ShowNetworkDown()
        {
            this.Dispatcher.BeginInvoke((Action)(() => { ShowNetworkDownUIImpl(); }));
        }

        /// <summary>
        /// Ignore all and off only the service is down screen
        /// </summary>
        private void ShowNetworkDownUIImpl()
        {
            try
            {
                // Unlike the service-down screen this is not skipped during configuration: it also
                // closes the wizard and fails outstanding activities before showing the network
                // panel.
                HideAllWindows();
                HideLoginWizard();
                SetActivitiesFailed();
                MyMainWindowWaitingNetwork.ShowMe(Properties.Resources.Wrn_NetworkLost, Properties.Resources.Err_CheckNetwork);
                ShowMe();
            }
            catch
            {
            }
        }

        public void ShowNotAnAdmin()
        {
            this.Dispatcher.BeginInvoke((Action)(() => { ShowNotAnAdminImpl(); }));
        }

        private void ShowNotAnAdminImpl()
        {
            try
            {
                HideAllWindows();
                // Reuses the network panel with admin-required texts instead of network texts.
                MyMainWindowWaitingNetwork.ShowMe(Properties.Resources.Lbl_AdminForUserRequired,
                                                      Properties.Resources.Wrn_AdminForUserRequired);
                ShowMe();
            }
            catch
            {
            }
        }

        public void ShowServiceUp()
        {
            // Ignored during configuration; otherwise the admin check decides which panel replaces
            // the service-down screen.
            if (MiscellStuff.ConfigureOnProgress)
            {
                return;
            }
            ShowMainAppWaitingPresence();
        }

        /// <summary>
        /// Hides all the static page sets like computer list, waiting
        /// </summary>
        private void HideAllWindows()
        {
            try
            {
                // Each of the five panels is hidden, so the caller can show exactly one
                // afterwards.
                MyMainWindowWaiting.HideMe();
                MyMainWindowWaitingNetwork.HideMe();
                MyMainWindowWaitingService.HideMe();
                MyMainWindowComputer.HideMe();
                MyMainWindowWaitingGoogle.HideMe();

                // Settings and premium windows are closed, not hidden, and the status bar is reset
                // on the UI thread.
                if (TheMainWindow.SettingWindow != null)
                {
                    TheMainWindow.SettingWindow.Close();
                }

                if (TheMainWindow.PremiumWindow != null)
                {
                    TheMainWindow.PremiumWindow.Close();
                }

                UpdateActivityManagerStatus(true);
            }
            catch (Exception ex)
            {
                TheMainWindow.TalnerelMessage("[?HideAllWindows] " + ex.Message);
            }
        }

        private void UpdateContextMenu(string fromwhere)
        {
            if (m_PreferanceWindow != null)
            {
                m_PreferanceWindow.UpdateContextMenu(fromwhere);
            }
        }

        public void ShowLoginWizard()
        {
            // Queued through the computer panel's dispatcher, which is the window's UI thread, so
            // worker tasks can call it.
            MyMainWindowComputer.Dispatcher.BeginInvoke((Action)(() => { ShowLoginWizardImpl(); }));
        }

        private void ShowLoginWizardImpl()
        {
            try
            {
                // Any previous wizard is closed and a fresh one opens on the sign-in return page
                // while the main window and preference menu are closed or hidden.
                m_HiddenByUser = false;
                if (m_Wizard != null)
                {
                    m_Wizard.Close();
                }

                m_Wizard = new WizardWindow();
                HideMe();
                m_Wizard.Show06SigInReturn();

                if (m_PreferanceWindow != null)
                {
                    m_PreferanceWindow.Close();
                }

            }
            catch { }
        }

        private void HideLoginWizard()
        {
            MyMainWindowComputer.Dispatcher.BeginInvoke((Action)(() => { HideLoginWizardImpl(); }));
        }

        private void HideLoginWizardImpl()
        {
            try
            {
                // Closes the wizard but keeps the reference, so later checks still see a non-null
                // wizard.
                if (m_Wizard != null)
                {
                    m_Wizard.Close();
                }
            }
            catch { }
        }

        private void SetActivitiesFailed()
        {
            // Activities are failed when the network is down and the list is then cleaned.
            TheDataSourceComponent.SetActivitiesFailedIfNetworkDown();
            TheDataSourceComponent.MyActivityList.CleanActivityManually();
        }

        public void OpenXactoWindow(ItemComputer computer)
        {
            // A locked computer opens the premium purchase window instead.
            if (OpenPremiumIfLocked(computer))
            {
                return;
            }
            // The waiting window is shown on the UI thread before the link lookup starts on a
            // task.
            RemoteWindowWaiting winWait = new RemoteWindowWaiting(computer, Properties.Resources.Inf_LaunchingPCWeb, true);
            winWait.Show();

            Action<object> action = (object obj) =>
            {
                try
                {
                    // The computer id arrives as the task state object.
                    string id = (string)obj;

                    string url = "";
                    url = TheAetherControlComponent.GetXactoLink(id);
                    TalnerelMessage("[OpenXactoWindow] {url} " + url);
                    try
                    {
                        // This runs on a pool thread, so the waiting window is closed through the
                        // dispatcher.
                        this.Dispatcher.BeginInvoke((Action)(() => { winWait.Close(); }));
                    }
                    catch { }
                    // An empty link shows an error box; otherwise the link is opened through the
                    // shell, normally in the default browser.
                    if (string.IsNullOrEmpty(url))
                    {
                        MessageBox.Show(Properties.Resources.Err_NoContactXactoServer, Properties.Resources.Lbl_PocketCloudLink, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else
                    {
                        Process.Start(url);
                    }
                }
                catch (Exception e)
                {
                    TalnerelMessage("[?OpenXactoWindow] {url}" + e.Message);
                }
            };

            Task xactoTask = new Task(action, computer.Id);
            xactoTask.Start();
        }

        public PremiumPurchaseWindow PremiumWindow
        {
            get { return this.m_premium_window; }
        }

        private void DisplayPremiumWindow()
        {
            // Runs on the task started by OpenPremiumPurchaseWindow; an empty link shows an error
            // box and no window is created.
            string url = TheAetherControlComponent.GetPremiumPurchaseLink();
            if (string.IsNullOrEmpty(url))
            {
                MessageBox.Show(Properties.Resources.Err_NoContactXactoServer, Properties.Resources.Lbl_PocketCloudPremium, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            TalnerelMessage("[DisplayPremiumWindow] Purchase Url: " + url);

            // Non-blocking call on main thread
            this.Dispatcher.BeginInvoke((Action)(() => { ShowPremiumPurchaseWindow(url); }));
        }

        private void ShowPremiumPurchaseWindow(string url)
        {
            // Any previous purchase window is closed so only one is open.
            if (m_premium_window != null)
            {
                m_premium_window.Close();
            }
            m_premium_window = new PremiumPurchaseWindow(url);
            m_premium_window.Show();
        }

        public void OpenPremiumPurchaseWindow()
        {
            // The lookup runs on a task and any exception from it is discarded.
            Action<object> action = (object obj) =>
            {
                try
                {
                    DisplayPremiumWindow();
                }
                catch { }
            };

            Task premiumTask = new Task(action, null);
            premiumTask.Start();
        }

        /// <summary>
        /// A computer past the free plan's limit (NonPremiumLock) is not opened: the premium
        /// purchase is.
        /// </summary>
        public bool OpenPremiumIfLocked(ItemComputer computer)
        {
            // The lock indicator's visibility is the lock state: Visible means locked, so the
            // purchase window opens and true tells the caller to stop; Collapsed or Hidden returns
            // false and the caller continues.
            if (computer.NonPremiumLock != Visibility.Visible)
            {
                return false;
            }
            TalnerelMessage("[OpenPremiumIfLocked] " + computer.Title + " is locked");
            OpenPremiumPurchaseWindow();
            return true;
        }

        public void OpenDesktop(ItemComputer computer)
        {
            if (OpenPremiumIfLocked(computer))
            {
                return;
            }
            // A computer with neither RDP nor VNC enabled cannot be opened, and the user is told
            // so.
            if (!computer.RdpEnabled && !computer.VncEnabled)
            {
                string caponline = Properties.Resources.Err_FailedOpenDesktop;
                MessageBox.Show(caponline, Properties.Resources.Lbl_PocketCloud);
                return;
            }

            // A connection already being set up for this computer is not started again; the
            // launchers set IsConnecting.
            if (computer.IsConnecting)
            {
                TheMainWindow.TalnerelMessage("[OpenDesktop] on progress...]");
                return;
            }
            TheMainWindow.TalnerelMessage("[OpenDesktop] TurnOnScreen");
            // The request to turn on the remote screen is started on a task and not awaited.
            Task.Factory.StartNew(() =>
									{
										MainWindow.TheMainWindow.TheAetherControlComponent.TurnOnScreen(computer);
									}
				);

            TheMainWindow.TalnerelMessage("[OpenDesktop]");
            bool needSetup = false;

            // Credentials must be asked for when the user name is empty or login info is not
            // saved. Example: user name set and SaveLoginInfo false still opens the dialog; an
            // empty user name also clears SaveLoginInfo.
            if (string.IsNullOrEmpty(computer.UserName))
            {
                needSetup = true;
                computer.SaveLoginInfo = false;
            }

            if (!computer.SaveLoginInfo)
            {
                needSetup = true;
            }

            if (needSetup)
            {
                RemoteLoginWindow window = new RemoteLoginWindow(computer);
                window.ShowDialog();
                // Cancelling the dialog aborts the launch, and an empty user name after the dialog
                // stops it with an error.
                if (window.DialogResult == false)  return;
                //If something is wrong, then make empty username void.
                if(string.IsNullOrEmpty(computer.UserName))
                {
                    System.Windows.MessageBox.Show(Properties.Resources.Err_EmptyUsername, Properties.Resources.Lbl_PocketCloud);
                    return;
                }
            }

            // On XP x64 or Server 2003 a computer with NLA enabled is opened with VNC even when
            // RDP is enabled; otherwise RDP is used when enabled and VNC as the fallback.
            if (OSInfo.IsThisXp64or2003 && computer.IsNlaEnabled)
            {
                LaunchVncViewer(computer);
            }
            else
            {
                if (computer.RdpEnabled)
                {
                    LaunchRdpViewer(computer);
                }
                else if (computer.VncEnabled)
                {
                    LaunchVncViewer(computer);
                }
            }
        }


        public Dictionary<string, RemoteWindow> RemoteWindowsRdp
        {
            get
            {
                return m_RemoteWindowsRdp;
            }
            set
            {
                m_RemoteWindowsRdp = value;
            }
        }

        public Dictionary<string, int> RemoteWindowsVnc
        {
            get
            {
                return m_RemoteWindowsVnc;
            }
            set
            {
                m_RemoteWindowsVnc = value;
            }
        }
        /// <summary>
        /// In VV mode It the user has visited control then we just need to bring that window
        /// 
        /// </summary>
        /// <param name="computer"></param>
        private void LaunchRdpViewer(ItemComputer computer)
        {
            // For a computer with a session already open, the user is asked whether to continue;
            // declining keeps the old session.
            if (m_RemoteWindowsRdp.Keys.Contains(computer.Id))
            {
                if (Utils.ActiveRemoteMessageContinue(computer.TitleClean, "Rdp") == false)
                {
                    return;
                }

                // Continuing shuts the old RDP window down; a null entry is just removed from the
                // map.
                RemoteWindow rw1 = m_RemoteWindowsRdp[computer.Id];
                if (rw1 != null)
                {
                    rw1.ShutDownRemoteWindow("0. LaunchRdpViewer");
                }
                else
                {
                    m_RemoteWindowsRdp.Remove(computer.Id);
                }
            }
            // Marked as connecting before the new RDP window is created for it.
            computer.IsConnecting = true;
            TheMainWindow.TalnerelMessage("[LaunchRdpViewer] RDP-Cnx");

            RemoteWindow remoteWindow = new RemoteWindow(computer);

            // The map then holds the new window for this computer id, replacing any old entry.
            if (m_RemoteWindowsRdp.Keys.Contains(computer.Id))
            {
                m_RemoteWindowsRdp[computer.Id] = remoteWindow;
            }
            else
            {
                m_RemoteWindowsRdp.Add(computer.Id, remoteWindow);
            }
        }

		public void OpenRemoteComputerSetting(ItemComputer computer)
		{
            // Opens the credentials dialog modally without starting a connection.
            RemoteLoginWindow window = new RemoteLoginWindow(computer);
		    window.ShowDialog();
		}

        private void LaunchVncViewer(ItemComputer computer)
        {
            try
            {
                // If the stored viewer process no longer exists, GetProcessById throws, the
                // failure is logged and the entry removed without asking the user.
                if (m_RemoteWindowsVnc.Keys.Contains(computer.Id))
                {
                    int processId = m_RemoteWindowsVnc[computer.Id];
                    try
                    {
                        Process p = Process.GetProcessById(processId);
						// For a live viewer the user is asked first; declining returns and leaves
						// the old viewer and entry in place.
						if (Utils.ActiveRemoteMessageContinue(computer.TitleClean, "Vnc") == false)
						{
							return;
						}
                        TalnerelMessage("[LaunchVncViewer] Killing process: " + processId);
                        p.Kill();
                    }
                    catch (Exception ex)
                    {
                        TalnerelMessage("[?LaunchVncViewer] Failed to kill process " + processId + ". " + ex.Message);
                    }
                    m_RemoteWindowsVnc.Remove(computer.Id);
                }

                // The waiting window is created on the UI thread, while the port lookup and launch
                // run on a task.
                computer.IsConnecting = true;
                TheMainWindow.TalnerelMessage("[LaunchVncViewer] VNC-Cnx");
                RemoteWindowWaiting winWait = new RemoteWindowWaiting(computer,
                    Properties.Resources.Lbl_ConnectingTo + " " + computer.TitleClean + "...", false);
                winWait.Show();
                Task.Factory.StartNew(() =>
                {
                    LaunchVncViewerImplAsWindowsAuth(computer, winWait);
                });
            }
            catch (Exception ex)
            {
                TalnerelMessage("[?LaunchVncViewer]" + ex.Message);
                // Any failure before the task starts clears the connecting flag so the computer
                // can be opened again.
                computer.IsConnecting = false;
            }
        }

        public void ShutdownAllVncProcess()
        {
            try
            {
                // The keys are copied with ToList because entries are removed inside the loop,
                // which is not allowed while enumerating the dictionary itself.
                foreach (string id in m_RemoteWindowsVnc.Keys.ToList())
                {
                    int processId = m_RemoteWindowsVnc[id];
                    try
                    {
                        Process p = Process.GetProcessById(processId);
                        TalnerelMessage("[ShutdownAllVncProcess] Killing process: " + processId);
                        // Each entry is removed whether or not its kill succeeded, so the map ends
                        // up empty.
                        p.Kill();
                    }
                    catch (Exception ex)
                    {
                        TalnerelMessage("[?ShutdownAllVncProcess] Failed to kill process " + processId + ". " + ex.Message);
                    }
                    m_RemoteWindowsVnc.Remove(id);
                }
            }
            catch { }
        }
        /// <summary>
        /// Looks up the VNC port of the computer and launches the VNC viewer
        /// </summary>
        /// <param name="computerObj"></param>
        private void LaunchVncViewerImplAsWindowsAuth(object computerObj, RemoteWindowWaiting winWait)
        {
            ItemComputer computer = computerObj as ItemComputer;
            try
            {
                // When no VNC port is found, a failure message is shown on the UI thread, the
                // connecting flag cleared, the waiting window released, and the method returns.
                if (false == TheMainWindow.TheAetherControlComponent.GetAetherVncPort(computer))
                {
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        Utils.RemoteConnectionFailure(computer.TitleClean, "Vnc", "(No Port)");
                    }));
                    computer.IsConnecting = false;
                    try
                    {
                        winWait.AllowMeToDie();
                    }
                    catch (Exception ex)
                    {
                        TalnerelMessage("[?LaunchVncViewerImplAsWindowsAuth-1]" + ex.Message);
                    }
                    return;
                }

                // After a successful launch the waiting window is released below as well.
                FinallyLaunchVNC(computer);
            }
            catch { computer.IsConnecting = false; }

            try
            {
                winWait.AllowMeToDie();
            }
            catch (Exception ex)
            {
                TalnerelMessage("[?LaunchVncViewerImplAsWindowsAuth-2] " + ex.Message);
            }
        }


        private void FinallyLaunchVNC(ItemComputer computer)
        {
            try
            {
                string vncPath = "";
                string vncArgs = "";
                Process vnc = new Process();
                // The viewer starts without shell execution and without a console window, using
                // the host, port, user name and password of the computer.
                vnc.StartInfo.UseShellExecute = false;
                vnc.StartInfo.FileName = Utils.TvnPath;
                vnc.StartInfo.Arguments = " -host=" + computer.IpAddress + " -port=" + computer.AetherPort +
                    "  -username=" + computer.UserNameQt + "  -password=" + computer.PasswordQt;

                vnc.StartInfo.CreateNoWindow = true;
                // The viewer is started before its process id is recorded.
                vnc.Start();
                // Runs on the launch task; the dictionary is only used on the UI thread.
                this.Dispatcher.Invoke((Action)(() =>
                {
                    if (m_RemoteWindowsVnc.Keys.Contains(computer.Id))
                    {
                        m_RemoteWindowsVnc[computer.Id] = vnc.Id;
                    }
                    else
                    {
                        m_RemoteWindowsVnc.Add(computer.Id, vnc.Id);
                    }
                }));
                vncPath = vnc.StartInfo.FileName;
                vncArgs = vnc.StartInfo.Arguments;

                // Close releases this Process object's handle; the viewer keeps running and its id
                // is already in the map.
                vnc.Close();
                TalnerelMessage("[FinallyLaunchVNC] Executing " + vncPath);
                // The log line drops everything from "-password=" on and appends only whether a
                // password exists. Example: " -host=H -port=P  -username=U  -password=X" is logged
                // as " -host=H -port=P  -username=U  (has pw)".
                int index = vncArgs.IndexOf("-password=");
                if (0 < index)
                {
                    vncArgs = vncArgs.Substring(0, index);
                }
                if (!string.IsNullOrEmpty(computer.Password))
                {
                    vncArgs = vncArgs + " (has pw)";
                }
                else
                {
                    vncArgs = vncArgs + " (empty pw)";
                }
                TalnerelMessage("[FinallyLaunchVNC] " + vncArgs);
            }
            catch (Exception ex)
            {
                TalnerelMessage("[FinallyLaunchVNC] " + ex.Message);
            }

            // The connecting flag is cleared whether the launch succeeded or failed.
            computer.IsConnecting = false;
        }
        #endregion

        #region Computer Viewer
        /// <summary>
        /// Killing all exists session of the computer
        /// </summary>
        /// <param name="computerId"></param>
        private void RemoveComputer(string computerId)
        {
            try
            {
                // Any RDP session for the computer is shut down and its entry removed; the VNC map
                // is not touched here.
                if (m_RemoteWindowsRdp.Keys.Contains(computerId))
                {
                    RemoteWindow remote = m_RemoteWindowsRdp[computerId];
                    if (remote != null)
                    {
                        remote.ShutDownRemoteWindow("a. RemoveComputer");
                    }
                    m_RemoteWindowsRdp.Remove(computerId);
                }
            }
            catch { }

            /*
             * AND-1082: Code here implies when a computer has gone offline, we hide any relavant popups or fb's - irrespective of RDP/VNC connstring..
             */
            MyMainWindowComputer.CloseFileBrowerIfComputerOffline(computerId);

            // The data source decides whether the computer was removed; only then is it logged as
            // offline.
            if (TheDataSourceComponent.RemoveComputer(computerId) == true)
            {
                TalnerelMessage("[RemoveComputer] " + computerId + " is marked as OFFLINE.");
            }
        }


		/// <summary>
		/// This one handles presence state changed
		/// </summary>
		/// <param name="uniqueid"></param>
		/// <param name="devicename"></param>
		/// <param name="state"></param>
		/// <param name="version"></param>
		/// <param name="osversion"></param>
		/// <param name="rdpenabled"></param>
		/// <param name="vncenabled"></param>
		/// <param name="wakeable"></param>
		/// <param name="bewakeup"></param>
        public void AddOrRemoveComputer(string uniqueid, string devicename, IPresenceState state, IApplicationVersion version, IClientOSVersion osversion, bool rdpenabled, bool vncenabled, string wakeable, string bewakeup)
        {
			//Client Presence list presence state change handling

            if (state != IPresenceState.USER_OFFLINE)//All online states
            {
                // Every state other than USER_OFFLINE is treated as online and adds or updates the
                // computer; USER_OFFLINE removes it.
                AddOrModifyViaPresence(uniqueid, devicename, state, version, osversion, rdpenabled, vncenabled, wakeable,bewakeup);
            }
            else//IPresenceState.USER_OFFLINE...offline states
            {
                RemoveComputer(uniqueid);
            }
        }

        private void AddOrModifyViaPresence(string uniqueid, string devicename, IPresenceState state, IApplicationVersion version, IClientOSVersion osversion, bool rdpenabled, bool vncenabled, string wakeable, string bewakeup)
        {
            // The data source returns the id it stored the computer under, or an empty string on
            // failure.
            string id = TheDataSourceComponent.AddOrModifyComputerFromPresence(uniqueid, devicename, state, version, osversion, rdpenabled, vncenabled, wakeable,bewakeup);
            if (string.IsNullOrEmpty(id))
            {
                TalnerelMessage("[AddOrModifyViaPresence] Failure-1 To handle the presence.");
                return;
            }


            // The id is looked up again to get the computer object; a null result stops the update
            // after logging.
            ItemComputer computer = TheDataSourceComponent.GetComputer(id);
            if (computer == null)
            {
                TalnerelMessage("[AddOrModifyViaPresence] Failure-2 To handle the presence.");
                return;
            }

            TalnerelMessage("[AddOrModifyViaPresence] COMPUTER " + devicename + " - (" + uniqueid + ") is handled.");

            //Activity manager expanded view based refresh - alexp-1014
            TheMiscellStuff.BrowseAfterWakeEvent(computer);
            TheMiscellStuff.SearchAfterWakeEvent(computer);
        }
        #endregion

        /// <summary>
        /// Calls kinda a wizard at startup
        /// Whether the user has entered the login information
        /// Moreover the function checks whether the email id is supported by down level service.
        /// </summary>
        public void LoginAsync()
        {
            // Calls the component's asynchronous login on the caller's thread with the stored
            // email, auth code and refresh code.
            TheAetherControlComponent.LoginAsync(MiscellStuff.UserEmailCurrent, TheMainWindow.TheMiscellStuff.AuthCode, TheMainWindow.TheMiscellStuff.RefreshCode);
        }

        /// <summary>
        /// Calls kinda a wizard at startup
        /// Whether the user has entered the login information
        /// Moreover the function checks whether the email id is supported by down level service.
        /// </summary>
        public void LoginTask()
        {
            Task.Factory.StartNew(() =>
            {
                // Same credentials as LoginAsync, but the blocking login runs on a pool thread.
                TheAetherControlComponent.Login(MiscellStuff.UserEmailCurrent, TheMainWindow.TheMiscellStuff.AuthCode, TheMainWindow.TheMiscellStuff.RefreshCode);
            });
        }

        /// <summary>
        /// Just log the user out when it clicks the log out button.
        /// </summary>
        public void LogoutTask()
        {
			// Going back to WEB login screen to avoid sso traps. [Issues when signing out and trying to sign in with a different google account]

			// Logout task
            System.Windows.Forms.WebBrowser browser = new System.Windows.Forms.WebBrowser();
            // The WinForms browser control is created on the calling thread, which must be an STA
            // thread such as the UI thread.
            browser.Navigate("https://accounts.google.com/o/logout");

            // Cleanup Task
            Task.Factory.StartNew(() =>
            {
                try
                {
                    //remove computer list if gmail actually changed
                    TheDataSourceComponent.MyComputerList.Collection.RemoveAll();
                    MyMainWindowComputer.UpdateComputerList("[LogoutTask]");
                }
                catch { }
                try
                {
                    // Pending activities are marked cancelled and their transactions deleted
                    // through CancelTransaction.
                    foreach (ItemActivity item in TheDataSourceComponent.MyActivityList.Collection)
                    {
                        if (item.IsOfPendingStatus())
                        {
                            item.CurrentStatus = ItemActivity.ActivityStatus.Cancelled;
                            TheMainWindow.CancelTransaction(item);
                        }
                    }
                }
                catch { }
                // LOGGING_OUT_USER is set, keep-signed-in is turned off and saved through the
                // service, and a sign-out spinner is shown before logout.
                TheMiscellStuff.LoginState = ILoginState.LOGGING_OUT_USER;
                MiscellStuff.IsKeepSignedIn = false;
                SaveKeepSignedInViaService();
                ShowMainAppWaitingWithSpinner(WaitingMode.SIGNING_OUT);
                            

                // Performs aether logout first, and then dropbox.
                // No change to the API/call sequence.
                TheAetherControlComponent.Logout();
                if (!MiscellStuff.IsRememberMe)
                {
                    TheAetherControlComponent.DropboxLogout();
                }
            });
        }

        public void DropboxLoginTask()
        {
            Task.Factory.StartNew(() =>
            {
                TheAetherControlComponent.DropboxLogin(TheMainWindow.TheMiscellStuff.DropBoxUniqueId, TheMainWindow.TheMiscellStuff.DropBoxAccessToken, TheMainWindow.TheMiscellStuff.DropBoxTokentype);
            });
        }

        public void DropboxLogoutTask()
        {
            Task.Factory.StartNew(() =>
            {
                TheAetherControlComponent.DropboxLogout();
            });
        }

        public void GetCloudBinStorageTask()
        {
            TheMainWindow.TalnerelMessage("[GetCloudBinStorageTask] Getting Cloud usage info...");
            Task.Factory.StartNew(() =>
            {
                try
                {
                    lock (m_gettingCloudBinInfo)
                    {
                        ulong totalSpace = 0;
                        ulong usedSpace = 0;
                        // Both totals come back as out parameters and are stored on the shared
                        // state object inside the lock.
                        TheAetherControlComponent.GetCloudBinStuff(out totalSpace, out usedSpace);
                        TheMiscellStuff.CloudTotalSpace = totalSpace;
                        TheMiscellStuff.CloudUsedSpace = usedSpace;
                        TalnerelMessage("[GetCloudBinStorageTask] Got cloud usafe info: " + usedSpace + "/" + totalSpace);
                        TheMiscellStuff.CollectionChanged = ("(GetCloudBinStorageTask)Yes|NoSerialize");
                    }
                }
                catch(Exception ex)
                {
                    TheMainWindow.TalnerelMessage("[?GetCloudBinStorageTask]" + ex);
                }
            });
        }

        public void SetVncPort(string vncPort)
        {
            TheAetherControlComponent.SetVncPort(vncPort);
        }

        private void SetDebugEnabled(bool isEnabled)
        {
            TheAetherControlComponent.SetEnableDebug(isEnabled);
        }

        private void SetKeepSignedIn(bool keepSigned)
        {
            TheAetherControlComponent.SetLoginOnStartup(keepSigned);
        }

        private void SetSleepState(bool disablesleep)
        {
            TheAetherControlComponent.SetSleepState(disablesleep);
        }

        private void SetAppLaunchFlag(bool doLaunch)
        {
            TheAetherControlComponent.SetAppLaunchOnStartup(doLaunch);
        }

        private void SetRemoteWakeFlag(bool doRemoteWakeup)
        {
            // The remote-wake setting is always stored; enabling or disabling it on the machine
            // happens only when GetRemoteWakeInfoTask found it feasible.
            TheAetherControlComponent.SetRemoteWakeSetting(doRemoteWakeup);
            if (TheMainWindow.TheMiscellStuff.IsRemoteWakeFeasible)
            {
                if (doRemoteWakeup)
                {
                    // A non-zero result from enable or disable counts as failure and is only
                    // logged.
                    if (0 != TheAetherControlComponent.EnableRemoteWake())
                    {
                        TheMainWindow.TalnerelMessage("[SetRemoteWakeFlag] Failed to enable RemoteWake.");
                    }
                }
                else
                {
                    if (0 != TheAetherControlComponent.DisableRemoteWake())
                    {
                        TheMainWindow.TalnerelMessage("[SetRemoteWakeFlag] Failed to disable RemoteWake.");
                    }
                }
            }
        }
        private void SetRememberMe(bool rememberme)
        {
            TheAetherControlComponent.SetDropboxLoginOnStartup(rememberme);
        }

        public void GetPremiumInfoTask(string fromWhere)
        {
            // Does nothing unless signed in.
            if (TheMiscellStuff.LoginState != ILoginState.LOGGED_IN) return; // Not yet logged in!

            TheMainWindow.TalnerelMessage("[GetPremiumInfoTask] Getting premium info..." + fromWhere);
            Task.Factory.StartNew(() =>
            {
                bool ispremium = false;
                // These initial values are replaced, because C# requires GetPremiumInfo to assign
                // every out parameter.
                UInt32 machineCount = 1;
                string expiryDate = "";
                ulong deviceUploadLimit = Utils.TalnerelVals.DefaultDeviceUploadLimit;
                ulong cloudUploadLimit = Utils.TalnerelVals.DefaultCloudUploadLimit;
                TheAetherControlComponent.GetPremiumInfo(out ispremium, out machineCount, out expiryDate, out deviceUploadLimit, out cloudUploadLimit);
                TheMiscellStuff.IsPremium = ispremium;
                TheMiscellStuff.MachineCount = machineCount;
                TheMiscellStuff.DeviceUploadLimit = deviceUploadLimit;
                TheMiscellStuff.CloudUploadLimit = cloudUploadLimit;
                TheMiscellStuff.ExpiryDate = expiryDate;
                TheMainWindow.TalnerelMessage("[GetPremiumInfoTask] Got premium info: Ispremium=" + ispremium +
                    "/MachineCount=" + machineCount + "/ExpiryDate=" + expiryDate + "/deviceUploadLimit" + deviceUploadLimit + "/cloudUploadLimit" + cloudUploadLimit);

                // Each computer's premium status is recomputed under data_lock, the lock also held
                // while the list is saved or loaded, and the computer list is then refreshed.
                lock (data_lock)
                {
                    foreach (ItemComputer computer in TheDataSourceComponent.MyComputerList.Collection)
                    {
                        if (computer != null)
                        {
                            computer.SetPremiumStatus();
                        }
                    }
                }
                MyMainWindowComputer.UpdateComputerList("[GetPremiumInfoTask]");
            });
        }

        public void GetRemoteWakeInfoTask()
        {
            if (TheMiscellStuff.LoginState != ILoginState.LOGGED_IN) return; // Not yet logged in!

            TheMainWindow.TalnerelMessage("[GetRemoteWakeInfoTask] Getting remotewake info...");
            Task.Factory.StartNew(() =>
            {
                // Stored for SetRemoteWakeFlag, which reads it before enabling or disabling remote
                // wake.
                bool isRemoteWake = TheAetherControlComponent.IsRemoteWakeCouldBeEnbale();
                TheMiscellStuff.IsRemoteWakeFeasible = isRemoteWake;
                TheMainWindow.TalnerelMessage("[GetRemoteWakeInfoTask] Got Remotewake info: " + isRemoteWake);
            });
        }

        public void GetDropboxLoginTask()
        {
            TheMainWindow.TalnerelMessage("[GetDropboxLoginTask] Checking dropbox login...");
            Task.Factory.StartNew(() =>
            {

                try
                {
                    // The Dropbox login result updates both the computer list and the shared
                    // state; failures are logged.
                    bool isDropboxLoggedIn = TheAetherControlComponent.IsDropboxLoggedIn();
                    TheMainWindow.TheDataSourceComponent.MyComputerList.UpdateDropboxLogin(isDropboxLoggedIn);
                    TheMiscellStuff.DropBoxLoggedIn = isDropboxLoggedIn;
                }
                catch (Exception e) { TheMainWindow.TalnerelMessage("[?GetDropboxLoginTask] " + e.Message); }
            });
        }

        public  void GetQuerySleepTask()
        {
            TheMainWindow.TalnerelMessage("[GetQuerySleepTask] Querying sleep state of all computers...");
            // The query runs on a pool thread and its result is not read here.
            Task.Factory.StartNew(() => { TheAetherControlComponent.QueryAllRWState(); });
        }

        /// <summary>
        /// Ids of computers with a remote-wake call in progress; GoodToInvokeRWApi returns false
        /// while an id is present, and ClearInvokeRWApiFlag removes it.
        /// </summary>
        List<string> m_RemoteWakeActivities = new List<string>();
        /// <summary>
        /// Guards the computer list across saving, loading and premium status updates.
        /// </summary>
        object data_lock = new object();

        public bool GoodToInvokeRWApi(ItemComputer computer)
        {
            if (m_RemoteWakeActivities.Contains(computer.Id))
            {
                return false;
            }
            return true;
        }

        private void ClearInvokeRWApiFlag(ItemComputer computer)
        {
            m_RemoteWakeActivities.Remove(computer.Id);
        }

        public void WakeupMachine(ItemComputer computer)
        {
            // The wake request runs on a pool thread; exceptions are logged.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    TheMainWindow.TalnerelMessage("About to go to wake up...");
                    TheAetherControlComponent.WakeupMachine(computer);
                }
                catch (Exception ex)
                {
                    TalnerelMessage("[WakeupMachine]" + ex.Message);
                }
            });
        }

        public void GoToSleepMachine(ItemComputer computer)
        {
            // The sleep request runs on a pool thread; exceptions are logged.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    TheMainWindow.TalnerelMessage("About to go to sleep...");
                    TheAetherControlComponent.GoToSleepMachine(computer);
                }
                catch (Exception ex)
                {
                    TalnerelMessage("[WakeupMachine]" + ex.Message);
                }
            });
        }

        public Task DisableFirstTimeUsedToRegistry()
        {
            // The task is returned so SetHasBeenUsed can wait for the flag to be cleared before
            // relaunching.
            return Task.Factory.StartNew(() =>
            {
                TheAetherControlComponent.DisableFirstTimeLaunchFlagAether();
            });
        }

        public void SaveSettingsViaService()
        {
            Task.Factory.StartNew(() =>
            {
                // The port sent is "0" when VNC is not chosen and the configured port when it is;
                // each setting is then pushed in turn on the same task.
                string vncPort = "0";
                if (MiscellStuff.VncChoice == true)
                {
                    vncPort = MiscellStuff.VncPort;
                }
                SetVncPort(vncPort);
                SetDebugEnabled(MiscellStuff.IsDebugEnable);
                SetKeepSignedIn(MiscellStuff.IsKeepSignedIn);
                SetSleepState(MiscellStuff.DisableSleep);
                SetAppLaunchFlag(MiscellStuff.LaunchApp);
                SetRemoteWakeFlag(MiscellStuff.EnabledRemoteWake);
                SetRememberMe(MiscellStuff.IsRememberMe);
            });
        }

        public void SaveKeepSignedInViaService()
        {
            Task.Factory.StartNew(() =>
            {
                // Only the keep-signed-in setting is sent.
                SetKeepSignedIn(MiscellStuff.IsKeepSignedIn);
            });
        }

        public void SaveDropboxRememberMeViaService()
        {
            Task.Factory.StartNew(() =>
            {
                SetRememberMe(MiscellStuff.IsRememberMe);
            });
        }


        public void SaveWizardConfigViaService()
        {
            Task.Factory.StartNew(() =>
            {
                // Only the sleep and app-launch settings chosen in the wizard are sent.
                SetSleepState(MiscellStuff.DisableSleep);
                SetAppLaunchFlag(MiscellStuff.LaunchApp);
            });
        }

        public void SaveFileViaService(string path, string json)
        {
            // The path and full content are logged before the write is started on a task.
            TheMainWindow.TalnerelMessage("[SaveFileViaService] Path: " + path + " Content: " + json);
            Task.Factory.StartNew(() =>
            {
                TheAetherControlComponent.SaveJsonToFile(path, json);
            });
        }

        private void MyOptionMenu_Click(object sender, RoutedEventArgs e)
        {
            ShowContextMenu();
        }

        private void ShowContextMenu()
        {
            if (m_PreferanceWindow != null)
            {
                m_PreferanceWindow.Close();
            }
            m_PreferanceWindow = new PreferenceMenuWindow();
            // The menu is anchored at the window's bottom-right corner. Example: Left 100, Width
            // 300, Top 50, Height 400 places it at (400, 450).
            m_PreferanceWindow.ShowForAppContext(this.Left + this.Width, this.Top + this.Height);
        }

        public void SuspendTransaction(ItemActivity activity)
        {
            Task.Factory.StartNew(() =>
            {
                // int.Parse throws for a non-numeric activity id, which faults the background
                // task.
                TheAetherControlComponent.SuspendTransaction(activity.ComputerId, int.Parse(activity.Id));
            });
        }

        public void ResumeTransaction(ItemActivity activity)
        {
            Task.Factory.StartNew(() =>
            {
                TheAetherControlComponent.ResumeTransaction(activity.ComputerId, int.Parse(activity.Id));
            });
        }

 
        public void CancelTransaction(ItemActivity activity)
        {
            Task.Factory.StartNew(() =>
            {
                // Companion copy or move and remote uploads to the cloud bin are deleted by
                // transaction id alone; other transfers need the computer id too.
                if (activity.FileTransferType == ItemActivity.TransferType.CompanionTransferCopy || activity.FileTransferType == ItemActivity.TransferType.CompanionTransferMove || activity.FileTransferType == ItemActivity.TransferType.RemoteUploadToCloudbin)
                {
                    TheAetherControlComponent.DeleteRemoteTransaction(int.Parse(activity.Id));
                }
                else
                {
                    TheAetherControlComponent.DeleteTransaction(activity.ComputerId, int.Parse(activity.Id));
                }
            });
        }

        #region Local Settings Serialization

        private void Serialize()
        {
            try
            {
                // Remember as well.
                foreach (var computer in m_dataSourceComponent.MyComputerList.Collection)
                {
                    if (computer.SaveLoginInfo)
                    {
                        computer.UserNameSaved = computer.UserName;
                        computer.DomainNameSaved = computer.DomainName;
                        computer.PasswordEncrypted = Utils.Encrypt(computer.Password);
                        TheMainWindow.TalnerelMessage("[~*~ Serialize ~*~] Saving login-info: " + computer.Title + "/" + computer.UserNameSaved);
                    }
                    else
                    {
                        computer.UserNameSaved = "";
                        computer.DomainNameSaved = "";
                        computer.PasswordEncrypted = "";
                    }
                }

                FileStream fs = null;
                BinaryFormatter formatter = new BinaryFormatter();

                try
                {
                    lock (data_lock)
                    {
                        // FileMode.Create truncates any existing file, and the whole list is
                        // written with BinaryFormatter while data_lock is held.
                        fs = new FileStream(Utils.CnxFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                        //this is tested to overwrite existing file
                        formatter.Serialize(fs, m_dataSourceComponent.MyComputerList);
                        TalnerelMessage("[Serialize] Serialize successful.");
                    }
                }
                catch (SerializationException ex)
                {
                    TalnerelMessage("[?Serialize] Failed to serialize. Reason: " + ex.Message);
                }
                catch (Exception ex)
                {
                    TalnerelMessage("[?Serialize] Failed to serialize. Reason: " + ex.Message);
                }

                // The stream is closed after the lock is released, whether serialization succeeded
                // or not.
                if (fs != null)
                {
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                TalnerelMessage(ex.Message);
            }
        }

        /// <summary>
        /// Hide app and check whether we could deserialize
        /// in a thread
        /// </summary>
        private void LoadUpTaskThreaded()
        {
            Task.Factory.StartNew(() =>
            {
                LoadUpTaskImpl();
            });
        }

        private void LoadUpTaskImpl()
        {
            // Deserialize the saved computer list to fill up the table at startup,
            // so that the computer list (getter) never returns a null
            try
            {
                // The saved list is loaded and the computer panel refreshed; exceptions here are
                // discarded.
                Deserialize();  //Computer List
                MyMainWindowComputer.UpdateComputerList("[Deserialize]");
            }
            catch { }
            // The serializer worker handlers are attached after the saved list has been loaded.
            m_settingsserializer.DoWork += Serializer_Worker;
            m_settingsserializer.RunWorkerCompleted += Serializer_RunWorkerCompleted;
        }


        /// <summary>
        /// If the task is done, run another time.
        /// </summary>
        public void RunComputerSettingsSerializer()
        {
            try
            {
                TheMainWindow.TalnerelMessage("[RunComputerSettingsSerializer] Saving computer information to file...");
                // Marks the list dirty and starts the worker only when idle. Example: call A
                // starts a save; call B during it sets the flag again; the completed handler sees
                // it and saves once more, covering B's changes.
                IsSettingsDirty = true;
                // don't exhaust the thread pool
                if (!m_settingsserializer.IsBusy)
                {
                    m_settingsserializer.RunWorkerAsync();
                }
            }
            catch { }
        }

        void Serializer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (IsSettingsDirty == true)
                {
                    // Reruns the worker while the flag stays set, so requests made during a save
                    // are not lost.
                    m_settingsserializer.RunWorkerAsync();
                }
            }
            catch { }
        }
        /// <summary>
        /// Prcess whether the setting is dirty. If yes save settings into folder
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Serializer_Worker(object sender, DoWorkEventArgs e)
        {
            if (IsSettingsDirty == true)
            {
                // The flag is cleared before saving, so changes made during the save set it again
                // and trigger another pass.
                IsSettingsDirty = false;
                Serialize();
            }
        }

        private void Deserialize()
        {
            DataSourceComputers readComputers = null;

            FileStream fs = null;
            BinaryFormatter formatter = new BinaryFormatter();
            try
            {
                lock (data_lock)
                {
                    // FileMode.Open throws when no saved file exists; the exception is logged and
                    // the current list stays as it is.
                    fs = new FileStream(Utils.CnxFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    readComputers = (DataSourceComputers)formatter.Deserialize(fs);
                    TalnerelMessage("Deserialize successful.");
                }
            }
            catch (SerializationException ex)
            {
                TalnerelMessage("Failed to deserialize. Reason: " + ex.Message);
            }
            catch (Exception ex)
            {
                TalnerelMessage("Failed to deserialize. Reason: " + ex.Message);
            }

            if (fs != null)
            {
                fs.Close();
            }

            if (readComputers == null)
            {
                return;
            }

            try
            {
                // A new list is built with only the computer entries taken from the saved one.
                DataSourceComputers computers = new DataSourceComputers(true);
                foreach (ItemComputer computer in readComputers.Collection)
                {
                    // Only computer entries are taken over from the saved list.
                    if (computer.Category == ItemCategory.COMPUTER)
                    {
                        computers.Collection.Add(computer);
                    }
                }

                lock (data_lock)
                {
                    // Computers get consecutive ordinals 0, 1, 2 in saved order, default images,
                    // offline presence and collapsed options until presence updates arrive; a
                    // failure on one computer skips only that one.
                    int position = 0;
                    foreach (ItemComputer computer in computers.Collection)
                    {
                        try
                        {
                            if (computer.Category == ItemCategory.COMPUTER)
                            {
                                computer.Ordinal = position++;
                                computer.Image = TalnerelImages.WindowLogo;
                                computer.ImageBack = TalnerelImages.GreyBack;
                            }

                            computer.OldCompanion = Visibility.Collapsed;
                            computer.ComputerPresence = IPresenceState.USER_OFFLINE;
                            computer.OptionsWhenSelected = Visibility.Collapsed;
                            computer.OptionsNotSelected = Visibility.Visible;
                            computer.SetPremiumStatus();
                        }
                        catch { }
                    }

                    // Decrypt the pw, so that it's available
                    // to be filled in to the login fields [text box, pw box] - the user doesn't have to see it, the application just has it.
                    foreach (ItemComputer computer in computers.Collection)
                    {
                        if (computer.Category == ItemCategory.COMPUTER)
                        {
                            // The password is decrypted when an encrypted value exists, otherwise
                            // set empty.
                            if (!string.IsNullOrEmpty(computer.PasswordEncrypted))
                            {
                                computer.Password = Utils.Decrypt(computer.PasswordEncrypted);
                            }
                            else
                            {
                                computer.Password = "";
                            }

                            // Saved login info restores user name, domain and password; otherwise
                            // every credential field is emptied.
                            if (computer.SaveLoginInfo)
                            {
                                computer.UserName = computer.UserNameSaved;
                                computer.DomainName = computer.DomainNameSaved;
                                computer.Password = Utils.Decrypt(computer.PasswordEncrypted);
                                TheMainWindow.TalnerelMessage("[~*~ Deserialize ~*~] Loading login-info: " + computer.Title + "/" + computer.UserNameSaved);
                            }
                            else
                            {
                                computer.UserNameSaved = "";
                                computer.DomainNameSaved = "";
                                computer.PasswordEncrypted = "";
                                computer.UserName = "";
                                computer.DomainName = "";
                                computer.Password = "";
                            }
                        }
                    }
                    // The rebuilt list replaces the data source's list while data_lock is still
                    // held.
                    TheDataSourceComponent.MyComputerList = computers;
                    TalnerelMessage("[Deserialize]" + TheDataSourceComponent.MyComputerList.Collection.Count());
                }
            }
            catch (Exception ex)
            {
                TalnerelMessage("[Deserialize]" + ex.Message);
            }
        }
        /// <summary>
        /// If the cached computer list belongs to another gmail than the one logged in, the stored computer list is reset.
        /// </summary>
        public void FilterComputerCache(string fromwhere)
        {
            try
            {
                // Only the first computer entry is checked: if its account address differs from
                // the signed-in display address, the whole cached list is cleared. Example: cache
                // from account A, signed in as B, so the list is emptied.
                if (m_dataSourceComponent.MyComputerList.Collection.Count() > 0)
                {
                    ItemComputer compTemp = null;
                    foreach (ItemComputer c in TheDataSourceComponent.MyComputerList.Collection)
                    {
                        if (c.Category == ItemCategory.COMPUTER)
                        {
                            compTemp = c;
                            break;
                        }
                    }

                    if (compTemp != null)
                    {
                        if (!compTemp.Gmail.Equals(MiscellStuff.UserEmailDisplay))
                        {
                            //Computer cache for the user is removed.
                            TheDataSourceComponent.MyComputerList.Collection.RemoveAll();
                        }
                    }

                }

                // Runs whether or not the list was cleared.
                TheDataSourceComponent.MyComputerList.AnnexLabelXtra();//finally re-position "Xtra" in its rightful position
            }
            catch
            {
            }
        }
        #endregion

        #region Click To Call Alex-ALEXP-7
        public void DisplayStatusPanel(string msg, bool showProgress)
        {
            this.Dispatcher.BeginInvoke((Action)(() => { DisplayStatusPanelImpl(msg, showProgress); }));
        }

        private void DisplayStatusPanelImpl(string msg, bool showProgress)
        {
            // The status panel and message are shown, with the spinner on or off depending on
            // showProgress.
            MyStatusPanel.Visibility = Visibility.Visible;
            MyStatusMsg.Text = msg;
            if (showProgress)
            {
                MyWaitDotPanel.Visibility = Visibility.Visible;
                MyWaitDot.EnableSpinner(TalnerelImages.TorritixDarkGray);
            }
            else
            {
                MyWaitDotPanel.Visibility = Visibility.Collapsed;
                MyWaitDot.DisableSpinner();
            }
        }
        #endregion

        private void MyOpenTxnHistory_Click(object sender, RoutedEventArgs e)
        {
            ShowTxnHistoryImpl();
        }

        public void ShowTxnHistory()
        {
            this.Dispatcher.BeginInvoke((Action)(() => { ShowTxnHistoryImpl(); }));
        }

        private void ShowTxnHistoryImpl()
        {
            //Invokes the activity manager window, This is the good place to handle.

            if (m_ActivityManager == null)
            {
                // The activity manager is created on first use and reused afterwards; it is then
                // shown, activated, restored if minimized and raised.
                m_ActivityManager = new ActivityManager();
            }
            m_ActivityManager.Show();
            m_ActivityManager.Activate();
            if (m_ActivityManager.WindowState == WindowState.Minimized)
            {
                m_ActivityManager.WindowState = System.Windows.WindowState.Normal;
            }
            m_ActivityManager.BringIntoView();
            m_ActivityManager.Topmost = true;
            m_ActivityManager.Topmost = false;
        }


        public void UpdateActivityManagerStatus(bool asDefault)
        {
            this.Dispatcher.BeginInvoke((Action)(() => { UpdateActivityManagerStatusImpl(asDefault); }));
        }

        private void UpdateActivityManagerStatusImpl(bool asDefault)
        {
            // The transaction count badge is hidden and cleared on every call before the mode is
            // applied.
            MyTxnCount.Visibility = Visibility.Collapsed;
            MyTxnCountText.Text = "";
            string endMessage = "";

            if (asDefault)
            {
                // Default mode only stops the spinner.
                MyWaitDot.DisableSpinner();
                MyWaitDotPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Otherwise the badge shows the downloaded count when above zero, and a live count
                // above zero sets the transferring message and starts the spinner. Example: 2
                // downloaded and 3 live shows "2" on the badge and the transferring label followed
                // by 3.
                int downloaded = m_dataSourceComponent.GetDownloadedCount();
                if (downloaded > 0)
                {
                    MyTxnCount.Visibility = Visibility.Visible;
                    MyTxnCountText.Text = downloaded.ToString();
                }

                int activities = m_dataSourceComponent.GetLiveActivityCount();
                if (activities > 0)
                {
                    // transferring
                    endMessage = Properties.Resources.Lbl_Transferring + activities;
                    MyStatusMsg.Text = endMessage;
                    MyWaitDot.EnableSpinner(TalnerelImages.TorritixDarkGray);
                    MyWaitDotPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    MyWaitDot.DisableSpinner();
                    MyWaitDotPanel.Visibility = Visibility.Collapsed;
                }
            }
        }

        public void ClosePopupWindow()
        {
            // Forwards to the computer panel, which owns the popup windows.
            MyMainWindowComputer.ClosePopupWindow();
        }

        /// <summary>
        /// On activate bring window to view who should acquire focus in theory. In practice
        /// it doesn't acquire always, but currently TS/experiment with fix does happen here
        /// </summary>
        private void MainWindow_Activated(object sender, EventArgs e)
        {
            // The file browser and search result windows, when open, are raised with the Topmost
            // toggle each time the main window is activated.
            if ( this.MyMainWindowComputer.TheFileBrowserWindow != null)
            {
                this.MyMainWindowComputer.TheFileBrowserWindow.Topmost = true;
                this.MyMainWindowComputer.TheFileBrowserWindow.Topmost = false;
            }

            if (this.MyMainWindowComputer.TheSearchResultWindow != null)
            {
                this.MyMainWindowComputer.TheSearchResultWindow.Topmost = true;
                this.MyMainWindowComputer.TheSearchResultWindow.Topmost = false;
            }
        }

    }
}
