using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Shared targeting helpers for charged hits.
    /// <see cref="IsValidTarget"/> decides whether a character may be hit.
    /// </summary>
    internal static class Targeting
    {
        /// <summary> Mask used for picking up characters in target scope. </summary>
        static int s_charMask;
        /// <summary> Mask used for line-of-sight checks. </summary>
        static int s_losMask;

        public static int CharMask =>
            s_charMask != 0 ? s_charMask : s_charMask = LayerMask.GetMask(
                "character", "character_net", "character_ghost", "hitbox", "character_noenv");

        public static int LineOfSightMask =>
            s_losMask != 0 ? s_losMask : s_losMask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "terrain");
        
        /// <summary> Checks if an attacker considers a target to be a valid hit </summary>
        public static bool IsValidTarget(Character attacker, Character ch)
        {
            if (!attacker || !ch || ch == attacker || ch.IsDead())
            {
                return false;
            }
            bool enemy = BaseAI.IsEnemy(attacker, ch) || (ch.GetBaseAI() && ch.GetBaseAI().IsAggravatable() && attacker.IsPlayer());
            if (attacker.IsPlayer() && !attacker.IsPVPEnabled() && !enemy)
            {
                return false;
            }
            return !ch.IsDodgeInvincible();
        }

        /// <summary> Finds all characters in a sphere of a given radius </summary>
        public static int InSphere(Player p, Vector3 centre, float r, List<Character> chars,
                                   List<Collider> cols, bool skipTamed = true, bool needLineOfSight = false)
        {
            chars?.Clear();
            cols?.Clear();
            if (!p || chars == null || r <= 0f)
            {
                return 0;
            }
            AreaAttackOverride.NoteSphere(p, centre, r);

            s_seen.Clear(); // More than one collider can be on a character; so use a seen-list to avoid multiple damage hits later
            int n = Physics.OverlapSphereNonAlloc(centre, r, s_cols, CharMask, QueryTriggerInteraction.UseGlobal);

            for (int i = 0; i < n; i++)
            {
                Collider c = s_cols[i];
                if (!c)
                {
                    continue;
                }
                GameObject go = Projectile.FindHitObject(c);
                if (!go || !s_seen.Add(go))
                {
                    continue;
                }
                Character ch = go.GetComponent<Character>();
                if (!IsValidTarget(p, ch) || (skipTamed && ch.IsTamed()))
                {
                    continue;
                }
                if (needLineOfSight && Physics.Linecast(centre + Vector3.up * 0.3f, ch.GetCenterPoint(),
                        LineOfSightMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                chars.Add(ch);
                cols?.Add(c);
            }
            s_seen.Clear();
            return chars.Count;
        }

        /// <summary> Finds all characters in a capsule with the given ends and radius. </summary>
        public static int InCapsule(Player p, Vector3 a, Vector3 b, float r, List<Character> chars,
                                    List<Collider> cols, bool skipTamed = true, Vector3? losFrom = null)
        {
            chars?.Clear();
            cols?.Clear();
            if (!p || chars == null || r <= 0f)
            {
                return 0;
            }

            // More than one collider can be on a character; so use a seen-list to avoid multiple damage hits later
            s_seen.Clear();
            int n = Physics.OverlapCapsuleNonAlloc(a, b, r, s_cols, CharMask,
                                                   QueryTriggerInteraction.UseGlobal);
            for (int i = 0; i < n; i++)
            {
                Collider c = s_cols[i];
                if (!c)
                {
                    continue;
                }
                GameObject go = Projectile.FindHitObject(c);
                if (!go || !s_seen.Add(go))
                {
                    continue;
                }
                Character ch = go.GetComponent<Character>();
                if (!IsValidTarget(p, ch) || (skipTamed && ch.IsTamed()))
                {
                    continue;
                }
                if (losFrom.HasValue && Physics.Linecast(losFrom.Value, ch.GetCenterPoint(),
                        LineOfSightMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                chars.Add(ch);
                cols?.Add(c);
            }
            s_seen.Clear();
            return chars.Count;
        }

        /// <summary> Pre-allocated collider buffer for overlap queries in order to prevent allocations.</summary>
        private static readonly Collider[] s_cols = new Collider[128];
        /// <summary> Avoid multiple hits on the same character (more than one collider). </summary>
        private static readonly HashSet<GameObject> s_seen = new HashSet<GameObject>();
    }
}
