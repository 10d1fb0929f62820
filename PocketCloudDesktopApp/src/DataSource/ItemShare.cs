/*
 * Describes a shared file as an Item plus sharing details: companion key, transaction id, public
 * and cloud flags, content type, state and URLs. The constructor sets all of these once, and they
 * are exposed as plain properties. Display helpers turn the cloud flag into a source label and the
 * modification time into a local short date. They also supply a default icon when none was
 * resolved.
 */
using System;
using System.Windows.Media;
using System.IO;
using System.ComponentModel;

namespace PocketCloudDesktopApp.DataSource
{
   public class ItemShare : Item        
    {
        private string companion_key;
        private string transactionId;
        private int file_type;
        private bool is_public_file;
        private bool on_cloud;
        private string content_type;
        private int file_state;        
        private string url;
        private string upload_Url;


        public string CompanionKey
        {
            get { return companion_key; }
            set { companion_key = value; }
        }
        public string TransactionId
        {
            get { return transactionId; }
            set { transactionId = value; }
        }
        public int FileType
        {
            get { return file_type; }
            set { file_type = value; }
        }
        public bool IsPublicFile
        {
            get { return is_public_file; }
            set { is_public_file = value; }
        }
        public bool OnCloud
        {
            get { return on_cloud; }
            set { on_cloud = value; }
        }
        public string ContentFtype
        {
            get { return content_type; }
            set { content_type = value; }
        }
        public int FileState
        {
            get { return file_state; }
            set { file_state = value; }
        }        
        public string Url
        {
            get { return url; }
            set { url = value; }
        }
        public string UploadUrl
        {
            get { return upload_Url; }
            set { upload_Url = value; }
        }
       
        #region Events
        public event PropertyChangedEventHandler ItemActivityShareComplete;

        protected void OnPropertyItemActivityShareComplete(string propertyName)
        {
            var eh = ItemActivityShareComplete;
            if (eh != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                eh(this, e);
            }
        }
        #endregion

        /// <summary>
        /// Returns "PC" when on_cloud is false and "Cloudbin" otherwise.
        /// </summary>
        public string SharingFrom
        {
            get 
            {
                if (!on_cloud)
                    return "PC";
                else
                    return "Cloudbin";
            }
        }
        public string ModifiedTimeStr
        {
                // Converts the stored time to local time, then formats it with the current
                // culture's short date pattern.
                get { return ModificationDate.ToLocalTime().ToShortDateString(); }             
        }

        private ImageSource _image;
        public ImageSource Image
        {
            get
            {
                // The image loads lazily: if the constructor's file-type lookup gave null, or null
                // is set later, the first read loads the generic files.png image and keeps it in
                // _image through the ref argument.
                if (null == _image)
                {
                    TalnerelImages.LoadBitmapImage(ref _image, @"/PocketCloudDesktopApp;component/Images/files.png");
                }
                return _image;
            }
            set { _image = value; }
        }

        public ItemShare(string tranId, string fileName, string companionKey,ulong fileSize, DateTime fileTime, int fileType, bool isPublicFile, bool onCloud, string contentType, int fileState, string urlstr,string uploadUrl)
        {
            // The transaction id goes to TransactionId, not to Item.Id, which the share data
            // source compares when removing.
            this.transactionId = tranId;
            // ComputerName is always "Cloudbin", even when onCloud is false and SharingFrom
            // reports "PC".
            this.ComputerName = "Cloudbin";
            // Title keeps only the file-name part of the path, for example "a.txt" from a path
            // ending in that name; Pathname keeps the full string.
            this.Title = Path.GetFileName(fileName);
            this.Pathname = fileName;
            this.Image = TalnerelFiles.GetItemImage(fileName, ItemCategory.FILE);
            this.companion_key = companionKey;            
            this.Filesize = fileSize;
            this.ModificationDate = fileTime;
            this.file_type = fileType;
            this.is_public_file = isPublicFile;
            this.on_cloud = onCloud;
            this.content_type = contentType;
            this.file_state = fileState;
            this.url = urlstr;
            this.upload_Url = uploadUrl;            
        }                
    }
}
