/*
 * Performs file and folder work for a caller that expects integer status codes or plain values.
 * This covers byte-range reads and writes, copy, move, rename and delete, and queries for
 * existence, size, dates, hashes and media dimensions. Most methods catch exceptions and return a
 * negative CompanionErrors code, 0, an empty string or null instead of throwing. Copies avoid
 * overwriting by picking numbered names, and folder copies recurse through CopyPasteFolder, with
 * IsSubfolder stopping a folder from being copied into itself. Media queries choose System.Drawing
 * or Shell properties by matching the extension against the lists in the fields.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Linq;
using System;
using System.Reflection.Emit;
using Microsoft.WindowsAPICodePack.Shell;

namespace AetherHelperLib
{
    public class WindowsFileOperations
    {
        /// <summary>
        /// The media queries below match these by substring, so .tiff counts as an image through
        /// .tif and .rmvb counts as video through .rm.
        /// </summary>
        string[] audioextns_ =
        {
            ".mp3",".wma",".wav",".ra",".aif",".iff",".m4a",".mpa"
        };

        string[] videoextns_ =
        {
            ".wmv",".vob",".swf",".rm",".mpg",".mp4",".mov",".flv",".avi",".asx",".asf",".3gp",".3g2"
        };

        string[] imageextns_ =
        {
            ".bmp",".jpg",".gif",".tif",".png",".psd",".pspimage",".thm",".yuv"
        };

        //return the data length appended successfully
        public int AppendFile(string filename, byte[] data, int datalength)
        {
            // FileMode.Append creates the file if it is absent and writes at its end. On success
            // the requested datalength is returned, not a measured count. A datalength beyond data
            // or below zero raises an argument exception that only the final catch handles, giving
            // ERROR_UNKNOWN. Other I/O errors, such as a file held open elsewhere, map to
            // ERR_ACCESS_DENIED.
            try
            {
                using (System.IO.FileStream stream = new FileStream(filename, FileMode.Append, FileAccess.Write))
                {
                    stream.Write(data, 0, datalength);
                    stream.Close();
                }
            }
            catch (System.ArgumentNullException) { return CompanionErrors.ERR_PARAMETER_INVALID; }
            catch (FileNotFoundException) { return CompanionErrors.ERR_PATH_INVALID; }
            catch (DirectoryNotFoundException) { return CompanionErrors.ERR_PATH_INVALID; }
            catch (AccessViolationException) { return CompanionErrors.ERR_ACCESS_DENIED; }
            catch (IOException) { return CompanionErrors.ERR_ACCESS_DENIED; }
            catch { return CompanionErrors.ERROR_UNKNOWN; }
            return datalength;
        }

        public int WriteFile(string filename, byte[] data, int startoffset, int datalength)
        {
            try
            {
                // FileMode.Create discards any existing content, so the file holds exactly
                // data[startoffset .. startoffset + datalength - 1]; for example, startoffset 4
                // with datalength 10 writes bytes 4 through 13.
                using (FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                {
                    stream.Write(data, startoffset, datalength);
                    stream.Close();
                }
            }
            catch (System.ArgumentNullException) { return CompanionErrors.ERR_PARAMETER_INVALID; }
            catch (FileNotFoundException) { return CompanionErrors.ERR_PATH_INVALID; }
            catch (DirectoryNotFoundException) { return CompanionErrors.ERR_PATH_INVALID; }
            catch (AccessViolationException) { return CompanionErrors.ERR_ACCESS_DENIED; }
            catch (IOException) { return CompanionErrors.ERR_ACCESS_DENIED; }
            catch { return CompanionErrors.ERROR_UNKNOWN; }
            return datalength;
        }


        public int ReadFile(string filename, ref byte[] data, long offset, int datalength)
        {
            int readlength = 0;
            try
            {
                // FileMode.Open makes a missing file fail with FileNotFoundException, reported as
                // ERR_PATH_INVALID.
                using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    // The seek counts from the file start, but bytes are stored from index 0 of
                    // data. Example: reading a 100-byte file at offset 90 with datalength 32 fills
                    // data[0..9] and returns 10; at or past the end the method returns 0.
                    stream.Seek(offset, SeekOrigin.Begin);
                    readlength = stream.Read(data, 0, datalength);
                    stream.Close();
                }

            }
            catch (System.ArgumentNullException) { return CompanionErrors.ERR_PARAMETER_INVALID; }
            catch (FileNotFoundException) { return CompanionErrors.ERR_PATH_INVALID; }
            catch (DirectoryNotFoundException) { return CompanionErrors.ERR_PATH_INVALID; }
            catch (AccessViolationException) { return CompanionErrors.ERR_ACCESS_DENIED; }
            catch (IOException) { return CompanionErrors.ERR_ACCESS_DENIED; }
            catch { return CompanionErrors.ERROR_UNKNOWN; }
            // A successful read returns zero or a positive count and every failure code is
            // negative, so callers can test the sign.
            return readlength;
        }

        public bool IsFileExists(string path)
        {
            return File.Exists(path);
        }

        public bool IsDirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        // Copies a folder from source to destination.
        // The function copies all files and folders under, the source
        // folder. If the destination folder doesn't exist, it will
        // be created.
        // This function uses recursion and calls itself to copy
        // NON EMPTY SUB FOLDERS.
        private void CopyPasteFolder(string syssrcfolder, string sysdestfolder)
        {
            try
            {
                // Copying a folder onto itself (a case-insensitive match) or into one of its own
                // subfolders is refused silently; without the second check the recursion below
                // would reach the new copy and copy it again.
                if (String.Compare(syssrcfolder, sysdestfolder, true) == 0)
                {
                    return;
                }

                if (IsSubfolder(syssrcfolder, sysdestfolder))
                {
                    return;
                }

                if (!Directory.Exists(sysdestfolder))
                {
                    // Specified target folder does not exist. Create it.
                    Directory.CreateDirectory(sysdestfolder);
                }

                // Copy all files under the source folder to the target folder.
                // if the file with the same name already exists, rename the
                // second file like: (2) xxx.xxx.
                string[] srcfolderfiles = Directory.GetFiles(syssrcfolder);
                // Each file first tries its own name, then "(1) name", "(2) name" and so on until
                // a free name is found, with the counter restarting at 1 for every file. Example:
                // with a.txt and (1) a.txt present, a.txt is copied as (2) a.txt.
                foreach (string path in srcfolderfiles)
                {
                    string file = Path.GetFileName(path);
                    int index = 1;
                    string destFile = Path.Combine(sysdestfolder, file);

                    while (File.Exists(destFile))
                    {
                        string filename = "(" + index++ + ") " + file;
                        destFile = Path.Combine(sysdestfolder, filename);
                    }

                    // A failure on one file is swallowed so the remaining files are still
                    // attempted.
                    try
                    {
                        File.Copy(path, destFile, true);
                    }
                    catch(Exception)
                    {

                    }
                } // End of loop.
            }
            catch(Exception)
            {
            }

            // Copy all the subfolders under the source folder and
            // call the same function to copy all the files, directories
            // under each of these source folders to the target folder.
            string[] srcfoldersubfolders = Directory.GetDirectories(syssrcfolder);
            // This runs outside the try, so it still runs after a swallowed error above, and an
            // error while listing subfolders propagates to the caller. Every subfolder, empty or
            // not, is recursed into and created under the same name at the destination.
            foreach (string path in srcfoldersubfolders)
            {
                string subfolder = Path.GetFileName(path);
                subfolder = Path.Combine(sysdestfolder, subfolder);
                CopyPasteFolder(path, subfolder);
            }// End of the loop.
        }

        public bool IsSubfolder(string srcfolder, string destfolder)
        {
            // Identical paths (case-insensitive) count as not a subfolder; CopyPasteFolder rejects
            // that case on its own.
            if (String.Compare(srcfolder, destfolder, true) == 0)
            {
                return false;
            }
            DirectoryInfo directory = new DirectoryInfo(srcfolder);
            DirectoryInfo subdirectory = new DirectoryInfo(destfolder);
            bool isSubFolder = false;

            // Walks up destfolder's ancestors, comparing each with srcfolder's FullName; FullName
            // resolves relative paths against the current directory. Example: src C:\a with dest
            // C:\a\b\c tests C:\a\b, then C:\a, and returns true; src C:\ab with dest C:\a\b
            // returns false.
            while (subdirectory.Parent != null)
            {
                if (String.Compare(subdirectory.Parent.FullName, directory.FullName, true) == 0)
                {
                    isSubFolder = true;
                    break;
                }
                else
                    subdirectory = subdirectory.Parent;
            }
            return isSubFolder;
        }



        public int CopyFile(string srcfile, string destfile)
        {
            try
            {
                // A file is copied once under a free name and a folder goes through
                // CopyPasteFolder; a path that is neither, or any exception, returns
                // ERROR_UNKNOWN.
                if (File.Exists(srcfile))
                {
                    if (File.Exists(destfile))
                    {
                        int index = 1;
                        string path = Path.GetDirectoryName(destfile);
                        string fileName = Path.GetFileNameWithoutExtension(destfile);
                        string extn = Path.GetExtension(destfile);


                        // The counter goes before the extension, unlike the folder copy's prefix
                        // style: report.pdf becomes report (1).pdf, then report (2).pdf.
                        while (File.Exists(destfile))
                        {
                            destfile = Path.Combine(path, fileName + " (" + index++ + ")" + extn);
                        }
                    }

                    File.Copy(srcfile, destfile);
                    return CompanionErrors.ERROR_SUCCESS;
                }
                else if (Directory.Exists(srcfile))
                {
                    // Success is reported even if files inside the folder failed, because
                    // CopyPasteFolder swallows those errors.
                    CopyPasteFolder(srcfile, destfile);
                    return CompanionErrors.ERROR_SUCCESS;
                }
            }
            catch
            {

            }
            return CompanionErrors.ERROR_UNKNOWN;
        }

        /// <summary>
        /// Strips a trailing "(number)" and keeps any space before it. Example: "photo (3)" finds
        /// "(" at index 6, parses "3" and returns "photo ". "notes(draft)" and "x ()" fail to parse
        /// and come back unchanged, as does a name that ends in ")" but has no "(".
        /// </summary>
        private string GetOrigFileName(string filename)
        {
            if (filename.Length == 0)
            {
                return "";
            }
            if (filename[filename.Length - 1] != ')')
            {
                return filename;
            }

            int index_end = filename.Length - 1;
            int index = filename.LastIndexOf('(');
            if (index == -1)
            {
                return filename;
            }
            string numberstring = filename.Substring(index + 1, index_end - index - 1);
            int result = 0;
            if (int.TryParse(numberstring, out result))
            {
                return filename.Substring(0, index);
            }
            return filename;
        }

        public ulong GetFileSize(string filepath)
        {
            try
            {
                // A missing file or a folder path makes Length throw, so 0 also stands for those
                // cases, not only for an empty file.
                FileInfo info = new FileInfo(filepath);
                if (info == null)
                {
                    return 0;
                }

                return (ulong)(info.Length);
            }
            catch
            {

            }
            return 0;
        }

        public String GetModifiedDate(string filepath)
        {
            try
            {
                FileInfo info = new FileInfo(filepath);
                if (info == null)
                {
                    return "";
                }

                // The local LastWriteTime is formatted with the en-US general pattern (short date
                // plus short time), so the output does not depend on the machine's culture.
                return info.LastWriteTime.ToString("g", new System.Globalization.CultureInfo("en-US"));
            }
            catch
            {
            }
            return "";
        }



        public int MakeDirectory(string dirname)
        {
            try
            {
                Directory.CreateDirectory(dirname);
                return CompanionErrors.ERROR_SUCCESS;
            }
            catch
            {

            }

            return CompanionErrors.ERROR_UNKNOWN;
        }


        // Implemented both move files and folders
        public int MoveToFolder(string srcfile, string destfile)
        {

            // Derived exception types are caught before their bases: ArgumentNullException before
            // ArgumentException, and the specific I/O types before IOException. An existing
            // destination raises IOException and maps to ERR_ACCESS_DENIED, and exception types
            // not listed reach the caller.
            try
            {
                // destfile is the full new path, not a folder to move into; both Move calls use it
                // as the entry's new name.
                if (File.Exists(srcfile))
                {
                    File.Move(srcfile, destfile); 
                    return CompanionErrors.ERROR_SUCCESS;
                }
                else if (Directory.Exists(srcfile))
                {
                    Directory.Move(srcfile, destfile);
                    return CompanionErrors.ERROR_SUCCESS;
                }
            }
            catch(System.ArgumentNullException) { return CompanionErrors.ERR_PARAMETER_INVALID; }
            catch (UnauthorizedAccessException)  { return CompanionErrors.ERR_ACCESS_DENIED; }
            catch (ArgumentException) { return CompanionErrors.ERR_PARAMETER_INVALID; }
            catch (System.IO.DirectoryNotFoundException) { return CompanionErrors.ERR_PATH_INVALID; }
            catch (NotSupportedException) { return CompanionErrors.ERR_PATH_INVALID; }
            catch (PathTooLongException) { return CompanionErrors.ERR_PATH_INVALID; }
            catch (System.IO.IOException) { return CompanionErrors.ERR_ACCESS_DENIED; }

            // This is reached only when srcfile is neither an existing file nor an existing
            // folder.
            return CompanionErrors.ERROR_UNKNOWN;
        }

        public int DeleteFile(String filepath)
        {
            try
            {
                if (File.Exists(filepath))
                {
                    File.Delete(filepath);
                    return CompanionErrors.ERROR_SUCCESS;
                }
                else if (Directory.Exists(filepath))
                {
                    // Passing true removes the folder together with its contents; a path that does
                    // not exist falls through to ERROR_UNKNOWN.
                    Directory.Delete(filepath, true);
                    return CompanionErrors.ERROR_SUCCESS;
                }

            }
            catch (System.ArgumentNullException) { return CompanionErrors.ERR_PARAMETER_INVALID; }
            catch (UnauthorizedAccessException) { return CompanionErrors.ERR_ACCESS_DENIED; }
            catch (ArgumentException) { return CompanionErrors.ERR_PARAMETER_INVALID; }
            catch (System.IO.DirectoryNotFoundException) { return CompanionErrors.ERR_PATH_INVALID; }
            catch (NotSupportedException) { return CompanionErrors.ERR_PATH_INVALID; }
            catch (PathTooLongException) { return CompanionErrors.ERR_PATH_INVALID; }
            catch (System.IO.IOException) { return CompanionErrors.ERR_ACCESS_DENIED; }

            return CompanionErrors.ERROR_UNKNOWN;
        }

        public bool CheckFileExist(string srcfilename)
        {
            // Unlike IsFileExists, this also returns true for folders.
            if (File.Exists(srcfilename) || Directory.Exists(srcfilename))
            {
                return true;
            }
            return false;
        }

        public String GetFileMD5(string filepath)
        {
            try
            {
                var fs = new System.IO.FileStream(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();

                // The digest is 16 bytes, each written as two lowercase hex digits for 32
                // characters in all; for example, byte 0x0A becomes "0a". Any open or read failure
                // returns null instead.
                var bs = md5.ComputeHash(fs);

                fs.Close();

                var sb = new System.Text.StringBuilder();

                foreach (byte b in bs)
                {
                    sb.Append(b.ToString("x2"));
                }

                return sb.ToString();
            }
            catch
            {
            }

            return null;
        }

        public String GetModifiedDateSince1970(string filepath)
        {
            try
            {
                // DateTime subtraction ignores Kind, so the local write time is measured against
                // the epoch's midnight on the same clock. The cast to UInt64 drops fractional
                // seconds, so 90.7 seconds gives "90".
                DateTime dtStart = new DateTime(1970, 1, 1, 0, 0, 0);
                FileInfo info = new FileInfo(filepath);
                TimeSpan ts = info.LastWriteTime - dtStart;
                return ((UInt64)ts.TotalSeconds).ToString();
            }
            catch (System.Exception)
            {

            }
            return "";
        }

        public int RenameFile(string srcfile, string destfile)
        {
            try
            {
                bool success = false;
                // The file and folder checks run one after another rather than as if/else; success
                // records whether either matched, so a missing source returns
                // ERR_FILERECORD_NOTFOUND.
                if (File.Exists(srcfile))
                {
                    success = true;
                    File.Move(srcfile, destfile);
                }

                if (Directory.Exists(srcfile))
                {
                    success = true;
                    //here we deal with renaming same-name folder between different cases: 
                    //for example, srcfolder name: folder, destfolder name:Folder
                    if (srcfile.Equals(destfile, StringComparison.OrdinalIgnoreCase))
                    {
                        //for same folder name with different case,first rename to a completely different name
                        string randomname = Path.GetRandomFileName();
                        string dir = Path.GetDirectoryName(destfile);
                        // When destfile has no parent, such as a root path, GetDirectoryName
                        // returns null and the temporary name is just the random name, relative to
                        // the current directory.
                        string tempfolder = (dir == null) ? dir + randomname : Path.Combine(dir, randomname);
                        Directory.Move(srcfile, tempfolder);
                        //then rename to the destname
                        Directory.Move(tempfolder, destfile);
                    }
                    else
                    {
                        Directory.Move(srcfile, destfile);
                    }
                }

                if (!success)
                {
                    return CompanionErrors.ERR_FILERECORD_NOTFOUND;
                }

                return CompanionErrors.ERROR_SUCCESS;
            }
            catch (System.ArgumentNullException) { return CompanionErrors.ERR_PARAMETER_INVALID; }
            catch (FileNotFoundException) { return CompanionErrors.ERR_PATH_INVALID; }
            catch (DirectoryNotFoundException) { return CompanionErrors.ERR_PATH_INVALID; }
            catch (AccessViolationException) { return CompanionErrors.ERR_ACCESS_DENIED; }
            catch (IOException) { return CompanionErrors.ERR_ACCESS_DENIED; }
            catch (System.Exception) { return CompanionErrors.ERROR_UNKNOWN; }
        }

        // Windows doesn't provide an API to get recently opened files
        public int GetRecentFiles(ref List<String> results)
        {
            // The pre-decrement check fires after the add, so at most 20 entries are added.
            int limitcount = 20;
            FileSystemInfo[] files = null;

            // Lists the files of the user's Recent special folder in GetFiles order, not by time,
            // and returns the paths of those entries themselves. There is no try block, so a
            // failure here throws to the caller.
            DirectoryInfo info = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Recent));

            files = info.GetFiles();

            foreach (var file in files)
            {
                if ((file.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    results.Add(file.FullName);
                    if (--limitcount <= 0)
                    {
                        break;
                    }
                }
            }

            return CompanionErrors.ERROR_SUCCESS;
        }

        public int GetFileWidth(string filepath)
        {
            try
            {
                string extn = Path.GetExtension(filepath).ToLowerInvariant();

                // Image extensions are tested before video ones, and anything else, audio
                // included, returns 0. The image is fully loaded through System.Drawing just to
                // read its size, then disposed to release the file.
                if (imageextns_.Any(s => extn.Contains(s)))
                {
                    System.Drawing.Image image = System.Drawing.Image.FromFile(filepath);
                    int width = image.Width;
                    image.Dispose();
                    return width;
                }
                else if (videoextns_.Any(s => extn.Contains(s)))
                {
                    ShellFile shell = ShellFile.FromFilePath(filepath);
                    // The width comes from the Shell frame-width property; if reading it fails,
                    // the catch makes the method return 0.
                    int width = (Int32)(shell.Properties.System.Video.FrameWidth.Value);
                    shell.Dispose();

                    return width;
                }
            }
            catch
            {

            }
            return 0;
        }

        /// <summary>
        /// Mirrors GetFileWidth, with the same extension tests and fallbacks, but reads the height.
        /// </summary>
        public int GetFileHeight(string filepath)
        {
            try
            {
                string extn = Path.GetExtension(filepath).ToLowerInvariant();
                if (imageextns_.Any(s => extn.Contains(s)))
                {
                    System.Drawing.Image image = System.Drawing.Image.FromFile(filepath);
                    int height = image.Height;
                    image.Dispose();
                    return height;
                }
                else if (videoextns_.Any(s => extn.Contains(s)))
                {
                    ShellFile shell = ShellFile.FromFilePath(filepath);
                    int height = (Int32)(shell.Properties.System.Video.FrameHeight.Value);
                    shell.Dispose();

                    return height;
                }

            }
            catch
            {

            }
            return 0;
        }

        public static double Convert100NanosecondsToMilliseconds(double nanoseconds)
        {
            // One millisecond is 10,000 units of 100 ns, hence the factor 0.0001; 10,000 becomes
            // 1.0.
            return nanoseconds * 0.0001;
        }

        public double GetFileDuration(string filepath)
        {
            try
            {
                string extn = Path.GetExtension(filepath).ToLowerInvariant();

                if (audioextns_.Any(s => extn.Contains(s)) ||
                    videoextns_.Any(s => extn.Contains(s)))
                {
                    ShellFile shell = ShellFile.FromFilePath(filepath);
                    double duration = 0;
                    // The duration property is in 100-nanosecond units and passes through ToString
                    // and TryParse; a value that does not parse leaves duration at 0, and the
                    // method then returns 0.
                    double.TryParse(shell.Properties.System.Media.Duration.Value.ToString(), out duration);

                    shell.Dispose();

                    // Example: 1,234,560,000 units become 123,456 ms, and then 123.456 seconds.
                    if (duration > 0)
                    {
                        //here we need to convert 100 Nanoseconds to  Milliseconds
                        double timelength = Convert100NanosecondsToMilliseconds(duration);
                        //here we need to convert Milliseconds to seconds
                        return timelength / 1000;
                    }
                }

            }
            catch
            {

            }
            return 0;
        }
    }
}
