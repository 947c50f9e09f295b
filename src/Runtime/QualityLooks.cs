using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// How an item's model changes with its upgrade level: materials per level, extra glow per level
    /// and particle scale, put on the model through an <see cref="OlyQualityLook"/> leaf.
    ///
    /// <see cref="UpgradeLooks"/> off means every level looks like level 1.
    /// </summary>
    internal static class QualityLooks
    {
        public const string LeafName = "OLY_quality"; // the child a quality-looking item parents its quality materials under

        internal static ConfigEntry<bool> UpgradeLooks;
        internal static ConfigEntry<float> GlowPerUpgrade;
        private static bool s_warnedScale;
        private static bool s_warnedSlots;

        public static void BindConfig(ConfigFile cfg)
        {
            UpgradeLooks = Cfg.Local(cfg, "Looks", "Upgrade looks", def: true,
                "Show each item's upgrade level on the model, from level 1 to 4: Mjolnir's lightning and runes, the Leviathan Axe's ice edge, the Blades of Chaos' heated edge and glowing chain, the Blade of Olympus' lit blade, the Huldra Pick's bronze runes, the Guardian Shield's steel from grimy teal-grey to near-black with glowing gold runes, the Draupnir Spear's gold rings below its head (one more per level), the Talon Bow's blue runes waking from the grip outward, and the Valkyrie armor's polish from green bronze to gold. "
                + "Off = every level looks like level 1. Only your own view changes.");
            GlowPerUpgrade = Cfg.Local(cfg, "Looks", "Glow per upgrade", def: 0.25f,
                "With Upgrade looks on: extra glow per upgrade level (0.25 = level 4 glows 1.75x as bright as level 1).",
                new AcceptableValueRange<float>(0f, 2f));
            UpgradeLooks.SettingChanged += (_, __) => OnLooksChanged();
            GlowPerUpgrade.SettingChanged += (_, __) => OnLooksChanged();
        }

        /// <summary>True while the mod controls what a level looks like.</summary>
        public static bool Enabled => UpgradeLooks != null && UpgradeLooks.Value;

        /// <summary>The level the model shows: level 1 everywhere when the looks are off.</summary>
        public static int LookLevel(int q) => Enabled ? Quality.Clamp(q) : 1;

        /// <summary>Glow of the level shown.</summary>
        public static float K(int q) => !Enabled || GlowPerUpgrade == null ? 1f : 1f + Mathf.Max(0f, GlowPerUpgrade.Value) * (LookLevel(q) - 1);

        public static string Suffix(int q) => "_q" + Quality.Clamp(q);

        public static IEnumerable<string> Keys => s_sets.Keys;

        /// <summary>
        /// Material references for each quality level, built from a template by swapping their textures.
        /// </summary>
        public static Material[][] Build(string key, Material template, List<string> names, Func<int, Dictionary<string, SurfaceSpec>> surfacesForLevel)
        {
            var mats = new Material[4][];
            for (int q = 1; q <= 4; q++)
            {
                Dictionary<string, SurfaceSpec> surfaces = surfacesForLevel?.Invoke(LookLevel(q)) ?? new Dictionary<string, SurfaceSpec>();
                mats[q - 1] = WeaponVisuals.BuildMaterials(template, names, surfaces, Suffix(q));
            }
            s_sets[key] = new LookSet { Mats = mats, Surfaces = surfacesForLevel };
            return mats;
        }

        /// <summary>The level's material references, or null when not built.</summary>
        public static Material[] Get(string key, int q)
        {
            if (key == null || !s_sets.TryGetValue(key, out LookSet set)) { return null; }
            return set.Mats[Quality.Clamp(q) - 1];
        }

        /// <summary>
        /// Re-samples the set's surfaces into its levels' materials.
        /// </summary>
        public static void Refresh(string key)
        {
            if (key == null || !s_sets.TryGetValue(key, out LookSet set) || set.Surfaces == null) { return; }
            try
            {
                for (int q = 1; q <= 4; q++)
                {
                    Dictionary<string, SurfaceSpec> surfaces = set.Surfaces(LookLevel(q));
                    if (surfaces == null) { continue; }
                    foreach (KeyValuePair<string, SurfaceSpec> e in surfaces) { WeaponVisuals.UpdateSurface(e.Key + Suffix(q), e.Value); }
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("quality looks '" + key + "': refresh failed: " + e.Message); }
        }

        /// <summary>
        /// Adds a quality look leaf under <paramref name="under"/> for the set <paramref name="key"/>.
        /// <paramref name="renderers"/>, <paramref name="lights"/> and <paramref name="systems"/> pick
        /// what the look acts on. One leaf per parent, shared by everything added thereafter.
        /// </summary>
        public static void Attach(Transform under, string key, Renderer[] renderers,
            Light[] lights = null, ParticleSystem[] systems = null, Func<int, float> particleScale = null, int showFrom = 0, int showTo = 0)
        {
            if (!under || string.IsNullOrEmpty(key))
            {
                Jotunn.Logger.LogWarning("quality looks: Attach needs a parent and a key (key '" + key + "')");
                return;
            }
            try
            {
                Transform leaf = under.Find(LeafName);
                if (!leaf)
                {
                    var go = new GameObject(LeafName);
                    go.transform.SetParent(under, false);
                    leaf = go.transform;
                }
                // The game sets the quality on the particle scaler; the patch on it applies the look.
                if (!leaf.GetComponent<ParticleIntensityScaler>())
                {
                    ParticleIntensityScaler scaler = leaf.gameObject.AddComponent<ParticleIntensityScaler>();
                    scaler.affectStartColor = false;
                    scaler.affectColorOverLifetime = false;
                }
                OlyQualityLook comp = leaf.GetComponent<OlyQualityLook>();
                if (!comp) { comp = leaf.gameObject.AddComponent<OlyQualityLook>(); }
                if (!string.IsNullOrEmpty(comp.m_key) && comp.m_key != key)
                {
                    Jotunn.Logger.LogWarning("quality looks: " + Path(leaf) + " already shows '" + comp.m_key + "'; '" + key + "' not added");
                    return;
                }
                comp.m_key = key;
                if (showFrom > 0) { comp.m_showFrom = Quality.Clamp(showFrom); }
                if (showTo > 0) { comp.m_showTo = Quality.Clamp(showTo); }

                // Only what sits under the attach point the parent is in.
                Transform top = CopyRoot(under);
                foreach (Renderer r in Inside(renderers, top, key))
                {
                    // Each renderer is listed once.
                    if (Array.IndexOf(comp.m_renderers ?? new Renderer[0], r) < 0) { comp.m_renderers = Append(comp.m_renderers, r); }
                }
                foreach (Light light in Inside(lights, top, key))
                {
                    if (Array.IndexOf(comp.m_lights ?? new Light[0], light) < 0)
                    {
                        comp.m_lights = Append(comp.m_lights, light);
                        comp.m_lightBase = Append(comp.m_lightBase, light.intensity);
                    }
                }
                foreach (ParticleSystem system in Inside(systems, top, key))
                {
                    if (Array.IndexOf(comp.m_systems ?? new ParticleSystem[0], system) < 0)
                    {
                        comp.m_systems = Append(comp.m_systems, system);
                        comp.m_sizeBase = Append(comp.m_sizeBase, system.main.startSizeMultiplier);
                        comp.m_rateBase = Append(comp.m_rateBase, system.emission.rateOverTimeMultiplier);
                    }
                }
                if (particleScale != null) { s_particleScale[key] = particleScale; }

                // The leaf stays empty: anything under it is dimmed by the particle scaler above.
                for (int i = leaf.childCount - 1; i >= 0; i--)
                {
                    Jotunn.Logger.LogWarning("quality looks: removed child '" + leaf.GetChild(i).name + "' from " + Path(leaf) + " (the leaf must stay empty)");
                    UnityEngine.Object.DestroyImmediate(leaf.GetChild(i).gameObject);
                }
            }
            catch (Exception e) { Jotunn.Logger.LogError("quality looks '" + key + "': Attach under " + Path(under) + " failed: " + e); }
        }

        public static void ApplyTo(string key, int q, params Renderer[] renderers)
        {
            if (!Enabled || renderers == null) { return; } // looks off: the prefab's own models are left untouched
            Material[] mats = Get(key, q);
            if (mats == null) { return; }
            foreach (Renderer r in renderers) { SetMaterials(r, mats, key); }
        }

        /// <summary>
        /// Sets the level's materials on a renderer. A renderer with a different material count is
        /// left alone.
        /// </summary>
        internal static bool SetMaterials(Renderer r, Material[] mats, string key)
        {
            if (!r || mats == null) { return false; }
            if (r.sharedMaterials.Length != mats.Length)
            {
                if (!s_warnedSlots) { Jotunn.Logger.LogWarning(string.Format("quality looks '{0}': {1} has {2} material slots, the set {3}; left as is", key, r.name, r.sharedMaterials.Length, mats.Length)); }
                s_warnedSlots = true;
                return false;
            }
            r.sharedMaterials = mats;
            return true;
        }

        /// <summary>Particle intensity multiplier of the item's quality set (1 when not set).</summary>
        public static float ParticleScale(string key, int q)
        {
            if (!Enabled || key == null || !s_particleScale.TryGetValue(key, out Func<int, float> f)) { return 1f; }
            try { return Mathf.Max(0f, f(Quality.Clamp(q))); }
            catch (Exception e)
            {
                if (!s_warnedScale) { Jotunn.Logger.LogWarning("quality looks '" + key + "': particle scale failed: " + e.Message); }
                s_warnedScale = true;
                return 1f;
            }
        }

        private static void OnLooksChanged()
        {
            foreach (string key in new List<string>(s_sets.Keys)) { Refresh(key); }
            try
            {
                foreach (OlyQualityLook l in UnityEngine.Object.FindObjectsByType<OlyQualityLook>(FindObjectsSortMode.None)) { l.Reapply(); }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("quality looks: live update failed: " + e.Message); }
        }

        private static Transform CopyRoot(Transform t)
        {
            for (Transform p = t; p && p.parent; p = p.parent)
            {
                if (p.name == "attach" || p.name == "attach_skin" || p.name == "attach_back") { return p; }
            }
            return null;
        }

        /// <summary>Items that are under <paramref name="top"/> (null means anywhere).</summary>
        private static IEnumerable<T> Inside<T>(T[] items, Transform top, string key) where T : Component
        {
            if (items == null) { yield break; }
            foreach (T c in items)
            {
                if (!c) { continue; }
                if (top && !c.transform.IsChildOf(top))
                {
                    Jotunn.Logger.LogWarning("quality looks '" + key + "': " + Path(c.transform) + " is outside " + Path(top) + "; left out");
                }
                else { yield return c; }
            }
        }

        private static T[] Append<T>(T[] array, T item)
        {
            var list = array != null ? new List<T>(array) : new List<T>();
            list.Add(item);
            return list.ToArray();
        }

        private static string Path(Transform t)
        {
            string s = t ? t.name : "null";
            for (Transform p = t ? t.parent : null; p; p = p.parent) { s = p.name + "/" + s; }
            return s;
        }

        /// <summary>
        /// The quality sets by key: material references per level, plus the surfaces they were built from.
        /// </summary>
        private static readonly Dictionary<string, LookSet> s_sets = new Dictionary<string, LookSet>();
        private static readonly Dictionary<string, Func<int, float>> s_particleScale = new Dictionary<string, Func<int, float>>();
        private sealed class LookSet
        {
            public Material[][] Mats;
            public Func<int, Dictionary<string, SurfaceSpec>> Surfaces; // re-read by Refresh
        }
    }
}
