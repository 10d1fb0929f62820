/*
 * Exercises the FileExplorer endpoint against the service hosts shared through the "Service"
 * collection. Each test gets a fresh temporary folder and its own ExplorerClient channel. The
 * constructor signs in on the other endpoint with a TestClient and keeps the reported presence id
 * as the companion id for every explorer call. Transfer tests start a transaction and then poll
 * the recorded NotifyTransaction callbacks with WaitFor until a wanted status arrives.
 * StartSuspended gives the resume and cancel tests a download that is paused partway through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Threading;
using AetherServiceLib;
using Xunit;

namespace PocketCloudService.Tests
{
    /// <summary>
    /// A file browser of the test's own on the FileExplorer endpoint: records each NotifyTransaction.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class ExplorerClient : IAetherFileExplorerCallbacks, IDisposable
    {
        /// <summary>
        /// Each entry holds the transaction id, status, bytes transferred and total bytes; the
        /// bitrate and path are dropped. The list is read and written under lock(this), because
        /// ConcurrencyMode.Multiple lets callbacks run alongside WaitFor.
        /// </summary>
        public readonly List<long[]> Notes = new List<long[]>();
        public readonly IAetherFileExplorerInterface Service;

        public ExplorerClient()
        {
            // The InstanceContext wraps this object, so the service's callbacks on this channel
            // land in NotifyTransaction. The binding and address come from ServiceEndpoint, so the
            // port picked by the fixture applies.
            Service = new DuplexChannelFactory<IAetherFileExplorerInterface>(new InstanceContext(this), ServiceEndpoint.CreateBinding(),
                new EndpointAddress(ServiceEndpoint.Address("FileExplorer"))).CreateChannel();
        }

        public void NotifyTransaction(int transid, int transStatus, long bytesTransfered, long totalBytes, long bitrate, string actualpath)
        {
            // The int id and status are widened to long so that all four values fit in one array.
            lock (this) Notes.Add(new long[] { transid, transStatus, bytesTransfered, totalBytes });
        }

        /// <summary>
        /// Waits for the transfer to report one of the statuses; returns what it reported before and with it.
        /// </summary>
        public List<long[]> WaitFor(int transid, params ITransactionStatus[] statuses)
        {
            // The deadline is 20 seconds, against the 5 seconds TestClient.WaitFor allows.
            DateTime end = DateTime.Now.AddSeconds(20);
            while (true)
            {
                lock (this)
                {
                    // The matching notes are copied under the lock, so the returned list does not
                    // grow as later callbacks arrive. It keeps arrival order and can include notes
                    // that came after the wanted status.
                    List<long[]> notes = Notes.Where(n => n[0] == transid).ToList();
                    // n[1] is the status widened to long, cast back to the enum so it can be
                    // compared with the requested statuses.
                    if (notes.Exists(n => statuses.Contains((ITransactionStatus)n[1])))
                        return notes;
                }
                // The lookup runs before this check, so a status that is already recorded is
                // returned even after the deadline has passed.
                Assert.True(DateTime.Now < end, "no " + string.Join("/", statuses) + " for transaction " + transid);
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Abort tears the channel down at once instead of closing it gracefully.
        /// </summary>
        public void Dispose()
        {
            ((ICommunicationObject)Service).Abort();
        }
    }

    [Collection("Service")]
    public class FileExplorerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder under the
        /// temp path.
        /// </summary>
        readonly string dir_ = Path.Combine(Path.GetTempPath(), "FileExplorerTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This is the presence id of the signed-in desktop, passed as the companion id to the
        /// explorer calls.
        /// </summary>
        readonly string me_;
        readonly ExplorerClient client_ = new ExplorerClient();

        /// <summary>
        /// Signs in as the desktop client does, then leaves: this computer's files are served by the service itself.
        /// </summary>
        public FileExplorerTests()
        {
            Directory.CreateDirectory(dir_);
            using (TestClient desktop = new TestClient())
            {
                // The service needs a signed-in user before it will serve this computer's files to
                // the explorer calls.
                Assert.Equal(ILoginStatus.LOGINERR_SUCCESS, desktop.Service.Login("erin", "token", "refresh"));
                // The presence callback can arrive after Login returns, so the constructor waits
                // for it.
                desktop.WaitFor(() => desktop.Presences.Exists(p => p.StartsWith("erin/")));
                // Presence strings are built as "uniqueid devicename state version", so the first
                // space-separated token is the unique id.
                me_ = desktop.Presences.Find(p => p.StartsWith("erin/")).Split(' ')[0];
            }
        }

        public void Dispose()
        {
            client_.Dispose();
            // The delete is recursive, so it also removes any files and folders a test created in
            // it.
            Directory.Delete(dir_, true);
        }

        string MakeFile(string name, int size)
        {
            string path = Path.Combine(dir_, name);
            byte[] data = new byte[size];
            // Seeding Random with the size makes a file's contents depend only on its size.
            new Random(size).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void ListsAFolderByPagesInOrder()
        {
            MakeFile("c.txt", 30);
            MakeFile("a.txt", 10);
            MakeFile("b.txt", 20);
            Directory.CreateDirectory(Path.Combine(dir_, "sub"));
            uint total;
            List<IFolderEntry> page;
            // With a descending sort by size, c.txt (30) sits at index 0. Asking for offset 1 and
            // count 2 gives b.txt (20) and a.txt (10). The total still counts all four entries,
            // including the folder.
            Assert.Equal(0, client_.Service.GetFolderEntries(me_, IFileType.FILETYPE_ALL, IOrderBy.ORDERBY_SIZE, false, 1, 2, dir_, out total, out page));
            Assert.Equal(4u, total);
            Assert.Equal(new[] { "b.txt", "a.txt" }, page.Select(e => e.FileName));
            Assert.Equal(new long[] { 20, 10 }, page.Select(e => e.FileSize));
            // The folder filter leaves only "sub" in the listing.
            Assert.Equal(0, client_.Service.GetFolderEntries(me_, IFileType.FILETYPE_FOLDER, IOrderBy.ORDERBY_FOLDER, true, 0, 10, dir_, out total, out page));
            Assert.Equal(IFileType.FILETYPE_FOLDER, page.Single().FileType);
            // The call returns an int, so the enum is cast before comparing. A folder that does
            // not exist yields PATH_INVALID.
            Assert.Equal((int)FileExploreErrorStatus.FILEEXPLORE_ERR_PATH_INVALID,
                client_.Service.GetFolderEntries(me_, IFileType.FILETYPE_ALL, IOrderBy.ORDERBY_NAME, true, 0, 10, Path.Combine(dir_, "none"), out total, out page));
        }

        [Fact]
        public void ListingAndFileInfoGiveAFileTheSameDate()
        {
            string file = MakeFile("dated.txt", 1);
            // A fixed local time gives both calls the same known timestamp to report.
            File.SetLastWriteTime(file, new DateTime(2015, 9, 28, 6, 22, 13));
            uint total;
            List<IFolderEntry> entries;
            IFileInfoRecord info;
            Assert.Equal(0, client_.Service.GetFolderEntries(me_, IFileType.FILETYPE_ALL, IOrderBy.ORDERBY_NAME, true, 0, 10, dir_, out total, out entries));
            Assert.Equal(0, client_.Service.GetFileInfo(me_, file, out info));
            // The listing's date is expected to be local time, to match the local string
            // GetFileInfo returns.
            Assert.Equal(DateTimeKind.Local, entries.Single().ModifiedDate.Kind);
            // Compared as the desktop client compares them before it opens its copy of the file.
            Assert.Equal(entries.Single().ModifiedDate.ToString("G"), DateTime.Parse(info.ModifiedDateTime).ToString("G"));
        }

        [Fact]
        public void SearchFindsFilesBelowTheFolder()
        {
            MakeFile("report1.txt", 1);
            MakeFile("notes.txt", 1);
            Directory.CreateDirectory(Path.Combine(dir_, "sub"));
            MakeFile(Path.Combine("sub", "report2.txt"), 1);
            uint total;
            List<IFolderEntry> found;
            // "report" matches file names in dir_ and in its subfolder, so the total is 2.
            Assert.Equal(0, client_.Service.Search(me_, IFileType.FILETYPE_ALL, 0, 10, "report", dir_, out total, out found));
            Assert.Equal(2u, total);
            // The results are sorted before comparing, because the test does not check the order
            // of search results.
            Assert.Equal(new[] { "report1.txt", "report2.txt" }, found.Select(e => e.FileName).OrderBy(n => n));
            // When the folder argument is empty, Search looks in the folders listed in this file.
            // Each line is "name|path".
            AetherFileExplorerImpl.ExposedFoldersFile = Path.Combine(dir_, "exposed.txt");
            // Only "sub" is exposed, so report1.txt in dir_ is no longer found.
            File.WriteAllText(AetherFileExplorerImpl.ExposedFoldersFile, "Sub|" + Path.Combine(dir_, "sub"));
            Assert.Equal(0, client_.Service.Search(me_, IFileType.FILETYPE_ALL, 0, 10, "report", "", out total, out found));
            Assert.Equal("report2.txt", found.Single().FileName);
        }

        [Fact]
        public void RenamesMovesCopiesDeletesAndCreatesFolders()
        {
            IAetherFileExplorerInterface service = client_.Service;
            string file = MakeFile("one.txt", 5);
            Assert.Equal(0, service.CreateFolder(me_, dir_, "box"));
            // Creating the same folder a second time returns DIRECTORY_EXIST instead of
            // succeeding.
            Assert.Equal((int)FileExploreErrorStatus.FILEEXPLORE_ERR_DIRECTORY_EXIST, service.CreateFolder(me_, dir_, "box"));
            string box = Path.Combine(dir_, "box");
            // RenameFile takes only the new name, and the file stays in its folder.
            Assert.Equal(0, service.RenameFile(me_, file, "two.txt"));
            string two = Path.Combine(dir_, "two.txt");
            Assert.True(File.Exists(two) && !File.Exists(file));
            // Copying to a folder puts the file inside it under the same name. Here the same
            // companion is both source and target.
            Assert.Equal(0, service.CopyFile(me_, two, me_, box));
            Assert.Equal(File.ReadAllBytes(two), File.ReadAllBytes(Path.Combine(box, "two.txt")));
            Assert.Equal(0, service.DeleteFile(me_, two));
            Assert.False(File.Exists(two));
            Directory.CreateDirectory(Path.Combine(dir_, "sub"));
            // MoveFile moves the whole box folder, with its contents, into sub.
            Assert.Equal(0, service.MoveFile(me_, box, me_, Path.Combine(dir_, "sub")));
            Assert.True(File.Exists(Path.Combine(dir_, "sub", "box", "two.txt")));
            IFileInfoRecord info;
            Assert.Equal(0, service.GetFileInfo(me_, Path.Combine(dir_, "sub", "box", "two.txt"), out info));
            Assert.Equal(5u, info.FileSize);
        }

        [Fact]
        public void DownloadReportsProgressAndEndsWithTheWholeFile()
        {
            // At one million bytes, the test expects at least one progress report before
            // completion.
            string source = MakeFile("big.bin", 1000000);
            // The "down" folder does not exist yet, so the download must create it for the final
            // read to succeed.
            string target = Path.Combine(dir_, "down", "big.bin");
            int transid;
            Assert.Equal(0, client_.Service.DownloadFile(me_, source, target, false, out transid));
            List<long[]> notes = client_.WaitFor(transid, ITransactionStatus.TRANSACTION_COMPLETED);
            // At least one INPROGRESS note must report a byte count strictly between 0 and the
            // total.
            Assert.Contains(notes, n => n[1] == (int)ITransactionStatus.TRANSACTION_INPROGRESS && n[2] > 0 && n[2] < 1000000);
            // The final note must be the completion, with bytes transferred equal to the total.
            Assert.Equal(new long[] { transid, (int)ITransactionStatus.TRANSACTION_COMPLETED, 1000000, 1000000 }, notes.Last());
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
        }

        [Fact]
        public void TransfersOfBothContractsTakeIdsFromOneSequence()
        {
            string source = MakeFile("one.txt", 10);
            using (TestClient desktop = new TestClient())
            {
                int first, second, third;
                // The Dropbox account "7" must be signed in before the upload below can get an id.
                Assert.Equal(ILoginStatus.LOGINERR_SUCCESS, desktop.Service.DropboxLogin("7", "token", "bearer"));
                Assert.Equal(0, client_.Service.DownloadFile(me_, source, Path.Combine(dir_, "two.txt"), false, out first));
                Assert.Equal(0, desktop.Service.DropboxUploadFile("7", source, "/", out second));
                Assert.Equal(0, client_.Service.DownloadFile(me_, source, Path.Combine(dir_, "three.txt"), false, out third));
                client_.WaitFor(first, ITransactionStatus.TRANSACTION_COMPLETED);
                client_.WaitFor(third, ITransactionStatus.TRANSACTION_COMPLETED);
                // The ids come from one counter shared by both contracts, so the Dropbox upload
                // falls between the two downloads: first, first+1, first+2.
                Assert.Equal(new[] { first + 1, first + 2 }, new[] { second, third });
            }
        }

        /// <summary>
        /// Starts downloads of ever larger (sparse) files until one is suspended before its end.
        /// </summary>
        int StartSuspended(string source, string target)
        {
            // Sizes go 16,000,000, 64,000,000, 256,000,000, then 1,024,000,000. After that last
            // try the assertion at the end of the loop fails, so there are at most four attempts.
            for (long size = 16000000; ; size *= 4)
            {
                // FileMode.Create truncates the file from the previous attempt.
                using (FileStream stream = new FileStream(source, FileMode.Create))
                {
                    // A new Guid in the first 16 bytes makes every attempt's content different.
                    // SetLength fills the rest with zeros.
                    stream.Write(Guid.NewGuid().ToByteArray(), 0, 16);
                    stream.SetLength(size);
                }
                int transid;
                Assert.Equal(0, client_.Service.DownloadFile(me_, source, target, false, out transid));
                // A suspend that arrives while the last chunk is written finds the download complete.
                if (client_.Service.SuspendTransaction(me_, transid) == 0
                    && client_.WaitFor(transid, ITransactionStatus.TRANSACTION_SUSPENDED, ITransactionStatus.TRANSACTION_COMPLETED).Exists(n => n[1] == (int)ITransactionStatus.TRANSACTION_SUSPENDED))
                {
                    long[] suspended = client_.WaitFor(transid, ITransactionStatus.TRANSACTION_SUSPENDED).Last();
                    // The suspended note must show fewer bytes transferred than the total, which
                    // proves the download stopped short of the end.
                    Assert.True(suspended[2] < suspended[3]);
                    return transid;
                }
                Assert.True(size < 1000000000, "every download ended before it was suspended");
            }
        }

        static string Md5(string path)
        {
            // The files are hashed as streams, so multi-hundred-megabyte files are never loaded
            // whole. The hash is base64 text so it can be compared as a string.
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
                return Convert.ToBase64String(md5.ComputeHash(stream));
        }

        [Fact]
        public void SuspendedDownloadResumesToTheEnd()
        {
            string source = Path.Combine(dir_, "big.bin");
            string target = Path.Combine(dir_, "copy.bin");
            int transid = StartSuspended(source, target);
            Assert.Equal(0, client_.Service.ResumeTransaction(me_, transid));
            List<long[]> notes = client_.WaitFor(transid, ITransactionStatus.TRANSACTION_COMPLETED);
            // A RESUMED note must come before the completion.
            Assert.Contains(notes, n => n[1] == (int)ITransactionStatus.TRANSACTION_RESUMED);
            // Equal hashes show that the resumed download continued from the right offset.
            Assert.Equal(Md5(source), Md5(target));
        }

        [Fact]
        public void CancelledDownloadRemovesThePartialFile()
        {
            string target = Path.Combine(dir_, "copy.bin");
            int transid = StartSuspended(Path.Combine(dir_, "big.bin"), target);
            // While the download is suspended, the partial target file is still on disk.
            Assert.True(File.Exists(target));
            Assert.Equal(0, client_.Service.DeleteTransaction(me_, transid));
            client_.WaitFor(transid, ITransactionStatus.TRANSACTION_CANCELLED);
            Assert.False(File.Exists(target));
            // After the cancel, the transaction is gone, so resuming it returns
            // FILERECORD_NOTFOUND.
            Assert.Equal((int)FileExploreErrorStatus.FILEEXPLORE_ERR_FILERECORD_NOTFOUND, client_.Service.ResumeTransaction(me_, transid));
        }

        [Fact]
        public void SharedToCloudBinIsListedWithItsLinkUntilUnshared()
        {
            ISharedFileRequest request = new ISharedFileRequest();
            // The key is the user name, a '$', then this computer's presence id.
            request.CompanionKey = "erin$" + me_;
            request.Path = MakeFile("shared.txt", 100);
            request.FileSize = 100;
            // OnCloud makes sharing a transfer that is tracked by transid, so the test waits for
            // it to complete.
            request.OnCloud = true;
            ISharedLinkRecord link;
            int transid;
            Assert.Equal(0, client_.Service.Share(request, out link, out transid));
            client_.WaitFor(transid, ITransactionStatus.TRANSACTION_COMPLETED);
            uint total, offset;
            List<IFileRecord> shares;
            Assert.Equal(0, client_.Service.GetSharesList(0, 100, IOrderBy.ORDERBY_NAME, true, out total, out offset, out shares));
            // The share is found by its path among the first 100 records in the list.
            IFileRecord shared = shares.Single(r => r.Path == request.Path);
            Assert.True(shared.OnCloud);
            Assert.Equal(link.Url, shared.Url);
            string copy = Path.Combine(dir_, "linked.txt");
            // The file is fetched through the share record's link and must match the source byte
            // for byte.
            Assert.Equal(0, client_.Service.DownloadLinkedFile(shared, copy, out transid));
            client_.WaitFor(transid, ITransactionStatus.TRANSACTION_COMPLETED);
            Assert.Equal(File.ReadAllBytes(request.Path), File.ReadAllBytes(copy));
            Assert.Equal(0, client_.Service.Unshare(request));
            Assert.Equal(0, client_.Service.GetSharesList(0, 100, IOrderBy.ORDERBY_NAME, true, out total, out offset, out shares));
            Assert.DoesNotContain(shares, r => r.Path == request.Path);
            // A second Unshare finds no record and returns FILERECORD_NOTFOUND.
            Assert.Equal((int)FileExploreErrorStatus.FILEEXPLORE_ERR_FILERECORD_NOTFOUND, client_.Service.Unshare(request));
        }

        [Fact]
        public void AnotherComputerOrThisOneSignedOutIsOffline()
        {
            uint total;
            List<IFolderEntry> entries;
            int transid;
            // No presence "erin/elsewhere" was ever reported, so that companion counts as offline.
            Assert.Equal((int)FileExploreErrorStatus.FILEEXPLORE_ERR_COMPANION_OFFLINE,
                client_.Service.GetFolderEntries("erin/elsewhere", IFileType.FILETYPE_ALL, IOrderBy.ORDERBY_NAME, true, 0, 10, dir_, out total, out entries));
            Assert.Equal((int)FileExploreErrorStatus.FILEEXPLORE_ERR_COMPANION_OFFLINE,
                client_.Service.DownloadFile("erin/elsewhere", MakeFile("x.txt", 1), Path.Combine(dir_, "y.txt"), false, out transid));
            using (TestClient desktop = new TestClient())
                Assert.True(desktop.Service.Logout());
            Assert.Equal((int)FileExploreErrorStatus.FILEEXPLORE_ERR_COMPANION_OFFLINE,
                client_.Service.GetFolderEntries(me_, IFileType.FILETYPE_ALL, IOrderBy.ORDERBY_NAME, true, 0, 10, dir_, out total, out entries));
        }
    }
}
