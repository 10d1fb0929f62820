/*
 * Checks a remote JSON description of the latest companion installer and compares its version with
 * the running assembly's. When the server version is newer and no matching copy is recorded on
 * disk, it downloads the installer. The check starts on a background task from the constructor. A
 * finished or earlier download is recorded in a JSON file under the roaming AppData PocketCloud
 * folder and announced through a notification window. When that window requests an update, the
 * installer held in m_userinfo is launched elevated after a signature check.
 */
using LitJson;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Reflection;
using Updater.Properties;

namespace Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Its ReadSettings supplies the upgrade query address; when that setting is empty, a
        /// built-in address is used instead.
        /// </summary>
        private PocketCloudCommonCode.AppConfiguration appconfig = new PocketCloudCommonCode.AppConfiguration();
        /// <summary>
        /// Filled from the server's JSON by DownloadIfNewUpgradeAvailable; version is compared with
        /// the assembly version and binarypath is the address the installer is downloaded from.
        /// </summary>
        private CompanionInstallerClass comp_class = new CompanionInstallerClass();
        /// <summary>
        /// Set by NotifyAndInstall and read when the notification raises UpdateRequested, so it
        /// holds the installer of the notification last shown.
        /// </summary>
        private DownloadUserInfo m_userinfo;
        /// <summary>
        /// Sent as the User-Agent header of the update query; built in the constructor from the
        /// agent version and the OS version string.
        /// </summary>
        private string userAgent;
        private const int INSTALL_ERROR = 1;
        private const int INSTALL_SUCCESS = 2;
        private const int INSTALL_PROGRESS = 3;

        public static ImageSource _CloudLogo;
        /// <summary>
        /// Loaded lazily from an assembly resource on first read; if loading fails the field stays
        /// null and the next read tries again.
        /// </summary>
        public static ImageSource CloudLogo
        {
            get
            {
                if (_CloudLogo == null)
                {
                    LoadBitmapImage(ref _CloudLogo, "/Updater;component/Images/UpdaterImage.png");
                }
                return _CloudLogo;
            }
            set
            {
                _CloudLogo = value;
            }
        }

        /// <summary>
        /// The relative URI names a resource inside the Updater assembly; any failure is swallowed
        /// and leaves imagesource unchanged.
        /// </summary>
        private static void LoadBitmapImage(ref ImageSource imagesource, string imageLocale)
        {
            try
            {
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.UriSource = new Uri(imageLocale, UriKind.RelativeOrAbsolute);
                bitmapImage.EndInit();
                imagesource = bitmapImage;
            }
            catch (Exception e)
            {
#pragma warning disable 168
                string errmsg = e.Message;
#pragma warning restore 168
            }
        }

        public NotifyIcon m_NotifyIcon;
        public static MainWindow thisForm = null;

        public MainWindow()
        {
           UpdaterDebugLog.LogMessage("Preparing to display the UI");
            InitializeComponent();
            // Lets the window be dragged from any mouse press; the DragMove below absorbs the
            // error raised for buttons other than the left one.
            this.MouseDown += delegate { DragMove(); };
            thisForm = this;
            this.installLabel.Content = Updater.Properties.Resources.UPDATER_STRING1;

            UpdaterNotification.UpdateRequested +=UpdaterNotification_UpdateRequested;
            UpdaterNotification.NotificationClosed += UpdaterNotification_NotificationClosed;

            userAgent = "PocketCloud Desktop Windows, v" + PocketCloudAgent.PocketCloudVersion.version + ", " + Environment.OSVersion.ToString();
            // Runs off the UI thread so the blocking HTTP query does not freeze the window; false
            // means nothing will be downloaded or shown, so the window closes.
            Action<object> ac = delegate(object obj)
            {
                UpdaterDebugLog.LogMessage("Preparing to check if new version is available");
                if (!DownloadIfNewUpgradeAvailable())
                {
                    thisForm.CloseUpgradeForm();
                }
            };
            Task ts = new Task(ac,null);
            ts.Start();
        }

        void UpdaterNotification_NotificationClosed(object sender, PropertyChangedEventArgs e)
        {
            CloseUpgradeForm();
        }

        /// <summary>
        /// Hides Window.DragMove, which throws InvalidOperationException unless the left button is
        /// down; the MouseDown handler fires for every button, so that error is ignored here.
        /// </summary>
        public void DragMove()
        {
            try
            {
                base.DragMove();
            }
            catch 
            {
            }
        }
        void UpdaterNotification_UpdateRequested(object sender, PropertyChangedEventArgs e)
        {
            InstallNewCompanion(m_userinfo);
        }

        /// <summary>
        /// Reads the JSON record written after a completed download and returns true only when its
        /// version equals ser_version and the recorded installer still exists. Any failure, such as
        /// a missing record or a malformed version, yields false and makes the caller download
        /// again; userinfo may still be filled when false is returned.
        /// </summary>
        bool IsFileAlreadyDownloaded(Version ser_version, out DownloadUserInfo userinfo)
        {
            userinfo = null;
            bool bAlreadyDownloaded = false;
            try
            {
                string appDataDir = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                string pcDir = System.IO.Path.Combine(appDataDir, "PocketCloud");
                string infoPath = System.IO.Path.Combine(pcDir, "TalnerelPocketCloudUpgradeConfig.txt");
                System.IO.TextReader textreader = new System.IO.StreamReader(infoPath);
                string txt = textreader.ReadToEnd();
                textreader.Close();

                object obj = new DownloadUserInfo();
                PocketCloudCommonCode.AppConfiguration.GetObjectFromJson(txt, ref obj);
                userinfo = (DownloadUserInfo)obj;
                Version local_version = new Version(userinfo.version);
                if (local_version == ser_version && System.IO.File.Exists(userinfo.filepath))
                    bAlreadyDownloaded = true;

            }
            catch(Exception)
            {
            }
            return bAlreadyDownloaded;
        }

        /// <summary>
        /// Serialized by LitJson into the download record; temppath is where the bytes land first,
        /// filepath the final name in the temp folder, version the server version string.
        /// </summary>
        public class DownloadUserInfo
        {
            public string filepath;
            public string temppath;
            public string version;
        }

        /// <summary>
        /// Returns true as soon as the download is queued; the outcome arrives later in
        /// wc_DownloadFileCompleted, which receives userinfo as its user state. For an address
        /// ending in setup.exe the final path is the temp folder plus setup.exe, while the bytes
        /// first go to a fresh unique temp file.
        /// </summary>
        bool DownloadWindowsCompanion(string url, string version)
        {
            try
            {
                System.Net.WebClient wc = new System.Net.WebClient();
                string file = System.IO.Path.GetFileName(url);               
                string filepath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), file);
                wc.DownloadProgressChanged += wc_DownloadProgressChanged;
                wc.DownloadFileCompleted += wc_DownloadFileCompleted;

                DownloadUserInfo userinfo = new DownloadUserInfo();
                userinfo.temppath = System.IO.Path.GetTempFileName();
                userinfo.filepath = filepath;
                userinfo.version = version;

                wc.DownloadFileAsync(new Uri(url), userinfo.temppath, userinfo);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Creates a window, so it has to run on the UI thread; both callers reach it through the
        /// Dispatcher.
        /// </summary>
        private void NotifyAndInstall(DownloadUserInfo userinfo)
        {
            try
            {
                UpdaterDebugLog.LogMessage("NotifyAndInstall: Opening notification window");
                UpdaterNotification notificationWindow = new UpdaterNotification(MainWindow.CloudLogo);
                notificationWindow.Show();
                m_userinfo = userinfo;
            }
            catch (Exception e)
            {
               UpdaterDebugLog.LogMessage("NotifyAndInstall: Exception - "+e.Message);
            }
        }

        /// <summary>
        /// Relaunches the running executable with the runas verb, which asks Windows for elevation,
        /// passing "1" when uineeded is true; the form closes whether or not the start succeeded,
        /// including when the elevation prompt is declined.
        /// </summary>
        void StartProcessAsAdmin(bool uineeded)
        {
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.UseShellExecute = true;
            startInfo.WorkingDirectory = Environment.CurrentDirectory;
            startInfo.FileName = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
            startInfo.Verb = "runas";
            if (uineeded)
                startInfo.Arguments = "1";
            try
            {
                System.Diagnostics.Process.Start(startInfo);
            }
            catch
            {
            }

            CloseUpgradeForm();
        }
        /// <summary>
        /// Target of the server's JSON; fields start as empty strings rather than null.
        /// </summary>
        public class CompanionInstallerClass
        {
            public String version;
            public String url;
            public String binarypath;
            public String binarytype;
            public CompanionInstallerClass()
            {
                version = "";
                url = "";
                binarypath = "";
                binarytype = "";
            }
        }

        /// <summary>
        /// Launches from a background task and then closes the form whether the installer started
        /// or not; exceptions are swallowed so the task never faults.
        /// </summary>
        public void InstallNewCompanion(DownloadUserInfo userinfo)
        {
            Action<object> ac = delegate(object obj)
            {
                try
                {
                 System.Byte [] encoding= Encoding.UTF8.GetBytes(userinfo.filepath);
                 StartInstallerProcessAsAdmin(userinfo);
                    thisForm.CloseUpgradeForm();
                }
                catch (System.Exception)
                {
                }
            };
            Task ts = new Task(ac, null);
            ts.Start();
        }

        /// <summary>
        /// Uses runas to request elevation for the quoted installer path. An untrusted signature
        /// raises SecurityException into the same handler as a failed start, so both show a message
        /// box with the path and reason and return false.
        /// </summary>
        private static bool StartInstallerProcessAsAdmin(DownloadUserInfo userinfo)
        {
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.UseShellExecute = true;
            startInfo.WorkingDirectory = Environment.CurrentDirectory;
            startInfo.FileName = "\"" + userinfo.filepath + "\"";
            startInfo.Verb = "runas";
            try
            {
                // The installer runs elevated: only a file whose signature Windows trusts is started.
                if (!PocketCloudCommonCode.InstallerSignature.IsTrusted(userinfo.filepath))
                {
                    throw new System.Security.SecurityException("The installer's digital signature could not be verified.");
                }
                System.Diagnostics.Process.Start(startInfo);
                return true;
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("Failed to launch the installer. \r\n" + userinfo.filepath+ "\r\n\r\n" + e.Message, "PocketCloud", System.Windows.MessageBoxButton.OK);
                return false;
            }
        }

        void wc_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Cancelled or failed downloads close the form. On success the temp file is moved to its
        /// final name and the record for IsFileAlreadyDownloaded is written. After that, the
        /// notification is queued on the UI thread.
        /// </summary>
        void wc_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            try
            {
                UpdaterDebugLog.LogMessage("Download completed event");
                if (e.Cancelled)
                {
                    UpdaterDebugLog.LogMessage("Download cancelled.");                   
                    thisForm.CloseUpgradeForm();
                    return;
                }
                if (e.Error != null)
                {
                    UpdaterDebugLog.LogMessage("Download Error: "+ e.Error.Message);
                    thisForm.CloseUpgradeForm();
                    return;
                }
                DownloadUserInfo userinfo = (DownloadUserInfo)e.UserState;
                try
                {
                    // File.Move fails when the target exists, so an older copy with the same name
                    // is removed first; if removal fails, the Move below throws and is logged.
                    if (System.IO.File.Exists(userinfo.filepath))
                    {
                        try
                        {
                            System.IO.File.Delete(userinfo.filepath);
                        }
                        catch
                        {
                        }
                    }
                    UpdaterDebugLog.LogMessage("Download Completed: Moving from temp file to orginal file: "+userinfo.filepath );
                    System.IO.File.Move(userinfo.temppath, userinfo.filepath);

                    // Same shape that IsFileAlreadyDownloaded reads back: filepath, temppath and
                    // version.
                    string json = JsonMapper.ToJson(userinfo);

                    string appDataDir = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                    string pcDir = System.IO.Path.Combine(appDataDir, "PocketCloud");
                    string infoPath = System.IO.Path.Combine(pcDir, "TalnerelPocketCloudUpgradeConfig.txt");
                 
                    System.IO.TextWriter textwriter = new System.IO.StreamWriter(infoPath);
                    UpdaterDebugLog.LogMessage("Download Completed: Writing the config file with data: " + json);
                    textwriter.Write(json);
                    textwriter.Close();

                }
                catch (Exception x)
                {
                    UpdaterDebugLog.LogMessage("Download Completed: Exception: " + x.Message);
                    // A failed move or record write ends here without showing a notification.
                    return;
                }
                UpdaterDebugLog.LogMessage("Download Completed: Invoking notification window");
                // The completion event may arrive off the UI thread, so the notification is
                // created through the Dispatcher.
                this.Dispatcher.BeginInvoke(new Action(()=>
                {
                    NotifyAndInstall(userinfo);
                }));
            }
            catch (Exception )
            {
            }
        }

        // Http Get for a string page content
        public string HttpGetResponseString(string url)
        {
            // Sends a blocking GET with userAgent and reads the whole body as text; any error
            // yields an empty string, which the caller treats as no response.
            try
            {
                System.Net.HttpWebRequest wr = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(url);
                wr.UserAgent = userAgent;
                System.Net.WebResponse wb = wr.GetResponse();
                System.IO.Stream instream = wb.GetResponseStream();
                System.IO.StreamReader reader = new System.IO.StreamReader(instream);
                string content = reader.ReadToEnd();
                instream.Close();
                reader.Close();
                wb.Close();
                return content;
            }
            catch (Exception)
            {
            }
            return "";


        }

        private bool DownloadIfNewUpgradeAvailable()
        {
            string data = "";
            try
            {
                string url = appconfig.ReadSettings("UpgradeUrl");
                if (String.IsNullOrEmpty(url))
                {
                    url = "https://updates.example/configuration/NVP_WINCOMP_311";
                }
                UpdaterDebugLog.LogMessage("Upgrade Url: " + url);
                data = HttpGetResponseString(url);
                if (String.IsNullOrEmpty(data))
                {
                    UpdaterDebugLog.LogMessage("No response for http query: returning failure");
                    return false;
                }
                object comp_obj=comp_class;
                PocketCloudCommonCode.AppConfiguration.GetObjectFromJson(data, ref comp_obj);

                // If comp_class.version is empty or malformed, the Version constructor throws and
                // the catch below turns that into false.
                Version ver = new Version(comp_class.version);
                Version curr_version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (ver > curr_version)
                {
                    UpdaterDebugLog.LogMessage("A new upgrade is available. Check if file is already downloaded");
                    DownloadUserInfo userinfo = null;
                    if (!IsFileAlreadyDownloaded(ver, out userinfo))
                    {
                        UpdaterDebugLog.LogMessage("File does not exist. Start downloading");
                        // The recorded version is ver.ToString(), which keeps the server string's
                        // number of parts so the later equality check can match.
                        return DownloadWindowsCompanion(comp_class.binarypath, ver.ToString());
                    }
                    else
                    {
                        UpdaterDebugLog.LogMessage("File already exist. Display notification");
                        this.Dispatcher.BeginInvoke(new Action(()=>
                        {
                            NotifyAndInstall(userinfo);
                        }));
                        return true;
                    }
                }
                else
                {
                    UpdaterDebugLog.LogMessage("A new upgrade is not available. Closing the updater");
                    return false;
                }
            }
            catch(Exception x)
            {
                UpdaterDebugLog.LogMessage("DownloadIfNewUpgradeAvailable: " + x.Message);
            }
            return false;
        }

        /// <summary>
        /// Posts Close to the window's Dispatcher so background tasks and download events can call
        /// it.
        /// </summary>
        public void CloseUpgradeForm()
        {
            UpdaterDebugLog.LogMessage("Closing the form.");
            this.Dispatcher.BeginInvoke(new Action(()=>
            {
                Close();
            }));     
        }
    }
        
}
