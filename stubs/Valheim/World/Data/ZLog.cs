// Stand-in for the game's ZLog: the game's log lines, written to standard output.
public static class ZLog
{
    public static void Log(object o) => System.Console.Out.WriteLine(o);

    public static void LogWarning(object o) => System.Console.Out.WriteLine("Warning: " + o);

    public static void LogError(object o) => System.Console.Out.WriteLine("Error: " + o);
}
