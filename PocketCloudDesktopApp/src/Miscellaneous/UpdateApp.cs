/*
 * Checks a remote configuration for a newer installer of this program, downloads it and starts it
 * in place of the running app. IsUpgradeAvailable fetches the JSON description and parses it into
 * the static m_companionInstaller, which BeginUpgradeTask reads later, so it must run first.
 * BeginUpgradeTask hides the main window behind a progress spinner and starts the download on a
 * background task. WebClient progress events update the spinner through the UI dispatcher. The
 * completion handler moves the file, checks its signature, starts it and shuts the app down, while
 * failures close the spinner and show the main window again.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Reflection;
using System.IO;
using System.Net;
using PocketCloudDesktopApp.UserControls;
using System.Threading.Tasks;
using System.Diagnostics;

using PocketCloudCommonCode;
using AetherHelperLib;

namespace PocketCloudDesktopApp.Miscellaneous
{
    public class UpdateApp
    { 
        /// <summary>
        /// Progress window, created on the UI thread by ShowSpinner and used by the progress and
        /// close calls queued after it.
        /// </summary>
        private static RemoteWindowWaiting m_waiting = null;

        private const int INSTALL_ERROR         = 1;
        private const int INSTALL_SUCCESS       = 2;
        private const int INSTALL_PROGRESS      = 3;

        public enum LaunchType : int
        {
            LAUNCH_SCHEDULER,
            LAUNCH_UI
        }
         
        /// <summary>
        /// Passed as UserState through the async download so the completion handler knows where the
        /// temp copy is and where it must go.
        /// </summary>
        public class DownloadUserInfo
        {
            public string       filepath;
            public string       temppath;
            public string       version;
        }

        /// <summary>
        /// Filled from the upgrade JSON; fields start empty, so a missing version makes the Version
        /// parse throw and the check report no upgrade.
        /// </summary>
        public class CompanionInstallerClass
        {
            public string       version;
            public string       url;
            public string       binarypath;
            public string       binarytype;

            public CompanionInstallerClass()
            {
                version         = "";
                url             = "";
                binarypath      = "";
                binarytype      = "";
            }
        }

         private static AppConfiguration m_appconfig = new AppConfiguration();
         private static AetherHttpHelper m_httphelper = new AetherHttpHelper();

         /// <summary>
         /// Holds the last parsed installer description; BeginUpgradeTask uses its path and
         /// version.
         /// </summary>
         private static CompanionInstallerClass m_companionInstaller = new CompanionInstallerClass();


        public static bool IsUpgradeAvailable( )
        {
            string responsestr = "";

            try
            {
                string upgradeUrl = m_appconfig.ReadSettings("UpgradeUrl");
                if ( string.IsNullOrEmpty(upgradeUrl))
                {
                    // When no UpgradeUrl setting is configured, a built-in address is used.
                    upgradeUrl ="https://updates.example/configuration/NVP_WINCOMP_311";
                }

                responsestr = m_httphelper.HttpGetResponseString(upgradeUrl);
                if (string.IsNullOrEmpty(responsestr))
                    return false;

                object parsed = new CompanionInstallerClass();
                AppConfiguration.GetObjectFromJson(responsestr, ref parsed);

                // Stored before the version comparison, so the latest response is kept even when
                // it is not newer.
                m_companionInstaller = (CompanionInstallerClass)parsed;
 
                Version version = new Version(m_companionInstaller.version);

                Version currentversion = Assembly.GetExecutingAssembly().GetName().Version;
                if (version > currentversion)
                {
                    return true;
                }

            }
            catch
            {
            }

            return false;

        }


        /// <summary>
        /// Queued with BeginInvoke so the caller does not wait for the UI thread; the main window
        /// is hidden while the spinner is up.
        /// </summary>
        private static void ShowSpinner()
        {
            try
            {
                MainWindow.TheMainWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MainWindow.TheMainWindow.TalnerelMessage("Downloading:  " + m_companionInstaller.binarypath);
                    MainWindow.TheMainWindow.MyMainWindowComputer.HideStrayWindows();
                    MainWindow.TheMainWindow.Hide();
                    m_waiting = new RemoteWindowWaiting(null, "Downloading...\n" + Path.GetFileName(m_companionInstaller.binarypath), false);
                    m_waiting.Show();
                    m_waiting.Topmost = true;
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Queued on the dispatcher, so it runs after an earlier queued ShowSpinner has created the
        /// window.
        /// </summary>
        private static void CloseSpinner()
        {
            try
            {
                MainWindow.TheMainWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    m_waiting.Close();
                }));
            }
            catch
            {
            }
        }


        /// <summary>
        /// The spinner is queued first, and the download is then set up on a thread-pool task so
        /// the caller returns at once.
        /// </summary>
        public static void BeginUpgradeTask()
        {
            ShowSpinner(); 
            Task.Factory.StartNew(() => BeginUpgradeTaskImpl());  
        }

        private static void BeginUpgradeTaskImpl()
        {
            // False only when setting up the download throws; a download that starts reports its
            // outcome through the completion handler instead.
            if (!DownloadWindowsCompanion(m_companionInstaller.binarypath, m_companionInstaller.version))
            {
                CloseSpinner();
                MainWindow.TheMainWindow.ShowMainApp();
            }
        }
         

        private static bool DownloadWindowsCompanion(string binarypath, string version)
        {
            try
            {
                WebClient client = new WebClient(); 

                // Final path is the temp folder plus the file name taken from the URL; for
                // example, a URL ending in Setup.exe gives Setup.exe in the temp folder.
                string filepath = Path.Combine(Path.GetTempPath(), Path.GetFileName(binarypath));

                client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(Installer_DownloadProgressChanged);
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(Installer_DownloadFileCompleted);

                DownloadUserInfo userinfo = new DownloadUserInfo();
                // The download goes to a separate new temp file first, so the final name is only
                // filled once the download completes.
                userinfo.temppath = Path.GetTempFileName();
                userinfo.filepath = filepath;
                userinfo.version = version;

                // Returns at once; the handlers attached above run as the download progresses and
                // ends.
                client.DownloadFileAsync(new Uri(binarypath), userinfo.temppath, userinfo);

                return true;
            }
            catch (Exception ex)
            {

                MainWindow.TheMainWindow.TalnerelMessage("[?DownloadWindowsCompanion] " + ex.Message);
            }

            return false;
        }

        private static void Installer_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            try
            {

                // Cancellation and errors end the upgrade: the spinner closes and the main window
                // returns.
                if (e.Cancelled)
                {
                    CloseSpinner();
                    MainWindow.TheMainWindow.ShowMainApp();
                    return;
                }

                if (e.Error != null)
                {
                    CloseSpinner();
                    MainWindow.TheMainWindow.ShowMainApp();
                    return;
                }

                DownloadUserInfo userinfo = (DownloadUserInfo)e.UserState;

                //move the file
                try
                {
                    // File.Move throws when the destination exists, so an older copy with the same
                    // name is deleted first.
                    if (File.Exists(userinfo.filepath))
                    {
                        File.Delete(userinfo.filepath);
                    }
                    File.Move(userinfo.temppath, userinfo.filepath);
                }
                catch (Exception ex)
                {
                    CloseSpinner();
                    MainWindow.TheMainWindow.TalnerelMessage("[?Installer_DownloadFileCompleted] " + ex.Message);
                    MainWindow.TheMainWindow.ShowMainApp();
                    return;
                }

                //execute installer file
                try
                {
                    // Success shuts this app down, leaving the installer running; on failure the
                    // installer method has already closed the spinner and shown a message.
                    if (StartInstallerProcessAsAdmin(userinfo))
                    {
                        MainWindow.TheMainWindow.ShutDownApp();
                    }
                    else
                    {
                        MainWindow.TheMainWindow.ShowMainApp();
                    }
                }
                catch (Exception ex)
                {
                    CloseSpinner();
                    MainWindow.TheMainWindow.TalnerelMessage("[?Installer_DownloadFileCompleted.0] " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?Installer_DownloadFileCompleted] " + ex.Message);
            }
        }

        private static void Installer_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // WebClient reports progress as a percentage from 0 to 100.
            int progress = e.ProgressPercentage;
            // Queued behind ShowSpinner, which creates m_waiting on the UI thread.
            MainWindow.TheMainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                m_waiting.ShowPercentage(progress);
            }));
        }

        /// <summary>
        /// Starts the downloaded file only if it passes the signature check; a failed check is
        /// thrown so it takes the same path as a failed start: the spinner is closed, the error is
        /// logged, a message box is shown and false is returned.
        /// </summary>
        private static bool StartInstallerProcessAsAdmin(DownloadUserInfo userinfo)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            
            // The installer starts in this process's current directory.
            startInfo.WorkingDirectory = Environment.CurrentDirectory;
            // Quotes keep a temp path with spaces as one file name.
            startInfo.FileName = "\"" + userinfo.filepath + "\"";

            MainWindow.TheMainWindow.TalnerelMessage("~*~ ~*~ Executing Installer file: " + startInfo.FileName);
            try
            {
                // Only a file whose signature Windows trusts is started.
                if (!PocketCloudCommonCode.InstallerSignature.IsTrusted(userinfo.filepath))
                {
                    throw new System.Security.SecurityException("The installer's digital signature could not be verified.");
                }
                Process.Start(startInfo);
                return true;
                 
            }
            catch (Exception ex)
            {
                CloseSpinner();
                MainWindow.TheMainWindow.TalnerelMessage("[?StartProcessAsAdmin] " + ex.Message);
                MessageBox.Show("Failed to launch the installer. \r\n" + userinfo.filepath + "\r\n\r\n" + ex.Message,
                    "PocketCloud", MessageBoxButton.OK);

                return false;
            }

        }
    }
}
