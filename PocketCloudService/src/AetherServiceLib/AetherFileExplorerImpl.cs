/*
 * Serves the file-explorer contract for this computer. Browsing, searching and changing files go
 * through AetherHelperLib, and copies run as chunked transfers on background threads that report
 * to the calling client's callback. Shared files are kept as CloudShares records, and their links
 * are built from the Xacto base URL. Nearly every companion-facing call first passes
 * CheckCompanion, so only this computer's id gets past it. A transfer is registered in transfers_
 * before its thread starts, found there by suspend, resume and cancel calls, and removed when the
 * thread ends. Icon indexes handed out in listings are positions in icon_paths_ that GetIcon turns
 * back into paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using AetherCloud;
using AetherHelperLib;
using AetherManagedWrapper;

namespace AetherServiceLib
{
    /// <summary>
    /// The file explorer of the service: this computer's files through AetherHelperLib, transfers
    /// in chunks on their own threads, CloudBin and shared links through the cloud.
    /// </summary>
    public class AetherFileExplorerImpl : IAetherFileExplorerInterface
    {
        /// <summary>
        /// The status every method returns on success as an int; each step is compared with it, and
        /// the first non-success code is returned unchanged.
        /// </summary>
        const int SUCCESS = (int)FileExploreErrorStatus.FILEEXPLORE_ERR_SUCCESS;

        /// <summary>
        /// One copy job: each source file goes to its destination file, chunk by chunk.
        /// </summary>
        class Transfer
        {
            /// <summary>
            /// Comes from NextTransactionId; it is both the key in transfers_ and the id sent with
            /// each notification.
            /// </summary>
            public int Id;
            /// <summary>
            /// The target path sent with every notification; for a folder transfer it is the target
            /// root, not the file being copied.
            /// </summary>
            public string ActualPath;
            /// <summary>
            /// Sources and Targets are parallel lists: Targets[i] receives the bytes of Sources[i].
            /// </summary>
            public List<string> Sources = new List<string>();
            public List<string> Targets = new List<string>();
            /// <summary>
            /// Folders to make before any file is copied: for a folder transfer the target and each
            /// subfolder, for a file its parent folder.
            /// </summary>
            public List<string> Folders = new List<string>();
            /// <summary>
            /// Only the folders Run actually created, so RemovePartial deletes these and leaves
            /// folders that already existed.
            /// </summary>
            public List<string> Created = new List<string>();
            /// <summary>
            /// Total is the summed source size taken at start; Done counts bytes written so far,
            /// across all files.
            /// </summary>
            public long Total;
            public long Done;
            /// <summary>
            /// Both flags are set by SetTransferState under the transfer's own monitor, which the
            /// copying thread waits on.
            /// </summary>
            public bool Suspended;
            public bool Cancelled;
            /// <summary>
            /// When set, the record is added to CloudShares only after every file has been copied.
            /// </summary>
            public SharedFile Record;
            /// <summary>
            /// Taken from OperationContext at start, since the copying thread runs outside any
            /// service call.
            /// </summary>
            public IAetherFileExplorerCallbacks Callback;
        }

        /// <summary>
        /// Guards transfers_, the map from transaction id to a running transfer.
        /// </summary>
        static readonly object lock_ = new object();
        static readonly Dictionary<int, Transfer> transfers_ = new Dictionary<int, Transfer>();
        /// <summary>
        /// icon_paths_ maps index to path and icon_index_ maps path back to index; both are guarded
        /// by locking icon_paths_, and nothing here removes an entry, so a given index keeps
        /// pointing to the same path.
        /// </summary>
        static readonly List<string> icon_paths_ = new List<string>();
        static readonly Dictionary<string, int> icon_index_ = new Dictionary<string, int>();

        /// <summary>
        /// The folders this computer shows at its root, one "name|path" a line; the desktop client
        /// keeps the file, machine-wide so that the service reads it too; tests point it elsewhere.
        /// </summary>
        public static string ExposedFoldersFile = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PocketCloud"), "ExposedFolders.txt");

        /// <summary>
        /// The root of this computer: its exposed folders that exist.
        /// </summary>
        static List<string> ExposedFolders()
        {
            // With no file, the root is empty rather than an error.
            if (!File.Exists(ExposedFoldersFile))
                return new List<string>();
            // Each line keeps what follows its first '|'; a line without one gives IndexOf -1, so
            // the whole line is the path. "Docs|C:\Users\a\Documents" yields C:\Users\a\Documents.
            // Folders that no longer exist are dropped.
            return File.ReadAllLines(ExposedFoldersFile).Select(line => line.Substring(line.IndexOf('|') + 1)).Where(Directory.Exists).ToList();
        }

        static AetherHelper Helper()
        {
            // Fetched from AetherController on each call rather than cached here.
            return AetherController.GetAetherHelper();
        }

        /// <summary>
        /// This computer is served here; every other companion is reached through the cloud, where
        /// only this computer is online.
        /// </summary>
        static int CheckCompanion(string uniqueid)
        {
            string thiscomputer = AetherInterfaceImpl.ThisComputerId();
            // A null or empty id, or any id other than this computer's, gives COMPANION_OFFLINE.
            if (String.IsNullOrEmpty(uniqueid) || uniqueid != thiscomputer)
                return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_COMPANION_OFFLINE;
            return SUCCESS;
        }

        /// <summary>
        /// Maps AetherHelperLib's codes (CompanionErrors: 0 or more is success) onto FileExploreErrorStatus.
        /// </summary>
        static int ToStatus(int code)
        {
            // Any zero or positive helper code is success, whatever its value.
            if (code >= 0)
                return SUCCESS;
            // -108 gets its own status outside the contiguous block below.
            if (code == -108)
                return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_DIRECTORY_EXIST;
            // The block -100 to -107 maps in order onto PATH_INVALID and the seven statuses after
            // it: -103 becomes PATH_INVALID + 3. Anything else is UNKNOWN_ERROR.
            if (code <= -100 && code >= -107)
                return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_PATH_INVALID + (-100 - code);
            return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_UNKNOWN_ERROR;
        }

        static uint IconIndex(string path)
        {
            lock (icon_paths_)
            {
                int index;
                // A path seen for the first time is appended, and its position becomes its index;
                // asking again returns the same number. The first listing of three new files gives
                // 0, 1, 2.
                if (!icon_index_.TryGetValue(path, out index))
                {
                    index = icon_paths_.Count;
                    icon_paths_.Add(path);
                    icon_index_[path] = index;
                }
                return (uint)index;
            }
        }

        static IFolderEntry MakeEntry(string path)
        {
            AetherHelper helper = Helper();
            // Whether the item is a folder decides its type, date source and size; folders report
            // size 0 and get no width, height or duration.
            bool isfolder = Directory.Exists(path);
            IFolderEntry entry = new IFolderEntry();
            entry.FileType = isfolder ? IFileType.FILETYPE_FOLDER : IFileType.FILETYPE_FILE;
            entry.FileName = Path.GetFileName(path);
            entry.FilePath = path;
            entry.ModifiedDate = isfolder ? Directory.GetLastWriteTime(path) : File.GetLastWriteTime(path);
            entry.FileSize = isfolder ? 0 : (long)helper.GetFileSize(path);
            entry.IconIndex = IconIndex(path);
            if (!isfolder)
            {
                entry.Width = helper.GetFileWidth(path);
                entry.Height = helper.GetFileHeight(path);
                entry.Duration = helper.GetFileDuration(path);
            }
            return entry;
        }

        static List<IFolderEntry> Page(List<string> paths, uint offset, uint entries)
        {
            // Skips offset paths and takes up to entries; an offset past the end or entries of 0
            // gives an empty page. Only the page's paths are turned into entries, so the helper's
            // per-file metadata calls run for those alone.
            return paths.Skip((int)offset).Take((int)entries).Select(MakeEntry).ToList();
        }

        public int GetFileInfo(String uniqueid, String filepath, out IFileInfoRecord fileinfo)
        {
            // The record stays null on any error.
            fileinfo = null;
            int err = CheckCompanion(uniqueid);
            if (err != SUCCESS)
                return err;
            AetherHelper helper = Helper();
            // Existence is checked through the helper; a missing path returns PATH_INVALID before
            // anything is read.
            if (!helper.CheckFileExist(filepath))
                return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_PATH_INVALID;
            bool isfolder = Directory.Exists(filepath);
            fileinfo = new IFileInfoRecord();
            fileinfo.FileType = isfolder ? IFileType.FILETYPE_FOLDER : IFileType.FILETYPE_FILE;
            fileinfo.FileName = Path.GetFileName(filepath);
            fileinfo.FilePath = filepath;
            fileinfo.FileSize = isfolder ? 0 : (UInt32)helper.GetFileSize(filepath);
            // The local time in full, as GetFolderEntries gives ModifiedDate: the desktop client compares the two.
            fileinfo.ModifiedDateTime = (isfolder ? Directory.GetLastWriteTime(filepath) : File.GetLastWriteTime(filepath)).ToString("o");
            // Folders carry an empty hash; files are hashed by the helper on every call.
            fileinfo.Md5Hash = isfolder ? "" : helper.GetFileMD5(filepath);
            return SUCCESS;
        }

        public int GetFolderEntries(String uniqueid, IFileType filetype, IOrderBy orderby, bool asc, uint offset, uint entries, String folder_path, out uint totalCount, out List<IFolderEntry> results)
        {
            // On any error the caller gets a count of 0 and an empty list, not null.
            totalCount = 0;
            results = new List<IFolderEntry>();
            int err = CheckCompanion(uniqueid);
            if (err != SUCCESS)
                return err;
            List<string> paths = new List<string>();
            // A null or empty folder path means the root of this computer.
            if (String.IsNullOrEmpty(folder_path))
            {
                // The root of this computer: its exposed folders.
                paths = ExposedFolders();
            }
            else
            {
                // The file type and order are cast to the helper's enums by numeric value.
                err = ToStatus(Helper().GetFolderEntries(folder_path, (AetherHelperLib.AetherHelperFileType)filetype, (AetherHelperLib.AetherHelperOrderBy)orderby, asc, ref paths));
                if (err != SUCCESS)
                    return err;
            }
            // totalCount counts every matching path, while results holds only the requested page.
            totalCount = (uint)paths.Count;
            results = Page(paths, offset, entries);
            return SUCCESS;
        }

        public int GetIcon(String uniqueid, int index, int width, int height, out Byte[] icon)
        {
            icon = null;
            int err = CheckCompanion(uniqueid);
            if (err != SUCCESS)
                return err;
            string path;
            // The lock covers only the index lookup; the slower helper call runs outside it.
            lock (icon_paths_)
            {
                // An index never handed out by IconIndex returns PARAMETER_INVALID.
                if (index < 0 || index >= icon_paths_.Count)
                    return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_PARAMETER_INVALID;
                path = icon_paths_[index];
            }
            bool isthumbnail = false;
            icon = ToPng(Helper().GetIconThumbnailImage(path, width, height, ref isthumbnail));
            // No image from the helper is reported as PATH_INVALID.
            return icon == null ? (int)FileExploreErrorStatus.FILEEXPLORE_ERR_PATH_INVALID : SUCCESS;
        }

        static byte[] ToPng(Bitmap bitmap)
        {
            // A null bitmap passes through as null, which callers turn into their own error
            // status.
            if (bitmap == null)
                return null;
            // The bitmap is disposed once it has been encoded, so callers must not use it
            // afterwards.
            using (bitmap)
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public int Search(String uniqueid, IFileType filetype, uint offset, uint entries, String pattern, String search_folder, out uint totalCount, out List<IFolderEntry> results)
        {
            totalCount = 0;
            results = new List<IFolderEntry>();
            int err = CheckCompanion(uniqueid);
            if (err != SUCCESS)
                return err;
            List<string> paths = new List<string>();
            // An empty folder is this computer's root: the search goes through its exposed folders.
            err = ToStatus(Helper().Search(pattern, String.IsNullOrEmpty(search_folder) ? ExposedFolders() : new List<string> { search_folder }, ref paths));
            if (err != SUCCESS)
                return err;
            totalCount = (uint)paths.Count;
            results = Page(paths, offset, entries);
            return SUCCESS;
        }

        public int DeleteFile(String uniqueid, String srcpath)
        {
            int err = CheckCompanion(uniqueid);
            return err != SUCCESS ? err : ToStatus(Helper().DeleteFile(srcpath));
        }

        /// <summary>
        /// newname is a name or a whole path; the item stays in its folder.
        /// </summary>
        public int RenameFile(String uniqueid, String srcpath, String newname)
        {
            int err = CheckCompanion(uniqueid);
            if (err != SUCCESS)
                return err;
            string destpath = Path.Combine(Path.GetDirectoryName(srcpath), Path.GetFileName(newname));
            return ToStatus(Helper().RenameFile(srcpath, destpath));
        }

        /// <summary>
        /// destpath is the folder the item moves into.
        /// </summary>
        public int MoveFile(String src_uniqueid, String srcpath, String dest_uniqueid, String destpath)
        {
            // Both source and destination must be this computer.
            int err = CheckCompanion(src_uniqueid);
            if (err == SUCCESS)
                err = CheckCompanion(dest_uniqueid);
            if (err != SUCCESS)
                return err;
            // srcpath C:\a\b.txt with destpath C:\d moves the item to C:\d\b.txt.
            return ToStatus(Helper().MoveToFolder(srcpath, Path.Combine(destpath, Path.GetFileName(srcpath))));
        }

        /// <summary>
        /// destpath is the folder the copy goes into.
        /// </summary>
        public int CopyFile(String src_uniqueid, String srcpath, String dest_uniqueid, String destpath)
        {
            int err = CheckCompanion(src_uniqueid);
            if (err == SUCCESS)
                err = CheckCompanion(dest_uniqueid);
            if (err != SUCCESS)
                return err;
            // The copy keeps the source's name inside destpath, as in MoveFile.
            return ToStatus(Helper().CopyFile(srcpath, Path.Combine(destpath, Path.GetFileName(srcpath))));
        }

        public int CreateFolder(String uniqueid, String basefolder, String foldername)
        {
            int err = CheckCompanion(uniqueid);
            // foldername is joined under basefolder, and the helper's code is mapped by ToStatus.
            return err != SUCCESS ? err : ToStatus(Helper().MakeDirectory(Path.Combine(basefolder, foldername)));
        }

        public int GetSnapShot(String uniqueid, int width, int height, out Byte[] imgbytes)
        {
            imgbytes = null;
            int err = CheckCompanion(uniqueid);
            if (err != SUCCESS)
                return err;
            imgbytes = ToPng(Helper().GetSnapShot(width, height));
            // No snapshot from the helper is reported as UNKNOWN_ERROR.
            return imgbytes == null ? (int)FileExploreErrorStatus.FILEEXPLORE_ERR_UNKNOWN_ERROR : SUCCESS;
        }

        public bool IsFileExplorerRunning()
        {
            // Always true, since the service itself answers.
            return true;
        }

        //--------------------------------------
        // Transfers
        //--------------------------------------

        /// <summary>
        /// Starts copying source (a file, or a folder with everything under it) to target on a thread
        /// of its own; progress goes to the calling client's NotifyTransaction, at most every 200 ms.
        /// </summary>
        static int StartTransfer(string source, string target, bool isfolder, SharedFile record, out int transid)
        {
            // transid stays 0 whenever no transfer is started.
            transid = 0;
            AetherHelper helper = Helper();
            // A folder transfer needs an existing directory and a file transfer an existing file;
            // otherwise PATH_INVALID and nothing is registered.
            if (isfolder ? !helper.IsDirectoryExists(source) : !helper.CheckFileExist(source))
                return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_PATH_INVALID;
            Transfer transfer = new Transfer();
            transfer.ActualPath = target;
            transfer.Record = record;
            // Needs a current service call to take the callback channel from, so it works only
            // while serving a client request.
            transfer.Callback = OperationContext.Current.GetCallbackChannel<IAetherFileExplorerCallbacks>();
            if (isfolder)
            {
                transfer.Folders.Add(target);
                // Each subfolder keeps its path relative to source: source C:\src with subfolder
                // C:\src\a\b under target D:\t gives D:\t\a\b.
                foreach (string folder in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                    transfer.Folders.Add(target + folder.Substring(source.Length));
                foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    transfer.Sources.Add(file);
                    transfer.Targets.Add(target + file.Substring(source.Length));
                }
            }
            else
            {
                // Only the parent folder is listed, so Run creates it if it is missing.
                transfer.Folders.Add(Path.GetDirectoryName(target));
                transfer.Sources.Add(source);
                transfer.Targets.Add(target);
            }
            // Total is fixed here from the sizes at start; files that grow during the copy can
            // push Done past it.
            foreach (string file in transfer.Sources)
                transfer.Total += (long)helper.GetFileSize(file);
            lock (lock_)
            {
                // The id is assigned and registered under the lock before the thread starts, so a
                // suspend or cancel sent right after this returns finds it.
                transfer.Id = transid = AetherInterfaceImpl.NextTransactionId();
                transfers_[transid] = transfer;
            }
            // A background thread, so a running copy does not keep the process alive.
            new Thread(() => Run(transfer)) { IsBackground = true }.Start();
            return SUCCESS;
        }

        static void Notify(Transfer transfer, ITransactionStatus status, long bitrate)
        {
            try
            {
                // A failed callback, such as a client that went away, is only logged, so the copy
                // carries on regardless.
                transfer.Callback.NotifyTransaction(transfer.Id, (int)status, transfer.Done, transfer.Total, bitrate, transfer.ActualPath);
            }
            catch (Exception ex)
            {
                AetherInterfaceImpl.LogMessage("[Transfer] NotifyTransaction " + transfer.Id + " failed: " + ex.Message);
            }
        }

        static void Run(Transfer transfer)
        {
            // The final status stays COMPLETED unless an exception ends the copy.
            ITransactionStatus status = ITransactionStatus.TRANSACTION_COMPLETED;
            DateTime start = DateTime.UtcNow;
            DateTime notified = DateTime.MinValue;
            // The chunk size comes from the DownloadChunkSize setting, 64 KiB when unset.
            byte[] chunk = new byte[new PocketCloudCommonCode.AppConfiguration().ReadSettingsInteger("DownloadChunkSize", 64 * 1024)];
            try
            {
                foreach (string folder in transfer.Folders)
                {
                    // Folders are created before any file, and only those that were missing are
                    // recorded for removal.
                    if (!Directory.Exists(folder))
                        transfer.Created.Add(Directory.CreateDirectory(folder).FullName);
                }
                for (int i = 0; i < transfer.Sources.Count; i++)
                {
                    // FileMode.Create truncates a target that already exists.
                    using (FileStream output = new FileStream(transfer.Targets[i], FileMode.Create, FileAccess.Write))
                    {
                        long offset = 0;
                        while (true)
                        {
                            // Checked before every chunk: a suspension blocks here, and a
                            // cancellation throws, which the catch below turns into CANCELLED.
                            if (WaitWhileSuspended(transfer))
                                throw new OperationCanceledException();
                            // Reads up to one chunk at offset; a negative result is an error code
                            // and 0 is the end of the file.
                            int read = Helper().ReadFile(transfer.Sources[i], ref chunk, offset, chunk.Length);
                            if (read < 0)
                                throw new IOException("read of " + transfer.Sources[i] + " failed: " + read);
                            if (read == 0)
                                break;
                            output.Write(chunk, 0, read);
                            offset += read;
                            transfer.Done += read;
                            // notified starts at MinValue, so the first chunk reports at once, and
                            // after that at most every 200 ms.
                            if ((DateTime.UtcNow - notified).TotalMilliseconds >= 200)
                            {
                                notified = DateTime.UtcNow;
                                // Average bits per second since start: 1,000,000 bytes after 2 s
                                // gives 4,000,000. The 0.001 s floor keeps the division finite.
                                Notify(transfer, ITransactionStatus.TRANSACTION_INPROGRESS, (long)(transfer.Done * 8 / Math.Max((notified - start).TotalSeconds, 0.001)));
                            }
                        }
                    }
                }
                // Reached only after every file was copied, so a CloudBin record appears only for
                // a complete copy.
                if (transfer.Record != null)
                    CloudShares.Add(transfer.Record);
            }
            catch (Exception ex)
            {
                // Any exception counts; the Cancelled flag alone decides between CANCELLED and
                // FAILED.
                status = transfer.Cancelled ? ITransactionStatus.TRANSACTION_CANCELLED : ITransactionStatus.TRANSACTION_FAILED;
                AetherInterfaceImpl.LogMessage("[Transfer] " + transfer.Id + " ended: " + status + " " + ex.Message);
                // A failed or cancelled transfer removes what it wrote.
                RemovePartial(transfer);
            }
            lock (lock_)
            {
                // The transfer leaves the table before the final notice, so later suspend, resume
                // or cancel calls get FILERECORD_NOTFOUND.
                transfers_.Remove(transfer.Id);
            }
            // The last notification carries the final status with a bitrate of 0.
            Notify(transfer, status, 0);
        }

        /// <summary>
        /// Holds the transfer while it is suspended; true when it was cancelled.
        /// </summary>
        static bool WaitWhileSuspended(Transfer transfer)
        {
            // The flags are first read without the lock; the loop below rechecks them under it.
            if (transfer.Suspended && !transfer.Cancelled)
            {
                // The client hears SUSPENDED before the thread blocks.
                Notify(transfer, ITransactionStatus.TRANSACTION_SUSPENDED, 0);
                lock (transfer)
                {
                    // The loop guards against waking without a state change; it ends when
                    // SetTransferState clears Suspended or sets Cancelled and pulses.
                    while (transfer.Suspended && !transfer.Cancelled)
                        Monitor.Wait(transfer);
                }
                // RESUMED is sent only when the transfer goes on; a cancel while suspended sends
                // nothing here.
                if (!transfer.Cancelled)
                    Notify(transfer, ITransactionStatus.TRANSACTION_RESUMED, 0);
            }
            // Also true for a transfer that was never suspended, so cancelling a running copy is
            // noticed at its next chunk.
            return transfer.Cancelled;
        }

        /// <summary>
        /// Deletes what the transfer wrote: its files, then the folders it made.
        /// </summary>
        static void RemovePartial(Transfer transfer)
        {
            try
            {
                // Files go first so that the folders below are deleted after them.
                foreach (string file in transfer.Targets)
                {
                    if (File.Exists(file))
                        File.Delete(file);
                }
                foreach (string folder in transfer.Created)
                {
                    // Created folders are deleted recursively, with whatever they hold.
                    if (Directory.Exists(folder))
                        Directory.Delete(folder, true);
                }
            }
            catch (Exception ex)
            {
                // The first error stops the cleanup and is only logged; the final notification
                // still follows.
                AetherInterfaceImpl.LogMessage("[Transfer] cleanup of " + transfer.Id + " failed: " + ex.Message);
            }
        }

        static int SetTransferState(int transid, bool suspended, bool cancelled)
        {
            Transfer transfer;
            lock (lock_)
            {
                // An unknown or finished id gives FILERECORD_NOTFOUND.
                if (!transfers_.TryGetValue(transid, out transfer))
                    return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_FILERECORD_NOTFOUND;
            }
            lock (transfer)
            {
                // Both flags are set together: suspend is (true, false), resume (false, false),
                // cancel (false, true).
                transfer.Suspended = suspended;
                transfer.Cancelled = cancelled;
                // Wakes the copying thread if it waits in WaitWhileSuspended.
                Monitor.PulseAll(transfer);
            }
            return SUCCESS;
        }

        /// <summary>
        /// Copies remotepath of the companion to localpath on the client's side.
        /// </summary>
        public int DownloadFile(String uniqueid, String remotepath, String localpath, bool isfolder, out int transid)
        {
            transid = 0;
            int err = CheckCompanion(uniqueid);
            // localpath is the whole target path, passed through unchanged.
            return err != SUCCESS ? err : StartTransfer(remotepath, localpath, isfolder, null, out transid);
        }

        /// <summary>
        /// Copies localpath into the companion's folder remotepath.
        /// </summary>
        public int UploadFile(String uniqueid, String localpath, String remotepath, bool isfolder, out int transid)
        {
            transid = 0;
            int err = CheckCompanion(uniqueid);
            // The upload keeps its name inside remotepath: C:\x\f.txt into D:\in goes to
            // D:\in\f.txt.
            return err != SUCCESS ? err : StartTransfer(localpath, Path.Combine(remotepath, Path.GetFileName(localpath)), isfolder, null, out transid);
        }

        public int SuspendTransaction(String uniqueid, int transid)
        {
            // Goes by transid alone; uniqueid is not checked here.
            return SetTransferState(transid, true, false);
        }

        public int ResumeTransaction(String uniqueid, int transid)
        {
            return SetTransferState(transid, false, false);
        }

        /// <summary>
        /// Cancels the transfer; what it wrote so far is removed.
        /// </summary>
        public int DeleteTransaction(String uniqueid, int transid)
        {
            // Cancels by transid alone; the copying thread then removes the partial output.
            return SetTransferState(transid, false, true);
        }

        /// <summary>
        /// A transfer between two companions or between a companion and CloudBin (type is an
        /// IRemoteOperation); destpath is the destination folder.
        /// </summary>
        public int HandleRemoteOperation(int type, String srcuniqueid, String srcpath, String destuniqueid, String destpath, bool isfolder, out int transid)
        {
            transid = 0;
            string name = Path.GetFileName(srcpath);
            switch ((IRemoteOperation)type)
            {
                case IRemoteOperation.REMOTEOP_DOWNLOAD_FILE:
                case IRemoteOperation.REMOTEOP_UPLOAD_FILE:
                {
                    // Both ends must be this computer.
                    int err = CheckCompanion(srcuniqueid);
                    if (err == SUCCESS)
                        err = CheckCompanion(destuniqueid);
                    // The desktop client names the whole target path (folder and file) here.
                    return err != SUCCESS ? err : StartTransfer(srcpath, destpath, isfolder, null, out transid);
                }
                case IRemoteOperation.REMOTEOP_DOWNLOAD_CLOUD:
                {
                    int err = CheckCompanion(destuniqueid);
                    // The CloudBin record is found by path among the records that are on the
                    // cloud.
                    SharedFile record = CloudShares.List().Find(f => f.OnCloud && f.Path == srcpath);
                    if (err == SUCCESS && record == null)
                        err = (int)FileExploreErrorStatus.FILEEXPLORE_ERR_FILERECORD_NOTFOUND;
                    // Copies the CloudBin file, named after its token folder, to destpath plus the
                    // source's name.
                    return err != SUCCESS ? err : StartTransfer(CloudFile(record), Path.Combine(destpath, name), false, null, out transid);
                }
                case IRemoteOperation.REMOTEOP_UPLOAD_CLOUD:
                {
                    int err = CheckCompanion(srcuniqueid);
                    ISharedLinkRecord link;
                    // Only the transaction id reaches the caller; the link record is dropped.
                    return err != SUCCESS ? err : ShareToCloudBin(srcuniqueid, srcpath, out link, out transid);
                }
            }
            // Any other type gives PARAMETER_INVALID.
            return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_PARAMETER_INVALID;
        }

        public int DeleteRemoteTransaction(int transid)
        {
            return SetTransferState(transid, false, true);
        }

        //--------------------------------------
        // Share related operations
        //--------------------------------------

        static string CloudBinFolder()
        {
            // CloudBin is a folder per user, taken for this computer's user.
            return CloudBin.Folder(AetherInterfaceImpl.ThisUsername());
        }

        /// <summary>
        /// A file in CloudBin lives in the folder named by its token.
        /// </summary>
        static string CloudFile(SharedFile record)
        {
            // With token T, the path C:\a\b.txt is stored as CloudBin\T\b.txt.
            return Path.Combine(Path.Combine(CloudBinFolder(), record.Token), Path.GetFileName(record.Path));
        }

        static string Link(string kind, string token)
        {
            // A null base gives "", and a trailing '/' is trimmed so exactly one slash precedes
            // the kind. The kinds used here are "s" for share pages, "u" for uploads and "d" for
            // direct downloads.
            return (AetherHelper.GetXactoBaseUrl() ?? "").TrimEnd('/') + "/" + kind + "/" + token;
        }

        static ISharedLinkRecord LinkRecord(int code, string message, string token, string uploadurl)
        {
            ISharedLinkRecord link = new ISharedLinkRecord();
            link.Code = code;
            link.Message = message;
            link.Url = Link("s", token);
            link.UploadUrl = uploadurl;
            return link;
        }

        /// <summary>
        /// The companion part of a key "user$companion".
        /// </summary>
        static string Companion(string companionkey)
        {
            // A key without '$' gives IndexOf -1, so the whole key is taken.
            return companionkey.Substring(companionkey.IndexOf('$') + 1);
        }

        static SharedFile NewRecord(ISharedFileRequest request, bool oncloud)
        {
            SharedFile record = new SharedFile();
            record.CompanionKey = request.CompanionKey;
            record.Path = request.Path;
            record.FileDate = request.FileDate;
            record.FileSize = request.FileSize;
            record.FileType = (int)request.FileType;
            record.IconIndex = (uint)request.IconIndex;
            record.OnCloud = oncloud;
            // The token comes from CloudShares.Token on the key and path; it names the CloudBin
            // folder and ends each link.
            record.Token = CloudShares.Token(record.CompanionKey, record.Path);
            return record;
        }

        /// <summary>
        /// Copies a file into CloudBin; the record is kept once the copy completes. Code 0 means the
        /// file is there already and nothing is uploaded.
        /// </summary>
        static int ShareToCloudBin(ISharedFileRequest request, out ISharedLinkRecord sharedlink, out int transid)
        {
            transid = 0;
            SharedFile record = NewRecord(request, true);
            SharedFile existing = CloudShares.Find(record.CompanionKey, record.Path);
            // A record already on the cloud returns code 0 with no transfer, and transid stays 0;
            // a record that is not on the cloud gets a fresh upload.
            if (existing != null && existing.OnCloud)
            {
                sharedlink = LinkRecord(0, "already in CloudBin", existing.Token, "");
                return SUCCESS;
            }
            // Code 1 comes with an upload link built from the new token.
            sharedlink = LinkRecord(1, "uploading to CloudBin", record.Token, Link("u", record.Token));
            // The record goes with the transfer so that Run adds it only after the copy completes.
            return StartTransfer(request.Path, CloudFile(record), false, record, out transid);
        }

        static int ShareToCloudBin(string uniqueid, string path, out ISharedLinkRecord sharedlink, out int transid)
        {
            ISharedFileRequest request = new ISharedFileRequest();
            // The key is built in the form Companion expects, as the user, '$', then the companion
            // id.
            request.CompanionKey = AetherInterfaceImpl.ThisUsername() + "$" + uniqueid;
            request.Path = path;
            request.FileType = IFileType.FILETYPE_FILE;
            request.OnCloud = true;
            // Size and date are filled only for an existing file; for a missing one StartTransfer
            // returns PATH_INVALID.
            if (File.Exists(path))
            {
                request.FileSize = Helper().GetFileSize(path);
                request.FileDate = Helper().GetModifiedDate(path);
            }
            return ShareToCloudBin(request, out sharedlink, out transid);
        }

        public int GetSharesList(uint offset, uint entries, IOrderBy orderby, bool ascending, out uint totalentries, out uint currentoffset, out List<IFileRecord> filelist)
        {
            IEnumerable<SharedFile> files = CloudShares.List();
            switch (orderby)
            {
                case IOrderBy.ORDERBY_SIZE:
                    files = files.OrderBy(f => f.FileSize);
                    break;
                case IOrderBy.ORDERBY_DATE:
                    files = files.OrderBy(f => f.FileDate);
                    break;
                default:
                    // Any order other than size or date sorts by file name, ignoring case.
                    files = files.OrderBy(f => Path.GetFileName(f.Path), StringComparer.OrdinalIgnoreCase);
                    break;
            }
            if (!ascending)
                files = files.Reverse();
            List<SharedFile> all = files.ToList();
            totalentries = (uint)all.Count;
            // The offset is echoed back as given.
            currentoffset = offset;
            filelist = new List<IFileRecord>();
            foreach (SharedFile file in all.Skip((int)offset).Take((int)entries))
            {
                IFileRecord record = new IFileRecord();
                record.CompanionKey = file.CompanionKey;
                record.Path = file.Path;
                record.FileDate = file.FileDate;
                record.FileSize = file.FileSize;
                record.FileType = file.FileType;
                record.IconIndex = file.IconIndex;
                record.OnCloud = file.OnCloud;
                // Each record carries the share-page link for its token.
                record.Url = Link("s", file.Token);
                filelist.Add(record);
            }
            return SUCCESS;
        }

        public int GetLink(ISharedFileRequest request, out ISharedLinkRecord sharedlink)
        {
            sharedlink = null;
            SharedFile record = CloudShares.Find(request.CompanionKey, request.Path);
            // Only an existing record gets a link; its Url is the share page.
            if (record == null)
                return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_FILERECORD_NOTFOUND;
            sharedlink = LinkRecord(0, "shared", record.Token, "");
            return SUCCESS;
        }

        /// <summary>
        /// The link that downloads the shared file itself rather than its page.
        /// </summary>
        public int GetDirectLink(ISharedFileRequest request, out ISharedLinkRecord sharedlink, out int transid)
        {
            transid = 0;
            int err = GetLink(request, out sharedlink);
            if (err == SUCCESS)
                sharedlink.Url = Link("d", CloudShares.Token(request.CompanionKey, request.Path));
            return err;
        }

        public int Unshare(ISharedFileRequest request)
        {
            SharedFile record = CloudShares.Find(request.CompanionKey, request.Path);
            if (record == null)
                return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_FILERECORD_NOTFOUND;
            // A CloudBin copy is deleted with its whole token folder before the record is removed.
            if (record.OnCloud && Directory.Exists(Path.GetDirectoryName(CloudFile(record))))
                Directory.Delete(Path.GetDirectoryName(CloudFile(record)), true);
            CloudShares.Remove(request.CompanionKey, request.Path);
            return SUCCESS;
        }

        /// <summary>
        /// Shares a file of a companion: with OnCloud it is copied into CloudBin, else the link
        /// serves it from its computer.
        /// </summary>
        public int Share(ISharedFileRequest request, out ISharedLinkRecord sharedlink, out int transid)
        {
            sharedlink = null;
            transid = 0;
            // The companion part of the key must be this computer.
            int err = CheckCompanion(Companion(request.CompanionKey));
            if (err != SUCCESS)
                return err;
            if (request.OnCloud)
                return ShareToCloudBin(request, out sharedlink, out transid);
            // A share served from its computer needs the file to exist; the record is kept at
            // once, with no transfer.
            if (!Helper().CheckFileExist(request.Path))
                return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_PATH_INVALID;
            SharedFile record = NewRecord(request, false);
            CloudShares.Add(record);
            sharedlink = LinkRecord(0, "shared", record.Token, "");
            return SUCCESS;
        }

        /// <summary>
        /// Uploads a file of the client's own into CloudBin.
        /// </summary>
        public int ShareFromClient(ISharedFileRequest request, out ISharedLinkRecord sharedlink, out int transid)
        {
            // No companion check: the request goes straight to the CloudBin upload.
            return ShareToCloudBin(request, out sharedlink, out transid);
        }

        /// <summary>
        /// Downloads a shared file to filepath: from CloudBin, or from the computer that shares it.
        /// </summary>
        public int DownloadLinkedFile(IFileRecord request, String filepath, out int transid)
        {
            transid = 0;
            SharedFile record = CloudShares.Find(request.CompanionKey, request.Path);
            if (record == null)
                return (int)FileExploreErrorStatus.FILEEXPLORE_ERR_FILERECORD_NOTFOUND;
            // A CloudBin copy is downloaded without a companion check; otherwise the sharing
            // computer must be this one.
            if (record.OnCloud)
                return StartTransfer(CloudFile(record), filepath, false, null, out transid);
            int err = CheckCompanion(Companion(record.CompanionKey));
            return err != SUCCESS ? err : StartTransfer(record.Path, filepath, false, null, out transid);
        }
    }
}
