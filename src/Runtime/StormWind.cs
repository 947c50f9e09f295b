using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // The storm's ground wind, built from the game's own terrain slam (vfx_seekerbrute_groundslam) with its haze, its
    // camera shake and its second hit row taken out. The swing's extra is one gust at the hit. The toggle below switches
    // the rings and the gust live.
    internal static class StormWind
    {
        public const string RingPrefab = "OLY_MjolnirWindRing";
        public const string RingL4Prefab = "OLY_MjolnirWindRing_L4";
        public const string GustPrefab = "OLY_MjolnirGust";

        // The wider ground circle, visual only.
        public const string GaleRingPrefab = "OLY_MjolnirWindRing_Gale";
        private const float GaleScale = 1.7f;

        private const string RingBase = "vfx_seekerbrute_groundslam";

        private const string SlamWindSound = "sfx_frozenking_frozentwirl_wind";
        private const string GustSound = "sfx_sledge_swing";

        internal const float RingScale = 0.7f;
        private const float GustScale = 0.2f;

        internal static ConfigEntry<bool> Enabled;

        private static EffectList s_slam, s_slamL4, s_gale;
        private static readonly List<EffectList.EffectData> s_gustEntries = new();
        private static bool s_registered;

        /// <summary>Whether the storm's wind visuals are wanted.</summary>
        public static bool On => Enabled == null || Enabled.Value;

        public static void BindConfig(ConfigFile cfg, string section)
        {
            Enabled = Cfg.Local(cfg, section, "Storm wind effects", true,
                "A ground wind ring and a gust of wind where the Shockwave lands, and a small gust at every swing hit. Off: the " +
                "Shockwave and the swings look as they would without the storm. Changes live, and only what your own hammer " +
                "spawns (everyone sees it).");
            Enabled.SettingChanged += (_, _) => ApplyToggle();
        }

        /// <summary>Build the rings and the gust once the game's effect prefabs exist. The L4 ring is scaled by
        /// <paramref name="bigScale"/>, clamped to 1..3.</summary>
        public static void Register(float bigScale)
        {
            if (s_registered) return;
            s_registered = true;

            float big = Mathf.Clamp(bigScale, 1f, 3f);

            var ring = Effects.BuildEffect(RingPrefab, RingBase, (go) => TrimRing(go, RingScale), 4f);
            var ringL4 = Effects.BuildEffect(RingL4Prefab, RingBase, (go) => TrimRing(go, RingScale * big), 4f);
            var gust = Effects.BuildEffect(GustPrefab, RingBase, (go) => TrimRing(go, GustScale), 2f);
            var galeRing = Effects.BuildEffect(GaleRingPrefab, RingBase, (go) => TrimRing(go, RingScale * GaleScale), 4f);

            s_slam = Build(ring, SlamWindSound);
            s_slamL4 = Build(ringL4 ? ringL4 : ring, SlamWindSound);
            s_gale = Build(galeRing ? galeRing : ringL4 ? ringL4 : ring, SlamWindSound);

            Jotunn.Logger.LogInfo($"Mjolnir storm wind: ring={(bool)ring} ring L4={(bool)ringL4} gust={(bool)gust}");
        }

        /// <summary>The ground ring, where the wave lands. <c>big</c> takes the scaled ring.</summary>
        public static void Slam(Vector3 centre, bool big, ZDOID owner)
        {
            if (!On) return;

            var slam = big && s_slamL4 != null ? s_slamL4 : s_slam;
            if (slam == null) return;

            slam.Create(centre, Quaternion.identity, null, 1f, -1, owner);
        }

        /// <summary>The wider ground wind at the given feet.</summary>
        public static void Gale(Vector3 feet, ZDOID owner)
        {
            s_gale?.Create(feet, Quaternion.identity, null, 1f, -1, owner);
        }

        /// <summary>Add the gust and its sound to the swing's own hit effect. The added entries follow the toggle live.</summary>
        public static void AddGust(Attack swing)
        {
            if (swing == null) return;

            var wisp = Jotunn.Managers.PrefabManager.Instance.GetPrefab(GustPrefab);
            var crack = Effects.SelfCleaning(GustSound);
            if (!wisp && !crack) return;

            var rows = new List<EffectList.EffectData>();
            if (swing.m_hitEffect?.m_effectPrefabs != null) rows.AddRange(swing.m_hitEffect.m_effectPrefabs); // the swing's own hit effect stays

            foreach (var extra in new[] { wisp, crack })
            {
                if (!extra) continue;
                var row = new EffectList.EffectData { m_prefab = extra, m_enabled = On };
                s_gustEntries.Add(row);
                rows.Add(row);
            }

            swing.m_hitEffect = new EffectList { m_effectPrefabs = rows.ToArray() };
        }

        private static void ApplyToggle()
        {
            var on = On;
            foreach (var entry in s_gustEntries)
            {
                if (entry != null) entry.m_enabled = on;
            }
        }

        // Sound row first, prefab row last. Null when there is nothing to play.
        private static EffectList Build(GameObject prefab, string sound)
        {
            var list = Effects.With(null, sound);

            if (prefab)
            {
                var rows = new List<EffectList.EffectData>(list.m_effectPrefabs) { new() { m_prefab = prefab, m_enabled = true } };
                list.m_effectPrefabs = rows.ToArray();
            }

            return list.m_effectPrefabs.Length == 0 ? null : list;
        }

        // Removes the second hit row and the pebbles, destroys the camera shakes, switches the haze off and scales every
        // other particle system's start size and shape radius. Throws when the tree carries damage or a terrain edit.
        internal static void TrimRing(GameObject go, float scale)
        {
            Effects.RemoveChildren(go, "Hit2", "Hit1/pebbles");

            foreach (var shaker in go.GetComponentsInChildren<CamShaker>(true))
            {
                Object.DestroyImmediate(shaker);
            }

            var haze = go.transform.Find("Hit1");
            if (haze) haze.localPosition = Vector3.zero;

            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var r = ps.GetComponent<ParticleSystemRenderer>();
                if (r && IsHaze(r))
                {
                    var emission = ps.emission;
                    emission.enabled = false;
                    r.enabled = false;

                    continue;
                }

                if (Mathf.Approximately(scale, 1f)) continue;
                Effects.ScaleStart(ps, scale, scale);
                var shape = ps.shape;
                if (shape.enabled) shape.radius *= scale;
            }

            // The ring must stay visual only.
            if (go.GetComponentInChildren<Aoe>(true) || go.GetComponentInChildren<TerrainOp>(true) || go.GetComponentInChildren<TerrainModifier>(true) || go.GetComponentInChildren<Projectile>(true))
            {
                throw new InvalidOperationException("vfx_seekerbrute_groundslam carries damage or a terrain edit");
            }
        }

        /// <summary>
        /// Whether a renderer draws haze: any of its materials is named like fog, smoke, haze or mist.
        /// </summary>
        internal static bool IsHaze(ParticleSystemRenderer r)
        {
            foreach (var m in r.sharedMaterials)
            {
                if (!m) continue;
                var name = m.name.ToLowerInvariant();
                if (name.Contains("fog") || name.Contains("smoke") || name.Contains("haze") || name.Contains("mist")) return true;
            }

            return false;
        }
    }
}
