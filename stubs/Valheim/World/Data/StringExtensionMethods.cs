// Stand-in for the game's StringExtensionMethods: a string hash that is the same on every run and machine.
public static class StringExtensionMethods
{
    /// <summary>A stable hash of the characters (32-bit FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ (byte)c) * 16777619u;
                hash = (hash ^ (byte)(c >> 8)) * 16777619u;
            }
            return (int)hash;
        }
    }
}
