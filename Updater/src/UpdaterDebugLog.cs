/*
 * Appends timestamped lines, tagged with the writing thread's id, to the updater log; the lock
 * keeps writers in this process from interleaving, and every exception is swallowed, so logging
 * never fails its caller.
 */
using System;
using System.IO;

namespace Updater
{
    /// <summary>
    /// Appends the updater's messages to TalnerelPocketCloudUpdaterLog.txt in the PocketCloud folder of
    /// the user's application data, beside TalnerelPocketCloudUpgradeConfig.txt; creates the folder.
    /// </summary>
    public static class UpdaterDebugLog
    {
        private static object writeObj = new object();

        public static void LogMessage(string message)
        {
            try
            {
                lock (writeObj)
                {
                    string appDataDir = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                    // CreateDirectory also returns the folder when it already exists.
                    string pcDir = Directory.CreateDirectory(Path.Combine(appDataDir, "PocketCloud")).FullName;
                    // With thread 7 this gives "<long date> <long time>[7]: message", with no
                    // space before the bracket.
                    string str = DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() + "[" + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + "]: " + message;
                    using (StreamWriter fs = File.AppendText(Path.Combine(pcDir, "TalnerelPocketCloudUpdaterLog.txt")))
                    {
                        fs.WriteLine(str);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
