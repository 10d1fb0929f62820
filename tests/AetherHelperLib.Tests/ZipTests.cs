/*
 * Zips a temporary folder holding one nested file and expects the archive beside it, named as the
 * folder path plus ".zip". UnzipFile is expected to return 0, and the folder's own name is
 * expected to come back as the top level, so the file reappears under out/data/sub.
 */
using System.IO;
using AetherHelperLib;
using Xunit;

namespace AetherHelperLib.Tests
{
    public class ZipTests
    {
        [Fact]
        public void ZipThenUnzipGivesBackTheFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "ziptest_" + Path.GetRandomFileName());
            string source = Path.Combine(root, "data");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "sub", "a.txt"), "hello");
            AetherHelper helper = new AetherHelper(null);

            string zip = helper.ZipFile(source);
            Assert.Equal(source + ".zip", zip);
            Assert.Equal(0, helper.UnzipFile(zip, Path.Combine(root, "out")));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "out", "data", "sub", "a.txt")));
            Directory.Delete(root, true);
        }
    }
}
