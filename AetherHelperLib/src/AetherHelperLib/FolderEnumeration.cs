/*
 * Enumerates the direct entries of one folder, taking all entries, only folders, only files, or
 * files whose extension is in the audio, video or image list. It then optionally sorts them by
 * write time, by size, or folders first by name, passing one of the private comparers to
 * Array.Sort. Hidden entries are skipped, the remaining full paths are appended to the caller's
 * list, and exceptions become CompanionErrors codes. GetFileAttribute separately reduces a path's
 * attribute flags to one AetherHelperFileAttribute value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AetherHelperLib
{
    public class FolderEnumeration
    {
        /// <summary>
        /// Each extension in these lists becomes a "*" + extension search pattern, so the file
        /// system's wildcard rules decide which names match.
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

        /* Retrieves all the files and folders for the foldername folder.
           It gets the entries which match the type flag. Returns all the fiels and 
           folders if the type is FILETYPE_ALL. Sort the entries in the order mentioned in sortorder. 
           If ascending is set to true, sorts the data in ascending order.
        */
        public int GetFolderEntries(string foldername, AetherHelperFileType type, AetherHelperOrderBy sortorder, bool ascending, ref List<string> results)
        {
            // The catches below map exceptions to codes. UnauthorizedAccessException gives
            // ERR_ACCESS_DENIED. Any IOException gives ERR_PATH_INVALID, and a missing folder's
            // DirectoryNotFoundException is one of these. Anything else, such as a null or empty
            // folder name, gives ERROR_UNKNOWN.
            try
            {
                FileSystemInfo[] files = null;

                DirectoryInfo info = new DirectoryInfo(foldername);
                // A type value outside these six cases leaves files null, so the loop below throws
                // and the method returns ERROR_UNKNOWN.
                switch (type)
                {
                    case AetherHelperFileType.FILETYPE_ALL:
                        {
                            files = info.GetFileSystemInfos();
                            break;
                        }
                    case AetherHelperFileType.FILETYPE_FOLDER:
                        {
                            files = info.GetDirectories();
                            break;
                        }
                    case AetherHelperFileType.FILETYPE_FILE:
                        {
                            files = info.GetFiles();
                            break;
                        }
                    case AetherHelperFileType.FILETYPE_AUDIO:
                        {
                            // Matches are gathered one extension at a time, so without a sort they
                            // stay grouped in array order: every .mp3 comes before any .wma, and
                            // so on.
                            List<FileSystemInfo> fileinfo = new List<FileSystemInfo>();
                            foreach (var s in audioextns_)
                            {
                                fileinfo.AddRange(info.GetFiles("*" + s));
                            }

                            files = fileinfo.ToArray();

                            break;
                        }
                    case AetherHelperFileType.FILETYPE_VIDEO:
                        {
                            List<FileSystemInfo> fileinfo = new List<FileSystemInfo>();
                            foreach (var s in videoextns_)
                            {
                                fileinfo.AddRange(info.GetFiles("*" + s));
                            }

                            files = fileinfo.ToArray();
                            break;
                        }
                    case AetherHelperFileType.FILETYPE_IMAGE:
                        {
                            List<FileSystemInfo> fileinfo = new List<FileSystemInfo>();
                            foreach (var s in imageextns_)
                            {
                                fileinfo.AddRange(info.GetFiles("*" + s));
                            }

                            files = fileinfo.ToArray();
                            break;
                        }
                }

                // At most one of the three sort blocks matches; any other sortorder value keeps
                // the order the enumeration produced.
                if (sortorder == AetherHelperOrderBy.ORDERBY_DATE)
                {
                    if (ascending)
                    {
                        Array.Sort(files, CompareFilesByDateAsc);
                    }
                    else
                    {
                        Array.Sort(files, CompareFilesByDateDesc);
                    }
                }

                if (sortorder == AetherHelperOrderBy.ORDERBY_SIZE)
                {
                    if (ascending)
                    {
                        Array.Sort(files, CompareFilesBySizeAsc);
                    }
                    else
                    {
                        Array.Sort(files, CompareFilesBySizeDesc);
                    }
                }

                if (sortorder == AetherHelperOrderBy.ORDERBY_FOLDER)
                {
                    if (ascending)
                    {
                        Array.Sort(files, CompareFilesByFolderAsc);
                    }
                    else
                    {
                        Array.Sort(files, CompareFilesByFolderDesc);
                    }
                }


                // Hidden entries are dropped only after sorting. Paths are appended without
                // clearing results, so anything already in the list stays ahead of the new
                // entries.
                foreach (var file in files)
                {
                    //If the file is a hidden file we do not return it.
                    if ((file.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    {
                        results.Add(file.FullName);
                    }

                }

                return CompanionErrors.ERROR_SUCCESS;
            }
            catch (UnauthorizedAccessException) { return CompanionErrors.ERR_ACCESS_DENIED;}
            catch (System.IO.IOException) { return CompanionErrors.ERR_PATH_INVALID; }
            catch (System.Exception) { return CompanionErrors.ERROR_UNKNOWN; }
        }

        /// <summary>
        /// Every directory is placed before every file, and names within each group are ordered by
        /// culture-sensitive string.CompareTo; equal names give 1 rather than 0. Example: b.txt,
        /// Docs (a folder) and a.txt sort as Docs, a.txt, b.txt.
        /// </summary>
        private int CompareFilesByFolderAsc(FileSystemInfo a, FileSystemInfo b)
        {
            bool folderA = (a.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
            bool folderB = (b.Attributes & FileAttributes.Directory) == FileAttributes.Directory;

            //Compare folders and files
            if (folderA != folderB)
            {
                if (folderA)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }

            //if both are folders or if both are files, then compare their names
            if ((a.Name).CompareTo(b.Name) < 0)
            {
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// Every sign of the ascending comparer is flipped here, so files precede folders and names
        /// run from high to low; the same three entries give b.txt, a.txt, Docs.
        /// </summary>
        private int CompareFilesByFolderDesc(FileSystemInfo a, FileSystemInfo b)
        {
            bool folderA = (a.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
            bool folderB = (b.Attributes & FileAttributes.Directory) == FileAttributes.Directory;

            //Compare folders and files
            if (folderA != folderB)
            {
                if (folderA)
                {
                    return 1;
                }
                else
                {
                    return -1;
                }

            }

            //if both are folders or if both are files, then compare their names
            if ((a.Name).CompareTo(b.Name) < 0)
            {
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// Older files sort first here, and the Desc comparer puts newer first;
        /// neither returns 0 on equal times.
        /// </summary>
        private int CompareFilesByDateAsc(FileSystemInfo a, FileSystemInfo b)
        {
            // The comparison uses LastWriteTimeUtc, so the machine's time zone has no effect on
            // the order.
            if (a.LastWriteTimeUtc >= b.LastWriteTimeUtc)
            {
                return 1;
            }
            return -1;
        }

        private int CompareFilesByDateDesc(FileSystemInfo a, FileSystemInfo b)
        {
            // Returning 1 when a is not newer than b pushes a later, which puts the newest write
            // time first.
            if (a.LastWriteTimeUtc <= b.LastWriteTimeUtc)
            {
                return 1;
            }
            return -1;
        }

        private int CompareFilesBySizeAsc(FileSystemInfo a, FileSystemInfo b)
        {
            // The as-casts yield null for DirectoryInfo entries, which then get size -1, so in
            // ascending order folders come before even zero-byte files. Example: a folder, a
            // 0-byte file and a 10-byte file order as folder, 0, 10.
            FileInfo aFile = a as FileInfo;
            FileInfo bFile = b as FileInfo;

            long aSize = (aFile == null) ? -1 : aFile.Length;
            long bSize = (bFile == null) ? -1 : bFile.Length;

            if (aSize > bSize)
            {
                return 1;
            }
            else if (aSize < bSize)
            {
                return -1;
            }

            // Equal sizes return 0, and Array.Sort is not stable, so same-size files, and all
            // folders, may end up in any relative order.
            return 0;
        }
        private int CompareFilesBySizeDesc(FileSystemInfo a, FileSystemInfo b)
        {
            FileInfo aFile = a as FileInfo;
            FileInfo bFile = b as FileInfo;

            // Folders get the same -1 size as in the ascending comparer; with the reversed result
            // they land after every file.
            long aSize = (aFile == null) ? -1 : aFile.Length;
            long bSize = (bFile == null) ? -1 : bFile.Length;

            if (aSize < bSize)
            {
                return 1;
            }
            else if (aSize > bSize)
            {
                return -1;
            }

            return 0;
        }

        public AetherHelperFileAttribute GetFileAttribute(string filepath)
        {
            try
            {
                // An empty path returns FILEATTR_NORMAL at once; a null path throws here and also
                // ends in FILEATTR_NORMAL through the catch.
                if (filepath.Length <= 0)
                {
                    return AetherHelperFileAttribute.FILEATTR_NORMAL;
                }

                //we assume files and folders don't have the same name, it looks normal in Windows, but mac allows to have metadata about
                //file eg: filename.txt and foldername.txt? this should be right in Windows
                FileAttributes attr = FileAttributes.Normal;
                // A directory's flags are read through DirectoryInfo and anything else through
                // File.GetAttributes, which throws for a missing path, so a nonexistent path also
                // reports FILEATTR_NORMAL.
                if (System.IO.Directory.Exists(filepath))
                {
                    DirectoryInfo directory = new DirectoryInfo(filepath);
                    attr = directory.Attributes;
                }
                else
                {
                    attr = File.GetAttributes(filepath);
                }

                // Only hidden, archive, read-only and system flags are mapped, and only the first
                // that is set is reported; any other attributes give 0.
                if ((attr & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    return AetherHelperFileAttribute.FILEATTR_HIDDEN;
                }
                // Order matters here: a hidden read-only file already returned at the hidden
                // check, and an archived read-only file reports FILEATTR_ARCHIVED.
                if ((attr & FileAttributes.Archive) == FileAttributes.Archive)
                {
                    return AetherHelperFileAttribute.FILEATTR_ARCHIVED;
                }
                if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    return AetherHelperFileAttribute.FILEATTR_READONLY;
                }
                if ((attr & FileAttributes.System) == FileAttributes.System)
                {
                    return AetherHelperFileAttribute.FILEATTR_SYSTEM;
                }

                return AetherHelperFileAttribute.FILEATTR_NORMAL;
            }
            catch (System.Exception)
            {
                // FILEATTR_NORMAL is returned both for plain entries and for every failure, so
                // callers cannot tell the two apart.
                return AetherHelperFileAttribute.FILEATTR_NORMAL;
            }
        }
    }
}
