// Stand-in for Jotunn's Logger: leveled log lines, written to the console.
using System;

namespace Jotunn
{
    public class Logger
    {
        public static void LogDebug(object data) => Write("Debug  ", data);
        public static void LogInfo(object data) => Write("Info   ", data);
        public static void LogWarning(object data) => Write("Warning", data);
        public static void LogError(object data) => Write("Error  ", data);
        public static void LogFatal(object data) => Write("Fatal  ", data);

        private static void Write(string level, object data)
        {
            // Prints to the console, unlike Jotunn, which logs through BepInEx log sources.
            System.Console.WriteLine("[" + level + ":    Jotunn] " + data);
        }
    }
}
