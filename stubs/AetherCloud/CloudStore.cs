// Stand-in for the disk of the PocketCloud cloud servers: the one folder under which the stand-ins keep
// what the cloud stores (CloudBin files, Dropbox files).
using System;
using System.IO;

namespace AetherCloud
{
    public static class CloudStore
    {
        /// <summary>
        /// POCKETCLOUD_CLOUD_DIR when set, else AetherCloud in the temporary folder; tests point it elsewhere.
        /// </summary>
        public static string Root = Environment.GetEnvironmentVariable("POCKETCLOUD_CLOUD_DIR") ?? Path.Combine(Path.GetTempPath(), "AetherCloud");

        /// <summary>
        /// The folder of one store and owner, e.g. ("CloudBin", user), created when missing.
        /// </summary>
        public static string Folder(string store, string owner)
        {
            string path = Path.Combine(Path.Combine(Root, store), owner);
            Directory.CreateDirectory(path);
            return path;
        }

        public static ulong UsedBytes(string folder)
        {
            ulong used = 0;
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                used += (ulong)new FileInfo(file).Length;
            return used;
        }
    }
}
