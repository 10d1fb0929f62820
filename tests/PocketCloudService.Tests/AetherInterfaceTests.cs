/*
 * Runs the service interface end to end through a TestClient: calls go through its Service member,
 * and its Logins, Presences and Transactions lists gather the callbacks that WaitFor waits on. The
 * tests cover sign-in and sign-out with saved credentials, settings rewritten while the
 * configuration file is held open, proxies to this computer, storage figures, a Dropbox upload and
 * listing, remote wake, and fault logging. Membership in the "Service" collection keeps xUnit from
 * running these tests in parallel with one another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using AetherCloud;
using AetherServiceLib;
using Xunit;

namespace PocketCloudService.Tests
{
    [Collection("Service")]
    public class AetherInterfaceTests
    {
        /// <summary>
        /// Signs in and returns this computer's unique id, as the presence callback names it.
        /// </summary>
        static string SignIn(TestClient client, string user)
        {
            Assert.Equal(ILoginStatus.LOGINERR_SUCCESS, client.Service.Login(user, "token", "refresh"));
            client.WaitFor(() => client.Presences.Exists(p => p.StartsWith(user + "/")));
            return client.Presences.Find(p => p.StartsWith(user + "/")).Split(' ')[0];
        }

        [Fact]
        public void SignInNotifiesLoginAndThisComputersPresence()
        {
            using (TestClient client = new TestClient())
            {
                Assert.Equal(ILoginStatus.LOGINERR_SUCCESS, client.Service.Login("alice", "token", "refresh"));
                client.WaitFor(() => client.Logins.Contains(ILoginStatus.LOGINERR_SUCCESS) && client.Presences.Count > 0);
                // The entry is matched on its fixed tail, since the text before the machine name
                // is the generated id.
                Assert.Contains(" " + Environment.MachineName + " USER_ONLINE 2.8.37", client.Presences[0]);
                string user;
                Assert.Equal(ILoginState.LOGGED_IN, client.Service.GetLoginState(out user));
                Assert.Equal("alice", user);
            }
        }

        [Fact]
        public void SignInWithEmptyTokenIsRefused()
        {
            using (TestClient client = new TestClient())
            {
                // The test expects an empty token to be refused both in the return value and in
                // the login callback, and no presence to be announced.
                Assert.Equal(ILoginStatus.LOGINERR_INVALID_CREDS, client.Service.Login("bob", "", "refresh"));
                client.WaitFor(() => client.Logins.Contains(ILoginStatus.LOGINERR_INVALID_CREDS));
                Assert.Equal(ILoginStatus.LOGINERR_INVALID_CREDS, client.Service.GetLoginStatus());
                Assert.Empty(client.Presences);
            }
        }

        [Fact]
        public void SignOutThenAutoLoginWithSavedCredentialsUntilForgotten()
        {
            using (TestClient client = new TestClient())
            {
                SignIn(client, "carol");
                Assert.True(client.Service.Logout());
                // A second Logout while already logged out is expected to return false.
                Assert.False(client.Service.Logout());
                string user;
                Assert.Equal(ILoginState.LOGGED_OUT_USER, client.Service.GetLoginState(out user));
                // After an explicit sign-out, auto login is expected to reuse the saved user and
                // tokens.
                Assert.Equal(ILoginStatus.LOGINERR_SUCCESS, client.Service.DoAutoLogin());
                Assert.Equal(ILoginState.LOGGED_IN, client.Service.GetLoginState(out user));
                Assert.Equal("carol", user);
                // The test expects a username setting of 0 to drop the saved user, so the next
                // auto login is refused with invalid credentials.
                client.Service.SetSettings(ISettingsKey.SETTING_USERNAME, 0);
                Assert.Equal(ILoginStatus.LOGINERR_INVALID_CREDS, client.Service.DoAutoLogin());
            }
        }

        [Fact]
        public void SettingsRoundTripThroughConfigurationAndRegistry()
        {
            using (TestClient client = new TestClient())
            {
                // One key from each kind of storage is written, per the test's name: a
                // configuration value, a registry value and the debug level.
                client.Service.SetSettings(ISettingsKey.SETTING_EXTERNALVNCPORT, 5901);
                client.Service.SetSettings(ISettingsKey.SETTING_RFBPORTREGISTRYVALUE, 28801);
                client.Service.SetSettings(ISettingsKey.SETTING_DEBUGLEVEL, 3);
                Assert.Equal(5901, client.Service.GetSettings(ISettingsKey.SETTING_EXTERNALVNCPORT));
                // Held open by a reader that lets others write but not read: the write must not erase the file.
                string config = Path.Combine(Path.GetDirectoryName(typeof(AetherInterfaceImpl).Assembly.Location), "PocketCloudConfig.txt");
                using (new FileStream(config, FileMode.Open, FileAccess.Read, FileShare.Write))
                {
                    client.Service.SetSettings(ISettingsKey.SETTING_STARTUPTYPE, 1);
                }
                // All three values are read back after the rewrite made while the file was held,
                // showing that the earlier values survived it.
                Assert.Equal(5901, client.Service.GetSettings(ISettingsKey.SETTING_EXTERNALVNCPORT));
                Assert.Equal(28801, client.Service.GetSettings(ISettingsKey.SETTING_RFBPORTREGISTRYVALUE));
                Assert.Equal(3, client.Service.GetSettings(ISettingsKey.SETTING_DEBUGLEVEL));
                // A value of 0 must read back as 0 and not be treated as unset.
                client.Service.SetSettings(ISettingsKey.SETTING_DEBUGLEVEL, 0);
                Assert.Equal(0, client.Service.GetSettings(ISettingsKey.SETTING_DEBUGLEVEL));
            }
        }

        [Fact]
        public void VncProxyToThisComputerHandsBackItsListenerPort()
        {
            using (TestClient client = new TestClient())
            {
                string self = SignIn(client, "dave");
                int connection, port;
                // A VNC proxy to this computer's own id is expected to return the RFB port setting
                // as its port.
                Assert.Equal(IConnectionStatus.CONERR_SUCCESS, client.Service.CreateVncProxy(self, 1000, out connection, out port));
                Assert.Equal(client.Service.GetSettings(ISettingsKey.SETTING_RFBPORTREGISTRYVALUE), port);
                // An id under the same user that names no known computer is refused as an invalid
                // peer.
                Assert.Equal(IConnectionStatus.CONERR_PEERINVALID, client.Service.CreateRdpProxy("dave/elsewhere", 1000, out connection, out port));
            }
        }

        [Fact]
        public void CloudBinFiguresAndPremiumStayUnpaid()
        {
            using (TestClient client = new TestClient())
            {
                SignIn(client, "erin");
                // The 1000-byte file written directly into the user's cloud bin folder is expected
                // to show up as used storage.
                File.WriteAllBytes(Path.Combine(CloudBin.Folder("erin"), "a.bin"), new byte[1000]);
                ulong total, used, uploadlimit, cloudbinlimit;
                client.Service.GetCloudbinStorage(out total, out used);
                bool subscribed;
                uint computers;
                string expiration;
                client.Service.GetPremiumInfo(out subscribed, out computers, out expiration, out uploadlimit, out cloudbinlimit);
                Assert.Equal(1000UL, used);
                // For an account without a subscription, the total storage reported is expected to
                // equal the cloud bin limit.
                Assert.Equal(cloudbinlimit, total);
                Assert.False(subscribed);
            }
        }

        [Fact]
        public void DropboxListsAnUploadedFile()
        {
            using (TestClient client = new TestClient())
            {
                string local = Path.Combine(Directory.CreateDirectory(CloudStore.Root).FullName, "upload.txt");
                File.WriteAllText(local, "hello dropbox");
                int transid;
                // Uploading before DropboxLogin for instance "42" fails with the instance error,
                // cast to int because the method returns an int.
                Assert.Equal((int)FileExploreErrorStatus.FILEEXPLORE_ERR_DROPBOX_INSTANCE, client.Service.DropboxUploadFile("42", local, "/", out transid));
                Assert.Equal(ILoginStatus.LOGINERR_SUCCESS, client.Service.DropboxLogin("42", "token", "bearer"));
                Assert.Equal(0, client.Service.DropboxUploadFile("42", local, "/", out transid));
                // The upload finishes in the background, so the listing waits until a completed
                // transaction has been reported.
                client.WaitFor(() => client.Transactions.Contains(ITransactionStatus.TRANSACTION_COMPLETED));
                uint count;
                List<IDropboxFileEntry> entries;
                Assert.Equal(0, client.Service.DropboxGetFileList("42", "/", out count, out entries));
                IDropboxFileEntry entry = Assert.Single(entries);
                Assert.Equal("/upload.txt", entry.Path);
                // "hello dropbox" is 13 characters, and therefore 13 bytes in any ASCII-compatible
                // encoding.
                Assert.Equal(13UL, entry.Bytes);
            }
        }

        [Fact]
        public void RemoteWakeSleepsOnSignOutAndWakes()
        {
            using (TestClient client = new TestClient())
            {
                // Off in the settings: whether remote wake can be switched on is this computer's capability.
                client.Service.SetSettings(ISettingsKey.SETTING_ENABLEREMOTEWAKE, 0);
                string self = SignIn(client, "frank");
                // The test expects this capability check to pass even though remote wake is
                // switched off in the settings.
                Assert.True(client.Service.IsRemoteWakeCouldBeEnbale());
                Assert.Equal(0, client.Service.EnableRemoteWake());
                Assert.True(client.Service.IsRemoteWakeEnbale());
                RemoteWakeupState state = new RemoteWakeupState();
                state.CompanionKey = self;
                List<RemoteWakeupState> query = new List<RemoteWakeupState> { state };
                // Signing out is expected to make this computer show as sleeping to a remote-wake
                // query, and a wakeup to clear that.
                client.Service.Logout();
                Assert.True(client.Service.QueryRWState(ref query, 1000));
                Assert.True(query[0].isSleeping);
                Assert.True(client.Service.WakeupSleepingCompanion(self, 1000));
                Assert.True(client.Service.QueryRWState(ref query, 1000));
                Assert.False(query[0].isSleeping);
            }
        }

        [Fact]
        public void ExceptionInAnOperationReachesFaultErrorHandlersLog()
        {
            using (TestClient client = new TestClient())
            {
                string missing = Path.Combine(CloudStore.Root, "no such folder", "x.txt");
                // Records the log length before the call, so only text written after it is
                // searched for the handler's entry.
                long logged = File.Exists(AetherInterfaceImpl.LogFile) ? new FileInfo(AetherInterfaceImpl.LogFile).Length : 0;
                Assert.ThrowsAny<FaultException>(() => client.Service.SaveToFile(missing, "data"));
                client.WaitFor(() => File.ReadAllText(AetherInterfaceImpl.LogFile).Substring((int)logged).Contains("FaultErrorHandler (Unhandled exception from service)"));
            }
        }
    }
}
