using System;
using System.ServiceModel;

namespace AetherServiceLib
{
    /// <summary>
    /// Where PocketCloudService listens and the desktop client connects: net.tcp on 127.0.0.1.
    /// The port is set here alone; the POCKETCLOUD_SERVICE_PORT environment variable or an
    /// assignment to Port points both sides elsewhere.
    /// </summary>
    public static class ServiceEndpoint
    {
        public const int DefaultPort = 8737;

        public static int Port = ReadPort();

        static int ReadPort()
        {
            int port;
            string value = Environment.GetEnvironmentVariable("POCKETCLOUD_SERVICE_PORT");
            if (int.TryParse(value, out port) && port > 0 && port < 65536)
                return port;
            return DefaultPort;
        }

        /// <summary>
        /// The address of one contract's endpoint, e.g. "AetherInterface" or "FileExplorer". Mono's
        /// net.tcp transport cannot share a port between two hosts, so FileExplorer listens on the
        /// port after Port.
        /// </summary>
        public static Uri Address(string name)
        {
            int port = name == "FileExplorer" ? Port + 1 : Port;
            return new Uri("net.tcp://127.0.0.1:" + port + "/PocketCloudService/" + name);
        }

        public static NetTcpBinding CreateBinding()
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.MaxReceivedMessageSize = 64 * 1024 * 1024;
            binding.ReaderQuotas.MaxArrayLength = 64 * 1024 * 1024;
            binding.ReaderQuotas.MaxStringContentLength = 64 * 1024 * 1024;
            binding.SendTimeout = TimeSpan.FromMinutes(5);
            binding.ReceiveTimeout = TimeSpan.MaxValue;
            return binding;
        }
    }
}
