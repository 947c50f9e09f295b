using BepInEx.Configuration;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// An unlock: a switch, and the item quality from which it applies.
    /// </summary>
    internal sealed class Unlock
    {
        public ConfigEntry<bool> On;
        public ConfigEntry<int> Level;

        public static Unlock Bind(ConfigFile cfg, string section, string name, int level, string what) => new Unlock
        {
            On = Cfg.Synced(cfg, section, name, true, what),
            Level = Cfg.Synced(cfg, section, name + " unlock level", Quality.Clamp(level),
                "Item quality from which " + name + " is unlocked.", new AcceptableValueRange<int>(1, 4))
        };

        /// <summary> Switched on and reached at this quality. </summary>
        public bool At(int quality) => On != null && Level != null && On.Value && Quality.Clamp(quality) >= Level.Value;
        public bool At(ItemDrop.ItemData item) => item != null && At(item.m_quality);
    }
}
