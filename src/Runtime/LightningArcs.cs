/*
 * Builds a looping lightning spark effect from named children of the game's fx_Lightning prefab,
 * for attaching to a thrown hammer. Build copies those children into a new inactive object, scales
 * the particles to a head radius, caps the light and the hum, strips networking and
 * timed-destruction components, and drops the result if Effects.Unsafe objects or nothing was
 * copied. Template builds and registers one shared template at most once per run, and Attach
 * instantiates it inactive under a parent. Sparks builds unregistered variants cached by radius.
 * BindConfig binds the two entries that decide whether the arcs show and from which level.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    /// <summary>The lightning arcs around a thrown hammer's head: copies of the world lightning effect's sparks, light and hum, shaped to the head.</summary>
    internal static class LightningArcs
    {
        /// <summary>The built template's name; Child is the name of each copy attached to a hammer.</summary>
        public const string Prefab = "OLY_MjolnirArcs";
        /// <summary>
        /// Attach gives every instance this name.
        /// </summary>
        public const string Child = "OLY_Arcs";
        /// <summary>
        /// Build looks the source up in Jotunn's prefab cache.
        /// </summary>
        private const string Base = "fx_Lightning";
        /// <summary>
        /// Child names copied from the base, in this order. The light is picked by its "Point
        /// light" prefix and the hum by the name "sfx".
        /// </summary>
        private static readonly string[] Parts = { "Sparcs", "Point light (1)", "sfx" };
        /// <summary>Built spark effects, by name.</summary>
        private static readonly Dictionary<string, GameObject> s_sparks = new Dictionary<string, GameObject>();
        /// <summary>
        /// Divisor that turns the head radius plus Margin into the particle scale.
        /// </summary>
        private const float BaseRadius = 1f;
        /// <summary>
        /// Build adds this to the head radius, and Sparks takes it off first, so the two cancel for
        /// sparks.
        /// </summary>
        private const float Margin = 0.06f;
        /// <summary>
        /// Extra size factor used only for the template's particles.
        /// </summary>
        private const float SizeBoost = 1.6f;
        /// <summary>Off by <b>Thrown lightning arcs</b> the arcs never show (config).</summary>
        public static bool On => Enabled == null || Enabled.Value;
        /// <summary>
        /// Null until BindConfig runs, and On treats null as on.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>The item level (1–4) from which a thrown hammer shows the arcs; <b>Thrown lightning arcs from level</b>.</summary>
        public static int Level => FromLevel == null ? 4 : Mathf.Clamp(FromLevel.Value, 1, 4);
        /// <summary>
        /// Null until BindConfig runs, so Level falls back to 4; a bound value is clamped to 1..4
        /// even if the config holds more or less.
        /// </summary>
        internal static ConfigEntry<int> FromLevel;

        /// <summary>
        /// Until this runs, On and Level return their defaults of on and 4.
        /// </summary>
        public static void BindConfig(ConfigFile cfg, string section)
        {
            Enabled = Cfg.Local(cfg, section, "Thrown lightning arcs", true,
                "Lightning sparks crackle around the head of a thrown Mjolnir of level \"Thrown lightning arcs from level\" or higher while it flies, falls, returns, hovers or sticks in something (not while it lies on the ground), with a faint electric hum. Only what you see and hear; changes live.");
            FromLevel = Cfg.Synced(cfg, section, "Thrown lightning arcs from level", 4,
                "The item level from which a thrown Mjolnir shows the lightning arcs (4 = only a fully upgraded hammer, 1 = always).", new AcceptableValueRange<int>(1, 4));
        }
        /// <summary>
        /// Build only ever lowers light intensity and range and the hum's volume and distances, and
        /// raises the hum's fade-in to at least this value.
        /// </summary>
        private const float LightIntensity = 1.2f;
        private const float LightRange = 3f;
        private const float LightMovement = 0.05f;
        private const float HumVolume = 0.3f;
        private const float HumFadeIn = 0.3f;
        private const float HumMinDistance = 2f;
        private const float HumMaxDistance = 20f;
        /// <summary>Multiplier on the sparks' emission rate.</summary>
        private const float RateScale = 1.5f;
        /// <summary>
        /// Together with s_built, this allows one build attempt per run; a failure stays cached as
        /// null.
        /// </summary>
        private static GameObject s_template;
        private static bool s_built;

        /// <summary>An inactive copy of the arcs under <paramref name="parent"/>, with its particle systems; null if the arcs can't be built.</summary>
        public static GameObject Attach(GameObject parent, float headRadius, out ParticleSystem[] systems)
        {
            // systems stays null whenever null is returned.
            systems = null;
            // Template caches its first result, so only the first call's headRadius shapes the
            // template.
            GameObject template = Template(headRadius);
            if (!template || !parent)
            {
                return null;
            }
            // The copy is parented to the given object and its local transform is reset, so it
            // sits at the parent's origin with the parent's scale.
            GameObject arcs = UnityEngine.Object.Instantiate(template, parent.transform);
            arcs.name = Child;
            arcs.transform.localPosition = Vector3.zero;
            arcs.transform.localRotation = Quaternion.identity;
            arcs.transform.localScale = Vector3.one;
            // Left inactive so the caller decides when the arcs start; systems includes them even
            // while inactive.
            arcs.SetActive(false);
            systems = arcs.GetComponentsInChildren<ParticleSystem>(true);
            return arcs;
        }

        /// <summary>An inactive, unregistered spark effect for <paramref name="radius"/>, with or without the hum and without the light, cached by name; null if the game's bolt can't be shaped.</summary>
        public static GameObject Sparks(float radius, bool hum)
        {
            // The key rounds the radius to centimetres: 0.254 becomes 25, giving
            // "OLY_ThorSparks_25". Radii that round alike share the object built for the first of
            // them.
            string prefabName = "OLY_ThorSparks_" + Mathf.RoundToInt(radius * 100f) + (hum ? "_hum" : "");
            // Failures are cached as null too and are not retried.
            if (s_sparks.TryGetValue(prefabName, out GameObject hit))
            {
                return hit;
            }
            GameObject found = null;
            try
            {
                // Build adds Margin back, so the spread matches the given radius: 0.3 becomes 0.24
                // here and (0.24+0.06)/1 = 0.3 in Build. The floor is 0.05, and LightIntensity
                // (1.2) is passed as the size boost.
                found = Build(prefabName, Mathf.Max(LightMovement, radius - Margin), false, hum, LightIntensity, false);
                if (found)
                {
                    // It is not registered with PrefabManager, so it is kept inactive and marked
                    // to survive scene loads.
                    found.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(found);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(prefabName + ": building it from " + Base + " failed: " + ex);
            }
            s_sparks[prefabName] = found;
            return found;
        }

        /// <summary>The built prefab, or null if the game's bolt can't be shaped (then the hammer simply shows no arcs).</summary>
        private static GameObject Template(float headRadius)
        {
            if (s_built)
            {
                return s_template;
            }
            // The flag is set before building, so a failed build is not tried again.
            s_built = true;
            // A prefab already registered under this name is reused instead of being built again.
            GameObject built = PrefabManager.Instance.GetPrefab(Prefab);
            if (built)
            {
                return s_template = built;
            }
            try
            {
                // The template keeps both the light and the hum, uses SizeBoost, and is
                // registered.
                s_template = Build(Prefab, headRadius, true, true, SizeBoost);
            }
            catch (Exception ex)
            {
                Logger.LogError(Prefab + ": building it from " + Base + " failed: " + ex);
                s_template = null;
            }
            return s_template;
        }

        /// <summary>Copies the named parts of fx_Lightning into a looping effect scaled to the head, with dimmed light and a quiet hum; registered and active when <paramref name="register"/> is set; null if nothing usable is left.</summary>
        private static GameObject Build(string prefabName, float headRadius, bool keepLight, bool keepHum, float sizeBoost, bool register = true)
        {
            GameObject source = PrefabManager.Cache.GetPrefab<GameObject>(Base);
            if (!source)
            {
                Logger.LogWarning(Base + " not found; the thrown Mjolnir shows no lightning arcs");
                return null;
            }
            // The new root stays inactive while the copies are placed under it, so their
            // components do not wake during editing.
            GameObject go = new GameObject(prefabName) { layer = source.layer };
            go.SetActive(false);
            int parts = 0;
            // Parts removed by the flags are skipped quietly, and missing ones with a warning;
            // parts counts only the copies actually made.
            foreach (string name in Parts)
            {
                if (!keepLight && name.StartsWith("Point light", StringComparison.Ordinal))
                {
                    continue;
                }
                if (!keepHum && name == "sfx")
                {
                    continue;
                }
                Transform t = source.transform.Find(name);
                if (!t)
                {
                    Logger.LogWarning(Base + " has no " + name + "; the arcs go without it");
                    continue;
                }
                UnityEngine.Object.Instantiate(t.gameObject, go.transform).name = name;
                parts++;
            }
            // A head radius of 0.3 gives radius 0.36 and a size factor of 0.576. A radius of 0.05
            // gives 0.11, whose size factor of 0.176 is raised to 0.3. A radius over 0.94 caps
            // both at 1.
            float radius = Mathf.Clamp((headRadius + Margin) / BaseRadius, 0.1f, 1f);
            float radiusBoost = Mathf.Clamp(radius * sizeBoost, 0.3f, 1f);
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Haze is hidden.
                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer && StormWind.IsHaze(renderer))
                {
                    ParticleSystem.EmissionModule haze = ps.emission;
                    haze.enabled = false;
                    renderer.enabled = false;
                    continue;
                }
                ParticleSystem.MainModule main = ps.main;
                // Looping and play on awake keep the sparks running for as long as the object is
                // active.
                main.loop = true;
                main.playOnAwake = true;
                // Particle size takes the boosted factor, while speed and emitter radius take the
                // plain one.
                main.startSizeMultiplier *= radiusBoost;
                main.startSpeedMultiplier *= radius;
                ParticleSystem.ShapeModule shape = ps.shape;
                if (shape.enabled)
                {
                    shape.radius *= radius;
                }
                ParticleSystem.EmissionModule em = ps.emission;
                em.rateOverTimeMultiplier *= RateScale;
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                l.intensity = Mathf.Min(l.intensity, LightIntensity);
                l.range = Mathf.Min(l.range, LightRange);
                // Shadows are turned off on each copied light.
                l.shadows = LightShadows.None;
            }
            foreach (LightFlicker flicker in go.GetComponentsInChildren<LightFlicker>(true))
            {
                // Caps how far each flickering light moves.
                flicker.m_movement = Mathf.Min(flicker.m_movement, LightMovement);
            }
            foreach (ZSFX zsfx in go.GetComponentsInChildren<ZSFX>(true))
            {
                zsfx.m_minVol = Mathf.Min(zsfx.m_minVol, HumVolume);
                zsfx.m_maxVol = Mathf.Min(zsfx.m_maxVol, HumVolume);
                zsfx.m_fadeInDuration = Mathf.Max(zsfx.m_fadeInDuration, HumFadeIn);
                AudioSource src = zsfx.GetComponent<AudioSource>();
                if (src)
                {
                    // The source loops and does not start on its own when it wakes.
                    src.loop = true;
                    src.playOnAwake = false;
                    src.minDistance = Mathf.Min(src.minDistance, HumMinDistance);
                    src.maxDistance = Mathf.Min(src.maxDistance, HumMaxDistance);
                }
            }
            // Removing the networking components leaves the copies as plain local objects under
            // their parent.
            foreach (ZSyncTransform sync in go.GetComponentsInChildren<ZSyncTransform>(true))
            {
                UnityEngine.Object.DestroyImmediate(sync);
            }
            foreach (ZNetView net in go.GetComponentsInChildren<ZNetView>(true))
            {
                UnityEngine.Object.DestroyImmediate(net);
            }
            // The arcs live as long as their parent.
            foreach (TimedDestruction td in go.GetComponentsInChildren<TimedDestruction>(true))
            {
                UnityEngine.Object.DestroyImmediate(td);
            }
            // The check runs after stripping; a build with no copied parts is dropped as well.
            string unsafeKind = Effects.Unsafe(go);
            if (unsafeKind != null || parts == 0)
            {
                Logger.LogError(prefabName + ": " + (unsafeKind != null ? "still contains " + unsafeKind : "nothing usable in " + Base) + "; dropped");
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }
            // An unregistered build is returned inactive for Sparks to cache.
            if (!register)
            {
                return go;
            }
            PrefabManager.Instance.AddPrefab(go);
            // Only the registered template is activated.
            go.SetActive(true);
            Logger.LogDebug(prefabName + ": " + parts + " parts of " + Base + ", sparks within " + (headRadius + Margin).ToString("0.00") + " m of the head centre");
            return go;
        }

    }
}
