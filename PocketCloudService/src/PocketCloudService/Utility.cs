/*
 * Static helpers read, write and delete named values under a subkey of a caller-supplied registry
 * root, and read the RfbPort setting from LocalMachine. Each helper catches its own exceptions:
 * readers fall back to a default, writers return 0, -1 or -2, and deletion fails silently.
 */
using System;
using Microsoft.Win32;

namespace PocketCloudService
{
    class Utility
    {
        //Reads the specified registry key.Note that the .NET Framework requires permission to read the registry key.
        public static int GetDWORDFromRegistry(Microsoft.Win32.RegistryKey regkey, string keyname, string name, int def_value)
        {
            try
            {
                // A missing subkey makes OpenSubKey return null, so GetValue throws; that, or a
                // non-int value failing the cast, ends in the catch returning def_value.
                regkey = regkey.OpenSubKey(keyname);
                def_value = (int)regkey.GetValue(name, def_value);
                regkey.Close();
                return def_value;
            }
            catch (Exception e)
            {
                return def_value;
            }
        }

        /// <summary>
        /// Returns 0 on success, -1 when access is denied and -2 on any other failure.
        /// </summary>
        public static int SetDWORDToRegistry(Microsoft.Win32.RegistryKey regkey, string keyname, string name, int value)
        {
            try
            {
                // Creates the subkey if absent, then reopens it with ReadWriteSubTree for the
                // write.
                RegistryKey newkey = regkey.CreateSubKey(keyname);
                newkey.Close();
                newkey = regkey.OpenSubKey(keyname, RegistryKeyPermissionCheck.ReadWriteSubTree);
                // An int value is stored as a DWORD.
                newkey.SetValue(name, value);
                newkey.Close();
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                return -1;
            }
            catch (Exception e)
            {
                return -2;
            }
        }

        /// <summary>
        /// Same steps and return codes as SetDWORDToRegistry, but the value is stored as a string.
        /// </summary>
        public static int SetStringToRegistry(Microsoft.Win32.RegistryKey regkey, string keyname, string name, string value)
        {
            try
            {
                RegistryKey newkey = regkey.CreateSubKey(keyname);
                newkey.Close();
                newkey = regkey.OpenSubKey(keyname, RegistryKeyPermissionCheck.ReadWriteSubTree);
                newkey.SetValue(name, value, RegistryValueKind.String);
                newkey.Close();
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                return -1;
            }
            catch (Exception e)
            {
                return -2;
            }
        }

        //Reads a string from the registry

        public static string GetStringFromRegistry(Microsoft.Win32.RegistryKey regkey, string keyname, string name, string def_value)
        {
            try
            {
                // A missing subkey or a non-string value throws inside the using block, so
                // def_value comes back from the catch.
                regkey = regkey.OpenSubKey(keyname);
                using (regkey)
                {
                    return (string)regkey.GetValue(name, def_value);
                }
            }
            catch (Exception e)
            {
                return def_value;
            }
        }
        /// <summary>
        /// Delete The Registry Of Value
        /// </summary>
        public static void DeleteRegistryValue(Microsoft.Win32.RegistryKey regkey, string keyname, string name)
        {
            try
            {
                // A missing subkey or value makes a call throw, and the empty catch ignores it.
                regkey = regkey.OpenSubKey(keyname, true);
                regkey.DeleteValue(name);
                regkey.Close();
            }
            catch (Exception e)
            {
            }
            
        }
        /// <summary>
        /// Reads RfbPort read-only from the RemoteAccess key; 28790 is returned when the value is
        /// absent or anything fails.
        /// </summary>
        public static int GetTalnerelVncPortFromRegistry()
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Talnerel\\PocketCloud Windows Companion\\RemoteAccess", false))
                {
                    return (int)key.GetValue("RfbPort", 28790);
                }
            }
            catch
            { }
            return 28790;
        }
    }
}
