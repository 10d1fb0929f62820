/*
 * The desktop's client side of PocketCloudService. Connect lazily builds two duplex channel
 * factories and channels, rebuilding both whenever either is no longer Opened. Nearly every public
 * member runs one contract operation through Call, which logs any exception and returns a
 * caller-chosen failure value. ServiceCallFailed drops the channels and marks the service as
 * stopped when the failure is a transport problem rather than a service fault. Browsing and search
 * methods page through folder and share lists and fill the data sources. Transfer progress from
 * AetherControlCallbacks is mapped onto activities, and a notification that arrives before its
 * activity exists is held until MyActivityList reports the addition.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.ServiceModel;
using System.Threading.Tasks;
using AetherServiceLib;
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.Miscellaneous;

namespace PocketCloudDesktopApp.AetherWork
{
    /// <summary>
    /// The desktop's client of PocketCloudService: one duplex channel to IAetherInterface and one to
    /// IAetherFileExplorerInterface, both at ServiceEndpoint. Every member is one contract operation;
    /// the answers go to the data sources and MiscellStuff, the service's calls back arrive in
    /// AetherControlCallbacks.
    /// </summary>
    public class AetherControlComponent
    {
        #region Events
        /// <summary>
        /// The event is static, so subscribers hear every component's initialisation. It fires with
        /// a null sender from InitAetherControlComponent on success and on failure alike.
        /// </summary>
        public static event PropertyChangedEventHandler AetherInitializeCompleted;
        protected static void OnPropertyChangedAetherInitializeCompleted(String propertyName)
        {
            // Without subscribers nothing happens. Handlers run synchronously on the thread that
            // called InitAetherControlComponent.
            if (AetherInitializeCompleted != null)
            {
                AetherInitializeCompleted(null, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        /// <summary>
        /// 30000 ms, thirty seconds. It is passed as an argument to the remote wake, session and
        /// proxy operations. It does not bound the WCF call itself, whose send timeout comes from
        /// ServiceEndpoint.CreateBinding.
        /// </summary>
        const int m_TimeoutMs = 30000;
        /// <summary>
        /// The most entries asked for per call in folder listing, search and the share list. A
        /// folder of 250 entries takes three listing calls, at offsets 0, 100 and 200.
        /// </summary>
        const uint m_PageSize = 100;

        DataSourceComponent m_dataSourceComponent;
        DuplexChannelFactory<IAetherInterface> m_aetherFactory;
        DuplexChannelFactory<IAetherFileExplorerInterface> m_fileExplorerFactory;
        IAetherInterface m_aether;
        IAetherFileExplorerInterface m_fileExplorer;
        /// <summary>
        /// Guards Connect and Disconnect. Connect calls Disconnect while holding the lock, which
        /// works because C# locks are re-entrant on the same thread.
        /// </summary>
        object m_connectLock = new object();
        // NotifyTransaction can arrive before the caller has added the activity of the id the call
        // returned; the last notification of such an id waits here until the activity is added.
        Dictionary<string, long[]> m_unclaimedTransactions = new Dictionary<string, long[]>();

        public AetherControlComponent(DataSourceComponent dsc)
        {
            m_dataSourceComponent = dsc;
            // This subscription lets MyActivityList_ActivityChanged apply a notification parked in
            // m_unclaimedTransactions once the matching activity is added.
            m_dataSourceComponent.MyActivityList.ActivityChanged += new PropertyChangedEventHandler(MyActivityList_ActivityChanged);
        }

        #region Connection
        /// <summary>
        /// Opens both channels when they are not open (again after the service went away) and
        /// reads the service's login state. Returns 0 when the service answered, -1 otherwise;
        /// AetherInitializeCompleted is raised either way.
        /// </summary>
        public int InitAetherControlComponent(out ILoginState state)
        {
            // If anything below throws, the caller gets this state and -1.
            state = ILoginState.INAVLID_STATE;
            int result = 0;
            string username = "";
            try
            {
                // The LOGGED_IN adoption below happens only on a fresh connection, so a repeated
                // initialisation over open channels does not overwrite LoginState or the e-mail.
                bool newConnection = Connect();
                state = m_aether.GetLoginState(out username);
                MainWindow.TheMainWindow.TalnerelMessage("[InitAetherControlComponent] Connected to PocketCloudService, login state: " + state);
                // Set only after GetLoginState answered. ServiceCallFailed is what sets it back to
                // false.
                MainWindow.TheMainWindow.TheMiscellStuff.IsServiceRunning = true;
                // The service may still be signed in from an earlier run of the app.
                if (newConnection && state == ILoginState.LOGGED_IN)
                {
                    if (!string.IsNullOrEmpty(username))
                    {
                        MiscellStuff.UserEmailCurrent = username;
                    }
                    MainWindow.TheMainWindow.TheMiscellStuff.LoginState = ILoginState.LOGGED_IN;
                }
            }
            catch (Exception ex)
            {
                // On a transport failure this also drops the channels, so the next call to
                // InitAetherControlComponent tries a new connection.
                ServiceCallFailed("InitAetherControlComponent", ex);
                result = -1;
            }
            OnPropertyChangedAetherInitializeCompleted("[AetherInitializeCompleted]");
            return result;
        }

        /// <summary>
        /// True when new channels were opened, false when both were open already.
        /// </summary>
        bool Connect()
        {
            lock (m_connectLock)
            {
                // Both channels must be Opened. If either has faulted or closed, both are rebuilt
                // together.
                if (IsOpen(m_aether) && IsOpen(m_fileExplorer))
                {
                    return false;
                }
                // The old factories are aborted first, so a rebuild never leaves the previous
                // channels alive beside the new ones.
                Disconnect();
                // Each factory gets its own InstanceContext and its own AetherControlCallbacks,
                // which reaches back to this component through the reference passed here.
                m_aetherFactory = new DuplexChannelFactory<IAetherInterface>(new InstanceContext(new AetherControlCallbacks(this)),
                    ServiceEndpoint.CreateBinding(), new EndpointAddress(ServiceEndpoint.Address("AetherInterface")));
                m_fileExplorerFactory = new DuplexChannelFactory<IAetherFileExplorerInterface>(new InstanceContext(new AetherControlCallbacks(this)),
                    ServiceEndpoint.CreateBinding(), new EndpointAddress(ServiceEndpoint.Address("FileExplorer")));
                IAetherInterface aether = m_aetherFactory.CreateChannel();
                IAetherFileExplorerInterface fileExplorer = m_fileExplorerFactory.CreateChannel();
                ((ICommunicationObject)aether).Open();
                ((ICommunicationObject)fileExplorer).Open();
                // The fields are set only after both Opens succeeded. If an Open throws, they stay
                // null from Disconnect, IsOpen reports false and the next access retries. The
                // exception goes on to the caller's Call or catch.
                m_aether = aether;
                m_fileExplorer = fileExplorer;
                return true;
            }
        }

        /// <summary>
        /// The next call opens new channels.
        /// </summary>
        void Disconnect()
        {
            lock (m_connectLock)
            {
                // Abort, not Close, so a service that has gone away is not waited for. Aborting a
                // factory also aborts the channels it created.
                if (m_aetherFactory != null)
                {
                    m_aetherFactory.Abort();
                }
                if (m_fileExplorerFactory != null)
                {
                    m_fileExplorerFactory.Abort();
                }
                m_aether = null;
                m_fileExplorer = null;
            }
        }

        /// <summary>
        /// The parameter is an object because the two channel types share no contract interface.
        /// CreateChannel's proxies are cast to ICommunicationObject to read their State.
        /// </summary>
        static bool IsOpen(object channel)
        {
            return channel != null && ((ICommunicationObject)channel).State == CommunicationState.Opened;
        }

        /// <summary>
        /// Every read may reconnect. For example, Logout reads Aether twice and so checks the
        /// channels twice. An exception from Connect leaves through this getter into the caller's
        /// catch.
        /// </summary>
        IAetherInterface Aether
        {
            get
            {
                Connect();
                return m_aether;
            }
        }

        IAetherFileExplorerInterface FileExplorer
        {
            get
            {
                Connect();
                return m_fileExplorer;
            }
        }

        /// <summary>
        /// A fault is the service's own answer; any other communication failure means the service
        /// is not there (Mono reports a refused connection as a SocketException, a channel the
        /// service dropped as disposed).
        /// </summary>
        void ServiceCallFailed(string fromWhere, Exception ex)
        {
            MainWindow.TheMainWindow.TalnerelMessage("[?" + fromWhere + "] " + ex.Message);
            // FaultException derives from CommunicationException but carries the service's own
            // error, so the channels are kept. An EndpointNotFoundException or a timeout
            // disconnects them instead. Exceptions of any other kind, such as a
            // NullReferenceException in a lambda, are only logged.
            if ((ex is CommunicationException && !(ex is FaultException)) || ex is TimeoutException
                || ex is System.Net.Sockets.SocketException || ex is ObjectDisposedException)
            {
                Disconnect();
                MainWindow.TheMainWindow.TheMiscellStuff.IsServiceRunning = false;
            }
        }

        /// <summary>
        /// Callers read the failed value as their failure result, for example -1 for codes, false,
        /// or CONERR_UNKNOWN. It is also returned when the operation itself answers with that
        /// value.
        /// </summary>
        T Call<T>(string fromWhere, Func<T> operation, T failed)
        {
            try
            {
                return operation();
            }
            catch (Exception ex)
            {
                ServiceCallFailed(fromWhere, ex);
            }
            return failed;
        }

        void Call(string fromWhere, Action operation)
        {
            try
            {
                operation();
            }
            catch (Exception ex)
            {
                ServiceCallFailed(fromWhere, ex);
            }
        }

        public bool PingService()
        {
            // Because && short-circuits, FileExplorer is not asked when IsRunning returns false.
            // Any exception in either call gives false.
            return Call("PingService", () => Aether.IsRunning() && FileExplorer.IsFileExplorerRunning(), false);
        }
        #endregion

        #region Login
        public void Login(string email, string authCode, string refreshCode)
        {
            Call("Login", () =>
            {
                // This blocks until the service answers. The status is stored here, not through
                // NotifyLogin.
                ILoginStatus status = Aether.Login(email, authCode, refreshCode);
                MainWindow.TheMainWindow.TheMiscellStuff.LoginStatus = status;
            });
        }

        /// <summary>
        /// The result arrives later through NotifyLogin, unless the service is signed in already.
        /// </summary>
        public void LoginAsync(string email, string authCode, string refreshCode)
        {
            Call("LoginAsync", () =>
            {
                // When LoginWithoutBlock returns false nothing is stored here, and LoginStatus
                // changes only when NotifyLogin arrives.
                if (Aether.LoginWithoutBlock(email, authCode, refreshCode))
                {
                    MainWindow.TheMainWindow.TheMiscellStuff.LoginStatus = ILoginStatus.LOGINERR_SUCCESS;
                }
            });
        }

        public void AutoLogin()
        {
            Call("AutoLogin", () =>
            {
                ILoginStatus status = Aether.DoAutoLogin();
                MainWindow.TheMainWindow.TheMiscellStuff.LoginStatus = status;
            });
        }

        /// <summary>
        /// The login state is the service's after the logout (logged out already when it
        /// refuses).
        /// </summary>
        public void Logout()
        {
            Call("Logout", () =>
            {
                string username;
                bool loggedOut = Aether.Logout();
                // If Logout throws, the state is not read and LoginState keeps its previous value.
                ILoginState state = Aether.GetLoginState(out username);
                MainWindow.TheMainWindow.TalnerelMessage("[Logout] " + loggedOut + ", login state: " + state);
                MainWindow.TheMainWindow.TheMiscellStuff.LoginState = state;
            });
        }

        public ILoginState GetCurrentLoginState(out string email)
        {
            string username = "";
            // The lambda fills the local username. When the call fails, the state is INAVLID_STATE
            // and the e-mail "", which is also what a null username becomes.
            ILoginState state = Call("GetCurrentLoginState", () => Aether.GetLoginState(out username), ILoginState.INAVLID_STATE);
            email = (username == null) ? "" : username;
            return state;
        }

        public void RefreshPresenceForAllComputers()
        {
            Call("RefreshPresenceForAllComputers", () => Aether.RefreshPresence());
        }

        public void ClearFsmCache()
        {
            // The service's result is discarded. The false argument only makes this use the
            // generic Call, because the operation returns a value.
            Call("ClearFsmCache", () => Aether.ClearFsmCache(), false);
        }

        public void DisableFirstTimeLaunchFlagAether()
        {
            Call("DisableFirstTimeLaunchFlagAether", () => Aether.DisableFirstTimeLaunchFlag());
        }

        public void SaveJsonToFile(string path, string json)
        {
            Call("SaveJsonToFile", () => Aether.SaveToFile(path, json));
        }
        #endregion

        #region Account, premium and links
        public void GetCloudBinStuff(out ulong totalSpace, out ulong usedSpace)
        {
            ulong total = 0;
            ulong used = 0;
            // Out parameters cannot be used inside a lambda, so captured locals take the results.
            // When the call fails, both sizes stay 0.
            Call("GetCloudBinStuff", () => Aether.GetCloudbinStorage(out total, out used));
            totalSpace = total;
            usedSpace = used;
        }

        public void GetPremiumInfo(out bool isPremium, out uint machineCount, out string expiryDate, out ulong deviceUploadLimit, out ulong cloudUploadLimit)
        {
            bool subscribed = false;
            uint computerCount = 1;
            string expiration = "";
            ulong uploadLimit = Utils.TalnerelVals.DefaultDeviceUploadLimit;
            ulong cloudbinLimit = Utils.TalnerelVals.DefaultCloudUploadLimit;
            // These locals hold the defaults the caller sees when the call fails: not premium, one
            // computer, no expiry, and the default limits from Utils.TalnerelVals.
            Call("GetPremiumInfo", () => Aether.GetPremiumInfo(out subscribed, out computerCount, out expiration, out uploadLimit, out cloudbinLimit));
            isPremium = subscribed;
            machineCount = computerCount;
            expiryDate = expiration;
            deviceUploadLimit = uploadLimit;
            cloudUploadLimit = cloudbinLimit;
        }

        /// <summary>
        /// "" when the service has no link.
        /// </summary>
        public string GetXactoLink(string uniqueId)
        {
            string url = "";
            int result = Call("GetXactoLink", () => Aether.GetXactoLink(uniqueId, out url), -1);
            // A URL is returned only when the result is 0 and it is not null. A result of 0 with a
            // null URL gives "".
            return (result == 0 && url != null) ? url : "";
        }

        public string GetPremiumPurchaseLink()
        {
            string url = "";
            int result = Call("GetPremiumPurchaseLink", () => Aether.GetPremiumPurchaseLink(out url), -1);
            return (result == 0 && url != null) ? url : "";
        }
        #endregion

        #region Settings
        void SetSetting(ISettingsKey key, int value)
        {
            // Every setting is sent as an int through the same operation, and booleans become 1 or
            // 0. Failures are logged as SetSettings.
            Call("SetSettings", () => Aether.SetSettings(key, value));
        }

        /// <summary>
        /// "0" (no VNC port chosen) and any text that is not a number store 0.
        /// </summary>
        public void SetVncPort(string port)
        {
            int value;
            // TryParse accepts any integer text: "5900" stores 5900, while "" or "abc" store 0.
            if (!int.TryParse(port, out value))
            {
                value = 0;
            }
            SetSetting(ISettingsKey.SETTING_EXTERNALVNCPORT, value);
        }

        public void SetEnableDebug(bool isEnabled)
        {
            SetSetting(ISettingsKey.SETTING_DEBUGLEVEL, isEnabled ? 1 : 0);
        }

        public void SetLoginOnStartup(bool keepSignedIn)
        {
            SetSetting(ISettingsKey.SETTING_STARTUPTYPE, keepSignedIn ? 1 : 0);
        }

        public void SetSleepState(bool disableSleep)
        {
            SetSetting(ISettingsKey.SETTING_DISABLESLEEP, disableSleep ? 1 : 0);
        }

        public void SetAppLaunchOnStartup(bool doLaunch)
        {
            SetSetting(ISettingsKey.SETTING_APPLAUNCH, doLaunch ? 1 : 0);
        }

        public void SetRemoteWakeSetting(bool doRemoteWakeup)
        {
            SetSetting(ISettingsKey.SETTING_ENABLEREMOTEWAKE, doRemoteWakeup ? 1 : 0);
        }

        public void SetDropboxLoginOnStartup(bool rememberMe)
        {
            SetSetting(ISettingsKey.SETTING_DROPBOXREMEMBERME, rememberMe ? 1 : 0);
        }
        #endregion

        #region Remote wake, remote desktop
        public int EnableRemoteWake()
        {
            return Call("EnableRemoteWake", () => Aether.EnableRemoteWake(), -1);
        }

        public int DisableRemoteWake()
        {
            return Call("DisableRemoteWake", () => Aether.DisableRemoteWake(), -1);
        }

        public bool IsRemoteWakeCouldBeEnbale()
        {
            return Call("IsRemoteWakeCouldBeEnbale", () => Aether.IsRemoteWakeCouldBeEnbale(), false);
        }

        /// <summary>
        /// The remote wake state of every computer; the answers arrive as NotifyPresence.
        /// </summary>
        public void QueryAllRWState()
        {
            Call("QueryAllRWState", () => Aether.QueryAllRWState(m_TimeoutMs));
        }

        public void WakeupMachine(ItemComputer computer)
        {
            // The log shows false both when the service declined and when the call failed.
            bool sent = Call("WakeupMachine", () => Aether.WakeupSleepingCompanion(computer.Id, m_TimeoutMs), false);
            MainWindow.TheMainWindow.TalnerelMessage("[WakeupMachine] " + computer.Title + " wake up sent: " + sent);
        }

        public void GoToSleepMachine(ItemComputer computer)
        {
            bool sent = Call("GoToSleepMachine", () => Aether.SetRemoteWakePowerMode(computer.Id, m_TimeoutMs, "sleep"), false);
            MainWindow.TheMainWindow.TalnerelMessage("[GoToSleepMachine] " + computer.Title + " sleep sent: " + sent);
        }

        public void TurnOnScreen(ItemComputer computer)
        {
            bool started = Call("TurnOnScreen", () => Aether.StartClientActionSession(computer.Id, m_TimeoutMs), false);
            MainWindow.TheMainWindow.TalnerelMessage("[TurnOnScreen] " + computer.Title + " session started: " + started);
        }

        /// <summary>
        /// On success the computer's AetherPort is the local port of the proxy to its desktop.
        /// </summary>
        public bool GetAetherRdpPort(ItemComputer computer)
        {
            int connectionId = 0;
            int port = 0;
            // A failed call gives CONERR_UNKNOWN, so TakeProxyPort returns false and AetherPort is
            // left untouched.
            IConnectionStatus status = Call("GetAetherRdpPort", () => Aether.CreateRdpProxy(computer.Id, m_TimeoutMs, out connectionId, out port), IConnectionStatus.CONERR_UNKNOWN);
            return TakeProxyPort("GetAetherRdpPort", computer, status, port);
        }

        public bool GetAetherVncPort(ItemComputer computer)
        {
            int connectionId = 0;
            int port = 0;
            IConnectionStatus status = Call("GetAetherVncPort", () => Aether.CreateVncProxy(computer.Id, m_TimeoutMs, out connectionId, out port), IConnectionStatus.CONERR_UNKNOWN);
            return TakeProxyPort("GetAetherVncPort", computer, status, port);
        }

        bool TakeProxyPort(string fromWhere, ItemComputer computer, IConnectionStatus status, int port)
        {
            MainWindow.TheMainWindow.TalnerelMessage("[" + fromWhere + "] " + computer.Title + " status: " + status + " port: " + port);
            // Both a new proxy (SUCCESS) and an existing one (CONNECTED) are accepted, but only
            // with a positive port. CONNECTED with port 0 returns false.
            if ((status == IConnectionStatus.CONERR_SUCCESS || status == IConnectionStatus.CONERR_CONNECTED) && port > 0)
            {
                computer.AetherPort = port;
                return true;
            }
            return false;
        }
        #endregion

        #region Browsing
        /// <summary>
        /// The computer's desktop as a PNG (the height the browsers show) into SnapshotImage;
        /// SetSnapshotAether tells the browsers showing the computer.
        /// </summary>
        public void GetSnapshot(ItemComputer computer)
        {
            byte[] image = null;
            int err = Call("GetSnapshot", () => FileExplorer.GetSnapShot(computer.Id, 192, 120, out image), -1);
            MainWindow.TheMainWindow.TalnerelMessage("[GetSnapshot] " + computer.Title + " result: " + err);
            // On a nonzero result or a null image, the computer's previous snapshot and
            // SnapshotImageObtained stay as they were, and the browsers are not told.
            if (err != 0 || image == null)
            {
                return;
            }
            computer.SnapshotImage = image;
            computer.SnapshotImageObtained = true;
            computer.SetSnapshotAether();
        }

        /// <summary>
        /// Fetches the next page of the folder (from its FetchedCount) into the list that the
        /// caller put into the computer's browsing history, and updates FetchedCount/TotalCount.
        /// A Dropbox folder comes whole.
        /// </summary>
        public void AetherGetFileFoldersFromDevice(ItemComputer computer, Item folder, string path)
        {
            // The flag is raised before the try, and the finally clears it on the error return and
            // on exceptions too.
            computer.FileFolderListDownloadOnProgress = true;
            try
            {
                DataSourceCommon<Item> page = new DataSourceCommon<Item>(DataSourceType.FILEFOLDERS);
                uint totalCount = 0;
                int err;
                if (computer.Category == ItemCategory.DROPBOX)
                {
                    List<IDropboxFileEntry> entries;
                    err = Aether.DropboxGetFileList(MainWindow.TheMainWindow.TheMiscellStuff.DropBoxUniqueId, DropboxPath(path), out totalCount, out entries);
                    if (err == 0)
                    {
                        AddDropboxEntries(computer, entries, page);
                        // A Dropbox listing is not paged, so FetchedCount is set to the whole
                        // count rather than added. A second call lists the same folder again from
                        // the start.
                        folder.FetchedCount = (uint)page.Collection.TheCollection.Count;
                    }
                }
                else
                {
                    List<IFolderEntry> entries;
                    err = FileExplorer.GetFolderEntries(computer.Id, IFileType.FILETYPE_ALL, IOrderBy.ORDERBY_NAME, true,
                        folder.FetchedCount, m_PageSize, path, out totalCount, out entries);
                    if (err == 0)
                    {
                        AddFolderEntries(computer, entries, page);
                        // The next page starts at the previous FetchedCount. For example, after
                        // 100 of 250 the next call asks for offset 100 and leaves FetchedCount at
                        // 200.
                        folder.FetchedCount += (uint)page.Collection.TheCollection.Count;
                    }
                }
                if (err != 0)
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[AetherGetFileFoldersFromDevice] " + computer.Title + " " + path + " failed: " + err);
                    // On an error neither counter nor the browsing history changes, so the same
                    // page is asked for again next time.
                    return;
                }
                // TotalCount is refreshed on every page. A FetchedCount below it means the next
                // call asks for the entries that follow.
                folder.TotalCount = totalCount;
                computer.AppendFileFolderListToBrowsingHistory(folder, page);
                MainWindow.TheMainWindow.TalnerelMessage("[AetherGetFileFoldersFromDevice] " + computer.Title + " " + path + ": "
                    + folder.FetchedCount + " of " + folder.TotalCount);
            }
            catch (Exception ex)
            {
                // This also catches a failed Connect raised through the Aether or FileExplorer
                // getters.
                ServiceCallFailed("AetherGetFileFoldersFromDevice", ex);
            }
            finally
            {
                computer.FileFolderListDownloadOnProgress = false;
            }
        }

        /// <summary>
        /// The root folder of Dropbox becomes the Dropbox computer's root entry.
        /// </summary>
        public void AetherGetRootFoldersFromDropbox(ItemComputer dropbox)
        {
            dropbox.FileFolderListDownloadOnProgress = true;
            try
            {
                uint totalCount = 0;
                List<IDropboxFileEntry> entries;
                // The root is always listed as "/", and the account is the uid held in
                // MiscellStuff.
                int err = Aether.DropboxGetFileList(MainWindow.TheMainWindow.TheMiscellStuff.DropBoxUniqueId, "/", out totalCount, out entries);
                if (err != 0)
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[AetherGetRootFoldersFromDropbox] failed: " + err);
                    return;
                }
                DataSourceCommon<Item> rootFolders = new DataSourceCommon<Item>(DataSourceType.FILEFOLDERS);
                AddDropboxEntries(dropbox, entries, rootFolders);
                dropbox.UpdateRootFolders(rootFolders);
                // TotalCount is set on TheRootFolder after UpdateRootFolders.
                dropbox.TheRootFolder.TotalCount = totalCount;
            }
            catch (Exception ex)
            {
                ServiceCallFailed("AetherGetRootFoldersFromDropbox", ex);
            }
            finally
            {
                dropbox.FileFolderListDownloadOnProgress = false;
            }
        }

        static string DropboxPath(string path)
        {
            // A null or empty path means the Dropbox root, so "" is listed as "/".
            return string.IsNullOrEmpty(path) ? "/" : path;
        }

        static void AddFolderEntries(ItemComputer computer, List<IFolderEntry> entries, DataSourceCommon<Item> list)
        {
            if (entries == null)
            {
                return;
            }
            foreach (IFolderEntry entry in entries)
            {
                // Any file type other than FILETYPE_FOLDER, including unknown ones, becomes a FILE
                // item.
                ItemCategory category = (entry.FileType == IFileType.FILETYPE_FOLDER) ? ItemCategory.FOLDER : ItemCategory.FILE;
                list.Collection.Add(new Item(computer.Id, computer.Title, category, entry.FileName, entry.FilePath,
                    (UInt64)entry.FileSize, entry.ModifiedDate, entry.IconIndex, 0));
            }
        }

        static void AddDropboxEntries(ItemComputer dropbox, List<IDropboxFileEntry> entries, DataSourceCommon<Item> list)
        {
            if (entries == null)
            {
                return;
            }
            foreach (IDropboxFileEntry entry in entries)
            {
                ItemCategory category = entry.Is_dir ? ItemCategory.FOLDER : ItemCategory.FILE;
                // Dropbox entries carry only a path, so the display name is cut from it, and the
                // icon index is 0.
                list.Collection.Add(new Item(dropbox.Id, dropbox.Title, category, Item.GetFilenameOnly(entry.Path), entry.Path,
                    entry.Bytes, entry.Modified, 0, 0));
            }
        }

        /// <summary>
        /// Fetches the next page of results of the query on the computer (or Dropbox) into the
        /// computer's search history; a search repeated after its last page adds nothing.
        /// </summary>
        public void AetherSearchFromDevice(ItemComputer computer, string folder, string query)
        {
            try
            {
                DataSourceCommon<Item> found = computer.GetSearchHistory(Utils.KeyOfSearch(computer.Id, folder, query));
                // The offset is the number of results already held under this computer, folder and
                // query. For example, with 100 held the next request starts at 100.
                uint offset = (found == null) ? 0 : (uint)found.Collection.TheCollection.Count;
                DataSourceCommon<Item> page = new DataSourceCommon<Item>(DataSourceType.FILEFOLDERS);
                uint totalCount = 0;
                int err;
                if (computer.Category == ItemCategory.DROPBOX)
                {
                    List<IDropboxFileEntry> entries;
                    err = Aether.DropboxSearch(MainWindow.TheMainWindow.TheMiscellStuff.DropBoxUniqueId, DropboxPath(folder), query,
                        m_PageSize, false, CultureInfo.CurrentCulture.Name, out totalCount, out entries);
                    // DropboxSearch takes no offset, so only a first search adds entries. A
                    // repeated one still appends an empty page with the new totalCount.
                    if (err == 0 && offset == 0)
                    {
                        AddDropboxEntries(computer, entries, page);
                    }
                }
                else
                {
                    List<IFolderEntry> entries;
                    // Note the argument order here: query before folder.
                    err = FileExplorer.Search(computer.Id, IFileType.FILETYPE_ALL, offset, m_PageSize, query, folder, out totalCount, out entries);
                    if (err == 0)
                    {
                        AddFolderEntries(computer, entries, page);
                    }
                }
                if (err != 0)
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[AetherSearchFromDevice] " + computer.Title + " " + query + " failed: " + err);
                    return;
                }
                // The page is appended even when it is empty, which keeps the history's totalCount
                // current.
                computer.AppendResultToSearchHistory(folder, query, page, totalCount);
            }
            catch (Exception ex)
            {
                ServiceCallFailed("AetherSearchFromDevice", ex);
            }
        }

        /// <summary>
        /// The CloudBin shows the shares.
        /// </summary>
        public void AetherGetFileFoldersFromCloudbin(ItemComputer cloudbin)
        {
            cloudbin.FileFolderListDownloadOnProgress = true;
            // GetShareFolders catches its own exceptions, so the flags below are always reset and
            // RootFoldersUpdated is always set, even after a failure.
            GetShareFolders(cloudbin);
            cloudbin.RootFoldersUpdated = true;
            cloudbin.FileFolderListDownloadOnProgress = false;
        }

        /// <summary>
        /// Replaces the share history with the service's share list, all pages.
        /// </summary>
        public void GetShareFolders(ItemComputer cloudbin)
        {
            try
            {
                List<IFileRecord> records = new List<IFileRecord>();
                uint total = 0;
                do
                {
                    uint currentOffset;
                    List<IFileRecord> page;
                    // Each page asks from the number of records already collected. With total 230
                    // the offsets are 0, 100 and 200. An empty page ends the loop early even if
                    // the total was not reached.
                    int err = FileExplorer.GetSharesList((uint)records.Count, m_PageSize, IOrderBy.ORDERBY_DATE, false, out total, out currentOffset, out page);
                    if (err != 0)
                    {
                        MainWindow.TheMainWindow.TalnerelMessage("[GetShareFolders] failed: " + err);
                        // An error on any page returns before RemoveAllShareItem, so the shares
                        // already shown are kept.
                        return;
                    }
                    if (page == null || page.Count == 0)
                    {
                        break;
                    }
                    records.AddRange(page);
                }
                while (records.Count < total);

                // The list is cleared and refilled completely, and the UI is updated once at the
                // end.
                m_dataSourceComponent.RemoveAllShareItem();
                foreach (IFileRecord record in records)
                {
                    DateTime fileTime;
                    // Dates are parsed invariantly and adjusted to UTC. A date that cannot be
                    // parsed becomes DateTime.MinValue rather than skipping the share.
                    if (!DateTime.TryParse(record.FileDate, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out fileTime))
                    {
                        fileTime = DateTime.MinValue;
                    }
                    ItemShare share = new ItemShare("", record.Path, record.CompanionKey, record.FileSize, fileTime, record.FileType,
                        record.IsPublicFile, record.OnCloud, record.ContentFtype, record.FileState, record.Url, "");
                    share.ComputerId = cloudbin.Id;
                    m_dataSourceComponent.AddShareItem(share);
                }
                m_dataSourceComponent.UpdateShareItemToUI();
            }
            catch (Exception ex)
            {
                ServiceCallFailed("GetShareFolders", ex);
            }
        }

        /// <summary>
        /// The modification time as DateTime.ToString("G"), which is how the callers compare it;
        /// "" when it cannot be had.
        /// </summary>
        public string GetLatestModificationDate(string computerId, string path)
        {
            IFileInfoRecord info = null;
            int err = Call("GetLatestModificationDate", () => FileExplorer.GetFileInfo(computerId, path, out info), -1);
            DateTime modified;
            // TryParse here and ToString("G") below both use the current culture, so the caller
            // compares strings in that culture's format.
            if (err != 0 || info == null || !DateTime.TryParse(info.ModifiedDateTime, out modified))
            {
                return "";
            }
            return modified.ToString("G");
        }
        #endregion

        #region File operations
        public int CopyFile(string srcId, string srcPath, string destId, string destPath)
        {
            // The file operations return the service's code, or -1 when the call failed.
            return Call("CopyFile", () => FileExplorer.CopyFile(srcId, srcPath, destId, destPath), -1);
        }

        public int MoveFile(string srcId, string srcPath, string destId, string destPath)
        {
            return Call("MoveFile", () => FileExplorer.MoveFile(srcId, srcPath, destId, destPath), -1);
        }

        public int RenameFile(string computerId, string oldPath, string newPath)
        {
            return Call("RenameFile", () => FileExplorer.RenameFile(computerId, oldPath, newPath), -1);
        }

        public int CreateFolder(string computerId, string basePath, string name)
        {
            return Call("CreateFolder", () => FileExplorer.CreateFolder(computerId, basePath, name), -1);
        }

        public int DeleteFile(string computerId, string path)
        {
            return Call("DeleteFile", () => FileExplorer.DeleteFile(computerId, path), -1);
        }

        public int DropboxCopy(string uid, string srcPath, string newPath)
        {
            return Call("DropboxCopy", () => Aether.DropboxCopy(uid, srcPath, newPath), -1);
        }

        public int DropboxRename(string uid, string oldPath, string newPath)
        {
            return Call("DropboxRename", () => Aether.DropboxRename(uid, oldPath, newPath), -1);
        }

        public int DropboxCreateFolder(string uid, string basePath, string name)
        {
            return Call("DropboxCreateFolder", () => Aether.DropboxCreateFolder(uid, basePath, name), -1);
        }

        /// <summary>
        /// The item is deleted from the signed-in Dropbox account.
        /// </summary>
        public int DropboxDeleteFile(Item item)
        {
            string uid = MainWindow.TheMainWindow.TheMiscellStuff.DropBoxUniqueId;
            // The delete uses the current account's uid, not the item's computer id.
            return Call("DropboxDeleteFile", () => Aether.DropboxDeleteFile(uid, item.Pathname), -1);
        }
        #endregion

        #region Dropbox account
        public void DropboxLogin(string uid, string accessToken, string tokenType)
        {
            ILoginStatus status = Call("DropboxLogin", () => Aether.DropboxLogin(uid, accessToken, tokenType), ILoginStatus.LOGINERR_UNKNOWN);
            MainWindow.TheMainWindow.TalnerelMessage("[DropboxLogin] " + status);
            // A success status counts only if the profile can also be read. That read stores the
            // uid and display name as a side effect.
            bool loggedIn = (status == ILoginStatus.LOGINERR_SUCCESS) && IsDropboxLoggedIn();
            m_dataSourceComponent.MyComputerList.UpdateDropboxLogin(loggedIn);
            MainWindow.TheMainWindow.TheMiscellStuff.DropBoxLoggedIn = loggedIn;
        }

        public void DropboxLogout()
        {
            // The local state shows logged out whatever the service answered.
            Call("DropboxLogout", () => Aether.DropboxLogout(), false);
            m_dataSourceComponent.MyComputerList.UpdateDropboxLogin(false);
            MainWindow.TheMainWindow.TheMiscellStuff.DropBoxLoggedIn = false;
        }

        /// <summary>
        /// Asks for the profile of the Dropbox account (the signed-in one when no uid is known yet)
        /// and keeps its uid and name.
        /// </summary>
        public bool IsDropboxLoggedIn()
        {
            MiscellStuff miscellStuff = MainWindow.TheMainWindow.TheMiscellStuff;
            IDropboxProfile profile = null;
            bool loggedIn = Call("IsDropboxLoggedIn", () => Aether.DropboxGetProfile(miscellStuff.DropBoxUniqueId, out profile), false);
            if (loggedIn && profile != null)
            {
                if (string.IsNullOrEmpty(miscellStuff.DropBoxUniqueId))
                {
                    // An existing uid is never replaced by the profile's, and the uid is stored as
                    // text.
                    miscellStuff.DropBoxUniqueId = profile.Uid.ToString();
                }
                miscellStuff.DropBoxDisplayedName = profile.Display_name;
                TakeDropboxUid(miscellStuff.DropBoxUniqueId);
            }
            return loggedIn;
        }

        /// <summary>
        /// The Dropbox computer's id is the account's uid: its items name it as their computer,
        /// which the Dropbox copy and rename pass on as the account. What was listed under another
        /// account is forgotten.
        /// </summary>
        void TakeDropboxUid(string uid)
        {
            ItemComputer dropbox = m_dataSourceComponent.GetDropbox();
            if (dropbox != null && dropbox.Id != uid)
            {
                // Clearing the history and navigation and resetting RootFoldersUpdated makes the
                // next browse fetch the new account's folders from the root.
                dropbox.Id = uid;
                dropbox.BrowsingHistory.Clear();
                dropbox.FolderNavigation.Collection.RemoveAll();
                dropbox.RootFoldersUpdated = false;
            }
        }
        #endregion

        #region Transfers
        public int DownloadFileFromRemoteDevice(string computerId, string remotePath, string localPath, bool isFolder, out int transId)
        {
            int id = -1;
            int result = Call("DownloadFileFromRemoteDevice", () => FileExplorer.DownloadFile(computerId, remotePath, localPath, isFolder, out id), -1);
            // The transaction id stays -1 when the call failed. The caller adds its activity under
            // the id it received, and TransactionNotified matches on that id.
            transId = id;
            return result;
        }

        public int UploadFile(string computerId, string localPath, string remotePath, bool isFolder, out int transId)
        {
            int id = -1;
            int result = Call("UploadFile", () => FileExplorer.UploadFile(computerId, localPath, remotePath, isFolder, out id), -1);
            transId = id;
            return result;
        }

        public int DownloadFileFromDropBox(string uid, string remotePath, ulong size, string localPath, out int transId)
        {
            int id = -1;
            int result = Call("DownloadFileFromDropBox", () => Aether.DropboxDownloadFile(uid, remotePath, size, localPath, out id), -1);
            transId = id;
            return result;
        }

        public int UploadFileToDropbox(string uid, string localPath, string remotePath, out int transId)
        {
            int id = -1;
            int result = Call("UploadFileToDropbox", () => Aether.DropboxUploadFile(uid, localPath, remotePath, out id), -1);
            transId = id;
            return result;
        }

        public int AddtoDropboxTransfer(string uid, string fromDeviceId, string srcPath, string localPath, string toDropboxPath, out int transId)
        {
            int id = -1;
            int result = Call("AddtoDropboxTransfer", () => Aether.DownloadAndUploadFileToDropbox(uid, fromDeviceId, srcPath, localPath, toDropboxPath, out id), -1);
            transId = id;
            return result;
        }

        /// <summary>
        /// The computer puts the file into the CloudBin itself.
        /// </summary>
        public int AddtoCloudbinTransfer(string computerId, string pathname, out int transId)
        {
            int id = -1;
            // The source computer is asked to upload to the target Utils.CloudId, with an empty
            // destination path and isFolder false.
            int result = Call("AddtoCloudbinTransfer", () => FileExplorer.HandleRemoteOperation((int)IRemoteOperation.REMOTEOP_UPLOAD_CLOUD,
                computerId, pathname, Utils.CloudId, "", false, out id), -1);
            transId = id;
            return result;
        }

        /// <summary>
        /// The source computer sends the file or folder to the target computer.
        /// </summary>
        public int CompanionTransfer(string targetDeviceId, string toDest, string srcDeviceId, string srcPath, bool isFolder, out int transId)
        {
            int id = -1;
            // Note the argument order: the source device and path come first, then the target and
            // its destination.
            int result = Call("CompanionTransfer", () => FileExplorer.HandleRemoteOperation((int)IRemoteOperation.REMOTEOP_UPLOAD_FILE,
                srcDeviceId, srcPath, targetDeviceId, toDest, isFolder, out id), -1);
            transId = id;
            return result;
        }

        public int Share(ISharedFileRequest request, out ISharedLinkRecord link, out int transId)
        {
            ISharedLinkRecord record = null;
            int id = -1;
            int result = Call("Share", () => FileExplorer.Share(request, out record, out id), -1);
            link = record;
            transId = id;
            return result;
        }

        public int ShareFromClient(ISharedFileRequest request, out ISharedLinkRecord link, out int transId)
        {
            ISharedLinkRecord record = null;
            int id = -1;
            int result = Call("ShareFromClient", () => FileExplorer.ShareFromClient(request, out record, out id), -1);
            link = record;
            transId = id;
            return result;
        }

        public int Unshare(ISharedFileRequest request)
        {
            return Call("Unshare", () => FileExplorer.Unshare(request), -1);
        }

        public int DownloadLinkedFile(IFileRecord record, string localPath, out int transId)
        {
            int id = -1;
            int result = Call("DownloadLinkedFile", () => FileExplorer.DownloadLinkedFile(record, localPath, out id), -1);
            transId = id;
            return result;
        }

        public void SuspendTransaction(string computerId, int transId)
        {
            // The results of suspend and resume are discarded. The -1 only makes these use the
            // generic Call.
            Call("SuspendTransaction", () => FileExplorer.SuspendTransaction(computerId, transId), -1);
        }

        public void ResumeTransaction(string computerId, int transId)
        {
            Call("ResumeTransaction", () => FileExplorer.ResumeTransaction(computerId, transId), -1);
        }

        /// <summary>
        /// Dropbox transfers are deleted by the Dropbox side of the service.
        /// </summary>
        public void DeleteTransaction(string computerId, int transId)
        {
            ItemComputer computer = m_dataSourceComponent.GetComputer(computerId);
            // An unknown computer id has no category, so it takes the FileExplorer branch.
            if (computer != null && computer.Category == ItemCategory.DROPBOX)
            {
                string uid = MainWindow.TheMainWindow.TheMiscellStuff.DropBoxUniqueId;
                Call("DeleteTransaction", () => Aether.DeleteTransaction(uid, transId), -1);
            }
            else
            {
                Call("DeleteTransaction", () => FileExplorer.DeleteTransaction(computerId, transId), -1);
            }
        }

        public void DeleteRemoteTransaction(int transId)
        {
            Call("DeleteRemoteTransaction", () => FileExplorer.DeleteRemoteTransaction(transId), -1);
        }

        /// <summary>
        /// NotifyTransaction of both contracts: the status values of ITransactionStatus onto the
        /// activity of the transaction.
        /// </summary>
        internal void TransactionNotified(int transid, int transStatus, long bytesTransfered, long totalBytes)
        {
            string id = transid.ToString();
            ItemActivity activity;
            // The lookup and the parking share the lock that MyActivityList_ActivityChanged takes
            // for its claim. Either the activity is found here, or the parked entry is there when
            // the handler looks.
            lock (m_unclaimedTransactions)
            {
                activity = m_dataSourceComponent.GetActivity(id);
                if (activity == null)
                {
                    // Only the latest notification per id is kept. If INPROGRESS and then
                    // COMPLETED arrive before the activity exists, only COMPLETED is applied. The
                    // array holds status, bytes transferred and total bytes.
                    m_unclaimedTransactions[id] = new long[] { transStatus, bytesTransfered, totalBytes };
                    return;
                }
            }
            ApplyTransaction(activity, (ITransactionStatus)transStatus, bytesTransfered, totalBytes);
        }

        void MyActivityList_ActivityChanged(object sender, PropertyChangedEventArgs e)
        {
            string property = e.PropertyName;
            // Only additions of download or upload items can claim a parked notification. Other
            // changes to the activity list return here.
            if (!property.StartsWith("AddDownloadItem|") && !property.StartsWith("AddUploadItem|"))
            {
                return;
            }
            int start = property.IndexOf("txn=") + "txn=".Length;
            // The id is the text between "txn=" and the next '|'. For "AddUploadItem|txn=42|x" it
            // is "42".
            string id = property.Substring(start, property.IndexOf('|', start) - start);
            long[] notification;
            lock (m_unclaimedTransactions)
            {
                if (!m_unclaimedTransactions.TryGetValue(id, out notification))
                {
                    return;
                }
                m_unclaimedTransactions.Remove(id);
            }
            // The activity is looked up outside the lock, and the stored values are applied as if
            // they had just arrived.
            ItemActivity activity = m_dataSourceComponent.GetActivity(id);
            if (activity != null)
            {
                ApplyTransaction(activity, (ITransactionStatus)notification[0], notification[1], notification[2]);
            }
        }

        void ApplyTransaction(ItemActivity activity, ITransactionStatus status, long bytesTransfered, long totalBytes)
        {
            switch (status)
            {
                case ITransactionStatus.TRANSACTION_INPROGRESS:
                    // Progress after a resume request moves the activity back to Pending before
                    // its counters are set.
                    if (activity.CurrentStatus == ItemActivity.ActivityStatus.ResumeRequested)
                    {
                        activity.CurrentStatus = ItemActivity.ActivityStatus.Pending;
                    }
                    activity.TotalToDownload = totalBytes;
                    activity.CurrentDownloaded = bytesTransfered;
                    break;
                case ITransactionStatus.TRANSACTION_RESUMED:
                    activity.CurrentStatus = ItemActivity.ActivityStatus.Pending;
                    break;
                case ITransactionStatus.TRANSACTION_COMPLETED:
                    // The counters move only while Pending, so they are set before the status.
                    activity.TotalToDownload = totalBytes;
                    activity.CurrentDownloaded = bytesTransfered;
                    activity.CurrentStatus = ItemActivity.ActivityStatus.Success;
                    break;
                case ITransactionStatus.TRANSACTION_FAILED:
                    activity.CurrentStatus = ItemActivity.ActivityStatus.Failed;
                    break;
                case ITransactionStatus.TRANSACTION_SUSPENDED:
                    activity.CurrentStatus = ItemActivity.ActivityStatus.Suspended;
                    break;
                case ITransactionStatus.TRANSACTION_CANCELLED:
                    activity.CurrentStatus = ItemActivity.ActivityStatus.Cancelled;
                    break;
            }
            // This runs for every status, including values the switch does not handle, so the list
            // and the status panel are refreshed each time.
            m_dataSourceComponent.MyActivityList.TransactionNotified(activity.Id);
            // The status panel is hidden once no live activity remains.
            if (!m_dataSourceComponent.HasLiveActivity())
            {
                MainWindow.TheMainWindow.DisplayStatusPanel("", false);
            }
            MainWindow.TheMainWindow.UpdateActivityManagerStatus(false);
            if (status == ITransactionStatus.TRANSACTION_COMPLETED && activity.LaunchAfterwards == ItemActivity.LaunchType.Launch3_UpdateFolder)
            {
                // The folder refresh makes further service calls, so it runs on a task. The
                // callback thread that delivered the notification is not held up.
                Task.Factory.StartNew(() => { UpdateTargetFolder(activity); });
            }
        }

        /// <summary>
        /// After a transfer into a folder the folder is listed again, if it was listed before; after
        /// one into the CloudBin the shares and the CloudBin usage.
        /// </summary>
        void UpdateTargetFolder(ItemActivity activity)
        {
            ItemComputer target = activity.TransferTargetComputer;
            // A transfer into the CloudBin refreshes the share list and then the storage usage,
            // then stops.
            if (target.Category == ItemCategory.CLOUBIN)
            {
                GetShareFolders(target);
                MainWindow.TheMainWindow.GetCloudBinStorageTask();
                return;
            }
            Item folder = activity.TransferItemFolder;
            if (folder == null)
            {
                return;
            }
            DataSourceCommon<Item> contents = target.GetFileFolderList(folder);
            if (contents != null)
            {
                // The cached list is emptied and FetchedCount reset to 0, so the listing starts
                // again at offset 0. A folder never listed has no contents and is left alone.
                contents.Collection.RemoveAll();
                folder.FetchedCount = 0;
                AetherGetFileFoldersFromDevice(target, folder, folder.Pathname);
            }
        }
        #endregion
    }
}
