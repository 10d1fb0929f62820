// Stand-in for the PocketCloud share server: it keeps the records of shared files (a file left on
// its computer, or copied into CloudBin) in memory and gives each one a token for its links.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace AetherCloud
{
    public class SharedFile
    {
        public string CompanionKey;
        public string Path;
        public string FileDate;
        public ulong FileSize;
        public int FileType;
        public uint IconIndex;
        public bool OnCloud;
        public string Token;
    }

    public static class CloudShares
    {
        static readonly List<SharedFile> files_ = new List<SharedFile>();

        /// <summary>
        /// The token is computed from the companion key and path, so sharing the same file again
        /// gives the same links.
        /// </summary>
        public static string Token(string companionkey, string path)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(companionkey + "|" + path));
                return BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }

        public static SharedFile Find(string companionkey, string path)
        {
            lock (files_)
            {
                return files_.Find(f => f.CompanionKey == companionkey && f.Path == path);
            }
        }

        public static void Add(SharedFile file)
        {
            file.Token = Token(file.CompanionKey, file.Path);
            lock (files_)
            {
                files_.RemoveAll(f => f.Token == file.Token);
                files_.Add(file);
            }
        }

        public static bool Remove(string companionkey, string path)
        {
            lock (files_)
            {
                return files_.RemoveAll(f => f.CompanionKey == companionkey && f.Path == path) > 0;
            }
        }

        public static List<SharedFile> List()
        {
            lock (files_)
            {
                return new List<SharedFile>(files_);
            }
        }
    }
}
