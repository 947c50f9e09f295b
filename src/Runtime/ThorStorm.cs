using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Thor's lightning besides the hammer: a bolt every few landed hits that may
    /// chain on to those nearby, the start bolt, the blast, the thrown hammer's
    /// lightning rod, and whether he stands out in the rain or a thunderstorm.
    /// </summary>
    internal static class ThorStorm
    {
        static int s_count;
        static float s_nextRod;
        static bool s_outInRain;
        static bool s_outInThunder;
        static float s_weatherAt = -100f;
        static float s_lastBolt = -100f;
        static readonly List<Character> s_near = new List<Character>();
        static readonly List<Collider> s_cols = new List<Collider>();
        static readonly List<Character> s_rodNear = new List<Character>();
        static readonly List<Collider> s_rodCols = new List<Collider>();

        /// <summary>True while the storm's own hit is being dealt.</summary>
        public static bool InOwnHit;

        /// <summary>The count of hits toward the next bolt starts over.</summary>
        public static void ResetCount() { s_count = 0; }

        /// <summary>Counts a landed hit; every so many, a bolt falls on the
        /// target and may chain on to those nearby.</summary>
        public static void OnHit(Player p, Character target, HitData hit, int level)
        {
            s_count++;
            if (s_count < ThorSettings.BoltEvery(level)) return;
            // Back-to-back hits land in one frame (a combo swings twice, two
            // enemies in range) - without a gap they all call down a bolt.
            if (Time.time - s_lastBolt < ThorSettings.BoltGap) return;
            s_count = 0;
            s_lastBolt = Time.time;
            float l = hit.GetTotalDamage() * ThorSettings.BoltShare(level);
            if (l <= 0f) return;
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            Strike(p, w, target, l, true);
            int chains = ThorSettings.Chains(level);
            if (chains <= 0) return;
            try
            {
                Targeting.InSphere(p, target.transform.position, ThorSettings.ChainRange,
                    s_near, s_cols, true, false);
                s_near.Remove(target);
                // Nearest onward: each foe is struck at most once per bolt.
                Vector3 from = target.transform.position;
                s_near.Sort((a, b) =>
                    (a.transform.position - from).sqrMagnitude
                        .CompareTo((b.transform.position - from).sqrMagnitude));
                Vector3 prev = target.GetCenterPoint();
                for (int i = 0; i < s_near.Count && i < chains; i++)
                {
                    Character c = s_near[i];
                    if (!c || c.IsDead()) continue;
                    try { MjolnirStormLook.ArcTo(prev, c.GetCenterPoint()); } catch { }
                    Strike(p, w, c, l * ThorSettings.ChainShare, false);
                    prev = c.GetCenterPoint();
                }
            }
            catch (Exception e)
            {
                SE_OLY_ThorSet.WarnOnce("the chained bolts", e);
            }
            finally
            {
                s_near.Clear();
                s_cols.Clear();
            }
        }

        /// <summary>One bolt and its strike: indoors or under a roof the look
        /// is muted, and only a bolt outdoors booms.</summary>
        static void Strike(Player p, ItemDrop.ItemData w, Character ch, float l, bool thunder)
        {
            if (!p || !ch || ch.IsDead()) return;
            try
            {
                bool inside = p.InInterior();
                bool muted = inside || Cover.IsUnderRoof(ch.GetTopPoint() + Vector3.up * 0.3f);
                SkyBolt.Show(ch.transform.position, muted, thunder && !inside);
            }
            catch (Exception e) { SE_OLY_ThorSet.WarnOnce("the sky bolt's look", e); }
            Vector3 dir = ch.transform.position - p.transform.position;
            dir.y = 0f;
            HitData hit = HitBuilder.Elemental(p, ch,
                new HitData.DamageTypes { m_lightning = l }, dir, 0f,
                w != null && w.m_shared != null ? w.m_shared.m_skillType : Skills.SkillType.None,
                false, false, -1, (short)Quality.Of(w));
            hit.m_ranged = true;
            if (w != null) hit.m_itemWorldLevel = (byte)w.m_worldLevel;
            Send(ch, hit);
        }

        /// <summary>A sky bolt on the player himself, muted indoors or under a roof.</summary>
        public static void StartBolt(Player p)
        {
            if (!p) return;
            try
            {
                bool inside = p.InInterior();
                bool muted = inside || Cover.IsUnderRoof(p.GetTopPoint() + Vector3.up * 0.3f);
                SkyBolt.Show(p.transform.position, muted, !inside);
            }
            catch (Exception e) { SE_OLY_ThorSet.WarnOnce("the start bolt", e); }
        }

        /// <summary>The blast: a bolt where he stands, a ring of muted bolts
        /// around it, and lightning with a push to everyone in range.</summary>
        public static void Blast(Player p, int level)
        {
            if (!p) return;
            float r = ThorSettings.BlastRadius(level);
            if (r <= 0f) return;
            Vector3 center = p.transform.position;
            try
            {
                bool inside = p.InInterior();
                bool muted = inside || Cover.IsUnderRoof(p.GetTopPoint() + Vector3.up * 0.3f);
                SkyBolt.Show(center, muted, !inside);
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI * 2f / 8f;
                    Vector3 spot = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (r * 0.85f);
                    if (ZoneSystem.instance
                        && ZoneSystem.instance.GetSolidHeight(spot, out float gy, 1000)) spot.y = gy;
                    SkyBolt.Show(spot, true, false);
                }
            }
            catch (Exception e) { SE_OLY_ThorSet.WarnOnce("the blast's look", e); }
            try
            {
                ItemDrop.ItemData w = p.GetCurrentWeapon();
                // Priced from the weapon in his hand.
                float total = w != null ? w.GetDamage().GetTotalDamage() : 0f;
                float boltCap = total * ThorSettings.BlastDamage;
                Targeting.InSphere(p, p.GetCenterPoint(), r, s_near, s_cols, true, true);
                foreach (Character ch in s_near)
                {
                    if (!ch || ch.IsDead()) continue;
                    Vector3 dir = ch.transform.position - center;
                    dir.y = 0f;
                    if (dir.sqrMagnitude < 0.0001f) dir = p.transform.forward;
                    HitData hit = HitBuilder.Elemental(p, ch,
                        new HitData.DamageTypes { m_lightning = boltCap }, dir, ThorSettings.BlastPush,
                        w != null && w.m_shared != null ? w.m_shared.m_skillType : Skills.SkillType.None,
                        false, false, -1, (short)Quality.Of(w));
                    if (!ch.IsBoss()) hit.m_staggerMultiplier = 100f;
                    Send(ch, hit);
                }
            }
            catch (Exception e) { SE_OLY_ThorSet.WarnOnce("the blast", e); }
            finally { s_near.Clear(); s_cols.Clear(); }
        }

        /// <summary>The phases in which the thrown hammer acts as a lightning rod.</summary>
        internal static bool RodPhase(ThrowPhase phase)
        {
            return phase == ThrowPhase.Flying || phase == ThrowPhase.Falling
                || phase == ThrowPhase.Stuck || phase == ThrowPhase.Lying;
        }

        /// <summary>Where the rod's lightning leaves the hammer: the middle of its mesh.</summary>
        internal static Vector3 RodPoint(Component hammer)
        {
            MeshRenderer mesh = hammer.GetComponentInChildren<MeshRenderer>();
            if (!mesh) return hammer.transform.position;
            return mesh.bounds.center;
        }

        /// <summary>The nearest living foe within the rod's range.</summary>
        internal static Character RodTarget(Player thrower, Vector3 at, List<Character> near, List<Collider> cols)
        {
            Character best = null;
            try
            {
                Targeting.InSphere(thrower, at, ThorSettings.RodRange, near, cols, true, true);
                float bestSq = float.MaxValue;
                foreach (Character c in near)
                {
                    if (!c || c.IsDead()) continue;
                    float sq = (c.GetCenterPoint() - at).sqrMagnitude;
                    if (sq < bestSq)
                    {
                        bestSq = sq;
                        best = c;
                    }
                }
            }
            finally
            {
                near.Clear();
                cols?.Clear();
            }
            return best;
        }

        /// <summary>While the hammer is away, every so often it strikes the
        /// nearest foe with a share of its own damage.</summary>
        public static void TickRod(Player p, int level)
        {
            MjolnirThrown rod = ThrowController.AwayProjectile as MjolnirThrown;
            if (!p || !rod || !RodPhase(rod.Phase))
            {
                s_nextRod = Time.time + ThorSettings.RodEvery;
                return;
            }
            if (Time.time < s_nextRod) return;
            s_nextRod = Time.time + ThorSettings.RodEvery;
            float share = ThorSettings.RodShare(level);
            ItemDrop.ItemData w = rod.Item;
            if (share <= 0f || w == null) return;
            try
            {
                Vector3 at = RodPoint(rod);
                Character target = RodTarget(p, at, s_rodNear, s_rodCols);
                if (!target) return;
                float l = w.GetDamage().GetTotalDamage() * share;
                if (l <= 0f) return;
                try { MjolnirStormLook.ArcTo(at, target.GetCenterPoint()); } catch { }
                Vector3 dir = target.transform.position - at;
                dir.y = 0f;
                HitData hit = HitBuilder.Elemental(p, target,
                    new HitData.DamageTypes { m_lightning = l }, dir, 0f,
                    w.m_shared != null ? w.m_shared.m_skillType : Skills.SkillType.None,
                    false, false, -1, (short)Quality.Of(w));
                hit.m_ranged = true;
                hit.m_itemWorldLevel = (byte)w.m_worldLevel;
                Send(target, hit);
            }
            catch (Exception e) { SE_OLY_ThorSet.WarnOnce("the lightning rod", e); }
        }

        /// <summary>Whether the player stands out in the rain, and whether that
        /// rain is a thunderstorm - read at most once a second.</summary>
        public static void Weather(Player p, out bool rain, out bool thunder)
        {
            if (Time.time - s_weatherAt >= 1f)
            {
                s_weatherAt = Time.time;
                s_outInRain = s_outInThunder = false;
                try
                {
                    EnvMan env = EnvMan.instance;
                    if (p && env && EnvMan.IsWet() && !p.InInterior()
                        && !Cover.IsUnderRoof(p.GetCenterPoint())
                        && !ShieldGenerator.IsInsideShield(p.transform.position))
                    {
                        s_outInRain = true;
                        EnvSetup setup = env.GetCurrentEnvironment();
                        s_outInThunder = setup != null && !string.IsNullOrEmpty(setup.m_name)
                            && setup.m_name.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                }
                catch (Exception e) { SE_OLY_ThorSet.WarnOnce("reading the weather", e); }
            }
            rain = s_outInRain;
            thunder = s_outInThunder;
        }

        static void Send(Character ch, HitData hit)
        {
            InOwnHit = true;
            try { ch.Damage(hit); }
            finally { InOwnHit = false; }
        }
    }
}
