/*
 * Implements the two callback contracts that PocketCloudService calls on the desktop. The three
 * Notify methods feed the UI and AetherControlComponent: login status goes to MiscellStuff,
 * presence is queued onto the UI thread, and transfer progress goes to TransactionNotified. Every
 * other member passes the service's request for a local file, print, process or screen operation
 * to an AetherHelper and returns its answer. Only enum types between the service and helper
 * libraries are converted, and thumbnails are filtered. AetherControlComponent.Connect creates one
 * instance for each channel it opens, so each channel has its own helper.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ServiceModel;
using AetherHelperLib;
using AetherServiceLib;

namespace PocketCloudDesktopApp.AetherWork
{
    /// <summary>
    /// What PocketCloudService calls back on the desktop: login, presence and transfer news, and the
    /// file operations it asks of the user's session, which AetherHelperLib does on this computer.
    /// Calls arrive on WCF threads, several at a time; the service may call back while a call of
    /// this client is still waiting for its answer. An exception out of a one-way call would fault
    /// the channel, so those log it instead.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class AetherControlCallbacks : IAetherCallbacks, IAetherFileExplorerCallbacks
    {
        AetherControlComponent m_aetherControlComponent;
        /// <summary>
        /// Each callbacks instance has its own helper. Connect builds two instances, one per
        /// channel, so requests arriving on the two channels never share an AetherHelper object.
        /// </summary>
        AetherHelper m_aetherHelper = new AetherHelper(null);

        public AetherControlCallbacks(AetherControlComponent aetherControlComponent)
        {
            m_aetherControlComponent = aetherControlComponent;
        }

        public void NotifyLogin(ILoginStatus status)
        {
            try
            {
                // The status is written from the WCF thread itself rather than dispatched, unlike
                // NotifyPresence. Whatever MiscellStuff does with the new value therefore runs on
                // that thread.
                MainWindow.TheMainWindow.TalnerelMessage("[NotifyLogin] " + status);
                MainWindow.TheMainWindow.TheMiscellStuff.LoginStatus = status;
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?NotifyLogin] " + ex.Message);
            }
        }

        /// <summary>
        /// The computer list and the windows showing a computer belong to the UI thread.
        /// </summary>
        public void NotifyPresence(string uniqueid, string devicename, IPresenceState state, IApplicationVersion version, IClientOSVersion osversion, bool rdpenabled, bool vncenabled, string rw_capability, string rw_event_type)
        {
            // BeginInvoke queues the work and returns at once, so the service's call does not wait
            // for the UI. The two steps run in this order on the UI thread, and an exception
            // inside them surfaces there, not in this call.
            MainWindow.TheMainWindow.Dispatcher.BeginInvoke((Action)(() =>
            {
                MainWindow.TheMainWindow.AddOrRemoveComputer(uniqueid, devicename, state, version, osversion, rdpenabled, vncenabled, rw_capability, rw_event_type);
                MainWindow.TheMainWindow.MyMainWindowComputer.UpdateComputerList("[NotifyPresence]");
            }));
        }

        public void NotifyTransaction(int transid, int transStatus, long bytesTransfered, long totalBytes, long bitrate, string actualpath)
        {
            try
            {
                // TransactionNotified may only park the notification when no activity has this id
                // yet. bitrate and actualpath are not passed on.
                m_aetherControlComponent.TransactionNotified(transid, transStatus, bytesTransfered, totalBytes);
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?NotifyTransaction] " + ex.Message);
            }
        }

        /// <summary>
        /// The pass-through members have no try/catch. An exception from the helper therefore
        /// becomes the failed answer of this two-way call, while the Notify methods log instead.
        /// </summary>
        public int Search(string pattern, List<string> folders, ref List<string> results)
        {
            return m_aetherHelper.Search(pattern, folders, ref results);
        }

        public int AppendFile(string filename, byte[] data, int datalength)
        {
            return m_aetherHelper.AppendFile(filename, data, datalength);
        }

        public int ReadFile(string filename, ref byte[] data, long offset, int datalength)
        {
            return m_aetherHelper.ReadFile(filename, ref data, offset, datalength);
        }

        public int WriteFile(string filename, byte[] data, int startoffset, int datalength)
        {
            return m_aetherHelper.WriteFile(filename, data, startoffset, datalength);
        }

        public int GetFolderEntries(string foldername, AetherServiceLib.AetherHelperFileType type, AetherServiceLib.AetherHelperOrderBy sortorder, bool ascending, ref List<string> results)
        {
            // The casts convert the service library's enums to the helper library's by numeric
            // value. The two enums must keep the same member values, or the helper receives a
            // different type or order than the one the service asked for.
            return m_aetherHelper.GetFolderEntries(foldername, (AetherHelperLib.AetherHelperFileType)type, (AetherHelperLib.AetherHelperOrderBy)sortorder, ascending, ref results);
        }

        public bool IsFileExists(string path)
        {
            return m_aetherHelper.IsFileExists(path);
        }

        public bool IsDirectoryExists(string path)
        {
            return m_aetherHelper.IsDirectoryExists(path);
        }

        public AetherServiceLib.AetherHelperFileAttribute GetFileAttribute(string filepath)
        {
            // The same numeric cast is applied in reverse, from the helper's attribute enum back
            // to the service's.
            return (AetherServiceLib.AetherHelperFileAttribute)m_aetherHelper.GetFileAttribute(filepath);
        }

        /// <summary>
        /// With thumbnailonly a file without a thumbnail gives no image rather than its icon.
        /// </summary>
        public Bitmap GetIconThumbnailImage(string filepath, int width, int height, bool thumbnailonly, out bool isthumbnail)
        {
            bool thumbnail = false;
            // The helper reports through its ref flag whether the bitmap is a thumbnail. That flag
            // is copied to the out parameter whatever thumbnailonly says.
            Bitmap image = m_aetherHelper.GetIconThumbnailImage(filepath, width, height, ref thumbnail);
            isthumbnail = thumbnail;
            // When thumbnailonly is true and the helper reports no thumbnail, the bitmap it
            // produced is dropped. For example, a file the helper draws as an icon gives null with
            // isthumbnail false.
            if (thumbnailonly && !thumbnail)
            {
                return null;
            }
            return image;
        }

        public ulong GetFileSize(string filepath)
        {
            return m_aetherHelper.GetFileSize(filepath);
        }

        public string GetModifiedDate(string filepath)
        {
            return m_aetherHelper.GetModifiedDate(filepath);
        }

        public int MakeDirectory(string dirname)
        {
            return m_aetherHelper.MakeDirectory(dirname);
        }

        public int CopyFile(string srcfile, string destfile)
        {
            return m_aetherHelper.CopyFile(srcfile, destfile);
        }

        public int MoveToFolder(string srcfile, string destfile)
        {
            return m_aetherHelper.MoveToFolder(srcfile, destfile);
        }

        public int DeleteFile(string filepath)
        {
            return m_aetherHelper.DeleteFile(filepath);
        }

        public bool CheckFileExist(string filepath)
        {
            return m_aetherHelper.CheckFileExist(filepath);
        }

        public string GetFileMD5(string filepath)
        {
            return m_aetherHelper.GetFileMD5(filepath);
        }

        public string GetModifiedDateSince1970(string filepath)
        {
            return m_aetherHelper.GetModifiedDateSince1970(filepath);
        }

        public int RenameFile(string srcfile, string destfile)
        {
            return m_aetherHelper.RenameFile(srcfile, destfile);
        }

        public int GetRecentFiles(ref List<string> results)
        {
            return m_aetherHelper.GetRecentFiles(ref results);
        }

        public int GetFileWidth(string filepath)
        {
            return m_aetherHelper.GetFileWidth(filepath);
        }

        public int GetFileHeight(string filepath)
        {
            return m_aetherHelper.GetFileHeight(filepath);
        }

        public double GetFileDuration(string filepath)
        {
            return m_aetherHelper.GetFileDuration(filepath);
        }

        public int GetActiveWindows(ref string activewindows)
        {
            return m_aetherHelper.GetActiveWindows(ref activewindows);
        }

        public int LaunchProcess(string processname)
        {
            // Both LaunchProcess and LaunchWindow always pass false as the helper's second
            // argument.
            return m_aetherHelper.LaunchProcess(processname, false);
        }

        public Bitmap GetSnapShot(int width, int height)
        {
            return m_aetherHelper.GetSnapShot(width, height);
        }

        public string ZipFile(string sourcefile)
        {
            // Per the helper library's ZipFileOperations contract, the answer is the zip's path or
            // "" on failure. UnzipFile answers 0 or a CompanionErrors code.
            return m_aetherHelper.ZipFile(sourcefile);
        }

        public int UnzipFile(string zipFile, string targetFile)
        {
            return m_aetherHelper.UnzipFile(zipFile, targetFile);
        }

        public int GetPrinterList(ref List<string> results)
        {
            return m_aetherHelper.GetPrinterList(ref results);
        }

        public int PrintFile(string filepath, string printername)
        {
            return m_aetherHelper.PrintFile(filepath, printername);
        }

        public int LaunchWindow(int windowid)
        {
            return m_aetherHelper.LaunchWindow(windowid, false);
        }
    }
}
