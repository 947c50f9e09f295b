/*
 * Prepare accepts only a parameterless GetAttackStamina that returns float. The postfix multiplies
 * the Huldra Pick's cost by its level's factor, so 10 stamina with a factor of 0.8 becomes 8.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    // Scales the Huldra Pick's attack stamina by its level's factor.
    [HarmonyPatch]
    static class PickStaminaPatch
    {
        private static System.Reflection.MethodBase s_target;
        private static bool s_warned;

        [HarmonyPrepare]
        private static bool Prepare()
        {
            if (s_target != null) return true;
            var method = AccessTools.Method(typeof(Attack), nameof(Attack.GetAttackStamina), Type.EmptyTypes);
            // A method with another return type is treated as missing, so Harmony skips the patch.
            s_target = method != null && method.ReturnType == typeof(float) ? method : null;
            if (s_target == null) Logger.LogWarning("Attack.GetAttackStamina not found (game update?): every Huldra Pick swing costs level 1's stamina");
            return s_target != null;
        }

        [HarmonyTargetMethod]
        private static System.Reflection.MethodBase Target() => s_target;

        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void Postfix(Attack __instance, ref float __result)
        {
            // A zero or negative cost is left alone, and the weapon lookup is skipped.
            if (__result <= 0f) return;
            try
            {
                var weapon = __instance.GetWeapon();
                if (!Weapons.HuldraPick.IsOursFast(weapon)) return;
                __result *= Weapons.HuldraPick.StaminaFactor(Quality.Of(weapon));
            }
            catch (Exception e)
            {
                // Only the first failure is logged; a failing swing keeps the unscaled cost.
                if (s_warned) return;
                s_warned = true;
                Logger.LogWarning($"Huldra Pick: stamina per level failed (swings cost level 1's stamina): {e}");
            }
        }
    }
}
