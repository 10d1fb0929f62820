// Stand-in for Dropbox's API: accepts a non-empty uid and token; each uid's Dropbox is a folder under
// CloudStore.Root, paths are "/"-separated from its root.
using System;
using System.Collections.Generic;
using System.IO;
using AetherServiceLib;

namespace AetherCloud
{
    public static class DropboxApi
    {
        public const ulong FreeQuota = 2UL * 1024 * 1024 * 1024;

        static readonly Dictionary<string, string> tokens_ = new Dictionary<string, string>();

        /// <summary>
        /// Any non-empty token is accepted and kept in memory without being checked, whereas
        /// Dropbox rejects an access token it did not issue.
        /// </summary>
        public static bool Login(string uid, string access_token)
        {
            if (String.IsNullOrEmpty(uid) || String.IsNullOrEmpty(access_token))
                return false;
            lock (tokens_)
                tokens_[uid] = access_token;
            return true;
        }

        public static bool Logout(string uid)
        {
            lock (tokens_)
                return tokens_.Remove(uid ?? "");
        }

        public static bool IsLoggedIn(string uid)
        {
            lock (tokens_)
                return tokens_.ContainsKey(uid ?? "");
        }

        /// <summary>
        /// The profile is built without checking that the uid is logged in. The display name is the
        /// uid itself, and the numeric uid is 0 when the uid does not parse as a number. Dropbox
        /// instead requires a valid token and reports the account's own name and id.
        /// </summary>
        public static IDropboxProfile GetProfile(string uid)
        {
            ulong number;
            ulong.TryParse(uid, out number);
            IDropboxQuotaInformation quota = new IDropboxQuotaInformation();
            quota.Normal = CloudStore.UsedBytes(CloudStore.Folder("Dropbox", uid));
            quota.Quota = FreeQuota;
            IDropboxProfile profile = new IDropboxProfile();
            profile.Uid = number;
            profile.Display_name = uid;
            profile.Quota_info = quota;
            return profile;
        }

        /// <summary>
        /// The local path of a Dropbox path, or null when it leaves the uid's folder.
        /// </summary>
        public static string LocalPath(string uid, string path)
        {
            string root = Path.GetFullPath(CloudStore.Folder("Dropbox", uid));
            string local = Path.GetFullPath(Path.Combine(root, (path ?? "").Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
            return local == root || local.StartsWith(root + Path.DirectorySeparatorChar) ? local : null;
        }

        /// <summary>
        /// The entries of a folder, or null when it is not one.
        /// </summary>
        public static List<IDropboxFileEntry> List(string uid, string folder)
        {
            string local = LocalPath(uid, folder);
            if (local == null || !Directory.Exists(local))
                return null;
            List<IDropboxFileEntry> results = new List<IDropboxFileEntry>();
            foreach (string entry in Directory.GetFileSystemEntries(local))
                results.Add(Entry(uid, entry));
            return results;
        }

        public static List<IDropboxFileEntry> Search(string uid, string folder, string query, uint limit)
        {
            string local = LocalPath(uid, folder);
            List<IDropboxFileEntry> results = new List<IDropboxFileEntry>();
            if (local == null || !Directory.Exists(local) || String.IsNullOrEmpty(query))
                return results;
            foreach (string entry in Directory.GetFileSystemEntries(local, "*", SearchOption.AllDirectories))
            {
                if (results.Count >= limit)
                    break;
                if (Path.GetFileName(entry).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    results.Add(Entry(uid, entry));
            }
            return results;
        }

        /// <summary>
        /// Files and folders are deleted from disk for good, whereas Dropbox keeps deleted files
        /// restorable for a while.
        /// </summary>
        public static FileExploreErrorStatus Delete(string uid, string path)
        {
            string local = LocalPath(uid, path);
            if (local != null && File.Exists(local))
                File.Delete(local);
            else if (local != null && Directory.Exists(local))
                Directory.Delete(local, true);
            else
                return FileExploreErrorStatus.FILEEXPLORE_ERR_PATH_INVALID;
            return FileExploreErrorStatus.FILEEXPLORE_ERR_SUCCESS;
        }

        public static FileExploreErrorStatus CreateFolder(string uid, string path)
        {
            string local = LocalPath(uid, path);
            if (local == null)
                return FileExploreErrorStatus.FILEEXPLORE_ERR_PATH_INVALID;
            if (Directory.Exists(local) || File.Exists(local))
                return FileExploreErrorStatus.FILEEXPLORE_ERR_DIRECTORY_EXIST;
            Directory.CreateDirectory(local);
            return FileExploreErrorStatus.FILEEXPLORE_ERR_SUCCESS;
        }

        /// <summary>
        /// Moves (copy false) or copies a file or folder to a path that is free.
        /// </summary>
        public static FileExploreErrorStatus Move(string uid, string from, string to, bool copy)
        {
            string src = LocalPath(uid, from);
            string dst = LocalPath(uid, to);
            if (src == null || dst == null || !(File.Exists(src) || Directory.Exists(src)))
                return FileExploreErrorStatus.FILEEXPLORE_ERR_PATH_INVALID;
            if (src == dst)
                return FileExploreErrorStatus.FILEEXPLORE_ERR_FILEOP_SRC_DEST_EQ;
            if (File.Exists(dst) || Directory.Exists(dst))
                return FileExploreErrorStatus.FILEEXPLORE_ERR_DIRECTORY_EXIST;
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            if (File.Exists(src))
            {
                if (copy)
                    File.Copy(src, dst);
                else
                    File.Move(src, dst);
            }
            else if (!copy)
                Directory.Move(src, dst);
            else
            {
                foreach (string dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
                    Directory.CreateDirectory(dst + dir.Substring(src.Length));
                Directory.CreateDirectory(dst);
                foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                    File.Copy(file, dst + file.Substring(src.Length));
            }
            return FileExploreErrorStatus.FILEEXPLORE_ERR_SUCCESS;
        }

        static IDropboxFileEntry Entry(string uid, string local)
        {
            string root = Path.GetFullPath(CloudStore.Folder("Dropbox", uid));
            bool dir = Directory.Exists(local);
            FileSystemInfo info = dir ? (FileSystemInfo)new DirectoryInfo(local) : new FileInfo(local);
            IDropboxFileEntry entry = new IDropboxFileEntry();
            entry.Path = local.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
            entry.Is_dir = dir;
            entry.Bytes = dir ? 0 : (ulong)((FileInfo)info).Length;
            entry.Size = entry.Bytes + " bytes";
            entry.Modified = info.LastWriteTimeUtc;
            entry.Client_mtime = info.LastWriteTimeUtc;
            entry.Root = "dropbox";
            entry.Icon = dir ? "folder" : "page_white";
            return entry;
        }
    }
}
