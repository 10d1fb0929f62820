using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Reflection;

using AetherHelperLib;

using LitJson;

namespace PocketCloudCommonCode
{
	class AppConfiguration
    {
        public delegate void DebugLogMessage(string message);
        DebugLogMessage debug_callback_ = null;

        /// <summary>
        /// The lock statements below take this object's monitor; the event itself is never set or
        /// waited on, so it serves only as a lock target.
        /// </summary>
        AutoResetEvent readwritelock = new AutoResetEvent(false);

        public AppConfiguration()
        {

        }

        public AppConfiguration(DebugLogMessage callback)
        {
            debug_callback_ = callback;
        }

        void Init()
        {
        }

        /// <summary>
        /// Exceptions thrown by the callback are swallowed so a failing logger can never break a
        /// settings read or write.
        /// </summary>
        public void LogDebugMessage(string message)
        {
            try
            {
                if (debug_callback_ != null)
                    debug_callback_(message);
            }
            catch
            {
            }
        }

        public void WriteSettings(string key, string value)
        {
            LogDebugMessage("AppConfiguration: WriteSettings - " + key);
            // The read-modify-write is one step, so concurrent writers keep each other's changes.
            lock (readwritelock)
            {
                SetValueToConfigurationFile(key, value);
            }
        }

        public string ReadSettings(string key)
        {
			return GetValueFromConfigFile(key);
        }

        /// <summary>
        /// Returns default_return when the key is absent, empty, unreadable or not a valid int,
        /// including overflow; int.Parse exceptions are caught here.
        /// </summary>
        public int ReadSettingsInteger(string key, int default_return)
        {
			try
			{
				String sValue = GetValueFromConfigFile(key);
				if(!String.IsNullOrEmpty(sValue))
				{
					return int.Parse(sValue);
				}
			}
			catch
			{
			}

			return default_return;
        }

		/// <summary>
		/// Overwrites the whole file each time. Failures are only logged, so the caller never
		/// learns the write was lost.
		/// </summary>
		private void WriteConfigFile(String data)
		{
			try
			{
				lock(readwritelock)
				{
					String path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
					using(TextWriter sw = new StreamWriter(path + "\\PocketCloudConfig.txt"))
					{
						sw.Write(data);
						sw.Close();
					}
				}
			}
			catch(Exception ex)
			{
				LogDebugMessage("WriteConfigFile(Exception) : " + ex.Message);
				LogDebugMessage(ex.StackTrace);
			}
		}

		/// <summary>
		/// Field names must match the JSON keys exactly, because GetObjectFromJson looks fields up
		/// by name. Renaming a field orphans its stored value.
		/// </summary>
		private class ConfigClass
		{
			public String Version = null;
			public String Username = null;
			public String ConnString = null;
			public String RefreshString = null;
			public String TalkServer = null;
			public String TalkPort = null;
			public String VncChoice = null;
			public String VncPort = null;
			public String TalnerelRemoteAccessPort = null;
			public String DownloadChunkSize = null;
			public String ConnectMeUrl = null;
			public String StartupType = null;
			public String DisableAppStartup = null;
			public String UpgradeUrl = null;
			public String EnableFileBrowser = null;
			public String TalnerelWebUrl = null;
			public String EnableSoftwareUpdate = null;
			public String VideoUrl = null;
			public String IconCache = null;
			public String PocketCloudWebUrl = null;
			public String DisableSleep = null;
			public String DropboxToken = null;
			public String DropboxTokenType = null;
			public String DropboxUid = null;
			public String DropboxStartupType = null;
			public String EnableRemoteWake = null;
		}

		// Reading or writing to the appconfiguration file.
		private int SetValueToConfigurationFile(String key, String value)
		{
			try
			{
				// Read-modify-write: every existing field is loaded first so that updating one key
				// keeps the others. WriteSettings holds the lock around both, so two concurrent
				// writers keep each other's update.
				String json_data = ReadConfigFile();
				ConfigClass cls = null;
				// Writing over a file that is there but cannot be read would erase its other settings.
				if(json_data == null)
					return -1;
				if(json_data.Length == 0)
				{
					//No configuration data is present. Create a new one.
					cls = new ConfigClass();
				}
				else
				{
					//Deserialize the data from the file.
					cls = new ConfigClass();
					object cls_from_data = cls;
					// cls and cls_from_data refer to the same object, so fields set through the
					// ref parameter land in cls.
					try
					{
						GetObjectFromJson(json_data, ref cls_from_data);
					}
					catch(Exception ex)
					{
						// Malformed JSON reads back as no settings at all, so the write starts afresh.
						LogDebugMessage("SetValueToConfigurationFile(Exception) : " + ex.Message);
					}
				}

				//Write the value which needs to be updated.
				switch(key)
				{
					case "Username": 
						cls.Username = value;
						break;
					case "ConnString": 
						cls.ConnString = value;
						break;
					case "RefreshString": 
						cls.RefreshString = value;
						break;
					case "VncChoice": 
						cls.VncChoice = value;
						break;
					case "VncPort": 
						cls.VncPort = value;
						break;
					case "TalnerelRemoteAccessPort": 
						cls.TalnerelRemoteAccessPort = value;
						break;
					case "StartupType": 
						cls.StartupType = value;
						break;
					case "DisableAppStartup": 
						cls.DisableAppStartup = value;
						break;
					case "UpgradeUrl": 
						cls.UpgradeUrl = value;
						break;
					case "EnableFileBrowser": 
						cls.EnableFileBrowser = value;
						break;
					case "EnableSoftwareUpdate": 
						cls.EnableSoftwareUpdate = value;
						break;
					case "IconCache": 
						cls.IconCache = value;
						break;
					case "TalnerelWebUrl": 
						cls.TalnerelWebUrl = value;
						break;
					case "PocketCloudWebUrl": 
						cls.PocketCloudWebUrl = value;
						break;
					case "DisableSleep": 
						cls.DisableSleep = value;
						break;

						//Dropbox stuff
					case "DropboxToken": 
						cls.DropboxToken = value;
						break;
					case "DropboxTokenType": 
						cls.DropboxTokenType = value;
						break;
					case "DropboxUid": 
						cls.DropboxUid = value;
						break;
					case "DropboxStartupType": 
						cls.DropboxStartupType = value;
						break;
					case "EnableRemoteWake": 
						cls.EnableRemoteWake = value;
						break;
				}
								
				//serialize the data into json string
				json_data = JsonMapper.ToJson(cls);
				WriteConfigFile(json_data);
			}
			catch(Exception)
			{
			}
			// 0 even when serialization or the write failed; -1 only for an unreadable file.
			return 0;
		}

		/// <summary>
		/// Read the whole config file at one shot.
		/// </summary>
		/// <returns></returns>
		private String ReadConfigFile()
		{
			try
			{
				lock(readwritelock)
				{
					String path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
					TextReader sr = new StreamReader(path + "\\PocketCloudConfig.txt");
					String data = sr.ReadToEnd();
					sr.Close();

					return data;
				}
			}
			catch(Exception ex)
			{
				LogDebugMessage("ReadConfigFile(Exception) : " + ex.Message);
				LogDebugMessage(ex.StackTrace);
				if(!(ex is FileNotFoundException))
					return null;
			}
			// A missing file yields an empty string, which callers treat as "no configuration";
			// a file that is there but cannot be read yields null.
			return "";
		}

		/// <summary>
		/// Returns null when the key is known but unset, and an empty string for an unknown key or
		/// any read failure. Callers must handle both.
		/// </summary>
		private String GetValueFromConfigFile(String key)
		{
			try
			{
				String json_data = ReadConfigFile();
				object cls = new ConfigClass();
				GetObjectFromJson(json_data, ref cls);
				ConfigClass config_class = (ConfigClass)cls;

				switch(key)
				{
					case "Username": return config_class.Username;
					case "ConnString": return config_class.ConnString;
					case "RefreshString": return config_class.RefreshString;
					case "TalkServer": return config_class.TalkServer;
					case "TalkPort": return config_class.TalkPort;
					case "VncChoice": return config_class.VncChoice;
					case "VncPort": return config_class.VncPort;
					case "TalnerelRemoteAccessPort": return config_class.TalnerelRemoteAccessPort;
					case "DownloadChunkSize": return config_class.DownloadChunkSize;
					case "ConnectMeUrl": return config_class.ConnectMeUrl;
					case "StartupType": return config_class.StartupType;
					case "DisableAppStartup": return config_class.DisableAppStartup;
					case "UpgradeUrl": return config_class.UpgradeUrl;
					case "EnableFileBrowser": return config_class.EnableFileBrowser;
					case "TalnerelWebUrl": return config_class.TalnerelWebUrl;
					case "EnableSoftwareUpdate": return config_class.EnableSoftwareUpdate;
					case "VideoUrl": return config_class.VideoUrl;
					case "IconCache": return config_class.IconCache;
					case "PocketCloudWebUrl": return config_class.PocketCloudWebUrl;
					case "DisableSleep": return config_class.DisableSleep;

					case "DropboxToken": return config_class.DropboxToken;
					case "DropboxTokenType": return config_class.DropboxTokenType;
					case "DropboxUid": return config_class.DropboxUid;
					case "DropboxStartupType": return config_class.DropboxStartupType;
					case "EnableRemoteWake": return config_class.EnableRemoteWake;
				}
			}
			catch(Exception)
			{
			}
			return "";
		}

		/// <summary>
		/// Given json text stream, we will populate the given object with values from json stream.
		/// </summary>
		/// <param name="json_data">Json text stream</param>
		/// <param name="obj">object to be populated.</param>
		/// <returns>0 on success, negative values on failure</returns>
		public static int GetObjectFromJson(String json_data, ref object obj)
		{
			//Check for valid input
			if(json_data == null || json_data.Length == 0)
				return -1;
			// An empty or null input returns before LitJson is called. Malformed JSON in ToObject
			// is not caught here and propagates to the caller.
			if(obj == null) 
				return -2;

			//Extract key value pairs
			Dictionary<string, object> data = JsonMapper.ToObject<Dictionary<string, object>>(json_data);
						
			//Populate the matching fields of the given object
			foreach(KeyValuePair<string, object> kv in data)
			{
				// Each field is set independently. A value whose type does not fit the field, for
				// example a JSON number for a String field, is skipped without stopping the rest.
				try
				{
					//Get the type of the field
					var field_info = obj.GetType().GetField(kv.Key);
					if(field_info != null)
						field_info.SetValue(obj, kv.Value);					
				}
				catch(Exception)
				{
				}
			}

			//Everything success.
			return 0;
		}

    }
}
