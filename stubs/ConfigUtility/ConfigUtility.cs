// Stand-in for ConfigUtility.exe, the helper that the desktop client runs beside itself (ConfigApp):
// "-cw [-home]" sets this computer up for PocketCloud and "-laad <program>" starts a program for the
// user. Of the set-up it does the part that can be done here: it makes sure PocketCloudService
// answers at ServiceEndpoint, starting PocketCloudService.exe from this folder when it does not.
// Exit codes as ConfigApp reads them: 0 done, -5 PocketCloudService does not answer, -2 bad arguments.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using AetherServiceLib;

namespace ConfigUtility
{
    public static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length >= 1 && args[0] == "-cw")
            {
                return ServiceAnswers() || StartService() ? 0 : -5;
            }
            if (args.Length == 2 && args[0] == "-laad")
            {
                Process.Start(args[1]);
                return 0;
            }
            Console.Error.WriteLine("usage: ConfigUtility -cw [-home] | -laad <program>");
            return -2;
        }

        static bool ServiceAnswers()
        {
            Uri address = ServiceEndpoint.Address("AetherInterface");
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(address.Host, address.Port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        static bool StartService()
        {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(folder, "PocketCloudService.exe"));
            startInfo.WorkingDirectory = folder;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            try
            {
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("PocketCloudService.exe: " + ex.Message);
                return false;
            }
            for (int i = 0; i < 60; i++)
            {
                Thread.Sleep(500);
                if (ServiceAnswers())
                {
                    return true;
                }
            }
            return false;
        }
    }
}
