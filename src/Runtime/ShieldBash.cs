using System;
using HarmonyLib;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The Guardian Shield's Shield bash: after a parry with the shield, the attacker takes blunt damage and is
    /// pushed back. Bosses are not staggered by it.
    /// </summary>
    [HarmonyPatch]
    internal static class ShieldBash
    {
        /// <summary>
        /// Attackers farther away than this are not bashed.
        /// </summary>
        private const float MaxReach = 6f;

        private static System.Reflection.MethodBase s_target;
        private static bool s_warned;
        private static bool s_warnedBash;

        [HarmonyPrepare]
        private static bool Prepare()
        {
            if (s_target != null) return true;
            s_target = AccessTools.Method(typeof(Humanoid), "BlockAttack",
                new[] { typeof(HitData), typeof(Character) });
            if (s_target == null)
                Jotunn.Logger.LogWarning(
                    "Humanoid.BlockAttack(HitData, Character) not found (game update?): " +
                    "the Guardian Shield's Shield bash is off");
            return s_target != null;
        }

        [HarmonyTargetMethod]
        private static System.Reflection.MethodBase Target() => s_target;

        internal struct BashState
        {
            public bool Armed;
            public int Count;
            public float Damage;
            public float Push;

            // The hit's push force before the block, to weaken the bash by how much of it is left.
            public float HitPush;
        }

        [HarmonyPrefix]
        private static void Prefix(Humanoid __instance, HitData hit, Character attacker, out BashState __state)
        {
            __state = default;
            if (__instance != Player.m_localPlayer) return;
            ItemDrop.ItemData w = __instance.LeftItem;
            if (!GuardianShield.IsOursFast(w) || GuardianShield.Held) return;
            if (hit == null || hit.m_ranged || !attacker) return;
            try
            {
                Unlock b = GuardianShield.Bash;
                if (b == null || !b.At(w)) return;
                __state.Armed = true;
                __state.Count = SE_OLY_GuardianParry.Count;
                __state.Damage = hit.GetTotalBlockableDamage() *
                    Mathf.Max(0f, GuardianShield.BashDamage != null ? GuardianShield.BashDamage.Value : 0.25f);
                __state.Push = w.GetDeflectionForce(w.m_quality) *
                    Mathf.Max(0f, GuardianShield.BashPush != null ? GuardianShield.BashPush.Value : 1f);
                __state.HitPush = hit.m_pushForce;
            }
            catch (Exception e)
            {
                __state = default;
                WarnOnce(ref s_warned, "Shield bash check failed (no bash)", e);
            }
        }

        /// <summary>
        /// After a block that counted as a parry by this player, queue the bash on the attacker. The push is cut
        /// by up to half, by how much of the hit's own push is left after the block.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result, BashState __state)
        {
            if (!__state.Armed || !__result) return;
            try
            {
                if (SE_OLY_GuardianParry.Count == __state.Count) return;
                if (SE_OLY_GuardianParry.LastParrier != __instance) return;
                float spend = __state.HitPush > 0.001f && hit != null
                    ? Mathf.Clamp01(hit.m_pushForce / __state.HitPush) : 1f;
                float push = __state.Push * (1f - Mathf.Clamp01(spend * 0.5f));
                Player p = __instance as Player;
                Character t = attacker;
                float dmg = __state.Damage;
                if (!p || !t || dmg <= 0f && push <= 0f) return;
                ArsenalQueue.Add(() => Bash(p, t, dmg, push));
            }
            catch (Exception e)
            {
                WarnOnce(ref s_warned, "Shield bash check failed (no bash)", e);
            }
        }

        /// <summary>
        /// The blunt hit and the push on the attacker. Players, tamed creatures, invalid targets and anything out
        /// of reach are skipped; bosses are not staggered.
        /// </summary>
        private static void Bash(Player p, Character t, float dmg, float push)
        {
            try
            {
                if (!p || p != Player.m_localPlayer || p.IsDead() || !t || t.IsDead()) return;
                if (t.IsPlayer() || t.IsTamed() || !Targeting.IsValidTarget(p, t)) return;
                Vector3 flat = t.transform.position - p.transform.position;
                flat.y = 0f;
                if (flat.sqrMagnitude > MaxReach * MaxReach) return;
                if (flat.sqrMagnitude < 0.0001f) flat = p.transform.forward;
                bool boss = t.IsBoss();
                HitData h = HitBuilder.Elemental(p, t, new HitData.DamageTypes { m_blunt = Mathf.Max(0f, dmg) },
                    flat, Mathf.Max(0f, push), Skills.SkillType.Blocking, false, false, 0, 0);
                h.m_staggerMultiplier = boss ? 0f : 1f;
                t.Damage(h);
                if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                    Jotunn.Logger.LogInfo($"Shield bash: {dmg:0.#} blunt, push {push:0.#} on {t.name}" +
                        (boss ? " (boss: no stagger)" : ""));
            }
            catch (Exception e)
            {
                WarnOnce(ref s_warnedBash, "Shield bash failed", e);
            }
        }

        private static void WarnOnce(ref bool warned, string what, Exception e)
        {
            if (warned) return;
            warned = true;
            Jotunn.Logger.LogWarning($"Guardian Shield: {what}: {e}");
        }
    }
}
