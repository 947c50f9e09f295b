// Stand-in for the game's Version: the running game's version, as the dump command prints it.
public static class Version
{
    public static string CurrentVersion { get; } = "0.0.0-stand-in";
}
