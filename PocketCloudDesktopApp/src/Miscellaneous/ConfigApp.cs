/*
 * Checks whether this computer is ready to accept remote connections and, when it is not, repairs
 * it by running a helper program. IsPocketCloudGoodHealth clears the shared StatusMsg list and
 * runs a chain of checks: registry values, the cache path, the service connection, and whether RDP
 * or the remote access listener answers on its port. Each failing check adds a user-facing message
 * and stops the chain. ConfigureServices clears the same list, runs ConfigUtility.exe elevated and
 * turns its exit code into a message. IsOSSupportRDP asks Windows whether the Home suite bit is
 * set, and its answer decides throughout whether the RDP path or the VNC path is checked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;
using PocketCloudDesktopApp.Properties;

namespace PocketCloudDesktopApp.Miscellaneous
{
    /// <summary>
    /// All members are static, and StatusMsg is shared by the diagnostics and the configuration
    /// run, so starting either one clears the messages left by the other.
    /// </summary>
    public class ConfigApp
    {
        #region HOME edition support for RDP 
        //http://code.msdn.microsoft.com/IsOsVersionOrGreater-4a05d999/sourcecode?fileId=31164&pathId=1988373761
        public const int VER_SUITE_PERSONAL = 0x00000200; //HOME

                                                       
        /// <summary>
        /// Type bit that tells VerifyVersionInfo and VerSetConditionMask to compare the suite mask.
        /// </summary>
        public const int VER_SUITENAME = 0x00000040; 
        /// <summary>
        /// With the suite-name type, VER_AND requires every bit set in wSuiteMask to be present in
        /// the running system's suite.
        /// </summary>
        public const int VER_AND = 6; 

        /// <summary>
        /// Passed by reference to VerifyVersionInfo, so the field order and sizes must match the
        /// native structure; only the size and wSuiteMask are filled in here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OSVERSIONINFOEX
        {
            // The OSVersionInfoSize field must be set to Marshal.SizeOf(typeof(OSVERSIONINFOEX))
            public int dwOSVersionInfoSize; 
            public int dwMajorVersion; 
            public int dwMinorVersion; 
            public int dwBuildNumber; 
            public int dwPlatformId; 
            /// <summary>
            /// Fixed 128-character inline buffer matching the native layout; a different SizeConst
            /// would shift every field after it.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=128)] 
            public string szCSDVersion; 
            public short wServicePackMajor; 
            public short wServicePackMinor; 
            public short wSuiteMask; 
            public byte wProductType; 
            public byte wReserved; 
        } 


        /// <summary>
        /// Returns true only when the running system meets every condition selected by dwTypeMask,
        /// compared as dwlConditionMask specifies.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool VerifyVersionInfo(
           [In] ref OSVERSIONINFOEX lpVersionInfo,
           UInt32 dwTypeMask,
           UInt64 dwlConditionMask 
        );
     
         
        /// <summary>
        /// Returns a new condition mask with the comparison operator for one type bit added.
        /// </summary>
        [DllImport("kernel32.dll")] 
        private static extern UInt64 VerSetConditionMask( 
            UInt64 dwlConditionMask, 
            UInt32 dwTypeBitMask, 
            byte dwConditionMask 
        );
        #endregion
        
        /// <summary>
        /// Messages for the user, collected by the latest diagnostic or configuration run.
        /// </summary>
        private static List<string> m_StatusMsg = new List<string>();
        public static List<string> StatusMsg
        {
            get
            {
                return m_StatusMsg;
            }

            set
            {
                m_StatusMsg = value;
            }
        }

        /// <summary>
        /// Returns true only when every diagnostic check passes; any exception escaping them counts
        /// as unhealthy, and the reason, if one was found, is left in StatusMsg.
        /// </summary>
        public static bool IsPocketCloudGoodHealth()
        {
            try
            {
                // Clearing first keeps messages from a previous run out of this result.
                StatusMsg.Clear();
                return RunDiagnosticsImpl();
            }
            catch { }
            return false;
        }

        //true == configureservice succeeded
        //false == common services required to connect to peer were failed.
        public static bool ConfigureServices(bool runAs)
        {
            try
            {
                StatusMsg.Clear();
                // The helper is expected in the same folder as this assembly.
                string programpath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ConfigUtility.exe");
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // The runas verb asks Windows for elevation before the helper starts.
                startInfo.Verb = "runas"; //run as admin
                startInfo.FileName = programpath;
                startInfo.Arguments = "-cw"; //configure talnerel

                //check for home edition.

                if (IsOSSupportRDP() == false)
                {
                    // On a Home edition, detected by IsOSSupportRDP returning false, the arguments
                    // become -cw -home.
                    startInfo.Arguments += " -home";
                }

               
                Process proc = Process.Start(startInfo);
                // Blocks the caller until the helper ends, since its exit code decides the result.
                proc.WaitForExit();

                // Exit code 0 is the only success; each known negative code maps to its own
                // message, and any other code, for example 7, gives the unknown-reason message
                // followed by a space and 7.
                if (proc.ExitCode == 0)
                {
                    return true;
                }
                else if (proc.ExitCode == -1)
                {
                    StatusMsg.Add(Resources.Err_FailedElevatePermission);
                }
                else if (proc.ExitCode == -3)
                {
                    StatusMsg.Add(Resources.Err_FailedInitRDP);
                }
                else if (proc.ExitCode == -4)
                {
                    StatusMsg.Add(Resources.Err_FailedConfigFirewall);
                }
                else if (proc.ExitCode == -5)
                {
                    StatusMsg.Add(Resources.Err_FailedStartPocketCloudService);

                }
                else if (proc.ExitCode == -6)
                {
                    StatusMsg.Add(Resources.Err_FailedStartRemoteAccessService);
                }
                else
                {
                    StatusMsg.Add(Resources.Err_UnknownReason + " " + proc.ExitCode);
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions, for example when the helper can't be found or started, are logged
                // and the method falls through to return false.
                MainWindow.TheMainWindow.TalnerelMessage("[?ConfigureServices]" + ex.Message);
            }

            // Reached on every non-success path, so each collected message is written to the log
            // before false is returned.
            foreach (string msg in m_StatusMsg)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[ConfigureServices] " + msg);
            }
            return false;
        }

        /// <summary>
        /// Starts the helper with -laad and this program's path without waiting for it; any failure
        /// to start it is ignored.
        /// </summary>
        public static void ExitThisAppAndRelaunch()
        {
            try
            {
                //talnerel remote access
                string programpath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ConfigUtility.exe");
                // Quotes keep a path with spaces as one argument.
                string selfpath = "\"" + Assembly.GetExecutingAssembly().Location + "\"";
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.FileName = programpath;
                startInfo.Arguments = "-laad " + selfpath;
                Process.Start(startInfo);
            }
            catch (System.Exception ex)
            {
            }
        }

        /// <summary>
        /// The &amp;&amp; chain stops at the first check that returns false, so this order decides
        /// which problem is reported: registry, cache path, firewall, service, RDP, then VNC.
        /// </summary>
        private static bool RunDiagnosticsImpl()
        {
            try
            {
                //0. Check Talnerel Remote Access registry settings
                //1. Check Cachepath registry. show error msg if not filled. 
                //2. Pingservice
                //3. Test ports

                return CheckTalnerelRemoteAccessRegistry() &&
                    CheckPocketCloudCachePathRegistry() &&
                    CheckFirewallSettings() && //not supported yet
                    CheckPocketCloudService() &&
                    CheckRDPState() &&
                    CheckVncState();
            }
            catch (System.Exception ex)
            {
                // An exception here is only logged; StatusMsg gets no entry for it.
                MainWindow.TheMainWindow.TalnerelMessage("[?RunDiagnosticsImpl] " + ex.Message);
            }

            return false;
        }

        private const string RemoteAccessRegistryKey = @"SOFTWARE\Talnerel\PocketCloud Windows Companion\RemoteAccess";
        /// <summary>
        /// On 64-bit systems the same settings are read from both this path and the native one.
        /// </summary>
        private const string RemoteAccessRegistryKeyWow = @"SOFTWARE\Wow6432Node\Talnerel\PocketCloud Windows Companion\RemoteAccess"; //for wow
        /// <summary>
        /// User-facing message shared by the RDP and VNC checks when no listener is found.
        /// </summary>
        private static string m_RemoteAccessMsg = Resources.Err_RemoteAccessNotAvailable;
        /// <summary>
        /// Applies only to systems without RDP support, where the port must be above 5900 and both
        /// loopback values nonzero, in both registry paths on a 64-bit system; for example, RfbPort
        /// 5900 fails and 5901 passes.
        /// </summary>
        private static bool CheckTalnerelRemoteAccessRegistry()
        {
            try
            {
                if (IsOSSupportRDP())
                {
                    return true; //no need for vnc registry settings if RDP is supported.
                }

                // On 64-bit, a bad value in either path fails the check.
                if (OSInfo.Arch == 64) //wow
                {
                    if (RfbPort <= 5900 || RfbPortWow <= 5900)
                    {
                        StatusMsg.Add(Resources.Err_RemoteAccessNeedVaildPort);
                        return false;
                    }


                    // Only a value of exactly 0 fails; the -1 passed as the fallback argument to
                    // the reader would pass.
                    if (AllowLoopback == 0 || AllowLoopbackWow == 0 ||
                        LoopbackOnly == 0 || LoopbackOnlyWow == 0)
                    {
                        StatusMsg.Add(Resources.Err_RemoteAccessNeedLookback);
                        return false;
                    }
                }
                else
                {
                    if (RfbPort <= 5900)
                    {
                        StatusMsg.Add(Resources.Err_RemoteAccessNeedVaildPort);
                        return false;
                    }

                    if (AllowLoopback == 0 || 
                        LoopbackOnly == 0)
                    {
                        StatusMsg.Add(Resources.Err_RemoteAccessNeedLookback);
                        return false;
                    }
                }
                 
            }
            catch (System.Exception ex)
            {
                // Any registry read failure is reported as incorrect settings instead of letting
                // the exception reach the caller.
                StatusMsg.Add(Resources.Err_RemoteAccessRegistryIncorrect);
                MainWindow.TheMainWindow.TalnerelMessage("Failed to check RemoteAccessRegistry. " + ex.Message);
                return false;
            }

            return true;
        }

        private static int RfbPort
        {
            get
            {
                // 28790 is passed as the fallback argument; it is above 5900, so if it is
                // returned, the port check passes.
                return Utils.GetDWORDFromRegistry(Registry.LocalMachine, RemoteAccessRegistryKey, "RfbPort", 28790);
            }
        }

        private static int RfbPortWow
        {
            get
            {
                return Utils.GetDWORDFromRegistry(Registry.LocalMachine, RemoteAccessRegistryKeyWow, "RfbPort", 28790);
            }
        }

        private static int AllowLoopback
        {
            get
            {
                // -1 is passed as the fallback; it is nonzero and so passes the loopback check.
                return Utils.GetDWORDFromRegistry(Registry.LocalMachine, RemoteAccessRegistryKey, "AllowLoopback", -1);
            }
        }

        private static int AllowLoopbackWow
        {
            get
            {
                return Utils.GetDWORDFromRegistry(Registry.LocalMachine, RemoteAccessRegistryKeyWow, "AllowLoopback", -1);
            }
        }

        private static int LoopbackOnly
        {
            get
            {
                return Utils.GetDWORDFromRegistry(Registry.LocalMachine, RemoteAccessRegistryKey, "LoopbackOnly", -1);
            }
        }

        private static int LoopbackOnlyWow
        {
            get
            {
                return Utils.GetDWORDFromRegistry(Registry.LocalMachine, RemoteAccessRegistryKeyWow, "LoopbackOnly", -1);
            }
        }


        /// <summary>
        /// Fails when CachePath is null or empty; the fallback passed to the reader is empty, so if
        /// the reader returns it, this check fails.
        /// </summary>
        private static bool CheckPocketCloudCachePathRegistry()
        {
            if (string.IsNullOrEmpty(CachePath))
            {
                StatusMsg.Add(Resources.Err_ValidCachePathRequired);
                return false;
            }

            return true;
        }

        public static string CachePath
        {
            get
            {
                return Utils.GetStringFromRegistry(Registry.LocalMachine, @"SOFTWARE\Talnerel\PocketCloud", "CachePath", "");
            }
        }

        /// <summary>
        /// Always returns true, so it never stops the diagnostic chain.
        /// </summary>
        private static bool CheckFirewallSettings()
        {
            return true;
        }

        private static bool CheckPocketCloudService()
        {
            try
            {
                // The initial value only satisfies the out parameter; the returned state is not
                // examined.
                AetherServiceLib.ILoginState state = AetherServiceLib.ILoginState.INAVLID_STATE;
                // Any nonzero result from initialization counts as the service not running, and
                // the ping is skipped.
                if( MainWindow.TheMainWindow.TheAetherControlComponent.InitAetherControlComponent( out state ) !=0 )
                {
                    StatusMsg.Add(Resources.Err_PocketCloudServiceNotRun);
                    return false;

                }
                
                 
                
                // Passing initialization is not enough; the service must also answer a ping.
                if (!MainWindow.TheMainWindow.TheAetherControlComponent.PingService())
                {
                    StatusMsg.Add(Resources.Err_PocketCloudServiceNotRun);
                    return false;
                    
                }

                return true;
            }
            catch (System.Exception ex)
            {
                // An exception reports the same message as a failed ping, and false is returned
                // below.
                StatusMsg.Add(Resources.Err_PocketCloudServiceNotRun);
                MainWindow.TheMainWindow.TalnerelMessage("[?CheckPocketCloudService] Failed to check PocketCloudService. " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// On systems with RDP, passes only when a positive RDP port is found and something is
        /// listening on it; Home systems pass here and are checked by CheckVncState instead.
        /// </summary>
        private static bool CheckRDPState()
        {
            try
            { 
                bool isRdp = IsOSSupportRDP();
                if( isRdp )
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[CheckRDPState] Rdp is enabled here...");
                    // A port of 0 or below counts as invalid and fails without a connection test.
                    int port = Utils.GetRDPListeningPort();
                    if (port <= 0)
                    {
                        StatusMsg.Add(m_RemoteAccessMsg);
                        MainWindow.TheMainWindow.TalnerelMessage("[CheckRDPState] Invalid RDP port (" + port + ") recognized.");
                        return false;
                    }
                    else
                        if (Utils.TestPortIsListening(port))
                        {
                            return true;
                        }
                        else
                        {
                            StatusMsg.Add(m_RemoteAccessMsg);
                            MainWindow.TheMainWindow.TalnerelMessage("[CheckRDPState] RDP is not running on port " + port + ".");
                            return false;
                        }
                }
                else
                {
                    // Home systems return true below, leaving remote access to CheckVncState.
                    MainWindow.TheMainWindow.TalnerelMessage("[CheckRDPState] This Computer is Home Edition.");
                }
            }
            catch (System.Exception ex)
            {
                // An exception is logged and the check passes, so it does not stop the chain.
                MainWindow.TheMainWindow.TalnerelMessage("[?CheckRDPState]" + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// On systems without RDP, tests the configured VNC port when VNC is chosen, and otherwise
        /// the remote access listener port, which must exceed 5900.
        /// </summary>
        private static bool CheckVncState()
        {
            try
            {
                bool isRdp = IsOSSupportRDP();
                if( isRdp )
                {
                    return true; //no need to check vnc
                }
                

                //check for vnc
                int port = 0;

                // The user's VNC choice decides which port is tested.
                if (DataSource.MiscellStuff.VncChoiceConfig)
                {
                    // A port that is not a number counts as 0, an invalid port.
                    int.TryParse(DataSource.MiscellStuff.VncPortConfig, out port);
                    // Zero and negative values fail before any connection is tried.
                    if (port <= 0)
                    {
                        StatusMsg.Add(m_RemoteAccessMsg);
                        MainWindow.TheMainWindow.TalnerelMessage("[CheckVncState] Invalid VNC port (" + port + ") specified.");
                        return false;
                    }

                    if (Utils.TestPortIsListening(port))
                    {
                        MainWindow.TheMainWindow.TalnerelMessage("[CheckVncState] VNC is running on port " + port + ".");
                        return true;
                    }
                    else
                    {
                        StatusMsg.Add(m_RemoteAccessMsg);
                        MainWindow.TheMainWindow.TalnerelMessage("[CheckVncState] VNC is not running.");
                        return false;
                    }
                }
                else //not using vnc port, check for Talnerel Remote Access port.
                {
                    // Example: 5900 fails here without a test, while 5901 goes on to the listening
                    // test.
                    port = Utils.GetTalnerelRemoteAccessListeningPort();
                    if (port <= 5900)
                    {
                        StatusMsg.Add(m_RemoteAccessMsg);
                        MainWindow.TheMainWindow.TalnerelMessage("[CheckVncState] Invalid Talnerel Remote Access port (" + port + ") recognized. Requires a port > 5900.");
                        return false;
                    }
                    else
                        if (Utils.TestPortIsListening(port))
                        {
                            MainWindow.TheMainWindow.TalnerelMessage("[CheckVncState] Talnerel Remote Access is running on port " + port + ".");
                            return true;
                        }
                        else
                        {
                            StatusMsg.Add(m_RemoteAccessMsg);
                            MainWindow.TheMainWindow.TalnerelMessage("[CheckVncState] Talnerel Remote Access is not running (on port " + port + ").");
                            return false;
                        }
                }

            }
            catch (System.Exception ex)
            {
                // As in CheckRDPState, an exception is logged and the check passes.
                MainWindow.TheMainWindow.TalnerelMessage("[?CheckVncState] " + ex.Message);
            }

            return true;
        }


        /// <summary>
        /// Microsoft Windows 7 Ultimate 
        /// wProductType = VER_NT_WORKSTATION (1)  wSuiteMask = 256 (VER_SUITE_SINGLEUSERTS)
        /// Microsoft Windows 7 Professional 
        /// wProductType = VER_NT_WORKSTATION (1)  wSuiteMask = 256 (VER_SUITE_SINGLEUSERTS)
        /// Microsoft Windows 7 Home Premium 
        /// wProductType = VER_NT_WORKSTATION (1)  wSuiteMask = 512 (VER_SUITE_PERSONAL)
        /// In addition, Windows XP Home Edition has wSuiteMask = 512 (VER_SUITE_PERSONAL), as
        /// described in the reference for the OSVERSIONINFOEX structure.
        /// </summary>
        /// <returns></returns>
        public static bool IsOSSupportRDP()
        {
            // Returns true when the suite mask lacks the Home bit and false on Home; an exception
            // also gives false, which the callers in this class treat the same as Home.
            try
            {
                UInt64 dwlConditions = 0; 
 
                OSVERSIONINFOEX osvi; 
                 
                { 
                
                    osvi = new OSVERSIONINFOEX(); 

                    // VerifyVersionInfo needs the structure size set so it knows which fields it
                    // may read.
                    osvi.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX)); 

                    // Only this field is compared, because the type mask below selects the suite
                    // name alone.
                    osvi.wSuiteMask = (short)VER_SUITE_PERSONAL;

                    // Initialize the condition mask. 
                    dwlConditions = VerSetConditionMask(dwlConditions, VER_SUITENAME, VER_AND); 
         
                    // Perform the test. 
                    return !VerifyVersionInfo( 
                        ref osvi, 
                        VER_SUITENAME, 
                        dwlConditions); 
                     
                }
            }
            catch
            {
            }

            // Reached only after an exception from the native calls.
            return false;
        }

    }
}
