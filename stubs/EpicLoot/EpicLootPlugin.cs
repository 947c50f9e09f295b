// Stand-in for EpicLoot's plug-in class: its id, and the ability hotkeys in its config.
using BepInEx;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.10.0")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // The keys that set off the abilities of worn items, written as hotkey strings.
            Config.Bind("Abilities", "Ability Hotkey 1", "g");
            Config.Bind("Abilities", "Ability Hotkey 2", "h");
            Config.Bind("Abilities", "Ability Hotkey 3", "j");
        }
    }
}
