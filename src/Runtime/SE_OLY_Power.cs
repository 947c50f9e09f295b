using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// A status effect for a weapon's level unlocks. It also runs the level-unlock hit hooks registered with
    /// <see cref="RegisterHitHook"/> from <see cref="ModifyAttack"/>, and keeps per-character hit counters.
    /// </summary>
    public class SE_OLY_Power : SE_OLY_UnlockInfo
    {
        /// <summary>
        /// Log the first failure of the hit hook, not every attack, so it cannot flood the log.
        /// </summary>
        private static bool s_warned;

        /// <summary>Per-character hit counters, in memory only; reset on <see cref="Setup"/>.</summary>
        internal Dictionary<ZDOID, Vector2> m_hitCounts;

        private static readonly Dictionary<int, Hook> s_hooks = new Dictionary<int, Hook>();

        private sealed class Hook
        {
            public Func<ItemDrop.ItemData, bool> IsOurs;
            public HitHook Run;
        }

        internal delegate void HitHook(SE_OLY_Power se, Player p, ItemDrop.ItemData weapon, Character target, ref HitData hit);

        /// <summary>
        /// Register a hit hook for one weapon; a later registration for the same weapon replaces it.
        /// </summary>
        internal static void RegisterHitHook(int weaponId, Func<ItemDrop.ItemData, bool> isOurs, HitHook hook)
        {
            if (isOurs == null || hook == null) return;
            s_hooks[weaponId] = new Hook { IsOurs = isOurs, Run = hook };
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            m_hitCounts = new Dictionary<ZDOID, Vector2>();
        }

        /// <summary>
        /// Let the registered hook adjust this attack's hit while the weapon is in hand: only for the local
        /// player, only when the current weapon is ours and the attack uses its skill.
        /// </summary>
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            try
            {
                if (hitData == null || !hitData.m_hitCollider) return;
                if (!(m_character as Player is { } p) || p != Player.m_localPlayer) return;
                if (!s_hooks.TryGetValue(m_weapon, out Hook hook)) return;
                ItemDrop.ItemData w = p.GetCurrentWeapon();
                if (w == null || !hook.IsOurs(w) || skill != w.m_shared.m_skillType) return;

                GameObject hitObject = Projectile.FindHitObject(hitData.m_hitCollider);
                Character target = hitObject ? hitObject.GetComponent<Character>() : null;
                hook.Run(this, p, w, target, ref hitData);
            }
            catch (Exception e)
            {
                if (s_warned) return;
                s_warned = true;
                Jotunn.Logger.LogWarning($"{name}: level-unlock hit hook failed (the hit goes on unchanged): {e}");
            }
        }
    }
}
