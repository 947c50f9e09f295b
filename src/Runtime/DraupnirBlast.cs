/*
 * Builds the tinted explosion effect lists at registration and, on detonation, blows up every
 * armed spear and hits whatever is near each one. Register must run first, because Detonate and
 * Show read the static effect lists it fills, and a null list means that look is silently skipped.
 * Detonate checks stamina, then collects one Blow per spear per creature into s_blows. It then
 * delivers each creature's blows strongest first and finishes with the effects, the noise, the
 * spear removal and the stamina cost. The shared lists s_chars and s_cols are refilled for every
 * spear, and per-creature blow lists are recycled through s_pool by ClearBlows and Pop.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using OATargeting = OlympianArsenal.Runtime.Targeting;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The Draupnir's blast. It holds the explosion looks for each tier and
    /// the detonation that sets off every armed spear at once.
    /// </summary>
    internal static class DraupnirBlast
    {
        // Names of the cloned effect prefabs, and the game's own effects and
        // sound they are built from.
        public const string BlastPrefab = "OLY_DraupnirBlast";
        public const string WidePrefab = "OLY_DraupnirBlast_Wide";
        public const string L4Prefab = "OLY_DraupnirBlast_L4";
        public const string CorePrefab = "OLY_DraupnirBlast_Core";

        private const string BaseFx = "fx_dynamite_explosion";
        private const string BaseSound = "sfx_bombdynamite_explosion";
        private const string FallbackFx = "vfx_sledge_iron_hit";
        private const string FallbackRocks = "vfx_troll_rock_destroyed";
        private const float BaseFxRadius = 3f;

        private static readonly Color WhiteGold = new Color(1f, 0.92f, 0.72f, 1f);

        private static EffectList s_blast;
        private static EffectList s_wide;
        private static EffectList s_l4;
        private static EffectList s_core;

        public static void Register()
        {
            // Both radii fall back to fixed values when the config entries are absent; the wide
            // and L4 looks share the wide radius.
            float baseR = Weapons.Draupnir.BlastRadius != null ? Weapons.Draupnir.BlastRadius.Value : 3.5f;
            float wideR = Weapons.Draupnir.WideRadius != null ? Weapons.Draupnir.WideRadius.Value : 4.5f;
            // The explosion sound goes into every look except the core, which is built with null
            // extra and so has only a visual.
            EffectList sound = Effects.With(null, BaseSound);
            s_blast = List(Build(BlastPrefab, baseR, 1f), sound);
            s_wide = List(Build(WidePrefab, wideR, 1f), sound);
            s_l4 = List(Build(L4Prefab, wideR, 1.4f), sound);
            s_core = List(Build(CorePrefab, 1.2f, 0.6f), null);
            // A false here means Build found neither source effect, so that tier detonates with no
            // visual.
            Jotunn.Logger.LogInfo("Draupnir blast looks: base=" + (s_blast != null) + " wide=" + (s_wide != null) +
                                 " L4=" + (s_l4 != null) + " core=" + (s_core != null));
        }

        /// <summary>
        /// One blast figure: the dynamite explosion if the game has it, else
        /// the sledge hit without its rocks, scaled to the radius and tinted
        /// white-gold. Returns null when neither is found.
        /// </summary>
        private static GameObject Build(string name, float radius, float burst)
        {
            // Scale relative to the base effect's 3 m: a 4.5 m radius gives 1.5, and the clamp to
            // 0.3..3 keeps extreme radii usable.
            float mul = Mathf.Clamp(radius / BaseFxRadius, 0.3f, 3f);
            GameObject fx = Effects.BuildEffect(name, BaseFx, prefab =>
            {
                Effects.Crisp(prefab, mul, radius * 1.5f, burst);
                foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
                {
                    l.color = WhiteGold;
                }
            }, 0f, true);
            // Unity's bool conversion treats a missing or destroyed object as false, which sends
            // the build to the fallback effect.
            if (fx)
            {
                return fx;
            }
            return Effects.BuildEffect(name, FallbackFx, prefab =>
            {
                Effects.RemoveChildren(prefab, FallbackRocks);
                // The fallback loses its rock child and gets half the scale, so a factor of 1.5
                // becomes 0.75.
                Effects.Crisp(prefab, mul * 0.5f, radius * 1.5f, burst);
                foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
                {
                    l.color = WhiteGold;
                }
            }, 0f, true);
        }

        /// <summary>
        /// Merges an optional effect with another list's prefabs and returns null when both are
        /// empty, so every user of the result must null-check it.
        /// </summary>
        private static EffectList List(GameObject fx, EffectList extra)
        {
            List<EffectList.EffectData> data = new List<EffectList.EffectData>();
            if (fx)
            {
                data.Add(new EffectList.EffectData { m_prefab = fx, m_enabled = true });
            }
            if (extra?.m_effectPrefabs != null)
            {
                data.AddRange(extra.m_effectPrefabs);
            }
            return data.Count > 0 ? new EffectList { m_effectPrefabs = data.ToArray() } : null;
        }

        // ---------------------------------------------------------------
        //   THE BURST
        // ---------------------------------------------------------------

        private static readonly List<Character> s_chars = new List<Character>();
        /// <summary>
        /// Scratch lists filled per spear by the sphere query and read by index, so s_cols[i] must
        /// always belong to s_chars[i].
        /// </summary>
        private static readonly List<Collider> s_cols = new List<Collider>();
        /// <summary>
        /// Every blast a creature receives in one detonation, gathered across all spears before any
        /// damage is dealt.
        /// </summary>
        private static readonly Dictionary<Character, List<Blow>> s_blows =
            new Dictionary<Character, List<Blow>>();
        /// <summary>
        /// Emptied blow lists kept for reuse so detonations don't allocate a new list per creature.
        /// </summary>
        private static readonly List<List<Blow>> s_pool = new List<List<Blow>>();

        /// <summary>
        /// Total caches the damage for sorting, Deep marks the blast from a spear buried in this
        /// creature, and Dir is the stagger direction.
        /// </summary>
        private struct Blow
        {
            public HitData Hit;
            public float Total;
            public bool Deep;
            public Vector3 Dir;
        }

        /// <summary>
        /// Sets off every armed spear at once. Each spear blasts everything
        /// around it; a creature caught by several takes up to a set number
        /// of the blasts, all but the strongest cut down, and the blast from
        /// a spear buried in it comes last and staggers it. Then the looks,
        /// the noise and the stamina.
        /// </summary>
        internal static void Detonate(Player p, ItemDrop.ItemData item)
        {
            if (!p || item == null)
            {
                return;
            }
            float stamina = Weapons.Draupnir.DetonateStamina != null ? Weapons.Draupnir.DetonateStamina.Value : 10f;
            // Stamina is only checked here; it is spent at the very end, so a press that finds no
            // armed spear costs nothing.
            if (stamina > 0f && !p.HaveStamina(stamina))
            {
                if (Hud.instance)
                {
                    Hud.instance.StaminaBarEmptyFlash();
                }
                return;
            }

            // The armed spears are copied to a fixed list, because the later loops for effects,
            // noise and destruction must all see the same set.
            List<DraupnirSpear> armed = new List<DraupnirSpear>();
            foreach (DraupnirSpear s in DraupnirSpears.Spears)
            {
                if (s && s.Armed)
                {
                    armed.Add(s);
                }
            }
            if (armed.Count == 0)
            {
                return;
            }

            int q = Quality.Of(item);
            float range = Weapons.Draupnir.Radius(q);
            // Deep bite applies only at qualities where it is unlocked; line of sight defaults to
            // required when no config exists.
            bool mean = Weapons.Draupnir.DeepBite != null && Weapons.Draupnir.DeepBite.At(q);
            bool los = Weapons.Draupnir.LineOfSight == null || Weapons.Draupnir.LineOfSight.Value;
            float factor = Weapons.Draupnir.BlastDamage != null ? Weapons.Draupnir.BlastDamage.Value : 1.2f;
            float deepFactor = Weapons.Draupnir.DeepBiteDamage != null ? Weapons.Draupnir.DeepBiteDamage.Value : 1.5f;
            bool any = false;
            // Returns any lists left in s_blows to the pool, in case an earlier detonation stopped
            // before its own clear.
            ClearBlows();

            foreach (DraupnirSpear spear in armed)
            {
                Vector3 centre = spear.BlastCentre;
                bool inside = spear.Current == DraupnirSpear.State.InCreature;
                Character host = spear.DeepHost;

                OATargeting.InSphere(p, centre, range, s_chars, s_cols, true, los);
                // A buried spear always counts for its host; otherwise the host's centre may lie
                // up to one metre past the range, e.g. range 4 allows a squared distance of 25.
                bool hostInRange = host && (inside || (host.GetCenterPoint() - centre).sqrMagnitude <= (range + 1f) * (range + 1f));
                // A valid, untamed host the sphere query missed is added with a null collider,
                // which makes its hit point its centre.
                if (host && hostInRange && !s_chars.Contains(host) && OATargeting.IsValidTarget(p, host) && !host.IsTamed())
                {
                    s_chars.Add(host);
                    s_cols.Add(null);
                }

                for (int i = 0; i < s_chars.Count; i++)
                {
                    Character c = s_chars[i];
                    Collider start = s_cols[i];
                    bool deep = mean && c == host;
                    // Unity's ClosestPoint does not support non-convex mesh colliders, so these
                    // use the bounds instead.
                    Vector3 point = start
                        ? (start is MeshCollider m && !m.convex ? start.ClosestPointOnBounds(centre) : start.ClosestPoint(centre))
                        : c.GetCenterPoint();
                    Vector3 dir = c.GetCenterPoint() - centre;
                    // When the creature's centre is within 1 cm of the blast centre, the player's
                    // facing is used instead of an unstable direction.
                    dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : p.transform.forward;
                    // The deep blast multiplies both factors: with defaults 1.2 × 1.5 = 1.8.
                    HitData hit = BlastHit(p, item, start, point, dir, deep ? factor * deepFactor : factor);
                    if (!s_blows.TryGetValue(c, out List<Blow> list))
                    {
                        list = s_pool.Count > 0 ? Pop() : new List<Blow>();
                        s_blows[c] = list;
                    }
                    list.Add(new Blow { Hit = hit, Total = hit.m_damage.GetTotalDamage(), Deep = deep, Dir = dir });
                }
            }

            float extra = Weapons.Draupnir.ExtraBlastDamage != null ? Weapons.Draupnir.ExtraBlastDamage.Value : 0.5f;
            int count = Weapons.Draupnir.BlastsThatCount != null ? Weapons.Draupnir.BlastsThatCount.Value : 4;
            foreach (KeyValuePair<Character, List<Blow>> kv in s_blows)
            {
                Character c = kv.Key;
                List<Blow> list = kv.Value;
                if (!c || list.Count == 0)
                {
                    continue;
                }
                // Sorts descending, so index 0 is the strongest blast and the only one left at
                // full strength.
                list.Sort((a, b) => b.Total.CompareTo(a.Total));
                // At least one blast is delivered; with 6 blasts and a limit of 4, only the top 4
                // land, and a limit of 0 still delivers 1.
                int deliver = Mathf.Min(list.Count, Mathf.Max(1, count));
                // Every delivered blast after the strongest is scaled by the extra factor, 0.5 by
                // default.
                for (int i = 1; i < deliver; i++)
                {
                    list[i].Hit.m_damage.Modify(extra);
                }
                // Ordinary blasts go in the first pass and the deep blast in the second, so the
                // buried spear's hit and its stagger come last.
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int i = 0; i < deliver; i++)
                    {
                        Blow blow = list[i];
                        if (blow.Deep != (pass == 1)) continue;
                        // Each hit is guarded so one failing Damage call doesn't stop the rest of
                        // the creatures from being hit.
                        try
                        {
                            c.Damage(blow.Hit);
                            any = true;
                            if (blow.Deep && !c.IsBoss() && !c.IsDead())
                            {
                                c.Stagger(blow.Dir);
                            }
                        }
                        catch (Exception e)
                        {
                            Jotunn.Logger.LogWarning("Draupnir blast hit failed: " + e.Message);
                        }
                    }
                }
            }
            // Counts distinct creatures that got blows; this must come before ClearBlows empties
            // the dictionary.
            SpartanBond.OnSpearBlast(p, s_blows.Count);
            ClearBlows();
            // Skill and adrenaline are granted only if at least one Damage call returned without
            // throwing.
            if (any)
            {
                p.RaiseSkill(item.m_shared.m_skillType, 1f);
                p.AddAdrenaline(2f);
            }

            // A range above the base radius means the wider tier is active; its L4 look is used at
            // quality 4 or more if it was built, otherwise the wide look.
            EffectList burst = range > (Weapons.Draupnir.BlastRadius != null ? Weapons.Draupnir.BlastRadius.Value : 3.5f) + 0.01f
                ? (q >= 4 && s_l4 != null ? s_l4 : s_wide)
                : s_blast;
            Vector3 sum = Vector3.zero;
            float reach = 0f;
            foreach (DraupnirSpear spear in armed)
            {
                Vector3 c = spear.BlastCentre;
                sum += c;
                try
                {
                    burst?.Create(c, Quaternion.identity, null, 1f, -1, p.GetZDOID());
                    if (mean && spear.DeepHost)
                    {
                        // The core flash sits on the buried spear when it is inside the host,
                        // otherwise on the host's centre.
                        Vector3 to = spear.Current == DraupnirSpear.State.InCreature ? spear.transform.position : spear.DeepHost.GetCenterPoint();
                        s_core?.Create(to, Quaternion.identity, null, 1f, -1, ZDOID.None);
                    }
                }
                catch (Exception e) { Jotunn.Logger.LogDebug("Draupnir blast look failed: " + e.Message); }
            }
            // The guard against zero is only defensive, since an empty armed list returned
            // earlier.
            Vector3 centroid = sum / Mathf.Max(1, armed.Count);
            foreach (DraupnirSpear s in armed)
            {
                // Reach is the farthest spear from the centroid; two spears 6 m apart give reach 3
                // and a noise range of 43.
                reach = Mathf.Max(reach, (centroid - s.BlastCentre).magnitude);
            }
            try { BaseAI.DoProjectileHitNoise(centroid, 40f + reach, p); }
            catch (Exception e) { Jotunn.Logger.LogDebug("Draupnir blast noise failed: " + e.Message); }

            foreach (DraupnirSpear s in armed)
            {
                // Spears are removed only after the effects and noise have read their blast
                // centres.
                s.DestroyNow();
            }
            if (stamina > 0f)
            {
                p.UseStamina(stamina);
            }
        }

        /// <summary>
        /// Turns the thrown hit into a pure blunt and pierce blast; any other damage types are
        /// dropped by the new DamageTypes.
        /// </summary>
        private static HitData BlastHit(Player p, ItemDrop.ItemData item, Collider col, Vector3 point, Vector3 dir, float factor)
        {
            HitData hit = HitBuilder.Thrown(p, item, col, point, dir, factor);
            HitData.DamageTypes d = hit.m_damage;
            // The three physical types are pooled and re-split: 90 with share 0.667 gives about 60
            // blunt and 30 pierce.
            float stat = d.m_blunt + d.m_slash + d.m_pierce;
            float blunt = Mathf.Clamp01(Weapons.Draupnir.BluntShare != null ? Weapons.Draupnir.BluntShare.Value : 0.667f);
            hit.m_damage = new HitData.DamageTypes { m_blunt = stat * blunt, m_pierce = stat * (1f - blunt) };
            // The blast gets no tool tier and no status effect from the weapon.
            hit.m_toolTier = 0;
            hit.m_statusEffectHash = 0;
            float baseG = item.m_shared.m_attackForce;
            // Keeps any push bonus on the thrown hit as a ratio: base 20 with hit push 30 gives
            // 1.5, so the default 30 becomes 45.
            float gMul = baseG > 0.01f ? hit.m_pushForce / baseG : 1f;
            hit.m_pushForce = (Weapons.Draupnir.PushForce != null ? Weapons.Draupnir.PushForce.Value : 30f) * gMul;
            hit.m_staggerMultiplier = Weapons.Draupnir.StaggerMultiplier != null ? Weapons.Draupnir.StaggerMultiplier.Value : 2f;
            hit.m_ranged = true;
            hit.m_blockable = false;
            hit.m_dodgeable = true;
            return hit;
        }

        /// <summary>
        /// Takes the last pooled list; callers check that the pool is not empty first.
        /// </summary>
        private static List<Blow> Pop()
        {
            List<Blow> list = s_pool[s_pool.Count - 1];
            s_pool.RemoveAt(s_pool.Count - 1);
            return list;
        }

        private static void ClearBlows()
        {
            foreach (KeyValuePair<Character, List<Blow>> kv in s_blows)
            {
                kv.Value.Clear();
                s_pool.Add(kv.Value);
            }
            s_blows.Clear();
        }

        internal static bool Show(Vector3 at, string which)
        {
            // "2" selects the wide look, "4" the L4 look and "core" the core; any other value
            // falls back to the base blast.
            EffectList list = which == "2" ? s_wide : which == "4" ? s_l4 : which == "core" ? s_core : s_blast;
            if (list == null)
            {
                return false;
            }
            list.Create(at, Quaternion.identity, null, 1f, -1, ZDOID.None);
            return true;
        }
    }
}
