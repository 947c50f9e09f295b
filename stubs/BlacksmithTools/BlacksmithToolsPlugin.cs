// Stand-in for Blacksmith's Tools' plug-in class: present under its id; it hides body parts under armor itself.
using BepInEx;
using HarmonyLib;

namespace BlacksmithTools
{
    [BepInPlugin("GoldenJude_BlacksmithTools", "Blacksmith's Tools", "1.0.0")]
    public class BlacksmithToolsPlugin : BaseUnityPlugin
    {
        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony("GoldenJude_BlacksmithTools");
            _harmony.Patch(AccessTools.Method(typeof(VisEquipment), "SetChestEquipped"),
                postfix: new HarmonyMethod(typeof(BodyUnderArmor), nameof(BodyUnderArmor.Postfix)));
        }

        private void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);
    }
}
