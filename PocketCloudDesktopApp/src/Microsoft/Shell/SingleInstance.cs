using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    /// <summary>
    /// Implemented by the application that runs as a single instance: receives the command line of a later start.
    /// </summary>
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    /// <summary>
    /// Window messages, as declared in winuser.h, that NativeMethods.MessageHandler receives.
    /// </summary>
    internal enum WM
    {
        NULL = 0x0000,
    }

    /// <summary>
    /// One instance of the application per user: the first start owns a named mutex and listens on a named pipe;
    /// a later start sends its command line there and ends.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private const int SignalTimeoutMs = 3000;

        private static Mutex m_singleInstanceMutex;
        private static string m_channelName;

        /// <summary>
        /// True when this is the first instance; otherwise the command line has been handed to the first one.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string applicationIdentifier = uniqueName + Environment.UserName;
            m_channelName = applicationIdentifier + ".SingleInstanceChannel";

            bool firstInstance;
            m_singleInstanceMutex = new Mutex(true, applicationIdentifier, out firstInstance);
            if (firstInstance)
            {
                new Thread(ListenForOtherInstances) { IsBackground = true }.Start();
            }
            else
            {
                List<string> args = new List<string>(Environment.GetCommandLineArgs());
                args.RemoveAt(0);
                SignalFirstInstance(args);
            }
            return firstInstance;
        }

        /// <summary>
        /// Gives up the instance mutex, so that a new start (e.g. a relaunch) becomes the first instance.
        /// </summary>
        public static void Cleanup()
        {
            if (m_singleInstanceMutex != null)
            {
                m_singleInstanceMutex.Close();
                m_singleInstanceMutex = null;
            }
        }

        private static bool SignalFirstInstance(IList<string> args)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", m_channelName, PipeDirection.Out))
            {
                try
                {
                    pipe.Connect(SignalTimeoutMs);
                }
                catch (TimeoutException)
                {
                    return false;
                }
                using (StreamWriter writer = new StreamWriter(pipe))
                {
                    foreach (string arg in args)
                    {
                        writer.WriteLine(arg);
                    }
                }
            }
            return true;
        }

        private static void ListenForOtherInstances()
        {
            while (true)
            {
                List<string> args = new List<string>();
                using (NamedPipeServerStream pipe = new NamedPipeServerStream(m_channelName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances))
                {
                    pipe.WaitForConnection();
                    using (StreamReader reader = new StreamReader(pipe))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            args.Add(line);
                        }
                    }
                }

                Application application = Application.Current;
                if (application != null)
                {
                    application.Dispatcher.BeginInvoke(new Action(() => ((TApplication)application).SignalExternalCommandLineArgs(args)));
                }
            }
        }
    }
}
