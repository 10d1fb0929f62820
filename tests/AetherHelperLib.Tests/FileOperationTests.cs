/*
 * Runs the helper's file operations against real files and checks their results and return codes:
 * folder listing with type filters and sort orders, one attribute per file, offset reads and
 * writes, copy, move, rename, delete and mkdir, size, dates, MD5, image size, search, thumbnails
 * and error codes. Each test builds its files with Write and PathOf, works on dir_ through
 * helper_, and compares with fixed expectations; this class uses these four members but does not
 * declare them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace AetherHelperLib.Tests
{
    public class FileOperationTests : TempFolderTest
    {
        /// <summary>
        /// Asserts the listing returns 0, then strips each path to its bare name so that tests
        /// compare the exact order the helper returned.
        /// </summary>
        private string[] List(AetherHelperFileType type, AetherHelperOrderBy order, bool ascending)
        {
            List<string> results = new List<string>();
            Assert.Equal(0, helper_.GetFolderEntries(dir_, type, order, ascending, ref results));
            return results.Select(Path.GetFileName).ToArray();
        }

        [Fact]
        public void FolderListingFiltersByTypeSortsAndLeavesOutHidden()
        {
            Directory.CreateDirectory(PathOf("zdir"));
            // Sizes and dates are set so that name, date and size orders all differ: names a, b,
            // c; dates b, c, a; sizes a (1 byte), c (2), b (3).
            File.SetLastWriteTime(Write("a.jpg", "1"), new DateTime(2015, 1, 3));
            File.SetLastWriteTime(Write("b.mp3", "333"), new DateTime(2015, 1, 1));
            File.SetLastWriteTime(Write("c.txt", "22"), new DateTime(2015, 1, 2));
            // The leading dot marks the file as hidden, and it is expected in no listing below.
            Write(".h.txt", "hidden");

            Assert.Equal(new[] { "zdir" }, List(AetherHelperFileType.FILETYPE_FOLDER, AetherHelperOrderBy.ORDERBY_NAME, true));
            Assert.Equal(new[] { "b.mp3" }, List(AetherHelperFileType.FILETYPE_AUDIO, AetherHelperOrderBy.ORDERBY_NAME, true));
            Assert.Equal(new[] { "a.jpg" }, List(AetherHelperFileType.FILETYPE_IMAGE, AetherHelperOrderBy.ORDERBY_NAME, true));
            Assert.Empty(List(AetherHelperFileType.FILETYPE_VIDEO, AetherHelperOrderBy.ORDERBY_NAME, true));
            Assert.Equal(new[] { "zdir", "a.jpg", "b.mp3", "c.txt" }, List(AetherHelperFileType.FILETYPE_ALL, AetherHelperOrderBy.ORDERBY_FOLDER, true));
            // Descending reverses the whole folder-first list, so the folder comes last.
            Assert.Equal(new[] { "c.txt", "b.mp3", "a.jpg", "zdir" }, List(AetherHelperFileType.FILETYPE_ALL, AetherHelperOrderBy.ORDERBY_FOLDER, false));
            // FILETYPE_FILE drops zdir; oldest first gives b, c, a.
            Assert.Equal(new[] { "b.mp3", "c.txt", "a.jpg" }, List(AetherHelperFileType.FILETYPE_FILE, AetherHelperOrderBy.ORDERBY_DATE, true));
            Assert.Equal(new[] { "a.jpg", "c.txt", "b.mp3" }, List(AetherHelperFileType.FILETYPE_FILE, AetherHelperOrderBy.ORDERBY_DATE, false));
            // The folder counts as smallest, then a (1 byte), c (2), b (3).
            Assert.Equal(new[] { "zdir", "a.jpg", "c.txt", "b.mp3" }, List(AetherHelperFileType.FILETYPE_ALL, AetherHelperOrderBy.ORDERBY_SIZE, true));
            Assert.Equal(new[] { "b.mp3", "c.txt", "a.jpg", "zdir" }, List(AetherHelperFileType.FILETYPE_ALL, AetherHelperOrderBy.ORDERBY_SIZE, false));
        }

        [Fact]
        public void FileAttributeIsOneValuePerFile()
        {
            string plain = Write("plain.txt", "x");
            string hidden = Write(".hidden.txt", "x");
            string readOnly = Write("ro.txt", "x");
            string both = Write(".both.txt", "x");
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);
            File.SetAttributes(both, FileAttributes.ReadOnly | FileAttributes.Hidden);

            Assert.Equal(AetherHelperFileAttribute.FILEATTR_NORMAL, helper_.GetFileAttribute(plain));
            Assert.Equal(AetherHelperFileAttribute.FILEATTR_HIDDEN, helper_.GetFileAttribute(hidden));
            Assert.Equal(AetherHelperFileAttribute.FILEATTR_READONLY, helper_.GetFileAttribute(readOnly));
            // Read-only plus hidden still gives one value, and hidden wins.
            Assert.Equal(AetherHelperFileAttribute.FILEATTR_HIDDEN, helper_.GetFileAttribute(both));
        }

        [Fact]
        public void WriteAppendAndReadAtOffsets()
        {
            string file = PathOf("data.bin");
            byte[] source = Encoding.ASCII.GetBytes("0123456789");
            byte[] buffer = new byte[8];

            // Writes four bytes taken from source starting at index 2 ("2345"); the offset indexes
            // the source array, not the file.
            Assert.Equal(4, helper_.WriteFile(file, source, 2, 4));
            Assert.Equal(3, helper_.AppendFile(file, source, 3));
            Assert.Equal("2345012", File.ReadAllText(file));
            // Reads from file offset 4 and asks for 8 bytes, but only 3 of the 7 remain, so 3
            // comes back.
            Assert.Equal(3, helper_.ReadFile(file, ref buffer, 4, 8));
            Assert.Equal("012", Encoding.ASCII.GetString(buffer, 0, 3));
            // An offset at the end of the file reads 0 bytes rather than failing.
            Assert.Equal(0, helper_.ReadFile(file, ref buffer, 7, 8));
            Assert.Equal(2, helper_.WriteFile(file, source, 8, 2));
            // The second write replaces the whole file instead of patching it in place.
            Assert.Equal("89", File.ReadAllText(file));
        }

        [Fact]
        public void CopyMoveRenameDeleteAndMakeDirectory()
        {
            string a = Write("a.txt", "A");
            Write("dest/a.txt", "old");
            Write("src/a.txt", "B");
            Write("src/sub/s.txt", "S");

            // Copying onto an existing file keeps "old" and puts the copy under "a (1).txt".
            Assert.Equal(0, helper_.CopyFile(a, PathOf("dest/a.txt")));
            Assert.Equal(0, helper_.CopyFile(PathOf("src"), PathOf("dest")));
            // Copying the folder src into dest merges into it; its clashing a.txt is named "(1)
            // a.txt", with the number before the name. Ordinal sort puts '(' before 'a'.
            Assert.Equal(new[] { "(1) a.txt", "a (1).txt", "a.txt" }, Directory.GetFiles(PathOf("dest")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new[] { "old", "A", "B", "S" }, new[] { "a.txt", "a (1).txt", "(1) a.txt", "sub/s.txt" }.Select(n => File.ReadAllText(PathOf("dest/" + n))));

            // The second argument is the full new path, so the file is renamed while moved; moving
            // src afterwards carries moved.txt along.
            Assert.Equal(0, helper_.MoveToFolder(a, PathOf("src/moved.txt")));
            Assert.Equal(0, helper_.MoveToFolder(PathOf("src"), PathOf("dest/src")));
            Assert.True(File.Exists(PathOf("dest/src/moved.txt")) && !File.Exists(a) && !Directory.Exists(PathOf("src")));

            Assert.Equal(0, helper_.RenameFile(PathOf("dest/a (1).txt"), PathOf("dest/renamed.txt")));
            Assert.Equal("A", File.ReadAllText(PathOf("dest/renamed.txt")));
            // A rename that only changes case must still take effect.
            Assert.Equal(0, helper_.RenameFile(PathOf("dest"), PathOf("Dest")));
            Assert.Equal(new[] { "Dest" }, Directory.GetDirectories(dir_).Select(Path.GetFileName));

            Assert.Equal(0, helper_.DeleteFile(PathOf("Dest/renamed.txt")));
            // Dest still holds files and subfolders here, so DeleteFile removes a folder with its
            // contents.
            Assert.Equal(0, helper_.DeleteFile(PathOf("Dest")));
            Assert.Empty(Directory.GetFileSystemEntries(dir_));

            Assert.Equal(0, helper_.MakeDirectory(PathOf("new/deep")));
            Assert.True(Directory.Exists(PathOf("new/deep")));
            // MakeDirectory creates the missing parent as well and returns -108 when the folder
            // already exists.
            Assert.Equal(-108, helper_.MakeDirectory(PathOf("new/deep")));
        }

        [Fact]
        public void SizeDatesMd5AndImageSize()
        {
            string file = Write("hello.txt", "hello");
            File.SetLastWriteTime(file, new DateTime(2015, 9, 28, 6, 22, 0, DateTimeKind.Local));
            string image = PathOf("pic.png");
            using (Bitmap bitmap = new Bitmap(7, 5))
            {
                bitmap.Save(image, ImageFormat.Png);
            }

            Assert.Equal(5UL, helper_.GetFileSize(file));
            Assert.Equal("9/28/2015 6:22 AM", helper_.GetModifiedDate(file));
            Assert.Equal("1443421320", helper_.GetModifiedDateSince1970(file));
            // The well-known MD5 of the five ASCII bytes "hello".
            Assert.Equal("5d41402abc4b2a76b9719d911017c592", helper_.GetFileMD5(file));
            // Another handle holds the file open with FileShare.Read, and the hash must still be
            // read.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.Equal("5d41402abc4b2a76b9719d911017c592", helper_.GetFileMD5(file));
            }
            Assert.Equal(7, helper_.GetFileWidth(image));
            Assert.Equal(5, helper_.GetFileHeight(image));
            // An upper-case extension is still read as an image.
            File.Copy(image, PathOf("CAMERA.PNG"));
            Assert.Equal(7, helper_.GetFileWidth(PathOf("CAMERA.PNG")));
            // A file that is not an image gives width 0.
            Assert.Equal(0, helper_.GetFileWidth(file));
        }

        [Fact]
        public void SearchFindsNamesContainingThePatternButNotHiddenOnes()
        {
            Write("report.doc", "");
            Write("other.txt", "");
            Write("sub/rep_2.txt", "");
            Write(".hidden/report3.txt", "");
            Write(".report4.txt", "");
            List<string> results = new List<string>();

            Assert.Equal(0, helper_.Search("rep", new List<string> { dir_ }, ref results));
            // Matching is by substring of the name, through subfolders, giving full paths; names
            // under a dot folder or starting with a dot are left out.
            Assert.Equal(new[] { PathOf("report.doc"), PathOf("sub/rep_2.txt") }, results.OrderBy(p => p, StringComparer.Ordinal));
        }

        [Fact]
        public void ImagesGiveThumbnailsAndOtherEntriesIcons()
        {
            string image = PathOf("pic.png");
            using (Bitmap bitmap = new Bitmap(40, 20))
            {
                bitmap.Save(image, ImageFormat.Png);
            }
            bool isThumbnail = false;

            Bitmap thumbnail = helper_.GetIconThumbnailImage(image, 16, 12, ref isThumbnail);
            Assert.True(isThumbnail);
            // The 40x20 image comes back at exactly the requested 16x12.
            Assert.Equal(new Size(16, 12), thumbnail.Size);
            // A plain file and a folder both get an icon of the requested size, not a thumbnail.
            foreach (string path in new[] { Write("a.txt", "x"), dir_ })
            {
                Bitmap icon = helper_.GetIconThumbnailImage(path, 32, 32, ref isThumbnail);
                Assert.False(isThumbnail);
                Assert.Equal(new Size(32, 32), icon.Size);
            }
            Assert.Null(helper_.GetIconThumbnailImage(PathOf("missing.txt"), 32, 32, ref isThumbnail));
        }

        [Fact]
        public void MissingPathsAndLockedFilesGiveErrorCodes()
        {
            string missing = PathOf("missing.txt");
            byte[] buffer = new byte[4];
            List<string> results = new List<string>();

            // Codes used here: -100 for a missing file, folder or parent folder, -101 for a file
            // held open without sharing, -102 for a file that is not a zip, and -103 for renaming
            // a missing path. Copy, move and delete return -1 instead.
            Assert.Equal(-100, helper_.ReadFile(missing, ref buffer, 0, 4));
            Assert.Equal(-100, helper_.WriteFile(PathOf("nofolder/x.txt"), buffer, 0, 4));
            Assert.Equal(-100, helper_.GetFolderEntries(missing, AetherHelperFileType.FILETYPE_ALL, AetherHelperOrderBy.ORDERBY_NAME, true, ref results));
            Assert.Equal(-1, helper_.CopyFile(missing, PathOf("copy.txt")));
            Assert.Equal(-1, helper_.MoveToFolder(missing, PathOf("moved.txt")));
            Assert.Equal(-103, helper_.RenameFile(missing, PathOf("renamed.txt")));
            Assert.Equal(-1, helper_.DeleteFile(missing));
            Assert.Equal(0UL, helper_.GetFileSize(missing));
            Assert.Null(helper_.GetFileMD5(missing));
            Assert.Equal("", helper_.ZipFile(missing));
            Assert.Equal(-100, helper_.UnzipFile(missing, dir_));
            Assert.Equal(-102, helper_.UnzipFile(Write("bad.zip", "not a zip"), PathOf("out")));

            // Tests run as root, which no file mode keeps out; a file held open without sharing is denied instead.
            string locked = Write("locked.txt", "data");
            using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Equal(-101, helper_.ReadFile(locked, ref buffer, 0, 4));
                Assert.Equal(-101, helper_.WriteFile(locked, buffer, 0, 4));
                Assert.Equal(-101, helper_.AppendFile(locked, buffer, 4));
            }
        }
    }
}
