/*
 * Postfix on Humanoid.StartAttack that rewrites the started attack's range from the blades'
 * quality, only after a successful start of a player's secondary attack.
 */
using HarmonyLib;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // the blades' spin (their secondary attack) takes its range from the blades' quality
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class LevelAttackData
    {
        private static void Postfix(Humanoid __instance, bool __result, Attack ___m_currentAttack,
            bool ___m_currentAttackIsSecondary)
        {
            if (!__result || ___m_currentAttack == null || !___m_currentAttackIsSecondary
                || !(__instance is Player)) return;

            var item = __instance.GetCurrentWeapon();
            if (!BladesOfChaos.IsOurs(item)) return;

            // Written after StartAttack returns, on the attack it just stored as current.
            ___m_currentAttack.m_attackRange = BladesOfChaos.SpinRangeFor(item.m_quality);
        }
    }
}
