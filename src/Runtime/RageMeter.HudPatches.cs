using HarmonyLib;

namespace OlympianArsenal.Runtime;

/// <summary>Harmony surface for the rage gauge: counts hits the wearer deals into its fill.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class RageDamageDealtPatch
{
    private static void Postfix(Character __instance, HitData hit)
    {
        if (!RageMeter.Wearing) return;
        try { RageMeter.OnHitDealt(__instance, hit); }
        catch (System.Exception e) { SE_OLY_RageSet.WarnOnce("counting a hit", e); }
    }
}
