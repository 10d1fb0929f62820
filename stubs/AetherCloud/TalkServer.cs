// Stand-in for the PocketCloud talk (sign-in and presence) server: accepts a non-empty user and token,
// keeps each user's computers and their presence in memory.
using System;
using System.Collections.Generic;

namespace AetherCloud
{
    public class Presence
    {
        public string UniqueId;
        public string DeviceName;
        public string Version;
        public bool Online;
        public int RdpPort;
        public int VncPort;
    }

    public static class TalkServer
    {
        static readonly object lock_ = new object();
        static readonly Dictionary<string, Dictionary<string, Presence>> rosters_ = new Dictionary<string, Dictionary<string, Presence>>();

        /// <summary>
        /// Signs a computer in; returns its unique id (user/device), or null when the user or token is empty.
        /// </summary>
        public static string Login(string username, string access_token, string devicename)
        {
            if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(access_token))
                return null;
            return username + "/" + devicename;
        }

        /// <summary>
        /// Publishes a signed-in computer's presence to its user's roster.
        /// </summary>
        public static void Publish(string username, Presence presence)
        {
            lock (lock_)
            {
                Dictionary<string, Presence> roster;
                if (!rosters_.TryGetValue(username, out roster))
                    rosters_[username] = roster = new Dictionary<string, Presence>();
                roster[presence.UniqueId] = presence;
            }
        }

        /// <summary>
        /// Marks a computer offline, as the server does when it signs out.
        /// </summary>
        public static void Logout(string username, string uniqueid)
        {
            Presence presence = Find(username, uniqueid);
            if (presence != null)
                presence.Online = false;
        }

        public static List<Presence> Roster(string username)
        {
            lock (lock_)
            {
                Dictionary<string, Presence> roster;
                return rosters_.TryGetValue(username ?? "", out roster) ? new List<Presence>(roster.Values) : new List<Presence>();
            }
        }

        public static Presence Find(string username, string uniqueid)
        {
            return Roster(username).Find(p => p.UniqueId == uniqueid);
        }
    }
}
