/*
 * Declares the wire contract of a duplex WCF file-explorer service and a helper that keeps Windows
 * from sleeping. The data classes put DataMember on private fields, so their snake_case field
 * names form the message schema, not the public property names. The properties only pass values
 * through. Service operations return an int status and hand data back through out parameters;
 * transfer-style operations also return a transid. The one-way NotifyTransaction callback pushes
 * status and byte counts to the client. SleepManager keeps one static power-request handle under a
 * lock: DisableAutoSleep creates it and EnableAutoSleep releases it.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.ServiceModel.Description;
using System.Security.Cryptography;

namespace AetherServiceLib
{
	/// <summary>
	/// With DataContract on the enum, only members marked EnumMember can be serialized, and they
	/// travel by name. The numbers 2 to 7 therefore matter only within each process, and renaming a
	/// member changes the wire format.
	/// </summary>
	[DataContract(Namespace = "http://www.companion-host.example/companion/2013/04")]
	public enum IFileType
	{
		[EnumMember]
		FILETYPE_FILE = 2,
		[EnumMember]
		FILETYPE_FOLDER = 3,
		[EnumMember]
		FILETYPE_ALL = 4,
		[EnumMember]
		FILETYPE_AUDIO = 5,
		[EnumMember]
		FILETYPE_VIDEO = 6,
		[EnumMember]
		FILETYPE_IMAGE = 7,
	}

	/// <summary>
	/// Passed to GetFolderEntries and GetSharesList to pick the sort key; the direction travels
	/// separately in their bool argument.
	/// </summary>
	[DataContract(Namespace = "http://www.companion-host.example/companion/2013/04")]
    public enum IOrderBy
	{
		[EnumMember]
		ORDERBY_SIZE = 0,
		[EnumMember]
		ORDERBY_DATE = 1,
		[EnumMember]
		ORDERBY_NAME = 2,
		[EnumMember]
		ORDERBY_FOLDER = 3,
	}

	public enum IStreamAttribute
	{
		[EnumMember]
		STREAMATTR_NONE = 0,
		[EnumMember]
		STREAMATTR_VIDEOSTREAMENABLED = 1,
		[EnumMember]
		STREAMATTR_AUDIOSTREAMENABLED = 2,
	}

	/// <summary>
	/// Because the DataMember marks sit on the private fields, renaming a field changes the element
	/// name clients see, even if its property keeps its name.
	/// </summary>
	[DataContract(Namespace = "http://www.companion-host.example/companion/2013/04")]
	public class IFolderEntry
	{
		[DataMember]
		private IFileType file_type = IFileType.FILETYPE_ALL;
		[DataMember]
		private string file_name;
		[DataMember]
		private string file_path;
		[DataMember]
		private DateTime modified_date;
		[DataMember]
		private Int64 file_size;
		[DataMember]
		private IStreamAttribute file_attribute;
		[DataMember]
		private UInt32 icon_index;
		[DataMember]
		private Boolean thumbnail;
		[DataMember]
		private int width;
		[DataMember]
		private int height;
		[DataMember]
		private double duration;

        public IFileType FileType 
		{
            get { return file_type; }
            set { file_type = value; }
        }

        public String FileName 
		{
            get { return file_name; }
			set { file_name = value; }
		}
		public String FilePath 
		{
            get { return file_path; }
			set { file_path = value; }
		}
		public DateTime ModifiedDate 
		{
            get { return modified_date; }
			set { modified_date = value; }
		}
		public Int64 FileSize 
		{
            get { return file_size; }
			set { file_size = value; }
		}
		public IStreamAttribute FileAttribute 
		{
            get { return file_attribute; }
			set { file_attribute = value; }
		}
		public Boolean Thumbnail 
		{
            get { return thumbnail; }
			set { thumbnail = value; }
		}

        public UInt32 IconIndex 
	    {
            get { return icon_index; }
            set { icon_index = value; }
        }

		public Int32 Width
		{
			get { return width; }
			set { width = value; }
		}

		public Int32 Height
		{
			get { return height; }
			set { height = value; }
		}

		public double Duration
		{
			get { return duration; }
			set { duration = value; }
		}
    }

	/// <summary>
	/// Request body for GetLink, GetDirectLink, Share, ShareFromClient and Unshare. file_date is a
	/// plain string, so the contract itself fixes no date format.
	/// </summary>
	[DataContract(Namespace = "http://www.companion-host.example/companion/2013/04")]
	public class ISharedFileRequest
	{
		[DataMember]
		private IFileType file_type = IFileType.FILETYPE_ALL;
		[DataMember]
		private String path;
		[DataMember]
		private String companion_key;
		[DataMember]
		private uint index;
		[DataMember]
		private String file_date;
		/// <summary>
		/// Unsigned 64-bit here, while IFolderEntry uses signed Int64 and IFileInfoRecord uses
		/// UInt32, so sizes need converting when copied between these records.
		/// </summary>
		[DataMember]
		private UInt64 file_size;
		[DataMember]
		private int icon_index;
		[DataMember]
		private Boolean on_cloud;


        public String Path
		{
            get { return path; }
			set { path = value; }
		}
        public String CompanionKey
		{
            get { return companion_key; }
			set { companion_key = value; }
		}
        public uint Index
		{
            get { return index; }
			set { index = value; }
		}
        public String FileDate
		{
            get { return file_date; }
			set { file_date = value; }
		}
        public UInt64 FileSize
		{
            get { return file_size; }
			set { file_size = value; }
		}
        public int IconIndex
		{
            get { return icon_index; }
			set { icon_index = value; }
		}
        public IFileType FileType 
		{
            get { return file_type; }
			set { file_type = value; }
		}
        public Boolean OnCloud
		{
            get { return on_cloud; }
			set { on_cloud = value; }
		}
    }

	/// <summary>
	/// Filled through the out parameter of GetLink, GetDirectLink, Share and ShareFromClient.
	/// </summary>
	[DataContract(Namespace = "http://www.companion-host.example/companion/2013/04")]
	public class ISharedLinkRecord
	{
		[DataMember]
		private int code;
		[DataMember]
		private String message;
		[DataMember]
		private String url;
		[DataMember]
		private String upload_url;

        public int Code
		{
            get { return code; }
			set { code = value; }
		}
        public String Message
		{
            get { return message; }
			set { message = value; }
		}
        public String Url
		{
            get { return url; }
			set { url = value; }
		}

        public String UploadUrl
		{
            get { return upload_url; }
			set { upload_url = value; }
		}
    }

	/// <summary>
	/// Element type of GetSharesList's filelist and the input of DownloadLinkedFile.
	/// </summary>
	[DataContract(Namespace = "http://www.companion-host.example/companion/2013/04")]
	public class IFileRecord
	{
		[DataMember]
		private string companion_key;
		[DataMember]
		private string path;
		[DataMember]
		private string file_date;
		[DataMember]
		private UInt64 file_size;
		/// <summary>
		/// A raw int rather than IFileType, so any integer passes through the contract without an
		/// enum check.
		/// </summary>
		[DataMember]
		private int file_type;
		[DataMember]
		private UInt32 icon_index;
		[DataMember]
		private Boolean is_public_file;
		[DataMember]
		private Boolean on_cloud;
		[DataMember]
		private string content_type;
		[DataMember]
		private string url;
		[DataMember]
		private int file_state;
	
	
		public String CompanionKey
		{
            get { return companion_key; }
			set { companion_key = value; }
		}
        public String Path
		{
            get { return path; }
			set { path = value; }
		}
        public String FileDate
		{
            get { return file_date; }
			set { file_date = value; }
		}
        public UInt64 FileSize
		{
            get { return file_size; }
			set { file_size = value; }
		}
        public int FileType
		{
            get { return file_type; }
			set { file_type = value; }
		}
		public UInt32 IconIndex
		{
            get { return icon_index; }
			set { icon_index = value; }
		}
        public Boolean IsPublicFile
		{
            get { return is_public_file; }
			set { is_public_file = value; }
		}
        public Boolean OnCloud
		{
            get { return on_cloud; }
			set { on_cloud = value; }
		}
        /// <summary>
        /// Gets and sets content_type; the element on the wire is still named content_type.
        /// </summary>
        public String ContentFtype
		{
            get { return content_type; }
			set { content_type = value; }
		}
        public String Url
		{
            get { return url; }
			set { url = value; }
		}
        public int FileState
		{
            get { return file_state; }
			set { file_state = value; }
		}
    }

	[DataContract(Namespace = "http://www.companion-host.example/companion/2013/04")]
	public class IFileInfoRecord
	{
		[DataMember]
		private IFileType fileType = IFileType.FILETYPE_ALL;
		[DataMember]
		private string md5_hash;
		[DataMember]
		private string fileName;
		[DataMember]
		private string filePath;
		/// <summary>
		/// UInt32 caps the size at 4,294,967,295 bytes. A file of 5,000,000,000 bytes cannot be
		/// represented here, unlike in the 64-bit size fields of the other records.
		/// </summary>
		[DataMember]
		private UInt32 fileSize;
		[DataMember]
		private string modifiedDateTime;
				

        public String Md5Hash
		{
            get { return md5_hash; }
			set { md5_hash = value; }
		}

		public String FileName 
		{
            get { return fileName; }
			set { fileName = value; }
		}
		public String FilePath 
		{
            get { return filePath; }
			set { filePath = value; }
		}
		public UInt32 FileSize 
		{
            get { return fileSize; }
			set { fileSize = value; }
		}
		public String ModifiedDateTime 
		{
            get { return modifiedDateTime; }
			set { modifiedDateTime = value; }
		}

        public IFileType FileType
		{
            get { return fileType; }
			set { fileType = value; }
		}
    }

	/// <summary>
	/// Static wrapper over the Windows power-request API. At most one request of type
	/// PowerRequestSystemRequired is held at a time, and every read or write of its handle happens
	/// under obj_lock.
	/// </summary>
	public class SleepManager
	{
		// Constant defined for setting Power Request context.
		private const int POWER_REQUEST_CONTEXT_VERSION					= 0;
		private const int POWER_REQUEST_CONTEXT_SIMPLE_STRING			= 0x00000001;
		private const int POWER_REQUEST_CONTEXT_DETAILED_STRING			= 0x00000002;

		/// <summary>
		/// Structure for setting the Power Request context
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct POWER_REQUEST_CONTEXT
		{
			/// <summary>
			/// Version 0 with the simple-string flag tells the kernel to take SimpleReasonString,
			/// marshaled as a pointer to a UTF-16 string, as the reason text.
			/// </summary>
			public UInt32 Version;
			public UInt32 Flags;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string SimpleReasonString;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct POWER_REQUEST_CONTEXT_DETAILED
		{
			public UInt32 Version;
			public UInt32 Flags;
			public PowerRequestContextDetailedInformation DetailedInformation;
		}

		public struct PowerRequestContextDetailedInformation
		{
			public IntPtr LocalizedReasonModule;
			public UInt32 LocalizedReasonId;
			public UInt32 ReasonStringCount;
			[MarshalAs(UnmanagedType.LPWStr)]
			public String[] ReasonStrings;
		}

		[DllImport("kernel32.dll")]
		static extern IntPtr PowerCreateRequest(ref POWER_REQUEST_CONTEXT Context);

		/// <summary>
		/// These numbers are passed to kernel32 unchanged, so they must keep the values of the
		/// native request-type enumeration.
		/// </summary>
		private enum PowerRequestType
		{
			PowerRequestDisplayRequired = 0,
			PowerRequestSystemRequired = 1,
			PowerRequestAwayModeRequired = 2,
			PowerRequestMaximum = 3,
		}

		[DllImport("kernel32.dll")]
		static extern bool	PowerSetRequest(IntPtr PowerRequestHandle, PowerRequestType RequestType);

		[DllImport("kernel32.dll")]
		static extern bool	PowerClearRequest(
			IntPtr PowerRequestHandle,
			PowerRequestType RequestType
		);

		[DllImport("kernel32.dll")]
		static extern bool	CloseHandle(IntPtr hObject);

		/// <summary>
		/// Zero means no request is held. Any other value is an open handle owned by this class
		/// until EnableAutoSleep closes it.
		/// </summary>
		private static IntPtr wpcPowerRequest = System.IntPtr.Zero;
		private static object obj_lock = new object();

		/// <summary>
		/// Returns 0 only if an active request existed and was cleared. The handle is closed and
		/// forgotten even when the clear fails.
		/// </summary>
		public static int EnableAutoSleep()
		{
			lock(obj_lock)
			{
				//enable autosleep
				if(wpcPowerRequest != System.IntPtr.Zero)
				{
					// The request is cleared before the handle is closed. The field is reset to
					// Zero even when the clear fails, so the next DisableAutoSleep creates a fresh
					// request.
					Boolean bRet = PowerClearRequest(wpcPowerRequest, PowerRequestType.PowerRequestSystemRequired);
					CloseHandle(wpcPowerRequest);
					wpcPowerRequest = System.IntPtr.Zero;
					if(bRet)
						return 0;
				}
			}
			return -1;
		}

		/// <summary>
		/// Returns 0 only when a new request was both created and set. If a handle is already held,
		/// it returns -1 and changes nothing, so a second call in a row reports failure while the
		/// machine is still being kept awake.
		/// </summary>
		public static int DisableAutoSleep()
		{
			lock(obj_lock)
			{
				//disable autosleep
				if(wpcPowerRequest == System.IntPtr.Zero)
				{
					POWER_REQUEST_CONTEXT wpcPowerInp;
					wpcPowerInp.Version = POWER_REQUEST_CONTEXT_VERSION;
					wpcPowerInp.Flags = POWER_REQUEST_CONTEXT_SIMPLE_STRING;
					wpcPowerInp.SimpleReasonString = "PocketCloud need computer to be awake for remote connections.";
					wpcPowerRequest = PowerCreateRequest(ref wpcPowerInp);
					// A failed create gives INVALID_HANDLE_VALUE; nothing is held then.
					if(wpcPowerRequest == new IntPtr(-1))
						wpcPowerRequest = System.IntPtr.Zero;

					if(wpcPowerRequest != System.IntPtr.Zero)
					{
						// If the set fails, the created handle stays in wpcPowerRequest. Later
						// DisableAutoSleep calls then return -1 at once until EnableAutoSleep
						// closes it.
						Boolean bRet = PowerSetRequest(wpcPowerRequest, PowerRequestType.PowerRequestSystemRequired);
						if(bRet)
							return 0;
					}
				}
			}
			return -1;
		}

	}

	public enum IRemoteOperation
	{
		REMOTEOP_DOWNLOAD_FILE = 0,
		REMOTEOP_UPLOAD_FILE = 1,
		REMOTEOP_DOWNLOAD_CLOUD = 2,
		REMOTEOP_UPLOAD_CLOUD = 3,
	}

	public interface IAetherFileExplorerCallbacks
	{
		/// <summary>
		/// IsOneWay lets the service send a notification without waiting for the client to process
		/// it. A one-way operation must return void, so everything the client learns comes in the
		/// arguments.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void NotifyTransaction(int transid, int transStatus, long bytesTransfered, long totalBytes, long bitrate, String actualpath);
	}

    /// <summary>
    /// CallbackContract makes this a duplex contract. It needs a binding that supports callbacks,
    /// and a client must supply an IAetherFileExplorerCallbacks implementation to receive
    /// NotifyTransaction.
    /// </summary>
    [ServiceContract(Namespace = "http://www.companion-host.example/companion/2013/04", CallbackContract = typeof(IAetherFileExplorerCallbacks))]
    public interface IAetherFileExplorerInterface
    {
        [OperationContract]
        int GetFileInfo(String uniqueid, String filepath, out IFileInfoRecord fileinfo);

        [OperationContract]
        int GetFolderEntries(String uniqueid, IFileType filetype, IOrderBy orderby, bool asc, uint offset, uint entries, String folder_path, out uint totalCount, out List<IFolderEntry> results);

		[OperationContract]
        int GetIcon(String uniqueid, int index, int width, int height, out Byte[] icon);

		[OperationContract]
        int Search(String uniqueid, IFileType filetype, uint offset, uint entries, String pattern, String search_folder, out uint totalCount, out List<IFolderEntry> results);

		[OperationContract]
        int DeleteFile(String uniqueid, String srcpath);

		[OperationContract]
        int RenameFile(String uniqueid, String srcpath, String newname);

		[OperationContract]
        int MoveFile(String src_uniqueid, String srcpath, String dest_uniqueid, String destpath);

		[OperationContract]
        int CopyFile(String src_uniqueid, String srcpath, String dest_uniqueid, String destpath);

		[OperationContract]
        int CreateFolder(String uniqueid, String basefolder, String foldername);

		[OperationContract]
        int DownloadFile(String uniqueid, String remotepath, String localpath, bool isfolder, out int transid);

		[OperationContract]
        int UploadFile(String uniqueid, String localpath, String remotepath, bool isfolder, out int transid);

		[OperationContract]
		int SuspendTransaction(String uniqueid, int transid);

		[OperationContract]
		int ResumeTransaction(String uniqueid, int transid);

		[OperationContract]
		int DeleteTransaction(String uniqueid, int transid);

		//--------------------------------------
		// Share related operations
		//--------------------------------------
		[OperationContract]
        int GetSharesList(uint offset, uint entries, IOrderBy orderby, bool ascending, out uint totalentries, out uint currentoffset, out List<IFileRecord> filelist);

		[OperationContract]
		int GetLink(ISharedFileRequest request, out ISharedLinkRecord sharedlink);

		[OperationContract]
		int GetDirectLink(ISharedFileRequest request, out ISharedLinkRecord sharedlink, out int transid);

		[OperationContract]
		int Unshare(ISharedFileRequest request);

		[OperationContract]
		int Share(ISharedFileRequest request, out ISharedLinkRecord sharedlink, out int transid);

		[OperationContract]
		int ShareFromClient(ISharedFileRequest request, out ISharedLinkRecord sharedlink, out int transid);

		[OperationContract]
		int DownloadLinkedFile(IFileRecord request, String filepath, out int transid);

		[OperationContract]
		int GetSnapShot(String uniqueid, int width, int height, out Byte[] imgbytes);

		/// <summary>
		/// type is a plain int rather than IRemoteOperation, so the contract itself places no range
		/// limit on it.
		/// </summary>
		[OperationContract]
		int HandleRemoteOperation(int type, String srcuniqueid, String srcpath, String destuniqueid, String destpath, bool isfolder, out int transid);

		[OperationContract]
		int DeleteRemoteTransaction(int transid);

		[OperationContract]
		bool IsFileExplorerRunning();
    }
}
