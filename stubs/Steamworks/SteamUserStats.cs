// Stand-in for Steamworks.NET (see README): SteamUserStats, stats kept in memory only.
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamUserStats
    {
        static readonly object gate = new object();
        static readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        static readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public static bool SetStat(string pchName, int nData)
        {
            lock (gate)
            {
                ints[pchName] = nData;
                return true;
            }
        }

        public static bool SetStat(string pchName, float fData)
        {
            lock (gate)
            {
                floats[pchName] = fData;
                return true;
            }
        }

        // Host: read back what the game set; false for a stat never set with that type.
        public static bool GetStat(string pchName, out int pData)
        {
            lock (gate)
            {
                return ints.TryGetValue(pchName, out pData);
            }
        }

        public static bool GetStat(string pchName, out float pData)
        {
            lock (gate)
            {
                return floats.TryGetValue(pchName, out pData);
            }
        }
    }
}
