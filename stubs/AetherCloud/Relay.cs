// Stand-in for the PocketCloud relay server: a proxy to a signed-in computer's RDP or VNC listener. For a
// computer on this machine the relay hands back the loopback port of that listener.
namespace AetherCloud
{
    public static class Relay
    {
        static int connections_ = 0;

        /// <summary>
        /// 0 and a connection id and port on success; -1 for an unknown or offline computer; -2 when it has no such listener.
        /// </summary>
        public static int CreateProxy(string username, string uniqueid, bool vnc, out int connectionid, out int port)
        {
            connectionid = 0;
            port = 0;
            Presence presence = TalkServer.Find(username, uniqueid);
            if (presence == null || !presence.Online)
                return -1;
            port = vnc ? presence.VncPort : presence.RdpPort;
            if (port <= 0)
                return -2;
            connectionid = System.Threading.Interlocked.Increment(ref connections_);
            return 0;
        }
    }
}
