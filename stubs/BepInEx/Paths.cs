// Stand-in for BepInEx's Paths: the BepInEx folder and its config folder, rooted where the host says.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string s_root = Path.Combine(Environment.CurrentDirectory, "BepInEx");

        /// <summary>The BepInEx folder (by default ./BepInEx under the working directory).</summary>
        public static string BepInExRootPath => s_root;

        /// <summary>Where the plug-ins' .cfg files are kept: &lt;root&gt;/config.</summary>
        public static string ConfigPath => Path.Combine(s_root, "config");

        /// <summary>Stand-in only: the host sets the BepInEx folder (created when first written to).</summary>
        public static void SetRoot(string dir)
        {
            s_root = Path.GetFullPath(dir);
        }
    }
}
