/*
 * Builds a file description in unmanaged memory, points a WINTRUST_DATA at it, and asks
 * WinVerifyTrust for the generic verify action with no UI, reading a zero return as trusted. The
 * native block is filled before the call. Its marshalled path string is released and the block
 * freed afterwards, whether the call returns or throws.
 */
using System;
using System.Runtime.InteropServices;

namespace PocketCloudCommonCode
{
    /// <summary>
    /// Checks a downloaded installer's Authenticode signature with WinVerifyTrust before it is
    /// started: the file must be signed, unchanged since signing, and chain to a trusted root.
    /// </summary>
    class InstallerSignature
    {
        /// <summary>
        /// Field order and the Unicode charset must match the native layout, so the path is
        /// marshalled as a wide-char string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// True only when WinVerifyTrust trusts the file; any failure, or a system without
        /// wintrust.dll, gives false.
        /// </summary>
        public static bool IsTrusted(string filepath)
        {
            WINTRUST_FILE_INFO file = new WINTRUST_FILE_INFO();
            // cbStruct tells the native side how large a structure it was given, so it holds the
            // marshalled size.
            file.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            file.pcwszFilePath = filepath;
            IntPtr pfile = Marshal.AllocHGlobal((int)file.cbStruct);
            // StructureToPtr writes a native copy of the path into the block, which stays
            // allocated until DestroyStructure runs in finally.
            Marshal.StructureToPtr(file, pfile, false);
            try
            {
                WINTRUST_DATA data = new WINTRUST_DATA();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = 2;       // WTD_UI_NONE
                data.dwUnionChoice = 1;    // WTD_CHOICE_FILE
                data.pFile = pfile;
                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                // No window handle is passed because no UI is requested. Any nonzero result, such
                // as for an unsigned or altered file, counts as untrusted.
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // DestroyStructure must run before FreeHGlobal, because it reads the block to find
                // the string copy it frees.
                Marshal.DestroyStructure(pfile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pfile);
            }
        }
    }
}
