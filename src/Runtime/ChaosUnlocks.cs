/*
 * Binds the settings for three quality-gated blade unlocks (hotter flames, ember burst, Cyclone of
 * Chaos), builds the ember burst's fire and sound effects, and changes blade hits as they land.
 * OnHit receives each hit by reference. With Hotter flames it raises fire damage and attaches a
 * longer burn. With Ember burst it counts hits per target in the power status's dictionary and, on
 * the configured hit, queues EmberBurst through ArsenalQueue. BindConfig must run before Register,
 * because the burst look is sized from EmberRadius. The static scratch lists are shared by every
 * burst and emptied after use.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    internal static class ChaosUnlocks
    {
        #region Config
        /// <summary>
        /// Each unlock is bound with a level number and later tested with At against the weapon's
        /// quality. Cyclone is only bound and shown in the tooltip here.
        /// </summary>
        internal static Unlock Hotter, Ember, Cyclone;
        internal static ConfigEntry<float> HotBurnSeconds, HotFireBonus, HotFlameSize;
        internal static ConfigEntry<int> EmberHits;
        internal static ConfigEntry<float> EmberWindow, EmberRadius, EmberFire, EmberFirePerUpgrade;

        /// <summary>
        /// Push force handed to HitBuilder.Elemental for every burst hit.
        /// </summary>
        private const float EmberPush = 20f;
        /// <summary>
        /// Width the cloned fire nova is built for. The burst's scale is the configured diameter
        /// divided by this.
        /// </summary>
        private const float NovaWidth = 9f;
        /// <summary>
        /// Names of the cloned prefabs. CloneEffect returns an already registered prefab of that
        /// name instead of cloning again.
        /// </summary>
        private const string BurstFx = "OLY_EmberBurst";
        private const string BurstSfx = "OLY_sfx_EmberBurst";

        public static void BindConfig(ConfigFile cfg, string s)
        {
            Hotter = Unlock.Bind(cfg, s, "Hotter flames", 2,
                "Level unlock: the blades burn hotter. Their fire hits deal more fire damage, and burns last longer "
                + "(the same burn damage, spread over more seconds). Off: as before.");
            HotBurnSeconds = Cfg.Synced(cfg, s, "Hotter flames burn seconds", 8f,
                "How long a burn from the blades lasts once Hotter flames is unlocked (vanilla burning: 5 s).",
                new AcceptableValueRange<float>(5f, 30f), false);
            HotFireBonus = Cfg.Synced(cfg, s, "Hotter flames fire bonus", 1.25f,
                "Fire damage multiplier for the blades' hits once Hotter flames is unlocked.",
                new AcceptableValueRange<float>(1f, 3f), false);
            // Goes through Cfg.Baked, unlike the other entries here, which use Cfg.Synced.
            HotFlameSize = Cfg.Baked(cfg, s, "Hotter flames blade fire size", 1.25f,
                "Size of the flames along the blades once Hotter flames is unlocked (1 = unchanged). Cosmetic, and "
                + "only shown with Looks / Upgrade looks on.",
                new AcceptableValueRange<float>(1f, 2f));

            Ember = Unlock.Bind(cfg, s, "Ember burst", 3,
                "Level unlock: every few hits on the same enemy set off a small fire explosion around it. It hits "
                + "creatures only, never buildings. Off: as before.");
            // The count returns to zero when a burst fires, so with the default of 4, hits 4, 8,
            // 12 and so on set off a burst.
            EmberHits = Cfg.Synced(cfg, s, "Ember burst hits", 4,
                "Hits on the same enemy that set off an ember burst.",
                new AcceptableValueRange<int>(2, 20), false);
            // Compared with the time since the previous counted hit on that same target, not the
            // time since the first hit.
            EmberWindow = Cfg.Synced(cfg, s, "Ember burst window", 3f,
                "Seconds allowed between two hits on the same enemy; a longer pause starts the count again.",
                new AcceptableValueRange<float>(0.5f, 10f), false);
            EmberRadius = Cfg.Synced(cfg, s, "Ember burst radius", 2.5f,
                "Radius (m) of the ember burst. (Its look is sized from this value at start-up.)",
                new AcceptableValueRange<float>(1f, 6f), false);
            EmberFire = Cfg.Synced(cfg, s, "Ember burst fire damage", 30f,
                "Fire damage of the ember burst, times your Knives skill factor. Fire also sets the targets burning.",
                new AcceptableValueRange<float>(0f, 500f), false);
            EmberFirePerUpgrade = Cfg.Synced(cfg, s, "Ember burst fire per upgrade", 5f,
                "Extra ember burst fire damage per quality level above 1.",
                new AcceptableValueRange<float>(0f, 100f), false);

            Cyclone = Unlock.Bind(cfg, s, "Cyclone of Chaos", 4,
                "Level unlock: the spin becomes the Cyclone of Chaos, a bigger radius with the blades flung out on "
                + "their chains. Off: the ordinary spin at every level.");
        }
        #endregion

        #region The statuses and the ember burst effect

        /// <summary>
        /// Starts as an empty list and stays empty if building fails, so EmberBurst always has a
        /// list to call Create on.
        /// </summary>
        private static EffectList s_burstFx = new EffectList();
        /// <summary>
        /// Filled by Targeting.InSphere in EmberBurst and cleared at the end of it. s_stale
        /// collects keys for Prune.
        /// </summary>
        private static readonly List<Character> s_chars = new List<Character>();
        private static readonly List<Collider> s_cols = new List<Collider>();
        private static readonly List<ZDOID> s_stale = new List<ZDOID>();

        /// <summary>
        /// Registers the flame status first, so the burst can still deal damage even when building
        /// its effects throws. That failure is only logged.
        /// </summary>
        public static void Register()
        {
            SE_OLY_ChaosFlame.Register();
            try
            {
                s_burstFx = BuildBurstEffects();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"ember burst effects not built (the burst still works): {e}");
            }
        }

        /// <summary>
        /// Clones a fire nova and a fireball sound, edits each clone, and adds only the ones that
        /// were built. The list can therefore hold two, one or no effects.
        /// </summary>
        private static EffectList BuildBurstEffects()
        {
            var list = new List<EffectList.EffectData>();
            var fire = CloneEffect(BurstFx, "fx_fireskeleton_nova", go =>
            {
                // no ground scorch for the small burst
                var poof = go.transform.Find("ground_poof");
                if (poof) UnityEngine.Object.DestroyImmediate(poof.gameObject);

                // the source is sized for a 9 m ring: size the look from the configured radius
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    // Hierarchy scaling makes the particles follow the root scale set below.
                    // Without it, the scale would not change them.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                // Worked example: radius 2.5 gives 5 / 9 ≈ 0.56. Radius 6, the configured maximum,
                // gives about 1.33, still inside the 0.2–1.5 clamp.
                go.transform.localScale = Vector3.one * Mathf.Clamp(EmberRadius.Value * 2f / NovaWidth, 0.2f, 1.5f);
                foreach (var light in go.GetComponentsInChildren<Light>(true))
                {
                    // With the default 2.5 m radius the light reaches 3.5 m, and its intensity is
                    // capped at 2.
                    light.range = EmberRadius.Value * 1.4f;
                    light.intensity = Mathf.Min(light.intensity, 2f);
                }

                // one burst, not a pulsing glow
                foreach (var flicker in go.GetComponentsInChildren<LightFlicker>(true))
                {
                    flicker.m_fadeInDuration = 0f;
                    flicker.m_ttl = 1f;
                    flicker.m_fadeDuration = 0.6f;
                }
            });
            if (fire) list.Add(new EffectList.EffectData { m_prefab = fire, m_enabled = true });
            // The sound clone also carries camera shakers, weakened to strength 0.3 within an 8 m
            // range.
            var sfx = CloneEffect(BurstSfx, "sfx_imp_fireball_explode", go =>
            {
                foreach (var shaker in go.GetComponentsInChildren<CamShaker>(true))
                {
                    shaker.m_strength = 0.3f;
                    shaker.m_range = 8f;
                }
            });
            if (sfx) list.Add(new EffectList.EffectData { m_prefab = sfx, m_enabled = true });
            return new EffectList { m_effectPrefabs = list.ToArray() };
        }
        #endregion

        #region Hits and lines

        /// <summary>
        /// Changes the hit in place before it is applied. The fire bonus and the ember count depend
        /// separately on their own unlocks.
        /// </summary>
        internal static void OnHit(SE_OLY_Power se, Player p, ItemDrop.ItemData weapon, Character target, ref HitData hit)
        {
            if (!target) return;
            int q = Quality.Of(weapon);

            if (Hotter.At(q))
            {
                // Only hits that already carry fire are scaled; for example, 40 fire × 1.25 = 50.
                // Hits without fire get no fire added.
                if (hit.m_damage.m_fire > 0) hit.m_damage.m_fire *= HotFireBonus.Value;
                // The burn is attached only when the hit carries no other status effect, so an
                // existing one is never replaced. The burn length travels encoded in m_itemLevel.
                if (hit.m_statusEffectHash == 0)
                {
                    hit.m_statusEffectHash = SE_OLY_ChaosFlame.Hash;
                    hit.m_itemLevel = SE_OLY_ChaosFlame.Encode(HotBurnSeconds.Value);
                }
            }
            if (Ember.At(q)) CountEmber(se, p, target, q);
        }

        /// <summary>
        /// Each entry's x is the hit count and y is the Time.time of the last counted hit.
        /// </summary>
        private static void CountEmber(SE_OLY_Power se, Player p, Character target, int q)
        {
            var counts = se.m_hitCounts;
            // Nothing is counted when the status has no dictionary or the target is not valid for
            // this player.
            if (counts == null || !Targeting.IsValidTarget(p, target)) return;
            var id = target.GetZDOID();
            if (id.IsNone()) return;

            float now = Time.time;
            // Worked example with 4 hits and a 3 s window: hits at 0, 1, 2 and 3 s count 1 to 4
            // and burst on the fourth. A hit 4.5 s after the previous one restarts the count at 1.
            Vector2 c = counts.TryGetValue(id, out var prev) && now - prev.y <= EmberWindow.Value
                ? prev
                : Vector2.zero;
            c = new Vector2(c.x + 1f, now);

            if (c.x >= EmberHits.Value)
            {
                c.x = 0f;
                // The position is taken now. The queued burst goes off there even if the target
                // moves before it runs.
                var at = target.GetCenterPoint();
                ArsenalQueue.Add(() => EmberBurst(p, at, q));
            }
            counts[id] = c;
            // Stale entries are dropped only once more than 32 targets are tracked. If all of them
            // are within the window, the dictionary keeps its size.
            if (counts.Count > 32) Prune(counts, now);
        }

        private static void Prune(Dictionary<ZDOID, Vector2> counts, float now)
        {
            // Keys are gathered first because removing from a Dictionary while enumerating it
            // throws.
            foreach (var kv in counts)
                if (now - kv.Value.y > EmberWindow.Value) s_stale.Add(kv.Key);
            foreach (var id in s_stale) counts.Remove(id);
            s_stale.Clear();
        }

        // fire damage around the enemy; the fire sets the targets burning
        private static void EmberBurst(Player p, Vector3 at, int q)
        {
            // A queued burst is dropped if the player is gone, is not the local player, or has
            // died by the time it runs.
            if (!p || p != Player.m_localPlayer || p.IsDead()) return;

            // The effect plays even when nothing is in range.
            s_burstFx.Create(at, Quaternion.identity);

            int n = Targeting.InSphere(p, at, EmberRadius.Value, s_chars, s_cols, true, true);
            if (n == 0) return;
            // Worked example at quality 3 with the defaults: 30 + 5 × 2 = 40, then multiplied by
            // the random Knives skill factor. The result is floored at 0.
            float fire = Mathf.Max(0f, EmberFire.Value + EmberFirePerUpgrade.Value * (Quality.Clamp(q) - 1))
                         * p.GetRandomSkillFactor(Skills.SkillType.Knives);
            bool hot = Hotter.At(q);
            // 0 means no encoded burn length when Hotter flames is not reached.
            short sec = hot ? SE_OLY_ChaosFlame.Encode(HotBurnSeconds.Value) : (short)0;
            for (int i = 0; i < n; i++)
            {
                var e = s_chars[i];
                if (!e || e.IsDead()) continue;
                // The push is horizontal, away from the burst. A target within 0.1 m of the centre
                // is pushed along the line from the player instead.
                var dir = e.GetCenterPoint() - at;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) dir = e.transform.position - p.transform.position;
                dir.y = 0f;
                var d = new HitData.DamageTypes { m_fire = fire };
                var h = HitBuilder.Elemental(p, e, d, dir, EmberPush, Skills.SkillType.Knives, false, true, 0, sec);
                if (hot) h.m_statusEffectHash = SE_OLY_ChaosFlame.Hash;
                e.Damage(h);
            }
            // Clears the shared lists for the next burst.
            s_chars.Clear();
            s_cols.Clear();
        }
        #endregion

        #region Tooltip and localisation
        internal static void TooltipLines(TipLines t)
        {
            // Worked example: a 1.25 bonus is shown as 25 and 8 burn seconds as 8.
            t.Unlock(Hotter, TipLines.F("$oly_chaos_now_hotter", HotBurnSeconds.Value.ToString("0.#"),
                Mathf.RoundToInt((HotFireBonus.Value - 1f) * 100f).ToString()), "$oly_chaos_later_hotter");
            t.Unlock(Ember, TipLines.F("$oly_chaos_now_ember", EmberHits.Value.ToString()), "$oly_chaos_later_ember");
            t.Unlock(Cyclone, TipLines.T("$oly_chaos_now_cyclone"), "$oly_chaos_later_cyclone");
        }

        private static string T(string token) => LocalizationManager.Instance.TryTranslate(token);
        #endregion

        #region Cloning
        /// <summary>
        /// Returns null when the source is missing, cloning fails, or the clone carries anything
        /// beyond an effect. Otherwise it returns the edited and registered clone.
        /// </summary>
        private static GameObject CloneEffect(string name, string source, Action<GameObject> edit)
        {
            var built = PrefabManager.Instance.GetPrefab(name);
            if (built) return built;
            var old = PrefabManager.Cache.GetPrefab<GameObject>(source);
            if (!old) { Jotunn.Logger.LogWarning($"{source} not found; the ember burst has no {name}"); return null; }
            var go = PrefabManager.Instance.CreateClonedPrefab(name, old);
            if (!go) return null;
            if (edit != null) edit(go);

            // StartAtOnce returns the time it skipped ahead. That time is taken off the root's
            // TimedDestruction, never below 1 s; for example, a 5 s timeout with 1.5 s skipped
            // becomes 3.5 s.
            float backdated = Effects.StartAtOnce(go, false, source);
            string trouble = NotJustAnEffect(go);
            // A rejected clone is destroyed and never registered.
            if (trouble != null)
            {
                Jotunn.Logger.LogError($"{name}: {source} has {trouble}; not used");
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }
            var kill = go.GetComponent<TimedDestruction>();
            if (kill && backdated > 0f) kill.m_timeout = Mathf.Max(1f, kill.m_timeout - backdated);
            // An effect with no TimedDestruction anywhere gets one on its root, so each instance
            // removes itself after 6 s.
            if (!go.GetComponentInChildren<TimedDestruction>(true))
            {
                var tdi = go.AddComponent<TimedDestruction>();
                tdi.m_timeout = 6f;
                tdi.m_triggerOnAwake = true;
            }

            PrefabManager.Instance.AddPrefab(go);
            return go;
        }

        // an effect needs a ZNetView and must not deal damage, edit terrain, spawn anything or be an item,
        // a creature or a building piece
        private static string NotJustAnEffect(GameObject go)
        {
            // The checks run in order, and the first match is the reason logged by CloneEffect.
            if (!go.GetComponent<ZNetView>())
                return "no ZNetView (other players would not see it)";
            if (go.GetComponentInChildren<Aoe>(true)) return "an Aoe";
            if (go.GetComponentInChildren<Projectile>(true)) return "a Projectile";
            if (go.GetComponentInChildren<TerrainOp>(true) || go.GetComponentInChildren<TerrainModifier>(true))
                return "a terrain edit";
            if (go.GetComponentInChildren<CinderSpawner>(true) || go.GetComponentInChildren<Cinder>(true))
                return "cinders";
            if (go.GetComponentInChildren<SpawnAbility>(true)) return "a spawner";
            if (go.GetComponentInChildren<ItemDrop>(true)) return "an item";
            if (go.GetComponentInChildren<Character>(true)) return "a creature";
            if (go.GetComponentInChildren<Piece>(true) || go.GetComponentInChildren<WearNTear>(true))
                return "a building piece";
            return null;
        }
        #endregion
    }
}
