/*
 * Prepare looks up the GetDamage(int, float) overload, and Harmony skips the patch if it is
 * missing. The postfix runs at first priority and adds the level's delta equally to pickaxe and
 * pierce damage, so a delta of 2 raises both by 2.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    // Adds the Huldra Pick's per-level damage delta to the pickaxe and pierce damage that
    // ItemData.GetDamage(quality, worldLevel) returns.
    [HarmonyPatch]
    static class PickDamagePatch
    {
        private static System.Reflection.MethodBase s_target;
        private static bool s_warned;

        [HarmonyPrepare]
        private static bool Prepare()
        {
            // The looked-up method is kept, so a repeated Prepare does not search again.
            if (s_target != null) return true;
            s_target = AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage),
                new[] { typeof(int), typeof(float) });
            if (s_target == null) Logger.LogWarning("ItemData.GetDamage(int, float) not found (game update?): the Huldra Pick's damage grows in a straight line from level 1 to 4 (at most 2 off at levels 2 and 3)");
            return s_target != null;
        }

        [HarmonyTargetMethod]
        private static System.Reflection.MethodBase Target() => s_target;

        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void Postfix(ItemDrop.ItemData __instance, int quality, ref HitData.DamageTypes __result)
        {
            // The cheap ownership check comes before the try block, so other items pass straight
            // through.
            if (!global::OlympianArsenal.Weapons.HuldraPick.IsOursFast(__instance)) return;
            try
            {
                var delta = global::OlympianArsenal.Weapons.HuldraPick.DamageDelta(quality);
                // A zero delta leaves the result untouched.
                if (delta == 0f) return;
                __result.m_pickaxe += delta;
                __result.m_pierce += delta;
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so a repeating error does not flood the log.
                if (s_warned) return;
                s_warned = true;
                Logger.LogWarning($"Huldra Pick: damage per level failed (the straight line is used): {e}");
            }
        }
    }
}
