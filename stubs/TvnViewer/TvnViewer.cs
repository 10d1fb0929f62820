// Stand-in for the VNC viewer (tvnviewer.exe) that the desktop client ships beside itself and starts from
// MainWindow.FinallyLaunchVNC with -host= -port= -username= -password=. There is no viewer here: it connects
// to host:port (the local end of the service's VNC proxy), reads the server's RFB protocol greeting (12 bytes,
// "RFB 003.008\n"), prints it and exits 0; a refused connection or an answer that is not an RFB greeting is
// printed and exits 1 (2 without host and port).
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace TvnViewer
{
    public static class Program
    {
        const int GreetingLength = 12;

        public static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                if (arg.StartsWith("-") && equals > 1)
                {
                    options[arg.Substring(1, equals - 1).ToLowerInvariant()] = arg.Substring(equals + 1).Trim('"');
                }
            }
            string host;
            string portText;
            int port;
            if (!options.TryGetValue("host", out host) || !options.TryGetValue("port", out portText) || !int.TryParse(portText, out port))
            {
                Console.Error.WriteLine("usage: tvnviewer -host=<host> -port=<port> [-username=<name>] [-password=<password>]");
                return 2;
            }
            string username;
            options.TryGetValue("username", out username);
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(host, port);
                    client.ReceiveTimeout = 10000;
                    NetworkStream stream = client.GetStream();
                    byte[] greeting = new byte[GreetingLength];
                    int read = 0;
                    int count = 1;
                    while (read < GreetingLength && count > 0)
                    {
                        count = stream.Read(greeting, read, GreetingLength - read);
                        read += count;
                    }
                    string text = Encoding.ASCII.GetString(greeting, 0, read);
                    if (read < GreetingLength || !text.StartsWith("RFB ") || text[GreetingLength - 1] != '\n')
                    {
                        Console.Error.WriteLine("tvnviewer: " + host + ":" + port + " sent no RFB greeting: \"" + text.TrimEnd('\n') + "\"");
                        return 1;
                    }
                    Console.WriteLine("tvnviewer: " + host + ":" + port + " greets with " + text.TrimEnd('\n')
                        + (string.IsNullOrEmpty(username) ? "" : " (user " + username + ")"));
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("tvnviewer: cannot read from " + host + ":" + port + ": " + ex.Message);
                return 1;
            }
        }
    }
}
