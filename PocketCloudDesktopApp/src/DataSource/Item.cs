/*
 * Holds one entry of a remote computer's file listing: a file, a folder or a label row. It carries
 * the path, size, date and icon data plus the display strings and visibility flags that list and
 * grid views bind to. Many values are derived on demand, and a few are cached in fields the first
 * time they are read: the id, the parent path, the file name and the download location. Changes
 * are announced through two custom events whose PropertyName is a pipe-separated tag rather than a
 * plain property name. Fields marked NonSerialized hold view and transfer state and come back as
 * type defaults after binary deserialization.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;

namespace PocketCloudDesktopApp.DataSource
{
    /// <summary>
    /// Only the non-NonSerialized fields travel through serialization: the GUID, id, title, link,
    /// description, content, file and path names, computer id and name, category, size and check
    /// flag.
    /// </summary>
    [Serializable()]
    public class Item 
    {
        /// <summary>
        /// The event backing fields are excluded from serialization, so subscribers are not carried
        /// along and the events are null on a deserialized item until someone subscribes again.
        /// </summary>
        [field: NonSerialized] public event PropertyChangedEventHandler ItemPropertyImageChanged;
        [field: NonSerialized] public event PropertyChangedEventHandler FileListDownloadProgressChanged;

        /// <summary>
        /// Raises ItemPropertyImageChanged with whatever string the caller passes; SetImageAether
        /// is the caller here and packs a tag, the id and the computer id into it.
        /// </summary>
        protected void OnPropertyImageChanged(string propertyName)
        {
            if (this.ItemPropertyImageChanged != null)
            {
                this.ItemPropertyImageChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        protected void OnPropertyDownloadProgressChanged(string propertyName)
        {
            if (this.FileListDownloadProgressChanged != null)
            {
                this.FileListDownloadProgressChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
#region Fields
        /// <summary>
        /// A fresh GUID is made for each new instance, and it is serialized; Id falls back to its
        /// text form when no explicit id was set.
        /// </summary>
        private Guid   _MyGuidX   = System.Guid.NewGuid();
        private string _Id       = string.Empty;
        private string _Title    = "";
        [NonSerialized] private string _Subtitle = string.Empty;
        private string _Link     = string.Empty;
        private string _Description = string.Empty;
        private string _Content     = string.Empty;
        private string _Filename = string.Empty;
        private string _Pathname = string.Empty;
        /// <summary>
        /// Cache for PathnameOnly; it is filled on the first read once _Pathname is non-empty.
        /// </summary>
        private string _PathnameOnly = "";
        [NonSerialized] private string _FilesizeStrTxn = "";
        [NonSerialized] private string _ModificationDateQuery = "";
        /// <summary>
        /// Cache for DownloadLocation; because it is NonSerialized, it is rebuilt from ComputerName
        /// after deserialization.
        /// </summary>
        [NonSerialized] private string _DownloadLocation = "";
        private string _ComputerId = string.Empty;
        private string _ComputerName = string.Empty;
		
        [NonSerialized] private int  _Ordinal  = 0;
        [NonSerialized] private byte[] _SnapshotImage = null;
        [NonSerialized] private bool _SnapshotImageObtained = false;
        [NonSerialized] private System.Windows.Media.ImageSource _Image = null;
        [NonSerialized] private System.Windows.Media.ImageSource _ImageBack = null;
        /// <summary>
        /// Once this is true, SetImageAether returns at once, so the indexed icon is looked up only
        /// until one lookup succeeds.
        /// </summary>
        [NonSerialized] private bool _ImageAetherUpdated = false;
        [NonSerialized] private UInt32 _ImageIndex = 0;

        private ItemCategory _Category = ItemCategory.FILE;
        private UInt64 _Filesize = 0;
        [NonSerialized]
        private DateTime _ModificationDate;
        private bool _IsChecked = false;
        [NonSerialized] private UInt32 _TotalCount = new UInt32();
        [NonSerialized] private System.Windows.FontWeight _ItemFontWeight = FontWeights.Regular;
        [NonSerialized] private int _TotalCountBrowseHistory = 0;
        [NonSerialized] private UInt32 _FetchedCount = 0;
        [NonSerialized] private bool _FileFolderListDownloadOnProgress = false;
        [NonSerialized] private string _FilePropertySize = string.Empty;
        [NonSerialized] private Visibility _OptionsWhenSelected = Visibility.Collapsed;
        [NonSerialized] private System.Windows.Media.Brush _OptionsSelectedBackground = System.Windows.Media.Brushes.Transparent;
        [NonSerialized] private Visibility _DropBoxFolderDownload;
        [NonSerialized] private string _TxnId = "";
        [NonSerialized] private Visibility _IsTxnProgressVisible = Visibility.Collapsed;
        [NonSerialized] private double _TxnProgressValue;
        [NonSerialized] private Visibility _IsTxnSuspendVisible = Visibility.Collapsed;
        [NonSerialized] private Visibility _IsTxnResumeVisible = Visibility.Collapsed;
        [NonSerialized] private Visibility _IsTxnCancelVisible = Visibility.Collapsed;

	

       #endregion

      public Item() 
      {
      }

	/// <summary>
	/// Field initializers do not run on deserialization; the panels and transfer controls start
	/// collapsed as on a new item.
	/// </summary>
	[System.Runtime.Serialization.OnDeserialized]
	private void OnItemDeserialized(System.Runtime.Serialization.StreamingContext context)
	{
		// WPF's Visibility enum has Visible as its zero value, so without this reset every
		// progress bar and button on a deserialized item would show. _DropBoxFolderDownload is not
		// reset here.
		_OptionsWhenSelected = Visibility.Collapsed;
		_IsTxnProgressVisible = Visibility.Collapsed;
		_IsTxnSuspendVisible = Visibility.Collapsed;
		_IsTxnResumeVisible = Visibility.Collapsed;
		_IsTxnCancelVisible = Visibility.Collapsed;
	}
     
      /// <summary>
      /// Leaves the category at its FILE default; the parameterless constructor and the one taking
      /// computer data but no category do the same.
      /// </summary>
      public Item(string title) 
      {
	_Title = title;
      }

	/// <summary>
	/// These two image constructors always make a FOLDER; use the category overload for anything
	/// else.
	/// </summary>
	public Item(string title, System.Windows.Media.ImageSource image) {
		_Title = title;
		_Image = image;
		_Category = ItemCategory.FOLDER;
	}

	public Item(string title, string path, System.Windows.Media.ImageSource image) {
		_Title = title;
		_Pathname = path;
		_Image = image;
		_Category = ItemCategory.FOLDER;
	}

	/// <summary>
	/// This overload goes through the property setters, which here only store the values.
	/// </summary>
	public Item(string title, ItemCategory category, System.Windows.Media.ImageSource image) {
		this.Title = title;
		this.Category = category;
		this.Image = image;
	}

	/// <summary>
	/// Builds a listing entry from remote data. Title and Filename both take the file name, and the
	/// icon comes from the category and name rather than from imageindex; SetImageAether can later
	/// swap in the indexed icon.
	/// </summary>
	public Item(string computerId, string computername, ItemCategory category, string filename, string pathname, UInt64 filesize, DateTime moddate, UInt32 imageindex, UInt32 totalCount) {
		_ComputerId = computerId;
		_ComputerName = computername;
		_Title = filename;
		_Filename = filename;
		_Pathname = pathname;
		_Filesize = filesize;
		_ModificationDate = moddate;
		_ImageIndex = imageindex;
		_Title = filename;
		_TotalCount = totalCount;
		_Category = category;
		// The id ties the path to its computer, for example computerId "PC1" and path "C:\a.txt"
		// give "[PC1]C:\a.txt", so the same path on two machines yields two ids.
		_Id = "[" + computerId + "]" + pathname;
		_Image = TalnerelFiles.GetItemImage(filename, category);
	}



	/// <summary>
	/// Sets no path or file name and keeps the FILE category.
	/// </summary>
	public Item(string title, string computername, string computerId, UInt32 totalCount, System.Windows.Media.ImageSource image) {
		_Title = title;
		_ComputerName = computername;
		_ComputerId = computerId;
		_TotalCount = totalCount;
		_Image = image;
	}

	// GUID struct
	public System.Guid MyGuidX
	{
		get { 
			return _MyGuidX; 
		}
		set { 
			_MyGuidX = value; 
		}
	}

#region Properties
	#region ID
	/// <summary>
	/// An empty or null id is replaced by the GUID text the first time it is read, so after that
	/// first read the id stays the same for this item even if the GUID later changes.
	/// </summary>
	public string Id {
		get { 
			if (String.IsNullOrEmpty(_Id))
			{
				_Id = _MyGuidX.ToString();
			}
			return _Id; 
		}
		set { 
			_Id = value; 
		}
	}
#endregion

	#region Title
	/// <summary>
	/// A null title is turned into an empty string and stored, so callers of Title never see null.
	/// </summary>
	public string Title {
		get {
			if (_Title == null) _Title = "";
			return _Title; 
		}
		set { 
			_Title = value; 
		}
	}

	/// <summary>
	/// Titles longer than 25 characters are cut to 25 and given "...", so a 30-character title
	/// shows as 28 characters.
	/// </summary>
	public string TitleEllipse {
		get 
		{ 
			if (_Title == null) _Title = "";
			if (_Title.Length >  25)
			{
				return (_Title.Substring(0, 25) + "...");
			}
			else
			{
				return _Title ;
			}
		}
	}

	/// <summary>
	/// Maps the special folder keys to localized resource labels, and the singular and plural video
	/// and picture keys give the same label. "Normal" shows the file name part of the path. The
	/// lookup reads _Title directly, so it expects a non-null title.
	/// </summary>
	public string TitleFolder {
		get {
			String title = "";
			if (_Title.Equals("Normal"))
			{
				title = this.FilenameOnly;
			}
			else if (_Title.Equals("Desktop"))
			{
				title = PocketCloudDesktopApp.Properties.Resources.Lbl_FolderDesktop;
			}
			else if (_Title.Equals("MyDocuments"))
			{
				title = PocketCloudDesktopApp.Properties.Resources.Lbl_FolderMyDocuments;
			}
			else if (_Title.Equals("MyMusic"))
			{
				title = PocketCloudDesktopApp.Properties.Resources.Lbl_FolderMyMusic;
			}
			else if (_Title.Equals("MyVideo"))
			{
				title = PocketCloudDesktopApp.Properties.Resources.Lbl_FolderMyVideos;
			}
			else if (_Title.Equals("MyVideos"))
			{
				title = PocketCloudDesktopApp.Properties.Resources.Lbl_FolderMyVideos;
			}
			else if (_Title.Equals("MyPicture"))
			{
				title = PocketCloudDesktopApp.Properties.Resources.Lbl_FolderMyPictures;
			}
			else if (_Title.Equals("MyPictures"))
			{
				title = PocketCloudDesktopApp.Properties.Resources.Lbl_FolderMyPictures;
			}
			else
				title = _Title;

			// If the mapping leaves nothing, for example an empty title or a "Normal" entry with
			// no file name, the full path is shown instead.
			if (string.IsNullOrEmpty(title))
				title = _Pathname;

			return title; 
		}
	}

	public string TitleClean {
		get {
			return _Title; 
		}
	}

	/// <summary>
	/// Unlike TitleEllipse, the cut here yields exactly 24 characters: a 30-character title becomes
	/// its first 21 characters plus "...". A title of exactly 24 characters is kept whole.
	/// </summary>
	public string TitleStr {
		get {
			string strTitle = PocketCloudDesktopApp.Miscellaneous.Utils.HackCleanseUnicode(_Title);
			if (strTitle.Length > 24)
			{
				strTitle = strTitle.Substring(0, 21) + "...";
			}
			return strTitle;
		}
	}

	/// <summary>
	/// Goes through Title, so a null title is first normalized to an empty string.
	/// </summary>
	public string TitleAsciiClean {
		get {
			return PocketCloudDesktopApp.Miscellaneous.Utils.ToAlphaNumeric(this.Title);
		}
	}

#endregion

#region Subtitle
	public string Subtitle {
		get { return _Subtitle; }
		set { _Subtitle = value; }
	}
#endregion

#region Ordinal
	public int Ordinal 
	{
		get { return _Ordinal; }
		set { _Ordinal = value; }
	}
#endregion

	#region Thumbnails Image
	public byte[] SnapshotImage
	{
		get { return _SnapshotImage; }
		set { _SnapshotImage = value; }
	}

	public bool SnapshotImageObtained
	{
		get { return _SnapshotImageObtained; }
		set { _SnapshotImageObtained = value; }
	}
#endregion

#region Image (of icon from Desktop)
	public  ImageSource Image {
		get { return _Image; }
		set 
		{ 
			_Image = value; 
		}
	}
        
	public ImageSource ImageBack {
		get { return _ImageBack; }
		set { 
			_ImageBack = value; 
		}
	}

	/// <summary>
	/// Swaps the icon for the one at _ImageIndex, at most once. If the lookup returns null, the
	/// flag stays false and a later call tries again.
	/// </summary>
	public void SetImageAether()
	{
		if (_ImageAetherUpdated) return;
		ImageSource img = DataSourceComponent.GetImage(_ImageIndex);
		if (img != null)
		{
			_Image = img;
			_ImageAetherUpdated = true;
			// Subscribers receive a tag such as "ImageAether|<id>|<computerId>" and must split on
			// '|' to find which item changed.
			OnPropertyImageChanged("ImageAether|" + this.Id + "|" + this.ComputerId);
		}
	}
        
	public bool ImageAetherUpdated {
		get { return _ImageAetherUpdated; }
		set { 
			_ImageAetherUpdated = value; 
		}
	}

	public UInt32 ImageIndex
	{
		get { return _ImageIndex; }
		set { _ImageIndex = value; }
	}
#endregion

	#region Link
	public string Link {
		get { return _Link; }
		set { 
			_Link = value; 
		}
	}
#endregion

	#region Category
	public ItemCategory Category {
		get { return _Category; }
		set { _Category = value; }
	}

	public bool IsFile {
		get { return _Category == ItemCategory.FILE; }
	}

	/// <summary>
	/// A LABEL row titled exactly "Folders" also counts, so header rows of the folder section act
	/// like folders for this check.
	/// </summary>
	public bool IsFolderOrFoldersLabel {
		get { return _Category == ItemCategory.FOLDER || (_Category == ItemCategory.LABEL  && _Title == "Folders"); }
	}

	/// <summary>
	/// Folders and files get type names, and every other category gets "File".
	/// </summary>
	public string Filetype {
		get { 
			if (_Category == ItemCategory.FOLDER)
			    return "File folder";

			if (_Category == ItemCategory.FILE)
			{
			    // The extension is upper-cased, so "report.pdf" and "REPORT.PDF" both give "Adobe
			    // Acrobat Document".
			    string ext = Path.GetExtension(_Filename).ToUpper();
			    // An extension of length 1 or less means no usable extension, so "File" is
			    // returned. Extensions not in the table become their letters plus " File", so
			    // "data.csv" gives "CSV File".
			    if (ext.Length > 1)
			    {
			        switch (ext)
			        {
			            case ".TXT" :
			                return "Text Document";
			            case ".PDF" :
			                return "Adobe Acrobat Document";
			            case ".EXE" :
			                return "Application";
			            case ".DLL" :
			                return "Application extension";
			        }
					// default
			        return (ext.Substring(1) + " File");
			    }
			}
			return "File"; // unknown;
		}
	}
#endregion

#region Description
	public string Description {
		get { return _Description; }
		set { _Description = value; }
	}
#endregion

#region Content
	public string Content {
		get { return _Content; }
		set { _Content = value; }
	}
#endregion

#region Filename
	public string Filename {
		get { return _Filename; }
		set { _Filename = value; }
	}
#endregion

#region Pathname
	public string Pathname {
		get { return _Pathname; }
		set { _Pathname = value; }
	}

    /// <summary>
    /// Read-only parent path, cached after the first successful split. A path with no separator, or
    /// with one only at index 0, leaves it empty, and later reads retry the split.
    /// </summary>
    public string PathnameOnly {
		get 
		{ 
			if (string.IsNullOrEmpty(_PathnameOnly) && !string.IsNullOrEmpty(_Pathname))
			{
				// Backslash is tried first. Only when it is missing or at index 0 is '/' used, so
				// "C:\Users\a.txt" gives "C:\Users" and "home/u/a.txt" gives "home/u".
				var at = _Pathname.LastIndexOf('\\');
				if (0 >= at)
					at = _Pathname.LastIndexOf('/');
				if (0 < at)
				{
					_PathnameOnly = _Pathname.Substring(0, at);
				}
			}
			return _PathnameOnly; 
		}
    }

	/// <summary>
	/// Fills the stored file name from the path the first time it is empty, so a later read returns
	/// the stored value even if Pathname changes.
	/// </summary>
	public string FilenameOnly {
		get 
		{ 
			if (string.IsNullOrEmpty(_Filename) && !string.IsNullOrEmpty(_Pathname))
			{
				_Filename = PocketCloudDesktopApp.Miscellaneous.Utils.GetFilenameOnly(_Pathname);
			}
			return _Filename;
		}
	}

    /// <summary>
    /// Returns the text after the last separator, with backslash preferred and '/' used when no
    /// backslash is found past index 0. "dir/a.txt" gives "a.txt", and a path with no separator at
    /// all gives an empty string.
    /// </summary>
    public static string GetFilenameOnly(string pathname) 
	{
		string fnPure = "";
	    if (!string.IsNullOrEmpty(pathname))
	    {
		    try
		    {
			    var at = pathname.LastIndexOf('\\');
			    if (0 >= at)
			    {
					at = pathname.LastIndexOf('/');
			    }
			    // The length argument equals the characters after the separator, so the substring
			    // always ends at the end of the string.
			    if (0 <= at)
			    {
					fnPure = pathname.Substring(at + 1, pathname.Length - at - 1);
			    }
		    }
		    catch (Exception eg) {
				string errMsg = eg.Message;
            }

	    }
		return fnPure;
	}

#endregion

#region Filesize
	public UInt64 Filesize {
		get { return _Filesize; }
		set { _Filesize = value; }
	}

	/// <summary>
	/// Folders show no size; files and other categories are formatted from the byte count.
	/// </summary>
	public string FilesizeStr {
		get { 
			if (_Category == ItemCategory.FOLDER)
				return ""; 
			return PocketCloudDesktopApp.Miscellaneous.Utils.SizeFormatKMGFull(_Filesize);
		}
	}

	/// <summary>
	/// A transfer can put its own progress text here. When that text is empty, the plain size text
	/// is shown, which is how CopyTxnStatus returns the display to normal.
	/// </summary>
	public string FilesizeStrTxn
	{
		get { 
			if (string.IsNullOrEmpty(_FilesizeStrTxn))
				return this.FilesizeStr; 
			return _FilesizeStrTxn; 
		}
		set { _FilesizeStrTxn = value; }
	}

	public string ModificationDateQuery {
		get { return _ModificationDateQuery; }
		set { _ModificationDateQuery = value; }
	}
#endregion

#region Modification Date
	public DateTime ModificationDate {
		get { return _ModificationDate; }
		set { _ModificationDate = value; }
	}

	/// <summary>
	/// ToLocalTime treats a value of Unspecified kind as UTC. ModificationDate is NonSerialized, so
	/// a deserialized item shows the date of DateTime.MinValue.
	/// </summary>
	public string ModificationDateDisplay {
		get { return _ModificationDate.ToLocalTime().ToShortDateString(); }
	}

	/// <summary>
	/// Files show "date  |  size", folders only the date, and labels and other categories nothing.
	/// </summary>
	public string SizeAndDateDisplay {
		get { 
			if (this.Category == ItemCategory.FOLDER)
				return this.ModificationDateDisplay;
			if (this.Category == ItemCategory.FILE)
				return this.ModificationDateDisplay + "  |  " + this.FilesizeStr;
			return "";
		}
	}

#endregion

	#region Local File
	/// <summary>
	/// Relative folder under the download area for this item's computer: the computer name reduced
	/// to alphanumerics plus a trailing backslash. It is computed once and cached.
	/// </summary>
	public string DownloadLocation {
		get 
		{ 
			if (String.IsNullOrEmpty(_DownloadLocation))
			{
				this._DownloadLocation = PocketCloudDesktopApp.Miscellaneous.Utils.ToAlphaNumeric(this.ComputerName) + "\\";
			}
			return this._DownloadLocation; 
		}
	}
	/// <summary>
	/// Checks the same path that LocalPath builds, as a directory for folders and as a file for
	/// everything else.
	/// </summary>
	public bool Exists()
	{
        string target = Miscellaneous.Utils.AppDownloadArea + this.DownloadLocation + this.FilenameOnly;
		if (this.Category == ItemCategory.FOLDER)
			return System.IO.Directory.Exists(target);
		else
			return System.IO.File.Exists(target);
	}
    /// <summary>
    /// Only FILE items are deleted, and any exception from the delete is swallowed, so a missing or
    /// locked file makes this a silent no-op.
    /// </summary>
    public void DeleteLocal()
    {
        if (Category == ItemCategory.FILE)
        {
            try
            {
                System.IO.File.Delete(this.LocalPath());
            }
            catch (Exception)
            {
                //do not care
            }
        }
    }
    /// <summary>
    /// Full local path: download area, then the per-computer folder, then the file name part of the
    /// item.
    /// </summary>
    public string LocalPath()
    {
        return PocketCloudDesktopApp.Miscellaneous.Utils.AppDownloadArea + this.DownloadLocation + this.FilenameOnly; 
    }
	/// <summary>
	/// Returns true when the per-computer download folder exists or could be made, and false after
	/// reporting an error through the main window.
	/// </summary>
	public bool VerifyLocalFolder()
	{
        string target = Miscellaneous.Utils.AppDownloadArea + this.DownloadLocation;
		// A file standing at the target path counts as success, and no directory is created in
		// that case.
		if (System.IO.File.Exists(target))
		{
			// a file of the same name is already there; treat it as present
			return true;
		}
		try
		{
			// CreateDirectory also returns without error when the directory already exists, so
			// existing folders end up here with true.
			System.IO.Directory.CreateDirectory(target);
			return true;
		}
		catch (System.Exception eg) 
		{
			 MainWindow.TheMainWindow.TalnerelMessage("[?VerifyLocalFolder] " + eg.Message);
		}		
		return false;
	}
	#endregion

	#region ComputerId
	public string ComputerId {
		get { return _ComputerId; }
		set { _ComputerId = value; }
	}
#endregion

#region ComputerName
	public string ComputerName {
		get { return _ComputerName; }
		set { _ComputerName = value; }
	}
#endregion

        #region ItemFontWeight
        public System.Windows.FontWeight ItemFontWeight
        {
            get { return _ItemFontWeight; }
            set { _ItemFontWeight = value;  } 
        }
#endregion

	#region Misc Features
	public bool IsChecked 
	{ 
		get { return this._IsChecked; }
		set { this._IsChecked = value; }
	}
	#endregion

    #region Misc File Features

    /// <summary>
    /// Computes a fixed text each time it is read: "tbd..." for files and an empty string for
    /// everything else.
    /// </summary>
    public string FilePropertySize
	{
        get 
        {
            if (this._Category == ItemCategory.FILE)
            {
                _FilePropertySize = "tbd...";
            }
            else
            {
                _FilePropertySize = "";
            }
            return this._FilePropertySize;
        }
	}
	#endregion

        #region Tag
        public UInt32 TotalCount
        {
            get { return _TotalCount; }
            set { _TotalCount = value; }
        }
        /// <summary>
        /// A zero count shows as an empty string, so rows with no known count leave that cell
        /// blank.
        /// </summary>
        public string TotalCountStr
        {
            get 
            {
                if (this._TotalCount == 0)
                    return "";
                return this._TotalCount.ToString();
            }

        }
        /// <summary>
        /// Diagnostic text in the form "fetched - total : browse history", for example "20 - 100 :
        /// 3".
        /// </summary>
        public string TotalFolderItemsCountDiag
        {
            get { return this.FetchedCount.ToString() + " - " + this.TotalCount.ToString() + " : " + this.TotalCountBrowseHistory.ToString(); }
        }
        public int TotalCountBrowseHistory
        {
            get { return _TotalCountBrowseHistory; }
            set { _TotalCountBrowseHistory = value; }
        }
        public UInt32 FetchedCount
        {
            get { return _FetchedCount; }
            set { _FetchedCount = value; }
        }
        /// <summary>
        /// Resets only the fetched and total counts; TotalCountBrowseHistory keeps its value.
        /// </summary>
        public void ClearFetchHistory()
        {
            _FetchedCount = 0; _TotalCount = 0;
        }
        /// <summary>
        /// The event fires only when the value actually changes, so setting the same state twice
        /// notifies once.
        /// </summary>
        public bool FileFolderListDownloadOnProgress
        {
            get { return _FileFolderListDownloadOnProgress; }
            set 
            { 
                if (_FileFolderListDownloadOnProgress != value)
                {
                    _FileFolderListDownloadOnProgress = value;
                    // The tag tells listeners which state was entered and for which item, for
                    // example "DownloadDone|<id>". Reading Id here may first fill it from the
                    // GUID.
                    string propertyDisplay = (_FileFolderListDownloadOnProgress ? "DownloadOnProgress" : "DownloadDone");
                    propertyDisplay += ("|" + this.Id.ToString());
                    OnPropertyDownloadProgressChanged(propertyDisplay);
                } 
            }
        }

       #endregion

        #region Visual related
        /// <summary>
        /// Label rows are shorter than entry rows; ItemHeight35 gives a second, smaller pair of
        /// heights for the same rule.
        /// </summary>
        public int ItemHeight
        {
            get 
            { 
                if (this._Category == ItemCategory.LABEL) 
                    return 24;
                return 46; 
            }
        }
        public int ItemHeight35
        {
            get
            {
                if (this._Category == ItemCategory.LABEL)
                    return 25;
                return 35;
            }
        }

        public System.Windows.Visibility ShowAsLabel
        {
            get 
            {   
                if (this.Category == ItemCategory.LABEL)
                    return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Collapsed; 
            }
        }


        public System.Windows.Visibility ShowAsItem
        {
            get
            {
                if (this.Category == ItemCategory.LABEL)
                    return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }

        public System.Windows.Visibility OptionsWhenSelected
        {
            set { _OptionsWhenSelected = value;  }
            get { return _OptionsWhenSelected; }
        }

        public System.Windows.Visibility DropBoxFolderDownload 
        {
            set { _DropBoxFolderDownload = value; }
            get { return _DropBoxFolderDownload; }
        }
        /// <summary>
        /// Labels always get dark gray. Other rows get a pale background when their options panel
        /// is visible and white otherwise, and the result is stored in the field each time it is
        /// read.
        /// </summary>
        public System.Windows.Media.Brush OptionsSelectedBackground
        {
            get 
            { 
                if (this.Category == ItemCategory.LABEL)
                {
                    return System.Windows.Media.Brushes.DarkGray;
                }
                if (this.OptionsWhenSelected == System.Windows.Visibility.Visible)
                {
                    _OptionsSelectedBackground = System.Windows.Media.Brushes.WhiteSmoke; 
                }
                else
                {
                    _OptionsSelectedBackground = System.Windows.Media.Brushes.White;
                }
                return _OptionsSelectedBackground; 
            }
        }
        #endregion
        
        #region DataGrid item transaction
        public string TxnId
        {
            get { return _TxnId; }
            set { _TxnId = value; }
        }

        //status
        public Visibility IsTxnProgressVisible
        {
            get { return _IsTxnProgressVisible; }
            set { _IsTxnProgressVisible = value; }
        }
        public double TxnProgressValue
        {
            get { return _TxnProgressValue; }
            set { _TxnProgressValue = value; }
        }
        public Visibility IsTxnSuspendVisible
        {
            get { return _IsTxnSuspendVisible; }
            set { _IsTxnSuspendVisible = value; }
        }
        public Visibility IsTxnResumeVisible
        {
            get { return _IsTxnResumeVisible; }
            set { _IsTxnResumeVisible = value; }
        }
        public Visibility IsTxnCancelVisible
        {
            get { return _IsTxnCancelVisible; }
            set { _IsTxnCancelVisible = value; }
        }
#endregion
#endregion


        /// <summary>
        /// Copies a transfer's state onto this row so the grid can show progress and the suspend,
        /// resume and cancel buttons.
        /// </summary>
        public void CopyTxnStatus(ItemActivity activity)
        {
            if (activity.IsOfPendingStatus())
            {
                this.TxnId = activity.TxnId;
                this.IsTxnProgressVisible = Visibility.Visible;
                this.TxnProgressValue = activity.ProgressCurrentValue;
                this.FilesizeStrTxn = activity.StatusSizeProgress;
                this.IsTxnCancelVisible = activity.IsCancelVisible;
                this.IsTxnResumeVisible = activity.IsResumeVisible;
                this.IsTxnSuspendVisible = activity.IsSuspendVisible;
            }
            else
            {
                // For a finished or non-pending activity, the bar is hidden and the size text
                // cleared so FilesizeStrTxn falls back to the plain size. TxnId and the three
                // button visibilities keep their last values.
                this.IsTxnProgressVisible = Visibility.Collapsed;
                this.TxnProgressValue = -1;
                this.FilesizeStrTxn = "";
            }
        }

    }
}
