using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Divine Reckoning: the whole swing strikes every target in the area, and (when <c>Storm strike</c> is
    /// unlocked) a bolt then falls from above onto the strongest enemy hit (<see cref="SkyBolt"/>; bosses count as
    /// strongest).
    /// </summary>
    internal static class OlympusReckoning
    {
        private const float StormDelay = 0.08f;

        /// <summary>
        /// Log the first failure, not every swing, so a broken install cannot flood the log.
        /// </summary>
        private static bool s_warned;

        // One swing per frame on the main thread, so a single scratch pair is safe; cleared before every return.
        private static readonly List<Character> s_chars = new List<Character>();
        private static readonly List<Collider> s_cols = new List<Collider>();

        /// <summary>
        /// One swing: the elemental area strike (always), then Wrath of Olympus (unlock 4; a wider sphere that
        /// staggers) and the Storm strike (unlock 3; a bolt from above on the strongest foe the swing hit). The
        /// forked chain (unlock 2) is set in <see cref="OlympusUnlocks.PerAttack"/>.
        /// <para>Every target takes its hit before <see cref="AreaAttackOverride.Finish"/> runs.</para>
        /// </summary>
        public static void Execute(Attack a, Player p, ItemDrop.ItemData w)
        {
            if (a == null || !p || w?.m_shared == null) return;
            int q = Quality.Of(w);
            Vector3 centre = AreaAttackOverride.Centre(a, p);

            AreaAttackOverride.PlayTrigger(a, p, centre);

            bool wrath = OlympusUnlocks.Wrath.At(q);
            float radius = a.m_attackRayWidth;
            if (wrath) radius = Mathf.Max(radius, OlympusUnlocks.WrathRadius.Value);
            AreaAttackOverride.Sphere(a, centre, radius);

            float skill = p.GetRandomSkillFactor(w.m_shared.m_skillType);
            int n = Targeting.InSphere(p, centre, radius, s_chars, s_cols);
            var hits = new List<Character>(n);
            var sum = Vector3.zero;
            float adrenaline = 0f;
            int count;
            try
            {
                for (int i = 0; i < n; ++i)
                {
                    Character ch = s_chars[i];
                    if (!ch) continue;
                    try
                    {
                        HitData h = HitBuilder.Area(a, p, w, ch, s_cols[i], centre, skill, 1f, a.m_staggerMultiplier);
                        if (wrath && (!ch.IsBoss() || OlympusUnlocks.WrathStaggersBosses.Value))
                            h.m_staggerMultiplier = Mathf.Max(h.m_staggerMultiplier, 100f);
                        if (IsEnemy(p, ch) && ch.m_enemyAdrenalineMultiplier > adrenaline)
                            adrenaline = ch.m_enemyAdrenalineMultiplier;
                        AreaAttackOverride.SpawnOnHit(a, ch.gameObject);
                        ch.Damage(h);
                        sum += h.m_point;
                        hits.Add(ch);
                    }
                    catch (System.Exception e)
                    {
                        if (!s_warned) Jotunn.Logger.LogWarning($"Divine Reckoning hit failed: {e}");
                        s_warned = true;
                    }
                }
            }
            finally
            {
                s_chars.Clear();
                s_cols.Clear();
            }

            count = hits.Count;
            AreaAttackOverride.Finish(a, p, w, count, count > 0 ? sum / count : centre, adrenaline, true);

            if (count > 0 && OlympusUnlocks.Storm.At(q)) QueueStorm(p, w, hits, q);
        }

        private static void QueueStorm(Player p, ItemDrop.ItemData w, List<Character> targets, int q)
        {
            float lightning = OlympusUnlocks.StormDamage(q);
            // Read at the swing, not when the bolt lands.
            bool needOpenSky = OlympusUnlocks.StormNeedsOpenSky.Value;
            ArsenalQueue.Add(() =>
            {
                if (!p || p.IsDead()) return;
                Character target = null;
                foreach (Character c in targets)
                    if (c && !c.IsDead() && Stronger(c, target)) target = c;
                if (target) SkyBolt.Strike(p, w, target, lightning, needOpenSky, thunderClap: true);
            }, StormDelay);
        }

        /// <summary>
        /// A boss beats anything; otherwise more max health wins. Anything beats a missing current pick.
        /// </summary>
        private static bool Stronger(Character a, Character b)
        {
            if (!b) return true;
            if (a.IsBoss() != b.IsBoss()) return a.IsBoss();
            return a.GetMaxHealth() > b.GetMaxHealth();
        }

        /// <summary>
        /// An enemy of the player by faction, or anything that can be aggravated.
        /// </summary>
        private static bool IsEnemy(Player p, Character ch)
        {
            return BaseAI.IsEnemy(p, ch)
                || ch.GetBaseAI() && ch.GetBaseAI().IsAggravatable();
        }
    }
}
