using System.Collections.Generic;
using System.Drawing;
using System.IO;
using AetherServiceLib;
using PocketCloudCommonCode;
using Xunit;

namespace AetherHelperLib.Tests
{
    public class HelperTests : TempFolderTest
    {
        [Fact]
        public void PathsNotOnThisComputerGoToTheCallbacks()
        {
            RemoteCallbacks remote = new RemoteCallbacks();
            IAetherCallbacks callbacks = (IAetherCallbacks)remote.GetTransparentProxy();
            // The helper asks this delegate for its callbacks. It gets the recording proxy, so any
            // path not on this computer ends up in remote.Calls.
            AetherHelper helper = new AetherHelper((out IAetherCallbacks c) => c = callbacks);
            string there = "C:\\Users\\bob\\Documents";
            string local = Write("a.txt", "hello");
            List<string> results = new List<string>();

            Assert.Equal(42, helper.GetFolderEntries(there, AetherHelperLib.AetherHelperFileType.FILETYPE_IMAGE, AetherHelperLib.AetherHelperOrderBy.ORDERBY_DATE, false, ref results));
            Assert.Equal(42UL, helper.GetFileSize(there));
            Assert.Equal("remote " + there, helper.ZipFile(there));
            Assert.Equal(42, helper.CopyFile(local, there + "\\a.txt"));
            // The local file holds "hello", 5 bytes. It is measured here and not forwarded, which
            // is why Calls below has no second GetFileSize.
            Assert.Equal(5UL, helper.GetFileSize(local));
            // dir_ is on this computer and already exists. The call is answered locally with an
            // error code and never reaches the callbacks.
            Assert.Equal(-108, helper.MakeDirectory(dir_));
            // The ref results list is left out of each recorded call, so only the plain arguments
            // appear.
            Assert.Equal(new[]
            {
                "GetFolderEntries(" + there + ",FILETYPE_IMAGE,ORDERBY_DATE,False)",
                "GetFileSize(" + there + ")",
                "ZipFile(" + there + ")",
                "CopyFile(" + local + "," + there + "\\a.txt)"
            }, remote.Calls);
        }

        [Fact]
        public void SnapshotIsTakenOfTheScreenAtTheAskedSize()
        {
            Bitmap snapshot = helper_.GetSnapShot(64, 48);
            Assert.NotNull(snapshot);
            Assert.Equal(new Size(64, 48), snapshot.Size);
        }

        [Fact]
        public void ConfigurationWrittenIsReadBack()
        {
            // The configuration file sits beside the assembly and is shared by every run. The
            // finally deletes it so no test starts with stale settings.
            string file = Path.Combine(Path.GetDirectoryName(typeof(AetherHelper).Assembly.Location), "PocketCloudConfig.txt");
            AppConfiguration config = new AppConfiguration();
            try
            {
                config.WriteSettings("Username", "alice");
                config.WriteSettings("VncPort", "5901");
                // A fresh AppConfiguration sees the value, so settings go through the file and not
                // through instance state.
                Assert.Equal("alice", new AppConfiguration().ReadSettings("Username"));
                Assert.Equal(5901, config.ReadSettingsInteger("VncPort", 0));
                // A key never written gives back the default passed in.
                Assert.Equal(7, config.ReadSettingsInteger("TalkPort", 7));
                // Held open by a reader that lets others write but not read: the write must not erase the file.
                using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Write))
                {
                    config.WriteSettings("VncPort", "5902");
                }
                // A setting written before the locked write must survive it.
                Assert.Equal("alice", config.ReadSettings("Username"));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
