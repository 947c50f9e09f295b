// Stand-in for UnityEngine's Debug: log lines written to the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write("", message, null);
        public static void Log(object message, Object context) => Write("", message, context);
        public static void LogWarning(object message) => Write("Warning: ", message, null);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message, context);
        public static void LogError(object message) => Write("Error: ", message, null);
        public static void LogError(object message, Object context) => Write("Error: ", message, context);
        public static void LogException(Exception exception) => Write("Exception: ", exception, null);
        public static void LogException(Exception exception, Object context) => Write("Exception: ", exception, context);

        private static void Write(string level, object message, Object context)
        {
            // The context is ignored and lines go to standard output; Unity's log keeps the
            // context object with the entry.
            Console.WriteLine(level + (message == null ? "Null" : message.ToString()));
        }
    }
}
