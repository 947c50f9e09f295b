// Stand-in for ImpactfulSkills' plug-in class: its id, its Forging settings, and Lightweight forging's refund of the movement penalty.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ImpactfulSkills
{
    [BepInPlugin("SkillsAuthor.ImpactfulSkills", "ImpactfulSkills", "1.2.0")]
    public class ImpactfulSkillsPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> EnableForging;
        internal static ConfigEntry<bool> EnableLightweight;
        internal static ConfigEntry<float> LightweightMovementPenaltyReduction;

        private Harmony _harmony;

        private void Awake()
        {
            // A Lightweight-forged item carries the mark "SkillsAuthor.ImpactfulSkills.Lightweight" in its
            // custom data and loses this share of its movement penalty.
            EnableForging = Config.Bind("Forging", "EnableForging", true);
            EnableLightweight = Config.Bind("Forging", "EnableLightweight", true);
            LightweightMovementPenaltyReduction = Config.Bind("Forging", "LightweightMovementPenaltyReduction", 0.5f);
            _harmony = new Harmony("SkillsAuthor.ImpactfulSkills");
            _harmony.Patch(AccessTools.Method(typeof(Player), "UpdateModifiers"),
                postfix: new HarmonyMethod(typeof(LightweightForging), nameof(LightweightForging.Postfix)));
        }

        private void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);
    }
}
