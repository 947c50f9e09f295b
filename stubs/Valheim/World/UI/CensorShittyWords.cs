// Stand-in for the game's CensorShittyWords: the filter for user-made text (no word list here: text passes unchanged).
public static class CensorShittyWords
{
    public static string FilterUGC(string text, UGCType type, long userId = 0L) => text;
}
