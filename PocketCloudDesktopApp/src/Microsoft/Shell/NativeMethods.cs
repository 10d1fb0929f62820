using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Shell
{
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        // GetCommandLine() returns a string buffer which is not to be modified nor freed.
        // Skip the GetCommandLine() call and pass the result of Environment.CommandLine.
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CommandLineToArgvW(
            [MarshalAs(UnmanagedType.LPWStr)] string cmdLine,
            out int numArgs);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// A PInvoke function which gets the same parsed command line as Environment.GetCommandLineArgs()
        /// </summary>
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            // argv starts at zero so the finally block always has a defined value, even when the
            // native call throws.
            IntPtr argv = IntPtr.Zero;
            try
            {
                int numArgs = 0;

                argv = CommandLineToArgvW(cmdLine, out numArgs);
                // A null pointer means the native parse failed; it is raised as an exception
                // rather than returned as an empty array.
                if (argv == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
                var result = new string[numArgs];

                for (int i = 0; i < numArgs; i++)
                {
                    // argv is an array of pointers, so element i sits i pointer-widths in; for i =
                    // 2 in a 64-bit process that is offset 16.
                    IntPtr currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    result[i] = Marshal.PtrToStringUni(currArg);
                }

                return result;
            }
            finally
            {
                // Runs even when marshalling throws. The strings were copied into managed strings
                // above, so the native buffer is no longer needed.
                LocalFree(argv);
            }
        }

        // See http://msdn.microsoft.com/en-us/library/ms644934.aspx for details.
        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
    }
}
