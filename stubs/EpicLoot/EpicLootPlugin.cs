// Stand-in for EpicLoot's plug-in class: its id, the ability hotkeys in its config, and its "Remove speed penalty" patch.
using BepInEx;
using HarmonyLib;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.10.0")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        private Harmony _harmony;

        private void Awake()
        {
            // The keys that set off the abilities of worn items, written as hotkey strings.
            Config.Bind("Abilities", "Ability Hotkey 1", "g");
            Config.Bind("Abilities", "Ability Hotkey 2", "h");
            Config.Bind("Abilities", "Ability Hotkey 3", "j");
            _harmony = new Harmony("randyknapp.mods.epicloot");
            _harmony.Patch(AccessTools.Method(typeof(Player), "UpdateModifiers"),
                postfix: new HarmonyMethod(typeof(RemoveSpeedPenalty), nameof(RemoveSpeedPenalty.Postfix)));
        }

        private void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);
    }
}
