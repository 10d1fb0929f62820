using System;
using System.IO;
using System.IO.Compression;

namespace AetherHelperLib
{
    /// <summary>
    /// Zips a folder beside itself and unzips an archive into a target folder, with the return
    /// values of IAetherCallbacks.ZipFile / UnzipFile.
    /// </summary>
    public class ZipFileOperations
    {
        /// <summary>
        /// Returns the path of the zip made from sourceFolder, or an empty string on failure.
        /// </summary>
        public string ZipFile(string sourceFolder)
        {
            try
            {
                string folder = sourceFolder.TrimEnd('\\', '/');
                string zipPath = folder + ".zip";
                if (File.Exists(zipPath))
                    File.Delete(zipPath);
                System.IO.Compression.ZipFile.CreateFromDirectory(folder, zipPath, CompressionLevel.Optimal, true);
                return zipPath;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns 0, or a CompanionErrors code.
        /// </summary>
        public int UnzipFile(string zipFile, string targetFile)
        {
            try
            {
                if (File.Exists(zipFile) == false)
                    return CompanionErrors.ERR_PATH_INVALID;
                Directory.CreateDirectory(targetFile);
                using (ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(zipFile))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = Path.GetFullPath(Path.Combine(targetFile, entry.FullName));
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
                return CompanionErrors.ERROR_SUCCESS;
            }
            catch (UnauthorizedAccessException) { return CompanionErrors.ERR_ACCESS_DENIED; }
            catch (InvalidDataException) { return CompanionErrors.ERR_FILE_CORRUPTED; }
            catch (Exception) { return CompanionErrors.ERROR_UNKNOWN; }
        }
    }
}
