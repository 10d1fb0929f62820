/*
 * Routes file, folder, search, window, snapshot, zip and printer requests either to local Windows
 * helpers or to an IAetherCallbacks object, which is fetched through a delegate that the
 * constructor stores in a static field shared by every instance. Most file methods first probe the
 * path with File.Exists or Directory.Exists and ask the callback only when the path is not visible
 * locally. They fall through to the local helper when no delegate is registered, when the delegate
 * yields null, or when the probe or the callback throws. Window methods keep static state:
 * GetCurrentUserActiveWindows fills a handle map through EnumWindows, and LaunchCurrentUserWindow
 * later resolves the ids it handed out, so enumeration must come before launching by id. Snapshot
 * and printer calls prefer the callback whenever one is available.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Drawing;
using AetherServiceLib;
using AetherIconHelper;
using Microsoft.Win32;
using System.Windows.Forms;
using LitJson;

namespace AetherHelperLib
{
	/// <summary>
	/// All window state and the callback delegate are static, so every instance shares them and
	/// instances differ only in having installed the delegate at construction.
	/// </summary>
	public class AetherHelper
	{
        /// <summary>
        /// Holds one enumerated top-level window as reported in the JSON list; window_id is the key
        /// under which its handle is stored in window_map.
        /// </summary>
        public class CurrentUserActiveWindowInfo
        {
            public string window_name;
            public int window_id;
            /// <summary>
            /// Executable path of the owning process, or a path built from the system directory and
            /// process name when the real path can't be read; it stays empty when no process with
            /// the window's process id is found.
            /// </summary>
            public string module_path;

            public CurrentUserActiveWindowInfo(string name, int id,string modulepath)
            {
                window_name = name;
                window_id = id;
                module_path = modulepath;
            }

        }

		#region Platform Invokes

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		protected static extern int GetWindowText(IntPtr hWnd, StringBuilder strText, int maxCount);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		protected static extern int GetWindowTextLength(IntPtr hWnd);

		[DllImport("user32.dll")]
		protected static extern bool EnumWindows(EnumWindowsProc enumProc, IntPtr lParam);

		[DllImport("user32.dll")]
		protected static extern bool IsWindowVisible(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern IntPtr GetWindowThreadProcessId(IntPtr hWnd, out uint ProcessId);

		[DllImport("user32.dll")]
		private static extern IntPtr SetFocus(IntPtr hWnd);

		[DllImport("User32.dll")]
		private static extern bool SetForegroundWindow(IntPtr handle);

		[DllImport("User32.dll")]
		private static extern bool ShowWindow(IntPtr handle, int nCmdShow);

        [DllImport("User32.dll")]
        private static extern bool IsIconic(IntPtr handle);

        [DllImport("user32.dll")]
        public static extern IntPtr SetActiveWindow(IntPtr hWnd);		

		/// <summary>
		/// Signature that EnumWindows calls once per top-level window; returning true keeps the
		/// enumeration going.
		/// </summary>
		protected delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

		#endregion

        /// <summary>
        /// Settings reader shared by the two URL getters, created once when the class is first
        /// used.
        /// </summary>
        private static PocketCloudCommonCode.AppConfiguration appconfig = new PocketCloudCommonCode.AppConfiguration();

		/// <summary>
		/// Static, so the delegate passed to the most recent constructor is used by every instance;
		/// null means all calls run locally.
		/// </summary>
		private static CallbackInterface callbackInterface = null;
		/// <summary>
		/// Invoked afresh on each request, so each call may get a different callback object; it may
		/// hand back null through its out parameter, in which case most methods fall back to the
		/// local implementation.
		/// </summary>
		public delegate void CallbackInterface(out AetherServiceLib.IAetherCallbacks list);
		
		public AetherHelper(CallbackInterface callbackintf)
		{
			// Overwrites any delegate installed by an earlier instance.
			callbackInterface = callbackintf;
		}

        /// <summary>
        /// Both URL getters return whatever ReadSettings yields for their key, with no caching or
        /// validation here.
        /// </summary>
        public static string GetXactoBaseUrl()
        {            
            return appconfig.ReadSettings("PocketCloudWebUrl");
        }

        public static string GetXactoWebUrl()
        {            
            return appconfig.ReadSettings("TalnerelWebUrl");
        }

        /// <summary>
        /// Returns false as soon as one folder is missing locally, which sends Search to the
        /// callback. An empty list gives true, and any exception while checking, including one from
        /// a null list, is swallowed and also gives true, keeping the search local.
        /// </summary>
        private bool IsSearchFoldersAccessible(List<string> folders)
        {
            try
            {
                foreach(string folder in folders)
                    if(Directory.Exists(folder) == false)
                        return false;
            }
            catch { }

            return true;
        }

		#region Windows API
		/// <summary>
		/// Maps each id handed out in the JSON list to its window handle, stored as a boxed IntPtr;
		/// cleared at the start of every enumeration.
		/// </summary>
		private static Hashtable window_map = new Hashtable();
        /// <summary>
        /// Window records collected by EnumTheWindows during the current enumeration, in
        /// EnumWindows order.
        /// </summary>
        private static List<CurrentUserActiveWindowInfo> window_info = new List<CurrentUserActiveWindowInfo>();
		/// <summary>
		/// Next id to hand out. It is not reset when the map is cleared, so ids keep rising across
		/// enumerations and an id from an earlier list no longer resolves; if the first call lists
		/// ids 0 to 4, the next starts at 5.
		/// </summary>
		private static int window_map_index = 0;

		/// <summary>
		/// EnumWindows callback: records visible windows with a non-empty title, skips the Start
		/// and Program Manager windows, and returns true in every case so enumeration covers all
		/// top-level windows.
		/// </summary>
		protected static bool EnumTheWindows(IntPtr hWnd,IntPtr lParam)
		{
			int size = GetWindowTextLength(hWnd);
			// Tests the original length, then grows size by one for the terminating null that
			// GetWindowText counts in maxCount; a 5-character title gives size 6, so all 5
			// characters fit.
			if(size++ > 0 && IsWindowVisible(hWnd))
			{
				StringBuilder sb = new StringBuilder(size);
				GetWindowText(hWnd,sb,size);

                string windowname = sb.ToString();
                // A title can still read back empty if it changed between the length query and the
                // text query, so the string is checked again.
                if (String.IsNullOrEmpty(windowname) || windowname.Equals("Start") || windowname.Equals("Program Manager"))
					return true;

                uint processid = 0;
                GetWindowThreadProcessId(hWnd, out processid);

                string modulename = "";
                // Scans a fresh process snapshot for the window's owner; this runs once for every
                // window that passes the filters.
                System.Diagnostics.Process[] processlist = System.Diagnostics.Process.GetProcesses();
                foreach (System.Diagnostics.Process process in processlist)
                {
                    if (process.Id == processid)
                    {
                        try
                        {
                            // Reading MainModule can throw, for example for processes the caller
                            // can't open, so the catch builds a path from the system directory and
                            // process name instead.
                            modulename = process.MainModule.FileName;
                        }
                        catch (Exception)
                        {
                            modulename = Environment.SystemDirectory + "\\" + process.ProcessName + ".exe";
                        }

                        break;
                    }
                }

                // The id and the handle go in under the same key, so LaunchCurrentUserWindow can
                // map an id from the JSON back to its handle.
                int id = window_map_index++;
                window_map.Add(id, hWnd);
                window_info.Add(new CurrentUserActiveWindowInfo(windowname, id,modulename));
			}
			return true;
		}

		/// <summary>
		/// Accepts either an executable path, which is started and waited on until idle so its main
		/// window handle exists, or a decimal window handle number when no such file exists. Any
		/// failure is swallowed, and the method returns 0 in every case.
		/// </summary>
		private int LaunchCurrentUserProcess(string processname)
		{
			try
			{
                IntPtr windowhandle = IntPtr.Zero;
                if (File.Exists(processname))
                {
                    Process proc = Process.Start(processname);
                    proc.WaitForInputIdle();
                    windowhandle = proc.MainWindowHandle;
                }
                else
                {
                    // int.Parse throws on text that isn't a number, which lands in the catch; for
                    // example, "1311090" becomes a handle with that value.
                    windowhandle = new IntPtr(int.Parse(processname));
                }
                if (IsIconic(windowhandle))
                    ShowWindow(windowhandle, 9); // Restore window if it's minimized 
                SetFocus(windowhandle);
				
			}
			catch { }
			return 0;
		}
		/// <summary>
		/// index must be an id from the latest GetCurrentUserActiveWindows call. An unknown id
		/// makes the Hashtable return null, the unboxing cast to IntPtr throws, and the catch
		/// leaves the result at 0.
		/// </summary>
		public int LaunchCurrentUserWindow(int index)
		{
			try
			{
                IntPtr windowhandle = (IntPtr)window_map[index];
                ShowWindow(windowhandle, 9); // Restore window if it's minimized 
				SetForegroundWindow(windowhandle);
                SetActiveWindow(windowhandle);
			}
			catch(Exception) { }
			return 0;
		}
		#endregion

		/// <summary>
		/// With a delegate installed, the request goes only to the callback and returns 0 if the
		/// delegate yields null. Without a delegate, the local launcher runs only when is_service
		/// is false; otherwise nothing happens and 0 is returned.
		/// </summary>
		public int LaunchWindow(int windowid, bool is_service)
		{
			try
			{
                if (callbackInterface != null)
                {
                    IAetherCallbacks callback = null;
                    callbackInterface(out callback);
                    if (callback != null)
                        return callback.LaunchWindow(windowid);
                }
                else if(is_service == false)
                {
                        return LaunchCurrentUserWindow(windowid);
                }
			}catch { }
			return 0;
		}

		/// <summary>
		/// Same routing as LaunchWindow, with the path or handle string passed through to
		/// LaunchCurrentUserProcess.
		/// </summary>
		public int LaunchProcess(string processname, bool is_service)
		{
			try
			{
                if (callbackInterface != null)
                {
                    IAetherCallbacks callback = null;
                    callbackInterface(out callback);
                    if (callback != null)
                        return callback.LaunchProcess(processname);
                }
                else if(is_service == false)
                {
                        return LaunchCurrentUserProcess(processname); 
                }
			}catch { }
			return 0;
		}

        /// <summary>
        /// Rebuilds the static window state and returns it as a JSON array of objects with Name, Id
        /// and ModulePath properties; the Id values are what LaunchWindow expects. Returns 0 in
        /// every case, and on failure windowlist stays an empty string because it is assigned only
        /// after the whole array is written.
        /// </summary>
        public int GetCurrentUserActiveWindows(ref string windowlist)
        {
            try
            {
                windowlist = "";
                window_info.Clear();
                window_map.Clear();
                // EnumWindows calls EnumTheWindows synchronously for each window, so window_info
                // is complete when it returns.
                EnumWindows(new EnumWindowsProc(EnumTheWindows), IntPtr.Zero);
                StringBuilder sb = new StringBuilder();
                JsonWriter jw = new JsonWriter(sb);

                jw.WriteArrayStart();
                foreach (CurrentUserActiveWindowInfo info in window_info)
                {
                    // A failure while writing one entry is skipped, so the remaining windows are
                    // still written.
                    try
                    {
                        jw.WriteObjectStart();

                        jw.WritePropertyName("Name");
                        jw.Write(info.window_name);

                        jw.WritePropertyName("Id");
                        jw.Write(info.window_id);

                        jw.WritePropertyName("ModulePath");
                        jw.Write(info.module_path);

                        jw.WriteObjectEnd();
                    }
                    catch { }
                }
                jw.WriteArrayEnd();

                windowlist = sb.ToString();
                return 0;
            }
            catch { }

            return 0;
        }

		/// <summary>
		/// Unlike LaunchWindow there is no is_service check: the local enumeration runs whenever no
		/// delegate is installed, and a delegate that yields null gives 0 with windowlist
		/// unchanged.
		/// </summary>
		public int GetActiveWindows(ref string windowlist)
		{
			try
			{
                
                if (callbackInterface != null)
                {
                    IAetherCallbacks callback = null;
                    callbackInterface(out callback);

                    if (callback != null)
                        return callback.GetActiveWindows(ref windowlist);
                }
                else
                {
                        return GetCurrentUserActiveWindows(ref windowlist);
                }
			}catch {}
			return 0;
		}

        /// <summary>
        /// Uses the callback only when some requested folder is missing locally and a callback is
        /// available. In every other case, including a callback failure, WindowsSearchHelper runs
        /// the search locally against the same folders.
        /// </summary>
        public int Search(string pattern,List<string> folders, ref List<string> results)
        {
            if (IsSearchFoldersAccessible(folders) == false)
            {
                try
                {
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.Search(pattern,folders, ref results);
                    }
                }
                catch { }
            }

            WindowsSearchHelper wsh = new WindowsSearchHelper();
            return wsh.PerformSearch(pattern,folders, ref results);
        }

        /// <summary>
        /// Routed to the callback only when the file does not exist locally; an existing file, or
        /// no usable callback, goes to WindowsFileOperations. The same probe-then-fallback shape
        /// repeats in the file methods below, which differ only in the existence check that gates
        /// the callback.
        /// </summary>
        public int AppendFile(string filename,byte[] data,int datalength)
        {
            try
            {
                if (File.Exists(filename) == false)
                {
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.AppendFile(filename, data,datalength);
                    }
                }
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.AppendFile(filename,data,datalength);
        }

        /// <summary>
        /// offset and datalength pass unchanged to whichever side handles the read, and data is
        /// filled through ref.
        /// </summary>
        public int ReadFile(string filename, ref byte[] data, long offset,int datalength)
        {
            try
            {
                if (File.Exists(filename) == false)
                {
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.ReadFile(filename, ref data,offset,datalength);
                    }
                }
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.ReadFile(filename, ref data,offset,datalength);
        }

        /// <summary>
        /// A missing target file is sent to the callback, so a new file is written locally only
        /// when no callback is usable.
        /// </summary>
        public int WriteFile(string filename, byte[] data,int startoffset, int datalength)
        {
            try
            {
                if (File.Exists(filename) == false)
                {
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.WriteFile(filename, data,startoffset,datalength);
                    }
                }
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.WriteFile(filename, data,startoffset,datalength);
        }

        /// <summary>
        /// The enum arguments are converted by numeric cast to the AetherServiceLib enums, so each
        /// pair of enums must keep the same underlying value for every member.
        /// </summary>
        public int GetFolderEntries(string foldername, AetherHelperFileType type, AetherHelperOrderBy sortorder, bool ascending, ref List<string> results)
        {
            try
            {
                if (Directory.Exists(foldername) == false)
                {
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.GetFolderEntries(foldername, (AetherServiceLib.AetherHelperFileType)type, (AetherServiceLib.AetherHelperOrderBy)sortorder, ascending, ref results);
                    }
                }
            }
            catch { }

            FolderEnumeration fe = new FolderEnumeration();
            return fe.GetFolderEntries(foldername, type, sortorder, ascending, ref results);
        }

        /// <summary>
        /// Reverses the usual order: the local check runs first, and the callback is asked only
        /// when the local answer is false; a callback error leaves the local false.
        /// </summary>
        public bool IsFileExists(string path)
        {          
            WindowsFileOperations wfo = new WindowsFileOperations();
            bool result = wfo.IsFileExists(path);            
            try
            {
                if (result == false && callbackInterface != null)
                {                    
                    IAetherCallbacks callback = null;
                    callbackInterface(out callback);
                    if (callback != null)
                        result = callback.IsFileExists(path);                    
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Same local-first order as IsFileExists, applied to directories.
        /// </summary>
        public bool IsDirectoryExists(string path)
        {            
            WindowsFileOperations wfo = new WindowsFileOperations();
            bool result = wfo.IsDirectoryExists(path);            
            try
            {
                if (result == false && callbackInterface != null)
                {                    
                    IAetherCallbacks callback = null;
                    callbackInterface(out callback);
                    if (callback != null)
                        result = callback.IsDirectoryExists(path);                    
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Always answered locally; the callback is never consulted.
        /// </summary>
        public AetherHelperFileAttribute GetFileAttribute(string filepath)
        {
            FolderEnumeration fe = new FolderEnumeration();
            return fe.GetFileAttribute(filepath);
        }

        /// <summary>
        /// isthumbnail is reset first so it holds false on any path that doesn't set it. The
        /// callback receives an extra false argument and reports the thumbnail flag through out.
        /// </summary>
        public Bitmap GetIconThumbnailImage(string filepath, int width, int height,ref bool isthumbnail)
        {
            isthumbnail = false;            
            try
            {
                if (File.Exists(filepath) == false && Directory.Exists(filepath) == false)
                {
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.GetIconThumbnailImage(filepath, width, height,false,out isthumbnail);
                    }
                }
            }
            catch { }

            IconHelper iconhelper = new IconHelper();
            return iconhelper.GetIconOrThumbnail(filepath, width, height, ref isthumbnail);
        }

        /// <summary>
        /// The callback is used only when the path is neither a file nor a directory locally. The
        /// same both-kinds check gates GetModifiedDate, DeleteFile, CheckFileExist, GetFileMD5,
        /// GetModifiedDateSince1970 and the width, height and duration getters below.
        /// </summary>
        public ulong GetFileSize(string filepath)
        {           
            try
            {
                if (File.Exists(filepath) == false && Directory.Exists(filepath) == false)
                {                                    
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.GetFileSize(filepath);
                    }
                }
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.GetFileSize(filepath);
        }

        public string GetModifiedDate(string filepath)
        {
            try
            {
                if (File.Exists(filepath) == false && Directory.Exists(filepath) == false)
                {                   
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.GetModifiedDate(filepath);
                    }
                }
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.GetModifiedDate(filepath);
        }

        /// <summary>
        /// An existing directory returns ERR_DIRECTORY_EXIST without touching either side. A
        /// missing one goes to the callback when one is available; otherwise WindowsFileOperations
        /// creates it.
        /// </summary>
        public int MakeDirectory(string dirname)
        {
            try
            {
                if (Directory.Exists(dirname) == false)
                {                    
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.MakeDirectory(dirname);
                    }
                }
                else
                    return CompanionErrors.ERR_DIRECTORY_EXIST;
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.MakeDirectory(dirname);
        }

        /// <summary>
        /// Delegates when the source is missing locally or the destination's parent folder is; for
        /// example, destfile D:\out\a.txt checks D:\out. Both must be visible for the copy to stay
        /// local.
        /// </summary>
        public int CopyFile(string srcfile, string destfile)
        {
            try
            {
                string destfolder = Path.GetDirectoryName(destfile);
                if ((Directory.Exists(srcfile) == false && File.Exists(srcfile) == false) || Directory.Exists(destfolder) == false)
                {                   
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.CopyFile(srcfile, destfile);
                    }
                }                
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.CopyFile(srcfile, destfile);
        }

        /// <summary>
        /// Sums file sizes under path and returns 0 if the top folder can't be read; max_limit lets
        /// the walk stop early once the limit is passed.
        /// </summary>
        public long GetDirectorySize(string path, long max_limit)
        {
            try
            {
                return GetFolderSize(new DirectoryInfo(path), max_limit);
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Adds this folder's files one by one and returns as soon as the running total exceeds
        /// max_limit. With max_limit 100 and files of 60 and 50 bytes, it returns 110 and skips the
        /// subfolders. The limit is compared only against this folder's own file total, before
        /// subfolder totals are added.
        /// </summary>
        private long GetFolderSize(DirectoryInfo directory, long max_limit)
        {
            long directorySize = 0;

            FileInfo[] fileInfos = directory.GetFiles();

            foreach (FileInfo fileInfo in fileInfos)
            {
                directorySize += fileInfo.Length;                
                if (directorySize > max_limit)
                    return directorySize;
            }

            DirectoryInfo[] subDirectories = directory.GetDirectories();

            foreach (DirectoryInfo subDirectory in subDirectories)
            {
                // An unreadable subfolder is caught here and contributes nothing, so the rest of
                // the tree is still counted.
                try
                {
                    directorySize += GetFolderSize(subDirectory,max_limit);
                }
                catch { }
            }

            return directorySize;
        }

        /// <summary>
        /// Same routing as CopyFile: a missing source or a missing destination parent sends the
        /// move to the callback.
        /// </summary>
        public int MoveToFolder(string srcfile, string destfile)
        {
            try
            {
                string destfolder = Path.GetDirectoryName(destfile);                
                if ((Directory.Exists(srcfile) == false && File.Exists(srcfile) == false) || Directory.Exists(destfolder) == false)
                {                    
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.MoveToFolder(srcfile, destfile); 
                    }
                }                
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.MoveToFolder(srcfile, destfile);
        }

        /// <summary>
        /// Adds an Allow rule giving Authenticated Users Modify rights on the folder.
        /// ContainerInherit and ObjectInherit with NoPropagateInherit extend the rule to the
        /// folder's immediate subfolders and files but not further down. Errors are swallowed, 0 is
        /// returned either way, and the callback is never used.
        /// </summary>
        public int GrantPermission(string srcfile)
        {
            try                                
            {

                DirectoryInfo info = new DirectoryInfo(srcfile);
                DirectorySecurity ds = info.GetAccessControl();
                ds.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                info.SetAccessControl(ds);
            }
            catch { }

            return 0;
        }

        public int DeleteFile(string filepath)
        {
            try
            {
                if ((Directory.Exists(filepath) == false && File.Exists(filepath) == false))
                {
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.DeleteFile(filepath);

                    }
                }
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.DeleteFile(filepath);
        }

        public bool CheckFileExist(string filepath)
        {
            try
            {
                if ((Directory.Exists(filepath) == false && File.Exists(filepath) == false))
                {
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.CheckFileExist(filepath);

                    }
                }
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.CheckFileExist(filepath);
        }

        /// <summary>
        /// The hash string comes back in whatever form the handling side produces; this method only
        /// picks the route.
        /// </summary>
        public string GetFileMD5(string filepath)
        {
            try
            {
                if ((Directory.Exists(filepath) == false && File.Exists(filepath) == false))
                {
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.GetFileMD5(filepath);

                    }
                }
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.GetFileMD5(filepath);
        }

        public string GetModifiedDateSince1970(string filepath)
        {
            try
            {
                if (File.Exists(filepath) == false && Directory.Exists(filepath) == false)
                {
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.GetModifiedDateSince1970(filepath);
                    }
                }
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.GetModifiedDateSince1970(filepath);
        }

        /// <summary>
        /// Only File.Exists gates the callback here, so a srcfile that is a local directory still
        /// goes to the callback when one is available.
        /// </summary>
        public int RenameFile(string srcfile, string destfile)
        {
            try
            {
                if (File.Exists(srcfile) == false)
                {
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.RenameFile(srcfile, destfile);
                    }
                }
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.RenameFile(srcfile, destfile);
        }

        /// <summary>
        /// Always local, with no callback routing.
        /// </summary>
        public int GetRecentFiles(ref List<string> results)
        {
            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.GetRecentFiles(ref results);
        }

        public int GetFileWidth(string filepath)
        {
            try
            {
                if ((Directory.Exists(filepath) == false && File.Exists(filepath) == false))
                {
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.GetFileWidth(filepath);

                    }
                }
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.GetFileWidth(filepath);
        }

        public int GetFileHeight(string filepath)
        {
            try
            {
                if ((Directory.Exists(filepath) == false && File.Exists(filepath) == false))
                {
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.GetFileHeight(filepath);

                    }
                }
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.GetFileHeight(filepath);
        }

        /// <summary>
        /// Like width and height, duration is asked of the callback only for paths absent locally,
        /// and the value is returned as the handling side reports it.
        /// </summary>
        public double GetFileDuration(string filepath)
        {
            try
            {
                if ((Directory.Exists(filepath) == false && File.Exists(filepath) == false))
                {
                    if (callbackInterface != null)
                    {
                        IAetherCallbacks callback = null;
                        callbackInterface(out callback);
                        if (callback != null)
                            return callback.GetFileDuration(filepath);

                    }
                }
            }
            catch { }

            WindowsFileOperations wfo = new WindowsFileOperations();
            return wfo.GetFileDuration(filepath);
        }

        /// <summary>
        /// A non-null callback takes precedence in every case; the local capture runs only without
        /// one, or when fetching or calling it throws.
        /// </summary>
        public Bitmap GetSnapShot(int width, int height)
        {
            try
            {
                if (callbackInterface != null)
                {
                    IAetherCallbacks callback = null;
                    callbackInterface(out callback);
                    if (callback != null)
                        return callback.GetSnapShot(width, height);
                }
            }
            catch { }
            
            AetherWindowsSnapShot sshot = new AetherWindowsSnapShot();
            return sshot.GetSnapShot(width, height);
        }

        /// <summary>
        /// A folder missing locally goes to the callback; the returned string comes from whichever
        /// side builds the archive.
        /// </summary>
        public string ZipFile(string sourceFolder)
        {
            try
            {
                if (Directory.Exists(sourceFolder) == false && callbackInterface != null)
                {
                    IAetherCallbacks callback = null;
                    callbackInterface(out callback);
                    if (callback != null)
                        return callback.ZipFile(sourceFolder);
                }
            }
            catch { }

            ZipFileOperations zfo = new ZipFileOperations();
            return zfo.ZipFile(sourceFolder);
        }

        /// <summary>
        /// Always local, with no callback routing.
        /// </summary>
        public int UnzipFile(string zipFile, string targetFile)
        {
            ZipFileOperations zfo = new ZipFileOperations();
            return zfo.UnzipFile(zipFile, targetFile);
        }

        /// <summary>
        /// Like GetSnapShot, prefers the callback whenever one is available and uses local printer
        /// enumeration only otherwise.
        /// </summary>
        public int GetPrinterList(ref List<string> results)
        {
            try
            {
                if (callbackInterface != null)
                {
                    IAetherCallbacks callback = null;
                    callbackInterface(out callback);
                    if (callback != null)
                        return callback.GetPrinterList(ref results);

                }
            }
            catch { }

            PrinterOperations printer = new PrinterOperations();
            return printer.GetPrinterList(ref results);            
        }

        /// <summary>
        /// The file path and printer name pass unchanged to the callback or to PrinterOperations;
        /// no local existence check decides the route.
        /// </summary>
        public int PrintFile(string filepath, string printername)
        {
            try
            {
                if (callbackInterface != null)
                {
                    IAetherCallbacks callback = null;
                    callbackInterface(out callback);
                    if (callback != null)
                        return callback.PrintFile(filepath, printername);
                }
            }
            catch { }

            PrinterOperations printer = new PrinterOperations();
            return printer.PrintFile(filepath,printername);
        }        
	}
}
