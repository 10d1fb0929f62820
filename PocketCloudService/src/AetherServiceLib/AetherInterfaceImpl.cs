/*
 * Runs a per-session duplex service whose instances all share static login state, the connected
 * clients' callback channels, the transfer cancel flags and a cache of remote-wake answers. Login
 * and auto-login both go through DoLogin, which calls the talk server under lock_, saves the
 * credentials on success and then tells every client the result and each roster computer's
 * presence. Most cloud calls check that state_ is LOGGED_IN first and use username_ and uniqueid_
 * from the last successful login. Dropbox uploads and downloads are local file copies started by
 * StartTransfer on a pool thread. Each transfer polls a flag in transfers_ between blocks, so
 * DeleteTransaction can cancel it, and progress goes to every client. Settings go either to the
 * configuration file, through the config_keys_ table, or straight to registry values under the
 * local machine hive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using AetherCloud;
using AetherHelperLib;
using Microsoft.Win32;
using PocketCloudCommonCode;
using PocketCloudService;

namespace AetherServiceLib
{
    /// <summary>
    /// The service of IAetherInterface. One instance per client session; the login, the connected clients and
    /// the transfers are shared by all sessions. The cloud parts go to the AetherCloud servers.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class AetherInterfaceImpl : IAetherInterface
    {
        /// <summary>
        /// Registry paths under the local machine hive; RdpKey's PortNumber value is both published
        /// in presence and written by SETTING_RDPREGISTRYVALUE.
        /// </summary>
        const string PocketCloudKey = @"SOFTWARE\Talnerel\PocketCloud";
        const string RemoteAccessKey = @"SOFTWARE\Talnerel\PocketCloud Windows Companion\RemoteAccess";
        const string RdpKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp";

        /// <summary>
        /// The log sits beside the executing assembly, so the service account needs write access to
        /// that folder.
        /// </summary>
        public static readonly string LogFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PocketCloudService.log");

        /// <summary>
        /// Serializes DoLogin and Logout so two state transitions and their talk server calls never
        /// interleave; readers of state_ elsewhere do not take it.
        /// </summary>
        static readonly object lock_ = new object();
        /// <summary>
        /// Concurrent sessions and transfer workers all log, so appends are serialized to keep
        /// lines whole.
        /// </summary>
        static readonly object log_lock_ = new object();
        /// <summary>
        /// Static fields initialize in textual order, so LogFile above is already set if
        /// AppConfiguration calls the LogMessage delegate while it is being built.
        /// </summary>
        static readonly AppConfiguration appconfig_ = new AppConfiguration(LogMessage);
        /// <summary>
        /// Locked on itself; new channels are appended, so the last entry is the most recently
        /// connected client.
        /// </summary>
        static readonly List<IAetherCallbacks> clients_ = new List<IAetherCallbacks>();
        /// <summary>
        /// Transaction id to cancel flag; an entry exists only while its transfer runs, and true
        /// means a cancel was requested.
        /// </summary>
        static readonly Dictionary<int, bool> transfers_ = new Dictionary<int, bool>();
        /// <summary>
        /// Remote-wake states by companion key, with a null key stored under "".
        /// </summary>
        static readonly Dictionary<string, RemoteWakeupState> fsm_cache_ = new Dictionary<string, RemoteWakeupState>();
        static ILoginState state_ = ILoginState.LOGGED_OUT_AUTO;
        static ILoginStatus status_ = ILoginStatus.LOGINERR_UNKNOWN;
        static string username_ = "";
        static string uniqueid_ = "";
        /// <summary>
        /// Incremented atomically by NextTransactionId, so the first id handed out is 1.
        /// </summary>
        static int transactions_ = 0;

        /// <summary>
        /// Keeps the callback channel of the client whose session this is.
        /// </summary>
        public AetherInterfaceImpl()
        {
            // The channel is captured once per session and never removed here; dead channels are
            // dropped later by GetClientCallbacks or by a failed call in CallClients.
            IAetherCallbacks client = OperationContext.Current.GetCallbackChannel<IAetherCallbacks>();
            lock (clients_)
                clients_.Add(client);
        }

        /// <summary>
        /// AetherHelper's callback delegate: the last connected client that is still open, else null.
        /// </summary>
        public static void GetClientCallbacks(out IAetherCallbacks client)
        {
            client = null;
            lock (clients_)
            {
                // WCF callback proxies implement ICommunicationObject, so closed or faulted
                // channels can be pruned before the newest remaining one is picked.
                clients_.RemoveAll(c => ((ICommunicationObject)c).State != CommunicationState.Opened);
                if (clients_.Count > 0)
                    client = clients_[clients_.Count - 1];
            }
        }

        /// <summary>
        /// The unique id the talk server gave this computer at its sign-in, "" while it is not signed in.
        /// </summary>
        public static string ThisComputerId()
        {
            // uniqueid_ survives Logout, so the state check keeps a stale id from being returned.
            return state_ == ILoginState.LOGGED_IN ? uniqueid_ : "";
        }

        public static string ThisUsername()
        {
            return username_;
        }

        /// <summary>
        /// The next transaction id: one sequence for the transfers of both contracts, which the desktop client keeps in one list.
        /// </summary>
        public static int NextTransactionId()
        {
            // Sessions run concurrently under ConcurrencyMode.Multiple, so the counter needs
            // Interlocked; past int.MaxValue it wraps to int.MinValue.
            return Interlocked.Increment(ref transactions_);
        }

        public static void LogMessage(string message)
        {
            // Each line starts with a local timestamp at millisecond resolution.
            lock (log_lock_)
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
        }

        static void CallClients(Action<IAetherCallbacks> call)
        {
            List<IAetherCallbacks> clients;
            // Works on a snapshot so slow callbacks run outside the lock, and removing a failed
            // client cannot invalidate the enumeration.
            lock (clients_)
                clients = new List<IAetherCallbacks>(clients_);
            foreach (IAetherCallbacks client in clients)
            {
                try
                {
                    call(client);
                }
                catch (Exception ex)
                {
                    // Any exception from one client removes only that client; the others in the
                    // snapshot are still called.
                    LogMessage("[AetherInterfaceImpl] Client dropped: " + ex.Message);
                    lock (clients_)
                        clients_.Remove(client);
                }
            }
        }

        #region Login and presence

        public ILoginStatus Login(string username, string access_token, string refresh_token)
        {
            // A failed user login leaves the state LOGGED_OUT_USER, while a failed auto-login
            // leaves LOGGED_OUT_AUTO.
            return DoLogin(username, access_token, refresh_token, ILoginState.LOGGING_IN_USER);
        }

        public ILoginStatus DoAutoLogin()
        {
            // Replays the credentials saved by the last successful login, or cleared by
            // SETTING_USERNAME set to 0.
            return DoLogin(appconfig_.ReadSettings("Username"), appconfig_.ReadSettings("ConnString"), appconfig_.ReadSettings("RefreshString"), ILoginState.LOGGING_IN_AUTO);
        }

        static ILoginStatus DoLogin(string username, string access_token, string refresh_token, ILoginState logging_in)
        {
            lock (lock_)
            {
                // Other sessions can see the logging-in state while the blocking talk server call
                // runs, because they read state_ without the lock.
                state_ = logging_in;
                string uniqueid = TalkServer.Login(username, access_token, Environment.MachineName);
                // A null unique id from the talk server is treated as rejected credentials.
                if (uniqueid == null)
                {
                    status_ = ILoginStatus.LOGINERR_INVALID_CREDS;
                    state_ = logging_in == ILoginState.LOGGING_IN_USER ? ILoginState.LOGGED_OUT_USER : ILoginState.LOGGED_OUT_AUTO;
                }
                else
                {
                    status_ = ILoginStatus.LOGINERR_SUCCESS;
                    state_ = ILoginState.LOGGED_IN;
                    username_ = username;
                    uniqueid_ = uniqueid;
                    // The saved values are what DoAutoLogin reads back later.
                    appconfig_.WriteSettings("Username", username);
                    appconfig_.WriteSettings("ConnString", access_token);
                    appconfig_.WriteSettings("RefreshString", refresh_token);
                }
            }
            // Logging and notifying happen after the lock is released, so slow clients never hold
            // lock_.
            LogMessage("[AetherInterfaceImpl] Login " + username + ": " + status_);
            // Copied to a local so the lambda reports this attempt's result even if another login
            // changes status_ meanwhile.
            ILoginStatus status = status_;
            CallClients(c => c.NotifyLogin(status));
            // Presence is published only after a successful login.
            if (status == ILoginStatus.LOGINERR_SUCCESS)
                PublishPresence();
            return status;
        }

        public bool LoginWithoutBlock(string username, string access_token, string refresh_token)
        {
            // Returns true at once when the same user is already logged in; otherwise the login
            // runs on a pool thread, the call returns false, and the result reaches clients
            // through NotifyLogin.
            if (state_ == ILoginState.LOGGED_IN && username_ == username)
                return true;
            ThreadPool.QueueUserWorkItem(o => Login(username, access_token, refresh_token));
            return false;
        }

        public bool Logout()
        {
            lock (lock_)
            {
                // Only a logged-in state can log out; any other state returns false untouched.
                if (state_ != ILoginState.LOGGED_IN)
                    return false;
                state_ = ILoginState.LOGGING_OUT_USER;
                // The remote-wake server is told this computer is going to sleep; username_ and
                // uniqueid_ are kept afterwards.
                TalkServer.Logout(username_, uniqueid_);
                RemoteWakeServer.Sleep(uniqueid_);
                state_ = ILoginState.LOGGED_OUT_USER;
            }
            LogMessage("[AetherInterfaceImpl] Logout " + username_);
            return true;
        }

        public ILoginState GetLoginState(out string username)
        {
            // Logged in gives the active user; otherwise it gives the saved username, which may
            // belong to a login that failed later.
            username = state_ == ILoginState.LOGGED_IN ? username_ : appconfig_.ReadSettings("Username");
            return state_;
        }

        public ILoginStatus GetLoginStatus()
        {
            return status_;
        }

        public void RefreshPresence()
        {
            // Does nothing while not logged in.
            if (state_ == ILoginState.LOGGED_IN)
                PublishPresence();
        }

        /// <summary>
        /// Publishes this computer and tells every client the presence of each computer of the user.
        /// </summary>
        static void PublishPresence()
        {
            Presence self = new Presence();
            self.UniqueId = uniqueid_;
            self.DeviceName = Environment.MachineName;
            self.Version = PocketCloudAgent.PocketCloudVersion.version;
            self.Online = true;
            // The RDP port comes from the same registry value that SETTING_RDPREGISTRYVALUE
            // writes.
            self.RdpPort = Utility.GetDWORDFromRegistry(Registry.LocalMachine, RdpKey, "PortNumber", 3389);
            self.VncPort = Utility.GetTalnerelVncPortFromRegistry();
            TalkServer.Publish(username_, self);
            // Every roster entry goes to NotifyPresence, which queries the remote-wake server
            // separately for each one.
            foreach (Presence p in TalkServer.Roster(username_))
                NotifyPresence(p);
        }

        static void NotifyPresence(Presence p)
        {
            bool sleeping;
            // rw is whether the query succeeded, and sleeping is its answer.
            bool rw = RemoteWakeServer.Query(p.UniqueId, out sleeping);
            // Online wins; an offline computer reports sleeping only if the remote-wake server
            // says so. For example, Online false and sleeping true give USER_SLEEPING.
            IPresenceState state = p.Online ? IPresenceState.USER_ONLINE : sleeping ? IPresenceState.USER_SLEEPING : IPresenceState.USER_OFFLINE;
            // Parses the dotted version string; with only two parts, as in "4.2", Major is 4,
            // Minor is 2 and Build is -1.
            Version v = new Version(p.Version);
            IApplicationVersion version = new IApplicationVersion();
            version.Major = v.Major;
            version.Minor = v.Minor;
            version.Build = v.Build;
            version.Type = IApplicationType.APPTYPE_WINCOMP;
            IClientOSVersion os = new IClientOSVersion();
            // The OS version is filled in only for this computer's own entry; the others keep the
            // default values.
            if (p.UniqueId == uniqueid_)
            {
                os.Major = Environment.OSVersion.Version.Major;
                os.Minor = Environment.OSVersion.Version.Minor;
                os.Build = Environment.OSVersion.Version.Build;
                os.PlatformId = (int)Environment.OSVersion.Platform;
            }
            // A port above 0 counts as available; remote wake is sent as "1" or "0", and sleep
            // state as "sleep" or "".
            CallClients(c => c.NotifyPresence(p.UniqueId, p.DeviceName, state, version, os, p.RdpPort > 0, p.VncPort > 0, rw ? "1" : "0", sleeping ? "sleep" : ""));
        }

        #endregion

        #region Remote desktop, CloudBin, premium, links

        public IConnectionStatus CreateRdpProxy(string uniqueid, int timeout_ms, out int connectionid, out int portnum)
        {
            return CreateProxy(uniqueid, false, out connectionid, out portnum);
        }

        public IConnectionStatus CreateVncProxy(string uniqueid, int timeout_ms, out int connectionid, out int portnum)
        {
            return CreateProxy(uniqueid, true, out connectionid, out portnum);
        }

        static IConnectionStatus CreateProxy(string uniqueid, bool vnc, out int connectionid, out int portnum)
        {
            connectionid = portnum = 0;
            // The out values stay 0 when not logged in.
            if (state_ != ILoginState.LOGGED_IN)
                return IConnectionStatus.CONNERR_USERLOGGEDOUT;
            int result = Relay.CreateProxy(username_, uniqueid, vnc, out connectionid, out portnum);
            // Relay results map as follows: 0 is success, -1 is an invalid peer, and any other
            // value, such as -2, is an invalid port.
            return result == 0 ? IConnectionStatus.CONERR_SUCCESS : result == -1 ? IConnectionStatus.CONERR_PEERINVALID : IConnectionStatus.CONERR_PORTINVALID;
        }

        public void GetCloudbinStorage(out ulong totalspace, out ulong usedspace)
        {
            totalspace = usedspace = 0;
            // Both sizes stay 0 while logged out.
            if (state_ == ILoginState.LOGGED_IN)
                CloudBin.GetStorage(username_, out totalspace, out usedspace);
        }

        public void GetPremiumInfo(out bool subscribed, out uint computercount, out string expirationdate, out ulong uploadlimit, out ulong cloudbinlimit)
        {
            AccountService.GetPremiumInfo(username_, out subscribed, out computercount, out expirationdate, out uploadlimit, out cloudbinlimit);
        }

        public int GetXactoLink(string uniqueid, out string url)
        {
            url = AetherHelper.GetXactoBaseUrl();
            if (String.IsNullOrEmpty(url) || state_ != ILoginState.LOGGED_IN)
                return -1;
            // Trailing slashes on the base are trimmed before the path is appended; both query
            // values are escaped, so an id containing '&' cannot split the query.
            url = url.TrimEnd('/') + "/xacto?companion=" + Uri.EscapeDataString(uniqueid) + "&user=" + Uri.EscapeDataString(username_);
            return 0;
        }

        public int GetPremiumPurchaseLink(out string url)
        {
            url = AetherHelper.GetXactoWebUrl();
            if (String.IsNullOrEmpty(url) || state_ != ILoginState.LOGGED_IN)
                return -1;
            url = url.TrimEnd('/') + "/purchase?user=" + Uri.EscapeDataString(username_);
            return 0;
        }

        #endregion

        #region Settings and this computer

        public void SaveToFile(string filepath, string data)
        {
            // Creates or overwrites the file at the path the client gives.
            File.WriteAllText(filepath, data);
        }

        public void DisableFirstTimeLaunchFlag()
        {
            Utility.SetDWORDToRegistry(Registry.LocalMachine, PocketCloudKey, "FirstTimeLaunch", 0);
        }

        public bool IsRunning()
        {
            // Answers whenever the service can take calls, so any reply serves as a liveness
            // check.
            return true;
        }

        /// <summary>
        /// The settings kept in the configuration file, by key.
        /// </summary>
        static readonly Dictionary<ISettingsKey, string> config_keys_ = new Dictionary<ISettingsKey, string>
        {
            { ISettingsKey.SETTING_STARTUPTYPE, "StartupType" },
            { ISettingsKey.SETTING_EXTERNALVNCPORT, "VncPort" },
            { ISettingsKey.SETTING_DISABLESLEEP, "DisableSleep" },
            { ISettingsKey.SETTING_DROPBOXREMEMBERME, "DropboxStartupType" },
            { ISettingsKey.SETTING_ENABLEREMOTEWAKE, "EnableRemoteWake" },
        };

        public void SetSettings(ISettingsKey key, int value)
        {
            LogMessage("[AetherInterfaceImpl] SetSettings " + key + " = " + value);
            // The table write runs before the switch, so SETTING_DISABLESLEEP is both saved and
            // applied.
            if (config_keys_.ContainsKey(key))
                appconfig_.WriteSettings(config_keys_[key], value.ToString());
            switch (key)
            {
                case ISettingsKey.SETTING_USERNAME:
                    // Only 0 acts: it clears the saved credentials so auto-login has nothing to
                    // replay; any other value changes nothing.
                    if (value == 0)
                    {
                        appconfig_.WriteSettings("Username", "");
                        appconfig_.WriteSettings("ConnString", "");
                        appconfig_.WriteSettings("RefreshString", "");
                    }
                    break;
                case ISettingsKey.SETTING_DISABLESLEEP:
                    try
                    {
                        // A nonzero value disables automatic sleep, and 0 enables it; a nonzero
                        // return or an exception is only logged, and the saved setting stays as
                        // written.
                        if ((value != 0 ? SleepManager.DisableAutoSleep() : SleepManager.EnableAutoSleep()) != 0)
                            LogMessage("[AetherInterfaceImpl] SleepManager refused the change");
                    }
                    catch (Exception ex)
                    {
                        LogMessage("[AetherInterfaceImpl] SleepManager failed: " + ex.Message);
                    }
                    break;
                case ISettingsKey.SETTING_DEBUGLEVEL:
                    // A level of 0 deletes the value instead of storing 0.
                    if (value == 0)
                        Utility.DeleteRegistryValue(Registry.LocalMachine, PocketCloudKey, "DebugEnable");
                    else
                        Utility.SetDWORDToRegistry(Registry.LocalMachine, PocketCloudKey, "DebugEnable", value);
                    break;
                case ISettingsKey.SETTING_APPLAUNCH:
                    // Stored inverted: launching on (nonzero) saves DisableAppStartup as "0".
                    appconfig_.WriteSettings("DisableAppStartup", value == 0 ? "1" : "0");
                    break;
                case ISettingsKey.SETTING_ENABLETASKS:
                    Utility.SetDWORDToRegistry(Registry.LocalMachine, PocketCloudKey, "EnableTasks", value);
                    break;
                case ISettingsKey.SETTING_RDPREGISTRYVALUE:
                    Utility.SetDWORDToRegistry(Registry.LocalMachine, RdpKey, "PortNumber", value);
                    break;
                case ISettingsKey.SETTING_RFBPORTREGISTRYVALUE:
                    Utility.SetDWORDToRegistry(Registry.LocalMachine, RemoteAccessKey, "RfbPort", value);
                    break;
            }
        }

        public int GetSettings(ISettingsKey key)
        {
            // Table keys are answered first; any key the switch does not handle returns -1.
            if (config_keys_.ContainsKey(key))
                return appconfig_.ReadSettingsInteger(config_keys_[key], 0);
            switch (key)
            {
                case ISettingsKey.SETTING_USERNAME:
                    // 1 when any username is saved, 0 when none is.
                    return String.IsNullOrEmpty(appconfig_.ReadSettings("Username")) ? 0 : 1;
                case ISettingsKey.SETTING_DEBUGLEVEL:
                    return Utility.GetDWORDFromRegistry(Registry.LocalMachine, PocketCloudKey, "DebugEnable", 0);
                case ISettingsKey.SETTING_APPLAUNCH:
                    // The reverse of SetSettings: only "1" means off, so a missing value reads as
                    // 1.
                    return appconfig_.ReadSettings("DisableAppStartup") == "1" ? 0 : 1;
                case ISettingsKey.SETTING_ENABLETASKS:
                    return Utility.GetDWORDFromRegistry(Registry.LocalMachine, PocketCloudKey, "EnableTasks", 0);
                case ISettingsKey.SETTING_RDPREGISTRYVALUE:
                    return Utility.GetDWORDFromRegistry(Registry.LocalMachine, RdpKey, "PortNumber", 3389);
                case ISettingsKey.SETTING_RFBPORTREGISTRYVALUE:
                    return Utility.GetTalnerelVncPortFromRegistry();
            }
            return -1;
        }

        #endregion

        #region Remote wake

        public int EnableRemoteWake()
        {
            // Enabling needs a logged-in state and a capable computer; otherwise it returns -1
            // without contacting the server.
            if (state_ != ILoginState.LOGGED_IN || !IsRemoteWakeCouldBeEnbale())
                return -1;
            RemoteWakeServer.Enable(uniqueid_);
            return 0;
        }

        public int DisableRemoteWake()
        {
            // Returns -1 when remote wake is not enabled.
            if (!RemoteWakeServer.IsEnabled(uniqueid_))
                return -1;
            RemoteWakeServer.Disable(uniqueid_);
            return 0;
        }

        public bool IsRemoteWakeEnbale()
        {
            return RemoteWakeServer.IsEnabled(uniqueid_);
        }

        public bool IsRemoteWakeCouldBeEnbale()
        {
            return RemoteWakeServer.IsCapable(username_, uniqueid_);
        }

        public bool QueryRWState(ref List<RemoteWakeupState> query_request, int timeout_ms)
        {
            // &= does not short-circuit, so every request is queried even after one fails; the
            // result is true only when all queries succeed.
            bool all = true;
            foreach (RemoteWakeupState request in query_request)
            {
                bool sleeping;
                all &= RemoteWakeServer.Query(request.CompanionKey, out sleeping);
                // The answer is written into the caller's request objects themselves.
                request.isSleeping = sleeping;
                lock (fsm_cache_)
                    fsm_cache_[request.CompanionKey ?? ""] = request;
            }
            return all;
        }

        public void QueryAllRWState(int timeout_ms)
        {
            List<RemoteWakeupState> requests = new List<RemoteWakeupState>();
            // The roster is fetched once to build the requests and again to notify the clients;
            // NotifyPresence then queries each computer a second time.
            foreach (Presence p in TalkServer.Roster(username_))
            {
                RemoteWakeupState request = new RemoteWakeupState();
                request.CompanionKey = p.UniqueId;
                requests.Add(request);
            }
            QueryRWState(ref requests, timeout_ms);
            foreach (Presence p in TalkServer.Roster(username_))
                NotifyPresence(p);
        }

        public bool WakeupSleepingCompanion(string companion_key, int timeout_ms)
        {
            return RemoteWakeServer.Wake(companion_key);
        }

        public bool StartClientActionSession(string uniqueid, int timeout_ms)
        {
            return RemoteWakeServer.StartSession(uniqueid);
        }

        public bool StopClientActionSession(string uniqueid, int timeout_ms, bool isforce)
        {
            return RemoteWakeServer.StopSession(uniqueid, isforce);
        }

        public bool SetRemoteWakePowerMode(string uniqueid, int timeout_ms, string rwmode)
        {
            return RemoteWakeServer.SetPowerMode(uniqueid, rwmode);
        }

        /// <summary>
        /// Forgets the remote wake states of the last queries; true when there were any.
        /// </summary>
        public bool ClearFsmCache()
        {
            lock (fsm_cache_)
            {
                // Measured inside the lock, before the clear, so the answer matches what was
                // removed.
                bool any = fsm_cache_.Count > 0;
                fsm_cache_.Clear();
                return any;
            }
        }

        #endregion

        #region Dropbox

        public ILoginStatus DropboxLogin(string uid, string access_token, string token_type)
        {
            // The credentials are saved only after DropboxApi.Login accepts them.
            if (!DropboxApi.Login(uid, access_token))
                return ILoginStatus.LOGINERR_INVALID_CREDS;
            appconfig_.WriteSettings("DropboxUid", uid);
            appconfig_.WriteSettings("DropboxToken", access_token);
            appconfig_.WriteSettings("DropboxTokenType", token_type);
            return ILoginStatus.LOGINERR_SUCCESS;
        }

        public bool DropboxLogout()
        {
            // The token is cleared from the configuration before the API logout, whatever it
            // returns; the uid is kept so the logout can use it.
            appconfig_.WriteSettings("DropboxToken", "");
            return DropboxApi.Logout(appconfig_.ReadSettings("DropboxUid"));
        }

        public bool DropboxGetProfile(string uid, out IDropboxProfile profile)
        {
            // The profile is null when the uid is not logged in or no profile comes back, and the
            // return value mirrors that.
            profile = DropboxApi.IsLoggedIn(uid) ? DropboxApi.GetProfile(uid) : null;
            return profile != null;
        }

        public int DropboxGetFileList(string uid, string folder_path, out uint totalCount, out List<IDropboxFileEntry> results)
        {
            results = DropboxApi.IsLoggedIn(uid) ? DropboxApi.List(uid, folder_path) : null;
            totalCount = results == null ? 0 : (uint)results.Count;
            // A logged-in uid with no list means a bad path; otherwise the Dropbox instance is the
            // failure.
            if (results == null)
                return (int)(DropboxApi.IsLoggedIn(uid) ? FileExploreErrorStatus.FILEEXPLORE_ERR_PATH_INVALID : FileExploreErrorStatus.FILEEXPLORE_ERR_DROPBOX_INSTANCE);
            return 0;
        }

        public int DropboxSearch(string uid, string search_folder, string query, uint file_limit, bool include_deleted, string locale, out uint totalCount, out List<IDropboxFileEntry> results)
        {
            // Gives an empty list, never null, when not logged in.
            results = DropboxApi.IsLoggedIn(uid) ? DropboxApi.Search(uid, search_folder, query, file_limit) : new List<IDropboxFileEntry>();
            totalCount = (uint)results.Count;
            return (int)(DropboxApi.IsLoggedIn(uid) ? FileExploreErrorStatus.FILEEXPLORE_ERR_SUCCESS : FileExploreErrorStatus.FILEEXPLORE_ERR_DROPBOX_INSTANCE);
        }

        public int DropboxDownloadFile(string uid, string remotepath, ulong filesize, string localpath, out int transid)
        {
            transid = 0;
            // LocalPath yields a filesystem path, since it is tested with File.Exists, so the
            // download is a local file copy.
            string remote = DropboxApi.IsLoggedIn(uid) ? DropboxApi.LocalPath(uid, remotepath) : null;
            if (remote == null || !File.Exists(remote))
                return (int)(DropboxApi.IsLoggedIn(uid) ? FileExploreErrorStatus.FILEEXPLORE_ERR_PATH_INVALID : FileExploreErrorStatus.FILEEXPLORE_ERR_DROPBOX_INSTANCE);
            transid = StartTransfer(remote, localpath);
            return 0;
        }

        public int DropboxUploadFile(string uid, string localpath, string remotepath, out int transid)
        {
            transid = 0;
            string remote = DropboxApi.IsLoggedIn(uid) ? DropboxApi.LocalPath(uid, remotepath) : null;
            if (remote == null || !File.Exists(localpath))
                return (int)(DropboxApi.IsLoggedIn(uid) ? FileExploreErrorStatus.FILEEXPLORE_ERR_PATH_INVALID : FileExploreErrorStatus.FILEEXPLORE_ERR_DROPBOX_INSTANCE);
            // An existing folder target gets the source file name appended: folder "D:\Docs" and
            // source "C:\t\a.txt" give "D:\Docs\a.txt".
            if (Directory.Exists(remote))
                remote = Path.Combine(remote, Path.GetFileName(localpath));
            transid = StartTransfer(localpath, remote);
            return 0;
        }

        public int DropboxDeleteFile(string uid, string srcname)
        {
            return DropboxCall(uid, () => DropboxApi.Delete(uid, srcname));
        }

        public int DropboxCreateFolder(string uid, string basefolder, string foldername)
        {
            // Joins with exactly one slash: base "/Photos/" and name "Trips" give "/Photos/Trips",
            // and a null base gives "/Trips".
            return DropboxCall(uid, () => DropboxApi.CreateFolder(uid, (basefolder ?? "").TrimEnd('/') + "/" + foldername));
        }

        public int DropboxRename(string uid, string srcname, string newname)
        {
            // Keeps everything up to the last slash. "/a/b/c.txt" gives folder "/a/b/", so
            // renaming to "d.txt" moves it to "/a/b/d.txt". A name with no slash gives folder "".
            string folder = srcname.Substring(0, srcname.TrimEnd('/').LastIndexOf('/') + 1);
            return DropboxCall(uid, () => DropboxApi.Move(uid, srcname, folder + newname, false));
        }

        public int DropboxCopy(string uid, string srcname, string dstname)
        {
            // Copy and rename share DropboxApi.Move and differ only in its last argument.
            return DropboxCall(uid, () => DropboxApi.Move(uid, srcname, dstname, true));
        }

        static int DropboxCall(string uid, Func<FileExploreErrorStatus> call)
        {
            // The operation runs only for a logged-in uid.
            return (int)(DropboxApi.IsLoggedIn(uid) ? call() : FileExploreErrorStatus.FILEEXPLORE_ERR_DROPBOX_INSTANCE);
        }

        /// <summary>
        /// Stops a running transfer; it reports TRANSACTION_CANCELLED.
        /// </summary>
        public int DeleteTransaction(string uid, int transid)
        {
            lock (transfers_)
            {
                // Ids that are finished or never started are absent, so they return
                // PARAMETER_INVALID.
                if (!transfers_.ContainsKey(transid))
                    return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_PARAMETER_INVALID;
                // Only raises the flag; the worker sees it before its next block, stops and
                // removes the entry.
                transfers_[transid] = true;
            }
            return 0;
        }

        /// <summary>
        /// Copies a file of a companion into Dropbox by way of temppath. Only this computer's files are at hand here.
        /// </summary>
        public int DownloadAndUploadFileToDropbox(string uid, string srcuniqueid, string srcpath, string temppath, string destpath, out int transid)
        {
            transid = 0;
            // Only files on this logged-in computer can be used; any other source id reports the
            // companion offline.
            if (srcuniqueid != uniqueid_ || state_ != ILoginState.LOGGED_IN)
                return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_COMPANION_OFFLINE;
            if (!File.Exists(srcpath))
                return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_PATH_INVALID;
            // Overwrites any file already at temppath, then uploads from that copy.
            File.Copy(srcpath, temppath, true);
            return DropboxUploadFile(uid, temppath, destpath, out transid);
        }

        /// <summary>
        /// Copies source to target on a worker thread, telling the clients the progress with NotifyTransaction.
        /// </summary>
        static int StartTransfer(string source, string target)
        {
            // The entry is registered before the worker is queued, so DeleteTransaction can find
            // the returned id at once.
            int transid = NextTransactionId();
            lock (transfers_)
                transfers_[transid] = false;
            ThreadPool.QueueUserWorkItem(o =>
            {
                ITransactionStatus status = ITransactionStatus.TRANSACTION_COMPLETED;
                long done = 0, total = 0;
                DateTime start = DateTime.Now;
                try
                {
                    using (Stream input = File.OpenRead(source))
                    using (Stream output = File.Create(target))
                    {
                        total = input.Length;
                        byte[] buffer = new byte[64 * 1024];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // The flag is checked before each write, so a cancel takes effect
                            // within one 64 KB block.
                            lock (transfers_)
                                if (transfers_[transid])
                                    status = ITransactionStatus.TRANSACTION_CANCELLED;
                            if (status == ITransactionStatus.TRANSACTION_CANCELLED)
                                break;
                            output.Write(buffer, 0, read);
                            done += read;
                            // Bits per second since the start; the 1 ms floor avoids division by
                            // zero. For example, 655,360 bytes after 0.5 s give 10,485,760.
                            long bitrate = (long)(done * 8 / Math.Max((DateTime.Now - start).TotalSeconds, 0.001));
                            // Clients get a progress message after every block; an empty source
                            // sends none and goes straight to the final report with 0 of 0.
                            CallClients(c => c.NotifyTransaction(transid, (int)ITransactionStatus.TRANSACTION_INPROGRESS, done, total, bitrate, target));
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMessage("[AetherInterfaceImpl] Transfer " + transid + " failed: " + ex.Message);
                    // Any failure to open, read or write ends as TRANSACTION_FAILED with the byte
                    // counts reached so far.
                    status = ITransactionStatus.TRANSACTION_FAILED;
                }
                // The entry is removed before the final report, so a DeleteTransaction that comes
                // later gets PARAMETER_INVALID.
                lock (transfers_)
                    transfers_.Remove(transid);
                // The final report carries COMPLETED, CANCELLED or FAILED and a bitrate of 0.
                CallClients(c => c.NotifyTransaction(transid, (int)status, done, total, 0, target));
            });
            return transid;
        }

        #endregion
    }
}
