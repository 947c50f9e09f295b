/*
 * Holds the plugin's constant identity: a reverse-domain Guid, a display name and a version
 * string.
 */
namespace OlympianArsenal
{
    internal static class PluginInfo
    {
        public const string Guid = "com.olympianarsenal.valheim";
        public const string Name = "OlympianArsenal";
        public const string Version = "2.2.6";
    }
}
