using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Drawing;

namespace AetherServiceLib
{
    /// <summary>
    /// The Login status enumeration
    /// </summary>
    [DataContract(Namespace = "http://www.companion.example/companion/2013/04")]
    public enum ILoginStatus
    {
        /// <summary>
        /// Login is a success
        /// </summary>
        [EnumMember]
        LOGINERR_SUCCESS = 0,
        /// <summary>
        /// Login is retrying
        /// </summary>
        [EnumMember]
        LOGINERR_RETRYING,
        /// <summary>
        /// Unknown login error
        /// </summary>
        [EnumMember]
        LOGINERR_UNKNOWN,
        /// <summary>
        /// Invalid Login credentials
        /// </summary>
        [EnumMember]
        LOGINERR_INVALID_CREDS,
        /// <summary>
        /// Talk server error
        /// </summary>
        [EnumMember]
        LOGINERR_TALKSERVER,
        /// <summary>
        /// Internet error
        /// </summary>
        [EnumMember]
        LOGINERR_INTERNET,
        /// <summary>
        /// Captcha required error
        /// </summary>
        [EnumMember]
        LOGINERR_CAPTCHAREQ,
        /// <summary>
        /// Two factor required error
        /// </summary>
        [EnumMember]
        LOGINERR_2FACTORREQ
    }

    /// <summary>
    /// Same members and values as ILoginStatus, but a separate contract type, so the two cannot
    /// stand in for each other in a signature. DropboxLogin returns ILoginStatus, not this type.
    /// EnumMember serializes by member name, so renaming a member breaks peers still using the old
    /// name. The contract namespace is also part of the wire name and must match on both ends.
    /// </summary>
    [DataContract(Namespace = "http://www.companion.example/companion/2013/04")]
    public enum IDropboxLoginStatus
    {
        /// <summary>
        /// Login is a success
        /// </summary>
        [EnumMember]
        LOGINERR_SUCCESS = 0,
        /// <summary>
        /// Login is retrying
        /// </summary>
        [EnumMember]
        LOGINERR_RETRYING,
        /// <summary>
        /// Unknown login error
        /// </summary>
        [EnumMember]
        LOGINERR_UNKNOWN,
        /// <summary>
        /// Invalid Login credentials
        /// </summary>
        [EnumMember]
        LOGINERR_INVALID_CREDS,
        /// <summary>
        /// Talk server error
        /// </summary>
        [EnumMember]
        LOGINERR_TALKSERVER,
        /// <summary>
        /// Internet error
        /// </summary>
        [EnumMember]
        LOGINERR_INTERNET,
        /// <summary>
        /// Captcha required error
        /// </summary>
        [EnumMember]
        LOGINERR_CAPTCHAREQ,
        /// <summary>
        /// Two factor required error
        /// </summary>
        [EnumMember]
        LOGINERR_2FACTORREQ
    }

    /// <summary>
    /// Online state enumeration
    /// </summary>
    [DataContract(Namespace = "http://www.companion.example/companion/2013/04")]
    public enum IPresenceState
    {
        /// <summary>
        /// User is online
        /// </summary>
        [EnumMember]
        USER_ONLINE = 0,
        /// <summary>
        /// User is offline
        /// </summary>
        [EnumMember]
        USER_OFFLINE,
        /// <summary>
        /// User is sleeping
        /// </summary>
        [EnumMember]
        USER_SLEEPING,
        /// <summary>
        /// Companion try to sleep
        /// </summary>
        [EnumMember]
        TRY_TO_SLEEP,
        /// <summary>
        /// Companion try to wakeup
        /// </summary>
        [EnumMember]
        WAKING_UP,
        /// <summary>
        /// Companion sleeping, verify.
        /// </summary>
        [EnumMember]
        SLEEPING_VERIFY,
        /// <summary>
        /// Companion wake up, verify.
        /// </summary>
        [EnumMember]
        WAKE_UP_VERIFY
    }

    /// <summary>
    /// Online application type
    /// </summary>
    [DataContract(Namespace = "http://www.companion.example/companion/2013/04")]
    public enum IApplicationType
    {
        /// <summary>
        /// Unknown type
        /// </summary>
        [EnumMember]
        APPTYPE_UNKNOWN = 0,
        /// <summary>
        /// Windows type
        /// </summary>
        [EnumMember]
        APPTYPE_WINCOMP,
        /// <summary>
        /// Mac type
        /// </summary>
        [EnumMember]
        APPTYPE_MACCOMP,
        /// <summary>
        /// Android type
        /// </summary>
        [EnumMember]
        APPTYPE_ANDROID,
        /// <summary>
        /// Apple type
        /// </summary>
        [EnumMember]
        APPTYPE_IOS,
        /// <summary>
        /// Windows RT type
        /// </summary>
        [EnumMember]
        APPTYPE_WINRT
    }

    /// <summary>
    /// Login state enumeration
    /// </summary>
    [DataContract(Namespace = "http://www.companion.example/companion/2013/04")]
    public enum ILoginState
    {
        /// <summary>
        /// Logged out- by user
        /// </summary>
        [EnumMember]
        LOGGED_OUT_USER = 0,
        /// <summary>
        /// Logged out- auto logout
        /// </summary>
        [EnumMember]
        LOGGED_OUT_AUTO,
        /// <summary>
        /// Logged in
        /// </summary>
        [EnumMember]
        LOGGED_IN,
        /// <summary>
        /// Logging in- by user
        /// </summary>
        [EnumMember]
        LOGGING_IN_USER,
        /// <summary>
        /// Logging in- auto login
        /// </summary>
        [EnumMember]
        LOGGING_IN_AUTO,
        /// <summary>
        /// Logging out- by user
        /// </summary>
        [EnumMember]
        LOGGING_OUT_USER,
        /// <summary>
        /// Logging out- auto logout
        /// </summary>
        [EnumMember]
        LOGGING_OUT_AUTO,
        /// <summary>
        /// Invalid login state
        /// </summary>
        [EnumMember]
        INAVLID_STATE
    }

    /// <summary>
    /// Same names and values as AetherHelperLib.AetherHelperFileType. Because FILETYPE_MORE starts
    /// at 1, a default (zero) value is not an EnumMember and cannot be serialized. GetFolderEntries
    /// takes this as its type filter.
    /// </summary>
    [DataContract(Namespace = "http://www.companion.example/companion/2013/04")]
    public enum AetherHelperFileType
    {
        /// <summary>
        /// The value for more data
        /// </summary>
        [EnumMember]
        FILETYPE_MORE = 1,
        /// <summary>
        /// The value for file (not folder)
        /// </summary>
        [EnumMember]
        FILETYPE_FILE,
        /// <summary>
        /// The value for folder
        /// </summary>
        [EnumMember]
        FILETYPE_FOLDER,
        /// <summary>
        /// The value for all type
        /// </summary>
        [EnumMember]
        FILETYPE_ALL,
        /// <summary>
        /// The value for only audio file (and folders)
        /// </summary>
        [EnumMember]
        FILETYPE_AUDIO,
        /// <summary>
        /// The value for only video file (and folders)
        /// </summary>
        [EnumMember]
        FILETYPE_VIDEO,
        /// <summary>
        /// The value for only image file (and folders)
        /// </summary>
        [EnumMember]
        FILETYPE_IMAGE
    }

    /// <summary>
    /// Same names and values as AetherHelperLib.AetherHelperOrderBy. Sort direction is not encoded
    /// here: GetFolderEntries takes a separate ascending flag. Zero is ORDERBY_SIZE, so an unset
    /// field means sort by size.
    /// </summary>
    [DataContract(Namespace = "http://www.companion.example/companion/2013/04")]
    public enum AetherHelperOrderBy
    {
        /// <summary>
        /// The enumeration value to sort as file size
        /// </summary>
        [EnumMember]
        ORDERBY_SIZE = 0,
        /// <summary>
        /// The enumeration value to sort as date
        /// </summary>
        [EnumMember]
        ORDERBY_DATE,
        /// <summary>
        /// The enumeration value to sort as file/folder name
        /// </summary>
        [EnumMember]
        ORDERBY_NAME,
        /// <summary>
        /// The enumeration value to sort as folder name
        /// </summary>
        [EnumMember]
        ORDERBY_FOLDER
    }

    /// <summary>
    /// Sequential values, not the bit flags of System.IO.FileAttributes, so they cannot be
    /// combined. GetFileAttribute reports one value per file. Zero is FILEATTR_NORMAL, so an unset
    /// field reads as normal.
    /// </summary>
    [DataContract(Namespace = "http://www.companion.example/companion/2013/04")]
    public enum AetherHelperFileAttribute
    {
        /// <summary>
        /// Normal attribute
        /// </summary>
        [EnumMember]
        FILEATTR_NORMAL = 0,
        /// <summary>
        /// Hidden attribute
        /// </summary>
        [EnumMember]
        FILEATTR_HIDDEN,
        /// <summary>
        /// Archived attribute
        /// </summary>
        [EnumMember]
        FILEATTR_ARCHIVED,
        /// <summary>
        /// ReadOnly attribute
        /// </summary>
        [EnumMember]
        FILEATTR_READONLY,
        /// <summary>
        /// System attribute
        /// </summary>
        [EnumMember]
        FILEATTR_SYSTEM,
    }

    /// <summary>
    /// Only 0 and 1 are explicit. The members after them count up from 1: PATH_INVALID is 2 and
    /// DIRECTORY_EXIST is 13. The Dropbox codes restart at 20, so 14 to 19 are not members, and
    /// sending one as this type fails serialization.
    /// </summary>
    [DataContract(Namespace = "http://www.companion.example/companion/2013/04")]
    public enum FileExploreErrorStatus
    {
        /// <summary>
        /// Zero means success. All other members are failure reasons.
        /// </summary>
        [EnumMember]
        FILEEXPLORE_ERR_SUCCESS = 0,
        /// <summary>
        /// Explicitly 1. Everything below up to DIRECTORY_EXIST follows from it.
        /// </summary>
        [EnumMember]
        FILEEXPLORE_ERR_UNKNOWN_ERROR = 1,
        /// <summary>
        /// From here the numbering is implicit. Inserting a member anywhere up to DIRECTORY_EXIST
        /// shifts every later code in that block by one.
        /// </summary>
        [EnumMember]
        FILEEXPLORE_ERR_PATH_INVALID,
        [EnumMember]
        FILEEXPLORE_ERR_ACCESS_DENIED,
        [EnumMember]
        FILEEXPLORE_ERR_FILE_CORRUPTED,
        [EnumMember]
        FILEEXPLORE_ERR_FILERECORD_NOTFOUND,
        [EnumMember]
        FILEEXPLORE_ERR_GROUPPOLICY_DENIED,
        [EnumMember]
        FILEEXPLORE_ERR_PRINTER_INVALID,
        [EnumMember]
        FILEEXPLORE_ERR_PARAMETER_INVALID,
        /// <summary>
        /// Source and destination paths are the same.
        /// </summary>
        [EnumMember]
        FILEEXPLORE_ERR_FILEOP_SRC_DEST_EQ,
        [EnumMember]
        FILEEXPLORE_ERR_COMPANION_OFFLINE,
        [EnumMember]
        FILEEXPLORE_ERR_TIMEOUT,
        [EnumMember]
        FILEEXPLORE_ERR_UNSUPPORTED,
        /// <summary>
        /// Value 13, the last of the sequential block.
        /// </summary>
        [EnumMember]
        FILEEXPLORE_ERR_DIRECTORY_EXIST,
        /// <summary>
        /// The explicit 20 keeps the Dropbox codes fixed even if members are added to the block
        /// above. DROPBOX_RESPONSE follows as 21.
        /// </summary>
        [EnumMember]
        FILEEXPLORE_ERR_DROPBOX_INSTANCE = 20,
        [EnumMember]
        FILEEXPLORE_ERR_DROPBOX_RESPONSE,
    }

    /// <summary>
    /// Keys for SetSettings and GetSettings. Values run without gaps from 0 (SETTING_USERNAME) to
    /// 10 (SETTING_ENABLEREMOTEWAKE). Every key carries its value as an int, because SetSettings
    /// takes no other value type.
    /// </summary>
    [DataContract(Namespace = "http://www.companion.example/companion/2013/04")]
    public enum ISettingsKey
    {
        /// <summary>
        /// Numbered explicitly as 0. The later keys follow by position, so reordering them changes
        /// their numbers.
        /// </summary>
        [EnumMember]
        SETTING_USERNAME =0,
        [EnumMember]
        SETTING_STARTUPTYPE,
        /// <summary>
        /// A port number, carried as an int like every other setting.
        /// </summary>
        [EnumMember]
        SETTING_EXTERNALVNCPORT,
        /// <summary>
        /// An on/off setting that still travels as an int through SetSettings.
        /// </summary>
        [EnumMember]
        SETTING_DISABLESLEEP,
        [EnumMember]
        SETTING_DEBUGLEVEL,
        [EnumMember]
        SETTING_APPLAUNCH,
        [EnumMember]
        SETTING_ENABLETASKS,
        [EnumMember]
        SETTING_RDPREGISTRYVALUE,
        [EnumMember]
        SETTING_RFBPORTREGISTRYVALUE,
        [EnumMember]
        SETTING_DROPBOXREMEMBERME,
        /// <summary>
        /// Last key, value 10. A new key added after it takes 11 without disturbing the others.
        /// </summary>
        [EnumMember]
        SETTING_ENABLEREMOTEWAKE
    }

    /// <summary>
    /// Connection status enumeration
    /// </summary>
    [DataContract(Namespace = "http://www.companion.example/companion/2013/04")]
    public enum IConnectionStatus
    {
        /// <summary>
        /// Connection is a success
        /// </summary>
        [EnumMember]
        CONERR_SUCCESS = 0,
        /// <summary>
        /// Connection is established successfully
        /// </summary>
        [EnumMember]
        CONERR_CONNECTED,
        /// <summary>
        /// Unknown connection error
        /// </summary>
        [EnumMember]
        CONERR_UNKNOWN,
        /// <summary>
        /// Invalid port number
        /// </summary>
        [EnumMember]
        CONERR_PORTINVALID,
        /// <summary>
        /// Invalid channel
        /// </summary>
        [EnumMember]
        CONERR_CHANNELINVALID,
        /// <summary>
        /// Invalid peer
        /// </summary>
        [EnumMember]
        CONERR_PEERINVALID,
        /// <summary>
        /// Connection is lost
        /// </summary>
        [EnumMember]
        CONNERR_CONNLOST,
        /// <summary>
        /// User is manually logged out when connection is established.
        /// </summary>
        [EnumMember]
        CONNERR_USERLOGGEDOUT,
        /// <summary>
        /// Proxy error
        /// </summary>
        [EnumMember]
        CONNERR_PROXYERR,
        /// <summary>
        /// Connect failed
        /// </summary>
        [EnumMember]
        CONNERR_CONNFAILED
    }

    /// <summary>
    /// The Callback supported by helper service. The callbacks are from helper service to client, so
    /// all callbacks are on the client side and helper service must chose this client at run time to
    /// make use of this callbacks. 
    /// </summary>
    public interface IAetherCallbacks
    {
        /// <summary>
        /// The callback to notify login status to client
        /// </summary>
        /// <param name="status">Login status</param>
        [OperationContract(IsOneWay = true)]
        void NotifyLogin(ILoginStatus status);

        /// <summary>
        /// The callback to notify app presence to client
        /// </summary>
        /// <param name="uniqueid">Unique id</param>
        /// <param name="devicename">Device name</param>
        /// <param name="state">Presence state</param>
        /// <param name="version">Application version</param>
        /// <param name="osversion">OS version</param>
        /// <param name="rdpenabled">RDP enabled flag</param>
        /// <param name="vncenabled">Vnc enabled flag</param>
        [OperationContract(IsOneWay = true)]
        void NotifyPresence(string uniqueid, string devicename, IPresenceState state, IApplicationVersion version, IClientOSVersion osversion, bool rdpenabled, bool vncenabled, string rw_capability, string rw_event_type);

        /// <summary>
        /// Perform search task
        /// </summary>
        /// <param name="pattern">Search pattern</param>
        /// <param name="folders">List of folders</param>
        /// <returns>0 on success; -ve error code on failure</returns>
        [OperationContract]
        int Search(string pattern, List<string> folders, ref List<string> results);

        /// <summary>
        /// Appends a file from a byte array
        /// </summary>
        /// <param name="filename">Name of the file</param>
        /// <param name="data">Byte array which contains the data to write</param>
        /// <param name="datalength">Length of data to write</param>
        [OperationContract]
        int AppendFile(string filename, byte[] data, int datalength);

        /// <summary>
        /// Reads data from given offset from companion
        /// </summary>
        /// <param name="filename">Name of the file</param>
        /// <param name="data">Byte array which receives the data read</param>
        [OperationContract]
        int ReadFile(string filename, ref byte[] data, long offset, int datalength);

        /// <summary>
        /// WriteFile
        /// </summary>
        [OperationContract]
        int WriteFile(string filename, byte[] data, int startoffset, int datalength);

        /// <summary>
        /// GetFolderEntries(return the entries in that folder)
        /// </summary>
        [OperationContract]
        int GetFolderEntries(string foldername, AetherHelperFileType type, AetherHelperOrderBy sortorder, bool ascending, ref List<string> results);

        /// <summary>
        /// Check if the file exists
        /// </summary>
        [OperationContract]
        bool IsFileExists(string path);

        /// <summary>
        /// check if the directory exists
        /// </summary>
        [OperationContract]
        bool IsDirectoryExists(string path);

        /// <summary>
        /// Get the file attribute
        /// </summary>
        /// <param name="filepath">Path to the file</param>
        /// <returns>One of the enumeration defined by <see cref="AetherHelperFileAttribute"/></returns>
        [OperationContract]
        AetherHelperFileAttribute GetFileAttribute(string filepath);

        /// <summary>
        /// Get the file icon or thumbnail image as Bitmap
        /// </summary>
        /// <param name="filepath">Path to the file</param>
        /// <param name="width">Width of the returned image</param>
        /// <param name="height">Height of the returned image</param>
        /// <param name="thumbnailonly"> Is thumbnail needed only? true: Return the file thumbnail image, false: returns the file icon if failed to get thumbnail.</param>
        /// <param name="isthumbnail">Returns if the image returned is a thumbnail image. False if the image returned is a file icon</param>
        /// <returns>Returns the icon image</returns>
        [OperationContract]
        System.Drawing.Bitmap GetIconThumbnailImage(string filepath, int width, int height, bool thumbnailonly, out bool isthumbnail);

        /// <summary>
        /// Get the file size in bytes
        /// </summary>
        /// <param name="filepath">Path to the file</param>
        /// <returns>Returns file size in bytes</returns>
        [OperationContract]
        ulong GetFileSize(string filepath);

        /// <summary>
        /// Get the file last modified date/time
        /// </summary>
        /// <param name="filepath">Path to the file</param>
        /// <returns>Returns during last modofied date/time</returns>
        [OperationContract]
        string GetModifiedDate(string filepath);

        /// <summary>
        /// Creates a directory
        /// Can be used to create nested directories
        /// </summary>
        /// <param name="dirname">Directory to be created</param>
        /// <returns>0 on success</returns>
        [OperationContract]
        int MakeDirectory(string dirname);

        /// <summary>
        /// Copies file from source to destination
        /// </summary>
        /// <param name="srcfile">source file path</param>
        /// <param name="destfile">destination file path</param>
        /// <returns>0 on success; -ve error code on failure</returns>
        [OperationContract]
        int CopyFile(string srcfile, string destfile);

        /// <summary>
        /// Move file from source to destination
        /// </summary>
        /// <param name="srcfile">source file path</param>
        /// <param name="destfile">destination file path</param>
        /// <returns>0 on success; -ve error code on failure</returns>
        [OperationContract]
        int MoveToFolder(string srcfile, string destfile);

        /// <summary>
        /// Deletes a file or directory
        /// </summary>
        /// <param name="filepath">Path of the file or directory to del</param>
        /// <returns>0 on success; -ve error code on failure</returns>
        [OperationContract]
        int DeleteFile(string filepath);

        /// <summary>
        /// Checks if a file exists locally at given path
        /// </summary>
        /// <param name="filepath">Path of the file to check</param>
        /// <returns>true on file exsists; flase if not</returns>
        [OperationContract]
        bool CheckFileExist(string filepath);

        /// <summary>
        /// Gets md5 checksum of a file
        /// </summary>
        /// <param name="filepath">Path of the file</param>
        /// <returns>MD5 value on success; empty on failure to get MD5</returns>
        [OperationContract]
        string GetFileMD5(string filepath);

        /// <summary>
        /// Gets last modified date of a file
        /// </summary>
        /// <param name="filepath">Path of the file</param>
        /// <returns>modified date on success; empty if failed to retreive modified date</returns>
        [OperationContract]
        string GetModifiedDateSince1970(string filepath);

        /// <summary>
        /// Renames a file or directory
        /// </summary>
        /// <param name="srcfile">Source name</param>
        /// <param name="destfile">Destination name</param>
        /// <returns>0 on success; -ve error code on failure</returns>
        [OperationContract]
        int RenameFile(string srcfile, string destfile);

        /// <summary>
        /// Gets the list of recently accessed files from Windows
        /// </summary>
        /// <param name="results">Output list</param>
        /// <returns>0 on success; -ve error code on failure</returns>
        [OperationContract]
        int GetRecentFiles(ref List<string> results);

        /// <summary>
        /// Gets width of the file if it is image
        /// </summary>
        /// <param name="filepath">Path of the file</param>
        /// <returns>Width of image file on success; 0 on failure</returns>
        [OperationContract]
        int GetFileWidth(string filepath);

        /// <summary>
        /// Gets height of the file if it is image
        /// </summary>
        /// <param name="filepath">Path of the file</param>
        /// <returns>Height of image file on success; 0 on failure</returns>
        [OperationContract]
        int GetFileHeight(string filepath);

        /// <summary>
        /// Gets duration of the file if it is audio/video
        /// </summary>
        /// <param name="filepath">Path of the file</param>
        /// <returns>Duration of audio/video on success; 0 on failure</returns>
        [OperationContract]
        double GetFileDuration(string filepath);

        /// <summary>
        /// Gets the list of currently active windows as JSON string
        /// </summary>
        /// <param name="activewindows">Ref JSON string</param>
        /// <returns>0 on success; -ve error code on failure</returns>
        [OperationContract]
        int GetActiveWindows(ref string activewindows);

        /// <summary>
        /// Launches a process on the machine given its name
        /// </summary>
        /// <param name="processname">Process/Executable name</param>
        /// <returns>0 on success; -ve error code on failure</returns>
        [OperationContract]
        int LaunchProcess(string processname);

        /// <summary>
        /// One-way, so the service does not wait for the client, and the client cannot return a
        /// result or fault to it. This is unlike the request-reply callbacks above, such as Search
        /// or ReadFile, where the service blocks until the client answers. The counts are long, so
        /// transfers above 2 GB fit. transid is an int, like the out transid of the Dropbox
        /// transfer calls.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void NotifyTransaction(int transid, int transStatus, long bytesTransfered, long totalBytes, long bitrate, string actualpath);

        /// <summary>
        /// Takes live snapshot from the requested screen
        /// </summary>
        /// <param name="width">Width required or 0 for original size</param>
        /// <param name="height">Height required or 0 for original size</param>
        /// <returns>Bitmap object (convert to byte[])</returns>
        [OperationContract]
        System.Drawing.Bitmap GetSnapShot(int width, int height);

        /// <summary>
        ///  Zips a file 
        /// </summary>
        [OperationContract]
        string ZipFile(string sourcefile);

        /// <summary>
        ///  Unzips a file 
        /// </summary>
        [OperationContract]
        int UnzipFile(string zipFile, string targetFile);

        /// <summary>
        /// Gets list of installed printers
        /// </summary>
        /// <param name="results">Output list</param>
        /// <returns>0 on success; -ve error code on failure</returns>
        [OperationContract]
        int GetPrinterList(ref List<string> results);

        /// <summary>
        /// Print a file using specified printer
        /// </summary>
        /// <param name="filepath">File path to print</param>
        /// <param name="printername">Printer name</param>
        /// <returns>0 on success; -ve error code on failure</returns>
        [OperationContract]
        int PrintFile(string filepath, string printername);

        /// <summary>
        /// Launches application to focus specified window
        /// </summary>
        /// <param name="windowid">Window id</param>
        /// <returns>0 on success; -ve error code on failure</returns>
        [OperationContract]
        int LaunchWindow(int windowid);
    }

    /// <summary>
    /// All services provided by helper service via WCF
    /// </summary>
    [ServiceContract(
    Namespace = "http://www.companion.example/companion/2013/04",
    CallbackContract = typeof(IAetherCallbacks))]
    public interface IAetherInterface
    {
        /// <summary>
        /// Login to talk server
        /// </summary>
        /// <param name="username">Login ID</param>
        /// <param name="access_token">Access token</param>
        /// <param name="refresh_token">Refresh token</param>
        /// <returns>Login status</returns>
        [OperationContract]
        ILoginStatus Login(string username, string access_token, string refresh_token);

        /// <summary>
        /// Start automatic loging process (for 2.4.2)
        /// </summary>
        /// <returns>Login status on failure; LOGINERR_SUCCESS on login success</returns>
        [OperationContract]
        ILoginStatus DoAutoLogin();

        /// <summary>
        /// Logout from talk server
        /// </summary>
        /// <returns>true on success; false on failure</returns>
        [OperationContract]
        bool Logout();

        /// <summary>
        /// Get the current state of login (for 2.4.2)
        /// </summary>
        /// <param name="username">Pass the string object, on success, username will be set in it</param>
        /// <returns>Login state</returns>
        [OperationContract]
        ILoginState GetLoginState(out string username);

        /// <summary>
        /// Gets the login status of aether helper. (For .NET v2 services)
        /// </summary>
        /// <returns>Login status</returns>
        [OperationContract]
        ILoginStatus GetLoginStatus();

        /// <summary>
        /// Ask the helper service to publish the presence status to all clients
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void RefreshPresence();

        /// <summary>
        /// Create an RDP proxy and return the port number. 
        /// </summary>
        /// <param name="uniqueid">Unique ID of app (For accessing the app online)</param>
        /// <param name="timeout_ms">Timeout for connection</param>
        /// <param name="connectionid">Returns connection id</param>
        /// <param name="portnum">Returns the port number</param>
        /// <returns>Connection status</returns>
        [OperationContract]
        IConnectionStatus CreateRdpProxy(string uniqueid, int timeout_ms, out int connectionid, out int portnum);

        /// <summary>
        /// Create an VNC proxy and return the port number. 
        /// </summary>
        /// <param name="uniqueid">Unique ID of app (For accessing the app online)</param>
        /// <param name="timeout_ms">Timeout for connection</param>
        /// <param name="portnum">Returns the port number</param>
        /// <returns>Connection status</returns>
        [OperationContract]
        IConnectionStatus CreateVncProxy(string uniqueid, int timeout_ms, out int connectionid, out int portnum);

        /// <summary>
        /// Gets the CloudBin size
        /// </summary>
        /// <param name="totalspace">Total space in bytes</param>
        /// <param name="usedspace">Used space in bytes</param>
        [OperationContract]
        void GetCloudbinStorage(out ulong totalspace, out ulong usedspace);

        /// <summary>
        /// Queries premium information
        /// </summary>
        /// <param name="subscribed">Flag to indicate if the user is subscribed to premium features</param>
        /// <param name="computercount">Numbers of computers allowed</param>
        /// <param name="expirationdate">The premium access expiry date</param>
        /// <param name="uploadlimit">Plugin upload limit in bytes</param>
        /// <param name="cloudbinlimit">Cloud bin upload limit in bytes</param>
        [OperationContract]
        void GetPremiumInfo(out bool subscribed, out uint computercount, out string expirationdate, out ulong uploadlimit, out ulong cloudbinlimit);

        /// <summary>
        /// Saves the given data to the file
        /// </summary>
        /// <param name="filepath">File path</param>
        /// <param name="data">Data to be saved</param>
        [OperationContract]
        void SaveToFile(string filepath, string data);

        /// <summary>
        /// Disables first time launch flag
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void DisableFirstTimeLaunchFlag();

        /// <summary>
        /// Checks if helper is running or not
        /// </summary>
        /// <returns>true if running; false if not</returns>
        [OperationContract]
        bool IsRunning();

        /// <summary>
        /// Gets xacto url
        /// </summary>
        /// <param name="uniqueid">Computer name unique id</param>
        /// <param name="url">Returns url</param>
        /// <returns>0 on success; -ve error code on failure</returns>
        [OperationContract]
        int GetXactoLink(string uniqueid, out string url);

        /// <summary>
        /// Gets premium purchase url
        /// </summary>
        /// <param name="url">Returns url</param>
        /// <returns>0 on success; -ve error code on failure</returns>
        [OperationContract]
        int GetPremiumPurchaseLink(out string url);

        /// <summary>
        /// Saves setting to registry
        /// </summary>
        /// <param name="key">Settings key</param>
        /// <param name="value">Value for the given key</param>
        [OperationContract]
        void SetSettings(ISettingsKey key, int value);

        /// <summary>
        /// Gets settings value
        /// </summary>
        /// <param name="key">Settings key</param>
        /// <returns>0 on success; -ve error code on failure</returns>
        [OperationContract]
        int GetSettings(ISettingsKey key);

        /// <summary>
        /// Login to talk server without blocking. 
        /// </summary>
        /// <param name="username">Login ID</param>
        /// <param name="access_token">Access token</param>
        /// <param name="refresh_token">Refresh token</param>
        /// <returns>true if logged in already; false if not</returns>
        [OperationContract]
        bool LoginWithoutBlock(string username, string access_token, string refresh_token);

        /// <summary>
        /// Start to support remote wakeup function
        /// </summary>
        [OperationContract]
        int EnableRemoteWake();

        /// <summary>
        /// Stop to support remote wakeup function
        /// </summary>
        [OperationContract]
        int DisableRemoteWake();

        /// <summary>
        /// Check if the remote wakeup function is working or not
        /// </summary>
        /// <returns>Return true if the remote wakeup has been enabled.</returns>
        [OperationContract]
        bool IsRemoteWakeEnbale();

        /// <summary>
        /// Check if the remote wakeup function could be supported or not. It depends on: 1.If the platform supports it; 2. If the user choose to enable it in our setting GUI
        /// </summary>
        /// <returns>Return true if it could be enabled or running right now.</returns>
        [OperationContract]
        bool IsRemoteWakeCouldBeEnbale();

        /// <summary>
        /// Query the remote wake up state for all input computers.
        /// </summary>
        /// <param name="query_request">The input computers (name, unique_id, when3g, subscribe_notify) and results (availble, state, unsupported_ops) to the query</param>
        /// <param name="timeout_ms">Timeout for the query</param>
        /// <returns>Return true if the query has been successed for all computers, yet still might have some error. You still need to check it in query_request.</returns>
        [OperationContract]
        bool QueryRWState(ref List<RemoteWakeupState> query_request, int timeout_ms);

        /// <summary>
        /// Query the remote wake up state for all known computers.
        /// </summary>
        /// <param name="timeout_ms">Timeout for the query</param>
        [OperationContract(IsOneWay = true)]
        void QueryAllRWState(int timeout_ms);

        /// <summary>
        /// Send WakeOnLan magic packet to a sleeping computer.
        /// </summary>
        /// <param name="companion_key">The unique id of the computer which you want to wakeup</param>
        /// <param name="timeout_ms">Timeout for the request</param>
        /// <returns>Return true if the signal has been sent.</returns>
        [OperationContract]
        bool WakeupSleepingCompanion(string companion_key, int timeout_ms);

        /// <summary>
        /// Start client action session for azure to remote wake up
        /// </summary>
        [OperationContract]
        bool StartClientActionSession(string uniqueid, int timeout_ms);

        /// <summary>
        /// Stop client action session
        /// </summary>
        [OperationContract]
        bool StopClientActionSession(string uniqueid, int timeout_ms, bool isforce);

        /// <summary>
        /// Update the user's power mode for remote wakeup
        /// </summary>
        [OperationContract]
        bool SetRemoteWakePowerMode(string uniqueid, int timeout_ms, string rwmode);

        /// <summary>
        /// Clear the directory saves FSM file
        /// </summary>
        [OperationContract]
        bool ClearFsmCache();

        /// <summary>
        /// Login to dropbox with given uid
        /// </summary>
        [OperationContract]
        ILoginStatus DropboxLogin(string uid, string access_token, string token_type);
        /// <summary>
        /// Logout from dropbox
        /// </summary>
        [OperationContract]
        bool DropboxLogout();
        /// <summary>
        /// Get dropbox profile of given uid
        /// </summary>
        [OperationContract]
        bool DropboxGetProfile(string uid, out IDropboxProfile profile);
        /// <summary>
        /// Get dropbox file/folder list of given path
        /// </summary>
        [OperationContract]
        int DropboxGetFileList(string uid, string folder_path, out uint totalCount, out List<IDropboxFileEntry> results);
        /// <summary>
        /// Search dropbox file/folder
        /// </summary>
        [OperationContract]
        int DropboxSearch(string uid, string search_folder, string query, uint file_limit, bool include_deleted, string locale, out uint totalCount, out List<IDropboxFileEntry> results);
        /// <summary>
        /// Download dropbox file to local machine
        /// </summary>
        [OperationContract]
        int DropboxDownloadFile(string uid, string remotepath, ulong filesize, string localpath, out int transid);
        /// <summary>
        /// Upload file from local machine to given path of dropbox
        /// </summary>
        [OperationContract]
        int DropboxUploadFile(string uid, string localpath, string remotepath, out int transid);
        /// <summary>
        /// Delete the file/folder from dropbox
        /// </summary>
        [OperationContract]
        int DropboxDeleteFile(string uid, string srcname);
        /// <summary>
        /// Create the folder with given foldername at basefolder of dropbox
        /// </summary>
        [OperationContract]
        int DropboxCreateFolder(string uid, string basefolder, string foldername);
        /// <summary>
        /// Delete a transaction
        /// </summary>
        [OperationContract]
        int DeleteTransaction(string uid, int transid);
        /// <summary>
        /// Rename the file/folder on dropbox
        /// </summary>
        [OperationContract]
        int DropboxRename(string uid, string srcname, string newname);
        /// <summary>
        /// Copy the source file/folder to destination path on dropbox
        /// </summary>
        [OperationContract]
        int DropboxCopy(string uid, string srcname, string dstname);
        /// <summary>
        /// Copy the source file/folder from other companion to destination path on dropbox
        /// </summary>
        [OperationContract]
        int DownloadAndUploadFileToDropbox(string uid, string srcuniqueid, string srcpath, string temppath, string destpath, out int transid);
    }
}
