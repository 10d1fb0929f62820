/*
 * Starts the service hosts once for all test classes in the "Service" collection, then tears them
 * down. A free loopback port is chosen so that both endpoint addresses derived from it can be
 * bound. The cloud store is pointed at a fresh temp folder before the hosts start. TestClient is a
 * duplex client of the AetherInterface endpoint. It records login, presence and transaction
 * callbacks under a lock and answers every file request with failure or an empty value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using AetherCloud;
using AetherServiceLib;
using Xunit;

namespace PocketCloudService.Tests
{
    /// <summary>
    /// The service's hosts started as Main starts them, on free ports (one per host), with the cloud stand-in in a folder of its own.
    /// Test classes share it through [Collection("Service")].
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public readonly List<ServiceHost> Hosts;

        public ServiceFixture()
        {
            do
            {
                // Binding to port 0 lets the OS choose a free port. The listener is stopped right
                // away, keeping only the number.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                ServiceEndpoint.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
            }
            while (!IsFree(ServiceEndpoint.Address("AetherInterface").Port) || !IsFree(ServiceEndpoint.Address("FileExplorer").Port));
            // The root must be set before StartHosts, so the hosts use a folder unique to this
            // run.
            CloudStore.Root = Path.Combine(Path.GetTempPath(), "AetherCloudTests-" + Guid.NewGuid().ToString("N"));
            Hosts = Program.StartHosts();
        }

        /// <summary>
        /// Starting a listener throws SocketException when the port is already in use.
        /// </summary>
        static bool IsFree(int port)
        {
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            foreach (ServiceHost host in Hosts)
                host.Abort();
            // The folder exists only if something was written to the cloud store, hence the check.
            if (Directory.Exists(CloudStore.Root))
                Directory.Delete(CloudStore.Root, true);
        }
    }

    /// <summary>
    /// xUnit gives every class marked [Collection("Service")] the same ServiceFixture and runs
    /// those classes one at a time.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// A desktop client of the test's own: records what the service tells it and serves no files of its own.
    /// </summary>
    public class TestClient : IAetherCallbacks, IDisposable
    {
        /// <summary>
        /// These lists are filled by callbacks and read through Check, both under lock(this).
        /// </summary>
        public readonly List<ILoginStatus> Logins = new List<ILoginStatus>();
        public readonly List<string> Presences = new List<string>();
        public readonly List<ITransactionStatus> Transactions = new List<ITransactionStatus>();
        public readonly IAetherInterface Service;

        public TestClient()
        {
            Service = new DuplexChannelFactory<IAetherInterface>(new InstanceContext(this), ServiceEndpoint.CreateBinding(),
                new EndpointAddress(ServiceEndpoint.Address("AetherInterface"))).CreateChannel();
        }

        /// <summary>
        /// Waits until the condition on what arrived holds, or fails after five seconds.
        /// </summary>
        public void WaitFor(Func<bool> condition)
        {
            // The loop gives up after five seconds, failing the test with a message.
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!Check(condition))
            {
                Assert.True(DateTime.Now < end, "the service did not call back");
                System.Threading.Thread.Sleep(20);
            }
        }

        bool Check(Func<bool> condition)
        {
            // The condition runs under the same lock the callbacks take, so it never reads a list
            // while one is being added to.
            lock (this)
                return condition();
        }

        public void Dispose()
        {
            ((ICommunicationObject)Service).Abort();
        }

        public void NotifyLogin(ILoginStatus status) { lock (this) Logins.Add(status); }
        public void NotifyPresence(string uniqueid, string devicename, IPresenceState state, IApplicationVersion version, IClientOSVersion osversion, bool rdpenabled, bool vncenabled, string rw_capability, string rw_event_type)
        {
            // The parts are joined with spaces, so the unique id is everything before the first
            // space.
            lock (this) Presences.Add(uniqueid + " " + devicename + " " + state + " " + version.Major + "." + version.Minor + "." + version.Build);
        }
        public void NotifyTransaction(int transid, int transStatus, long bytesTransfered, long totalBytes, long bitrate, string actualpath) { lock (this) Transactions.Add((ITransactionStatus)transStatus); }
        /// <summary>
        /// Each file-serving callback from here on returns -1, false, 0, an empty string or null,
        /// so this client offers no files.
        /// </summary>
        public int Search(string pattern, List<string> folders, ref List<string> results) { return -1; }
        public int AppendFile(string filename, byte[] data, int datalength) { return -1; }
        public int ReadFile(string filename, ref byte[] data, long offset, int datalength) { return -1; }
        public int WriteFile(string filename, byte[] data, int startoffset, int datalength) { return -1; }
        public int GetFolderEntries(string foldername, AetherHelperFileType type, AetherHelperOrderBy sortorder, bool ascending, ref List<string> results) { return -1; }
        public bool IsFileExists(string path) { return false; }
        public bool IsDirectoryExists(string path) { return false; }
        public AetherHelperFileAttribute GetFileAttribute(string filepath) { return AetherHelperFileAttribute.FILEATTR_NORMAL; }
        public System.Drawing.Bitmap GetIconThumbnailImage(string filepath, int width, int height, bool thumbnailonly, out bool isthumbnail) { isthumbnail = false; return null; }
        public ulong GetFileSize(string filepath) { return 0; }
        public string GetModifiedDate(string filepath) { return ""; }
        public int MakeDirectory(string dirname) { return -1; }
        public int CopyFile(string srcfile, string destfile) { return -1; }
        public int MoveToFolder(string srcfile, string destfile) { return -1; }
        public int DeleteFile(string filepath) { return -1; }
        public bool CheckFileExist(string filepath) { return false; }
        public string GetFileMD5(string filepath) { return ""; }
        public string GetModifiedDateSince1970(string filepath) { return ""; }
        public int RenameFile(string srcfile, string destfile) { return -1; }
        public int GetRecentFiles(ref List<string> results) { return -1; }
        public int GetFileWidth(string filepath) { return 0; }
        public int GetFileHeight(string filepath) { return 0; }
        public double GetFileDuration(string filepath) { return 0; }
        public int GetActiveWindows(ref string activewindows) { return -1; }
        public int LaunchProcess(string processname) { return -1; }
        public System.Drawing.Bitmap GetSnapShot(int width, int height) { return null; }
        public string ZipFile(string sourcefile) { return ""; }
        public int UnzipFile(string zipFile, string targetFile) { return -1; }
        public int GetPrinterList(ref List<string> results) { return -1; }
        public int PrintFile(string filepath, string printername) { return -1; }
        public int LaunchWindow(int windowid) { return -1; }
    }
}
