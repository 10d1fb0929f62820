/*
 * Keeps string settings as one JSON object in PocketCloudConfig.txt, in the folder of the
 * executing assembly. A read goes ReadSettings, then GetValueFromConfigFile, then ReadConfigFile.
 * GetObjectFromJson then copies each JSON member onto the same-named public field of a
 * ConfigClass, and a switch picks the requested field. A write goes WriteSettings, then
 * SetValueToConfigurationFile, which reads the whole object, changes one field and serializes
 * every ConfigClass field back through WriteConfigFile. All file access locks one static object,
 * and because Monitor is reentrant the write path holds it across its nested read and write; the
 * instance methods return defaults instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Reflection;

namespace PocketCloudCommonCode
{
    class AppConfiguration
    {
        /// <summary>
        /// This receives diagnostic text, and LogDebugMessage forwards to it when one was given to
        /// the constructor.
        /// </summary>
        public delegate void DebugLogMessage(string message);

        /// <summary>
        /// Used only as a lock target through Monitor; it is never signalled. The lock is shared by
        /// every instance, so two AppConfiguration objects serialize access to the same file.
        /// </summary>
        static AutoResetEvent readwritelock = new AutoResetEvent(false);

        /// <summary>
        /// It is null after the parameterless constructor, and then every log message is dropped.
        /// </summary>
        DebugLogMessage debug_callback_ = null;

        public AppConfiguration()
        {
        }

        public AppConfiguration(DebugLogMessage callback)
        {
            this.debug_callback_ = callback;
        }

        private void Init()
        {
        }

        public void LogDebugMessage(string message)
        {
            // Any exception from the callback is swallowed, so logging cannot fail the read or
            // write that called it.
            try
            {
                if (debug_callback_ != null)
                {
                    debug_callback_(message);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes setting to the application config file 
        /// </summary>
        public void WriteSettings(string key, string value)
        {
            // Only the key is logged, not the value being stored.
            LogDebugMessage("AppConfiguration: WriteSettings - " + key);
            // The read-modify-write is one step, so concurrent writers keep each other's changes.
            lock (readwritelock)
            {
                SetValueToConfigurationFile(key, value);
            }
        }

        /// <summary>
        /// Reads settings in from the Config File
        /// </summary>
        public string ReadSettings(string key)
        {
            // Gives null for a known key that has no stored value, and "" for an unknown key or
            // malformed JSON; GetValueFromConfigFile shows how each case arises.
            return GetValueFromConfigFile(key);
        }

        public int ReadSettingsInteger(string key, int default_return)
        {
            // Returns default_return when the value is null or empty, not a number, or outside the
            // int range. For example, "5900" gives 5900, while "abc" or "3000000000" make
            // Int32.Parse throw and give the default.
            try
            {
                string value = GetValueFromConfigFile(key);
                if (!string.IsNullOrEmpty(value))
                {
                    return Int32.Parse(value);
                }
            }
            catch
            { }
            return default_return;
        }

        private void WriteConfigFile(string data)
        {
            try
            {
                lock (readwritelock)
                {
                    // ReadConfigFile builds the same path from the assembly location, not the
                    // working directory, and the two must stay identical.
                    string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // The StreamWriter truncates the file; it is closed even if Write throws.
                    using (TextWriter sr = new StreamWriter(path + "\\PocketCloudConfig.txt"))
                    {
                        sr.Write(data);

                        sr.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed write is only logged, and SetValueToConfigurationFile goes on to return
                // 0.
                LogDebugMessage("WriteConfigFile(Exception) : " + ex.Message);
                LogDebugMessage(ex.StackTrace);
            }
        }

        /// <summary>
        /// The field names are the JSON keys. GetObjectFromJson finds them by case-sensitive
        /// GetField, and JsonMapper.ToJson writes every public field back, so renaming a field
        /// orphans its stored value. Every field is a string, so numbers and flags are kept as
        /// text.
        /// </summary>
        class ConfigClass
        {
            /// <summary>
            /// Version is serialized with the rest, but neither switch reads or sets it by key.
            /// </summary>
            public string Version;
            public string Username;
            public string ConnString;
            public string RefreshString;
            public string TalkServer;
            public string TalkPort;
            public string VncChoice;
            public string VncPort;
            public string TalnerelRemoteAccessPort;
            public string DownloadChunkSize;
            public string ConnectMeUrl;
            public string StartupType;
            public string DisableAppStartup;
            public string UpgradeUrl;
            public string EnableFileBrowser;
            public string TalnerelWebUrl;
            public string EnableSoftwareUpdate;
            public string VideoUrl;
            public string IconCache;
            public string PocketCloudWebUrl;
            public string DisableSleep;
            public string DropboxToken;
            public string DropboxTokenType;
            public string DropboxUid;
            public string DropboxStartupType;
            public string EnableRemoteWake;
        }

        /// <summary>
        /// Unknown keys fall through the switch, and the file is then rewritten unchanged.
        /// TalkServer, TalkPort, DownloadChunkSize, ConnectMeUrl and VideoUrl cannot be set here,
        /// only read. When the file is there but cannot be read it returns -1 and leaves the file
        /// as it is; other failures still return 0.
        /// </summary>
        private int SetValueToConfigurationFile(string key, string value)
        {
            try
            {

                // The read takes the same static lock this thread already holds from
                // WriteSettings, so the nested lock re-enters instead of blocking.
                string jsondata = ReadConfigFile();
                ConfigClass cc = null;
                // A missing file reads as empty, so the first write starts from an all-null
                // ConfigClass; writing over an unreadable one would erase its other settings.
                if (jsondata == null)
                {
                    return (-1);
                }
                if (jsondata.Length == 0)
                {
                    cc = new ConfigClass();
                }
                else
                {
                    cc = new ConfigClass();
                    object o = cc;
                    try
                    {
                        // This fills cc in place. JSON members that are not ConfigClass fields, or
                        // whose values SetValue cannot store, are not carried into the rewritten
                        // file.
                        AppConfiguration.GetObjectFromJson(jsondata, ref o);
                    }
                    catch (Exception ex)
                    {
                        // Malformed JSON reads back as no settings at all, so the write starts afresh.
                        LogDebugMessage("SetValueToConfigurationFile(Exception) : " + ex.Message);
                    }
                }

                // Keys are matched case-sensitively, so "username" falls through like any unknown
                // key.
                switch (key)
                {
                    case "Username": cc.Username = value;
                        break;
                    case "ConnString": cc.ConnString = value;
                        break;
                    case "RefreshString": cc.RefreshString = value;
                        break;
                    case "VncChoice": cc.VncChoice = value;
                        break;
                    case "VncPort": cc.VncPort = value;
                        break;
                    case "TalnerelRemoteAccessPort": cc.TalnerelRemoteAccessPort = value;
                        break;
                    case "StartupType": cc.StartupType = value;
                        break;
                    case "DisableAppStartup": cc.DisableAppStartup = value;
                        break;
                    case "UpgradeUrl": cc.UpgradeUrl = value;
                        break;
                    case "EnableFileBrowser": cc.EnableFileBrowser = value;
                        break;
                    case "EnableSoftwareUpdate": cc.EnableSoftwareUpdate = value;
                        break;
                    case "IconCache": cc.IconCache = value;
                        break;
                    case "TalnerelWebUrl": cc.TalnerelWebUrl = value;
                        break;
                    case "PocketCloudWebUrl": cc.PocketCloudWebUrl = value;
                        break;
                    case "DisableSleep": cc.DisableSleep = value;
                        break;
                    case "DropboxToken": cc.DropboxToken = value;
                        break;
                    case "DropboxTokenType": cc.DropboxTokenType = value;
                        break;
                    case "DropboxUid": cc.DropboxUid = value;
                        break;
                    case "DropboxStartupType": cc.DropboxStartupType = value;
                        break;
                    case "EnableRemoteWake":  cc.EnableRemoteWake = value;
                        break;
                }


                // This serializes every ConfigClass field, including ones this switch only reads
                // such as TalkServer, so their values loaded from the file survive the rewrite.
                // Fields that are still null are written as JSON nulls.
                jsondata = LitJson.JsonMapper.ToJson(cc);
                this.WriteConfigFile(jsondata);


            }
            catch (Exception) { }

            return (0);

        }

        /// <summary>
        /// Returns "" when the file is missing and null when it is there but cannot be read; the
        /// error goes only to the debug callback.
        /// </summary>
        private string ReadConfigFile()
        {           
            string str = "";
            try
            {
                // The read holds the lock so it cannot see a file that WriteConfigFile has
                // truncated but not yet written.
                lock (readwritelock)
                {
                    string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    TextReader sr = new StreamReader(path + "\\PocketCloudConfig.txt");

                    str = sr.ReadToEnd();

                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                LogDebugMessage("ReadConfigFile(Exception) : " + ex.Message);
                LogDebugMessage(ex.StackTrace);
                // Any failure other than a missing file, such as an access or sharing error, turns
                // the result into null, and SetValueToConfigurationFile then skips the write.
                if (!(ex is FileNotFoundException))
                {
                    str = null;
                }
            }
            return (str);
        }

        private string GetValueFromConfigFile(string key)
        {
            // The result stays "" only when no case matches or parsing throws. A matched key
            // returns its field, which is null when the file is missing, empty or unreadable, or
            // when the key was never stored.
            string strvalue = "";
            try
            {
                string jsondata = ReadConfigFile();
                object o = new ConfigClass();
                // Its return code is ignored here. For empty or null text it returns -1 and leaves
                // every field of o null, while malformed JSON throws into the catch below.
                AppConfiguration.GetObjectFromJson(jsondata, ref o);
                ConfigClass cc = (ConfigClass)o;

                // This reads more keys than SetValueToConfigurationFile can write. TalkServer,
                // TalkPort, DownloadChunkSize, ConnectMeUrl and VideoUrl have a value only if the
                // file already holds them.
                switch (key)
                {
                    case "Username": 
                        strvalue = cc.Username;
                        break;
                    case "ConnString":
                        strvalue = cc.ConnString;
                        break;
                    case "RefreshString":
                        strvalue = cc.RefreshString;
                        break;
                    case "TalkServer":
                        strvalue = cc.TalkServer;
                        break;
                    case "TalkPort":
                        strvalue = cc.TalkPort;
                        break;
                    case "VncChoice":
                        strvalue = cc.VncChoice;
                        break;
                    case "VncPort":
                        strvalue = cc.VncPort;
                        break;
                    case "TalnerelRemoteAccessPort":
                        strvalue = cc.TalnerelRemoteAccessPort;
                        break;
                    case "DownloadChunkSize":
                        strvalue = cc.DownloadChunkSize;
                        break;
                    case "ConnectMeUrl":
                        strvalue = cc.ConnectMeUrl;
                        break;
                    case "StartupType":
                        strvalue = cc.StartupType;
                        break;
                    case "DisableAppStartup":
                        strvalue = cc.DisableAppStartup;
                        break;
                    case "UpgradeUrl":
                        strvalue = cc.UpgradeUrl;
                        break;
                    case "EnableFileBrowser":
                        strvalue = cc.EnableFileBrowser;
                        break;
                    case "TalnerelWebUrl":
                        strvalue = cc.TalnerelWebUrl;
                        break;
                    case "EnableSoftwareUpdate":
                        strvalue = cc.EnableSoftwareUpdate;
                        break;
                    case "VideoUrl":
                        strvalue = cc.VideoUrl;
                        break;
                    case "IconCache":
                        strvalue = cc.IconCache;
                        break;
                    case "PocketCloudWebUrl":
                        strvalue = cc.PocketCloudWebUrl;
                        break;
                    case "DisableSleep":
                        strvalue = cc.DisableSleep;
                        break;
                    case "DropboxToken":
                        strvalue = cc.DropboxToken;
                        break;
                    case "DropboxTokenType":
                        strvalue = cc.DropboxTokenType;
                        break;
                    case "DropboxUid":
                        strvalue = cc.DropboxUid;
                        break;
                    case "DropboxStartupType":
                        strvalue = cc.DropboxStartupType;
                        break;
                    case "EnableRemoteWake":
                        strvalue = cc.EnableRemoteWake;
                        break;
                }
            }
            catch (Exception) { }

            return (strvalue);

        }

        /// <summary>
        /// Copies each top-level JSON member onto the public instance field of obj that has the
        /// same name, filling obj in place without ever replacing it despite the ref. It returns -1
        /// for null or empty text and -2 for a null obj without parsing, and 0 otherwise. A parse
        /// error from ToObject is not caught here and reaches the caller.
        /// </summary>
        public static int GetObjectFromJson(string json_data, ref object obj)
        {
            if (json_data == null || json_data.Length == 0)
                return -1;

            if (obj == null)
                return -2;

            Dictionary<string, object> fields = LitJson.JsonMapper.ToObject<Dictionary<string, object>>(json_data);

            foreach (KeyValuePair<string, object> kv in fields)
            {
                try
                {
                    // The lookup is by exact, case-sensitive name, and JSON members with no
                    // matching field are ignored.
                    System.Reflection.FieldInfo fi = obj.GetType().GetField(kv.Key);
                    if (fi != null)
                    {
                        // A value the field's type cannot hold makes SetValue throw, and only that
                        // member is skipped; the others are still copied.
                        fi.SetValue(obj, kv.Value);
                    }
                }
                catch (Exception) { }
            }

            return 0;
        }
    }
}
