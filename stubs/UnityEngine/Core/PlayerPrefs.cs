// Stand-in for UnityEngine's PlayerPrefs: per-user settings kept in memory for the session.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, int> s_Ints = new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue) => s_Ints.TryGetValue(key, out int v) ? v : defaultValue;

        public static void SetInt(string key, int value) => s_Ints[key] = value;

        public static void Save() { }
    }
}
