// Stand-in for AzuExtendedPlayerInventory's plug-in class: its id and the Weapon Vanity switch.
using BepInEx;
using BepInEx.Configuration;

namespace AzuEPI
{
    public enum Toggle
    {
        Off = 0,
        On = 1,
    }

    [BepInPlugin("Azumatt.AzuExtendedPlayerInventory", "AzuExtendedPlayerInventory", "1.4.0")]
    public class AzuExtendedPlayerInventoryPlugin : BaseUnityPlugin
    {
        /// <summary>Whether Vanity dresses weapons too (armor always).</summary>
        public static ConfigEntry<Toggle> WeaponVanityOption;

        private void Awake()
        {
            WeaponVanityOption = Config.Bind("Vanity", "Weapon Vanity", Toggle.On);
        }
    }
}
