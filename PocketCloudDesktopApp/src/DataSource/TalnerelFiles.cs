/*
 * Chooses the icon for an entry in a file list. GetItemImage chooses by category and file
 * extension; GetRootFoldersImage chooses by comparing a path with the user's well-known folders
 * and with its drive root. Every icon property goes through Image, which loads the picture from
 * the app's resources through TalnerelImages.LoadBitmapImage on first read and keeps it in its
 * static field. A failed load leaves the field null, so the next read tries again.
 */
using System;
using System.IO;
using System.Windows.Media;
using PocketCloudDesktopApp.Miscellaneous;

namespace PocketCloudDesktopApp.DataSource
{
    /// <summary>
    /// Icons of files and folders: one per kind of file (by extension) and per well-known folder. Each is
    /// loaded on its first use and kept.
    /// </summary>
    public static class TalnerelFiles
    {
        /// <summary>
        /// Pack URI prefix of the app's resource pictures; each icon's file name is appended to it.
        /// </summary>
        private const string ImageFolder = "/PocketCloudDesktopApp;component/Images/";

        /// <summary>
        /// Extensions are stored in lower case with their dot, matching the string that
        /// GetItemImage builds with Path.GetExtension and ToLowerInvariant.
        /// </summary>
        private static readonly string[] m_DocExtensions = { ".doc", ".docx", ".rtf", ".odt" };
        private static readonly string[] m_MusicExtensions = { ".mp3", ".wav", ".wma", ".m4a", ".aac", ".flac", ".ogg" };
        private static readonly string[] m_PptExtensions = { ".ppt", ".pptx", ".pps", ".ppsx", ".odp" };
        private static readonly string[] m_TextExtensions = { ".txt", ".log", ".csv", ".xml", ".ini" };
        private static readonly string[] m_VideoExtensions = { ".mp4", ".m4v", ".mov", ".avi", ".wmv", ".mkv", ".mpg", ".mpeg", ".flv" };
        private static readonly string[] m_XlsExtensions = { ".xls", ".xlsx", ".ods" };
        private static readonly string[] m_ZipExtensions = { ".zip", ".rar", ".7z", ".gz", ".tar", ".cab" };

        /// <summary>
        /// Each field is null until its property is first read.
        /// </summary>
        private static ImageSource m_Desktop, m_FileGeneric, m_FiletypeDoc, m_FiletypeMusic, m_FiletypePdf, m_FiletypePictures;
        private static ImageSource m_FiletypePpt, m_FiletypeText, m_FiletypeVideo, m_FiletypeXls, m_FiletypeZip;
        private static ImageSource m_FolderClosed, m_FolderDownload, m_FolderMusic, m_FolderOpen, m_FolderPictures;
        private static ImageSource m_FolderPocketcloud, m_FolderPodcast, m_FolderVideo, m_Harddrive;

        public static ImageSource Desktop { get { return Image(ref m_Desktop, "Desktop.png"); } }
        public static ImageSource FileGeneric { get { return Image(ref m_FileGeneric, "files.png"); } }
        public static ImageSource FiletypeDoc { get { return Image(ref m_FiletypeDoc, "FiletypeDoc.png"); } }
        public static ImageSource FiletypeMusic { get { return Image(ref m_FiletypeMusic, "FiletypeMusic.png"); } }
        public static ImageSource FiletypePdf { get { return Image(ref m_FiletypePdf, "FiletypePdf.png"); } }
        public static ImageSource FiletypePictures { get { return Image(ref m_FiletypePictures, "FiletypePictures.png"); } }
        public static ImageSource FiletypePpt { get { return Image(ref m_FiletypePpt, "FiletypePpt.png"); } }
        public static ImageSource FiletypeText { get { return Image(ref m_FiletypeText, "FiletypeText.png"); } }
        public static ImageSource FiletypeVideo { get { return Image(ref m_FiletypeVideo, "FiletypeVideo.png"); } }
        public static ImageSource FiletypeXls { get { return Image(ref m_FiletypeXls, "FiletypeXls.png"); } }
        public static ImageSource FiletypeZip { get { return Image(ref m_FiletypeZip, "FiletypeZip.png"); } }
        public static ImageSource FolderClosed { get { return Image(ref m_FolderClosed, "folder.png"); } }
        public static ImageSource FolderDownload { get { return Image(ref m_FolderDownload, "FolderDownload.png"); } }
        public static ImageSource FolderMusic { get { return Image(ref m_FolderMusic, "FolderMusic.png"); } }
        public static ImageSource FolderOpen { get { return Image(ref m_FolderOpen, "FolderOpen.png"); } }
        public static ImageSource FolderPictures { get { return Image(ref m_FolderPictures, "FolderPictures.png"); } }
        public static ImageSource FolderPocketcloud { get { return Image(ref m_FolderPocketcloud, "FolderPocketcloud.png"); } }
        public static ImageSource FolderPodcast { get { return Image(ref m_FolderPodcast, "FolderPodcast.png"); } }
        public static ImageSource FolderVideo { get { return Image(ref m_FolderVideo, "FolderVideo.png"); } }
        public static ImageSource Harddrive { get { return Image(ref m_Harddrive, "Harddrive.png"); } }

        /// <summary>
        /// Folders get the closed folder, files the icon of their kind (by extension); other items have none.
        /// </summary>
        public static ImageSource GetItemImage(string filename, ItemCategory category)
        {
            // Folders are handled before files; any category other than FOLDER or FILE ends with
            // null.
            if (category == ItemCategory.FOLDER)
            {
                return FolderClosed;
            }
            if (category != ItemCategory.FILE)
            {
                return null;
            }

            // A null name becomes "", giving an empty extension that matches no table. Example:
            // "Report.DOCX" gives ".docx", so FiletypeDoc; "logs.tar.gz" gives only ".gz", so
            // FiletypeZip.
            string extension = Path.GetExtension(filename ?? "").ToLowerInvariant();
            // Pictures are tested first, against Utils' own list of image extensions, before the
            // tables here.
            if (Utils.IsOfExtension(filename, Utils.FileExtType.IMAGEFILES)) return FiletypePictures;
            // Example: "Scan.PDF" lowers to ".pdf" and gets FiletypePdf.
            if (extension == ".pdf") return FiletypePdf;
            if (Array.IndexOf(m_DocExtensions, extension) >= 0) return FiletypeDoc;
            if (Array.IndexOf(m_MusicExtensions, extension) >= 0) return FiletypeMusic;
            if (Array.IndexOf(m_PptExtensions, extension) >= 0) return FiletypePpt;
            if (Array.IndexOf(m_TextExtensions, extension) >= 0) return FiletypeText;
            if (Array.IndexOf(m_VideoExtensions, extension) >= 0) return FiletypeVideo;
            if (Array.IndexOf(m_XlsExtensions, extension) >= 0) return FiletypeXls;
            if (Array.IndexOf(m_ZipExtensions, extension) >= 0) return FiletypeZip;
            // Any other extension, and a name without one, gets the generic file icon.
            return FileGeneric;
        }

        /// <summary>
        /// The icon of an exposed root folder: the user's desktop, downloads, music, pictures and videos have
        /// their own, a drive its drive icon, any other folder the closed folder.
        /// </summary>
        public static ImageSource GetRootFoldersImage(string path)
        {
            // Trailing separators are dropped from both sides of every comparison. Example: "D:\"
            // becomes "D:", and its root "D:\" trimmed is also "D:", so a drive gets Harddrive.
            string folder = (path ?? "").TrimEnd('\\', '/');
            if (IsFolder(folder, Environment.GetFolderPath(Environment.SpecialFolder.Desktop))) return Desktop;
            // Downloads is taken as the "Downloads" folder under the user profile.
            if (IsFolder(folder, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"))) return FolderDownload;
            if (IsFolder(folder, Environment.GetFolderPath(Environment.SpecialFolder.MyMusic))) return FolderMusic;
            if (IsFolder(folder, Environment.GetFolderPath(Environment.SpecialFolder.MyPictures))) return FolderPictures;
            if (IsFolder(folder, Environment.GetFolderPath(Environment.SpecialFolder.MyVideos))) return FolderVideo;
            // The length test keeps an empty or separator-only path away from Path.GetPathRoot.
            // Example: "D:\Music" has root "D:\", which trims to "D:", not "D:\Music", so it gets
            // the closed folder.
            if (folder.Length > 0 && IsFolder(folder, Path.GetPathRoot(path))) return Harddrive;
            return FolderClosed;
        }

        private static bool IsFolder(string folder, string specialFolder)
        {
            // GetFolderPath returns an empty string for a folder the system doesn't have; such a
            // folder never matches. The comparison ignores case, as Windows paths do.
            return !String.IsNullOrEmpty(specialFolder) && String.Equals(folder, specialFolder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        private static ImageSource Image(ref ImageSource image, string filename)
        {
            // Only a null field starts a load, so a loaded icon is never loaded again and a failed
            // one is retried on each read.
            if (image == null)
            {
                TalnerelImages.LoadBitmapImage(ref image, ImageFolder + filename);
            }
            return image;
        }
    }
}
