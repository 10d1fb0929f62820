using System;
using Microsoft.Win32;

namespace PocketCloudDesktopApp.Miscellaneous
{
    /// <summary>
    /// The operating system this app runs on.
    /// </summary>
    public static class OSInfo
    {
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// 64 or 32 (bits of the operating system, not of this process).
        /// </summary>
        public static int Arch
        {
            get { return Environment.Is64BitOperatingSystem ? 64 : 32; }
        }

        /// <summary>
        /// The product name Windows gives itself, e.g. "Windows 7 Professional".
        /// </summary>
        public static string CurrentOSName
        {
            get { return Utils.GetStringFromRegistry(Registry.LocalMachine, CurrentVersionKey, "ProductName", Environment.OSVersion.VersionString); }
        }

        /// <summary>
        /// Windows XP x64 and Server 2003 (both NT 5.2).
        /// </summary>
        public static bool IsThisXp64or2003
        {
            get
            {
                OperatingSystem os = Environment.OSVersion;
                return os.Platform == PlatformID.Win32NT && os.Version.Major == 5 && os.Version.Minor == 2;
            }
        }
    }
}
