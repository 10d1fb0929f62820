// Stand-in for the PocketCloud remote-wake server: which computers can take part in remote wake (a signed-in
// computer of this machine), which take part, which of them sleep, their power mode and the client action
// sessions open on them, in memory.
using System.Collections.Generic;

namespace AetherCloud
{
    public static class RemoteWakeServer
    {
        class Companion
        {
            public bool Sleeping;
            public string PowerMode = "";
            public int Sessions;
        }

        static readonly Dictionary<string, Companion> companions_ = new Dictionary<string, Companion>();

        /// <summary>
        /// Whether the computer can take part in remote wake: the server reaches a signed-in computer of this machine.
        /// </summary>
        public static bool IsCapable(string username, string uniqueid)
        {
            Presence presence = TalkServer.Find(username, uniqueid);
            return presence != null && presence.Online && presence.DeviceName == System.Environment.MachineName;
        }

        public static void Enable(string uniqueid)
        {
            lock (companions_)
            {
                if (!companions_.ContainsKey(uniqueid))
                    companions_[uniqueid] = new Companion();
            }
        }

        public static void Disable(string uniqueid)
        {
            lock (companions_)
                companions_.Remove(uniqueid);
        }

        public static bool IsEnabled(string uniqueid)
        {
            lock (companions_)
                return companions_.ContainsKey(uniqueid ?? "");
        }

        /// <summary>
        /// A computer taking part in remote wake that signs out is asleep until woken.
        /// </summary>
        public static void Sleep(string uniqueid)
        {
            lock (companions_)
            {
                Companion companion;
                if (companions_.TryGetValue(uniqueid, out companion))
                    companion.Sleeping = true;
            }
        }

        /// <summary>
        /// false for a computer that takes no part in remote wake; else whether it sleeps.
        /// </summary>
        public static bool Query(string uniqueid, out bool sleeping)
        {
            lock (companions_)
            {
                Companion companion;
                bool known = companions_.TryGetValue(uniqueid ?? "", out companion);
                sleeping = known && companion.Sleeping;
                return known;
            }
        }

        /// <summary>
        /// Sends the wake signal; false for a computer that takes no part in remote wake.
        /// </summary>
        public static bool Wake(string uniqueid)
        {
            lock (companions_)
            {
                Companion companion;
                if (!companions_.TryGetValue(uniqueid ?? "", out companion))
                    return false;
                companion.Sleeping = false;
                return true;
            }
        }

        public static bool StartSession(string uniqueid)
        {
            lock (companions_)
            {
                Companion companion;
                if (!companions_.TryGetValue(uniqueid ?? "", out companion))
                    return false;
                companion.Sessions++;
                return true;
            }
        }

        /// <summary>
        /// Ends one session, or all of them when forced; false when none is open.
        /// </summary>
        public static bool StopSession(string uniqueid, bool isforce)
        {
            lock (companions_)
            {
                Companion companion;
                if (!companions_.TryGetValue(uniqueid ?? "", out companion) || companion.Sessions == 0)
                    return false;
                companion.Sessions = isforce ? 0 : companion.Sessions - 1;
                return true;
            }
        }

        public static bool SetPowerMode(string uniqueid, string rwmode)
        {
            lock (companions_)
            {
                Companion companion;
                if (!companions_.TryGetValue(uniqueid ?? "", out companion) || string.IsNullOrEmpty(rwmode))
                    return false;
                companion.PowerMode = rwmode;
                return true;
            }
        }
    }
}
