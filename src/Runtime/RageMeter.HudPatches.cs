using HarmonyLib;

namespace OlympianArsenal.Runtime;

/// <summary>Harmony surface for the rage gauge: counts hits the wearer deals into its fill, and hands each hit to the Bond of the Bear.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class RageDamageDealtPatch
{
    private static void Prefix(Character __instance, HitData hit) => SpartanBond.BeforeHit(__instance, hit);

    private static void Postfix(Character __instance, HitData hit)
    {
        SpartanBond.AfterHit(__instance);
        if (!RageMeter.Wearing) return;
        try { RageMeter.OnHitDealt(__instance, hit); }
        catch (System.Exception e) { SE_OLY_RageSet.WarnOnce("counting a hit", e); }
    }
}
