/*
 * Gives Mjolnir the Wisplight's mist clearing. Ball finds the Wisplight prefab, BuildHeld and
 * BuildThrown copy its force field and light onto the hammer beside a small repel field, and Hook
 * attaches an OlyMjolnirWisp that owns those pieces. Each OlyMjolnirWisp sits in a shared live
 * list while enabled, and any change to the bound settings refreshes all of them. Refresh turns
 * the copied field on only when the unlock applies at the hammer's level, and sizes the field and
 * light from RadiusAt, RangeAt and IntensityAt. Those functions scale from vanilla values that the
 * builders read into statics, so a build must run before sizes match the game's.
 */
using System;
using Logger = Jotunn.Logger;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>Mjolnir's mist clearing: a copy of the vanilla Wisplight's force field and
    /// light on the held or thrown hammer, switched and sized by the Mist clearing unlock.</summary>
    internal static class MjolnirWisp
    {
        /// <summary>
        /// LightName and HookName are looked up to destroy an earlier light or updater before a
        /// rebuild; RepelName and FieldName only label the new objects.
        /// </summary>
        public const string RepelName = "OLY_MistRepel";
        public const string FieldName = "OLY_WispField";
        public const string LightName = "OLY_Glow";
        public const string HookName = "OLY_wisp";

        /// <summary>
        /// BallPrefab is the asset name Ball tries first; BallField and BallLight are child paths
        /// inside the ball that CopyChild copies.
        /// </summary>
        private const string BallPrefab = "demister_ball";
        private const string BallField = "effects/Particle System Force Field";
        private const string BallLight = "effects/Point light";

        internal const float TrailPerTick = 1f;

        // The repel's radius is taken from the placed repel's own force field when it has one.
        private static float s_repelRadius = 5f;
        /// <summary>
        /// Fallbacks until Light reads a real Wisplight light. The intensity is taken only when a
        /// ball was found. VanillaRadius likewise stays 15 until Field reads a copied force field
        /// whose range is over 1.
        /// </summary>
        private static float s_vanillaRange = 10f;
        private static float s_vanillaIntensity = 1.5f;
        internal static float VanillaRadius { get; private set; } = 15f;

        internal static Unlock MistClearing;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<float> Level4Scale;
        internal static ConfigEntry<float> Brightness;
        /// <summary>
        /// Limits Warn to one log line per session, whichever message comes first.
        /// </summary>
        private static bool s_warned;

        /// <summary>
        /// Binds the unlock and three settings under section s, then subscribes one handler to all
        /// five entries. Toggling, relevelling, resizing or changing brightness therefore updates
        /// every live hammer at once, with no rebuild.
        /// </summary>
        public static void BindConfig(ConfigFile cfg, string s)
        {
            MistClearing = Unlock.Bind(cfg, s, "Mist clearing", 3,
                "Level unlock: the held or thrown hammer clears the Mistlands mist around it like a Wisplight "
                + "(the game's own mist clearing, so every player on 1.1.1 sees it, and it works next to a real "
                + "Wisplight: the bigger area wins). As with a Wisplight, creatures in the mist can see you. Off, "
                + "or below its level, only the small mist-free space every weapon has stays.");
            Radius = Cfg.Synced(cfg, s, "Mist clearing radius", 15f,
                "Radius in metres of the mist-free area from the unlock level (15 = the vanilla Wisplight's).",
                new AcceptableValueRange<float>(5f, 40f));
            Level4Scale = Cfg.Synced(cfg, s, "Mist clearing radius at level 4", 1.25f,
                "At level 4 the mist-free area is this many times bigger (1.25 = 18.75 m with the default radius).",
                new AcceptableValueRange<float>(1f, 2f));
            Brightness = Cfg.Local(cfg, s, "Wisp light", 1.5f,
                "Brightness of the hammer's wisp light (the Wisplight's soft blue light at its head; 1.5 = the "
                + "Wisplight's own). It reaches further from the mist-clearing level, always staying inside the "
                + "mist-free area. 0 = off. Changes live.",
                new AcceptableValueRange<float>(0f, 3f));
            // An old "Glow light" value carries over, scaled to this entry's range.
            if (Cfg.Renamed(cfg, Brightness, s, "Glow light", 0.5f) && Brightness.Value > 0f)
            {
                // Example: an old 0.5 becomes 1.5, the new default; 1.2 would give 3.6 and is
                // capped at the range's 3.
                Brightness.Value = Mathf.Min(3f, Brightness.Value * 3f);
            }
            EventHandler on = (_, __) =>
            {
                RefreshAll();
            };
            MistClearing.On.SettingChanged += on;
            MistClearing.Level.SettingChanged += on;
            Radius.SettingChanged += on;
            Level4Scale.SettingChanged += on;
            Brightness.SettingChanged += on;
        }

        internal static bool ClearsAt(int q)
        {
            // False until BindConfig has run, so a hammer refreshed before that never clears mist.
            return MistClearing != null && MistClearing.At(q);
        }

        internal static float RadiusAt(int q)
        {
            // The configured radius, multiplied by the level 4 factor at clamped level 4 or more:
            // 15 × 1.25 = 18.75 m by default. Before binding it uses VanillaRadius and 1.25, and
            // it never returns less than 1 m.
            float radius = Radius != null ? Radius.Value : VanillaRadius;
            if (Quality.Clamp(q) >= 4)
            {
                radius *= Level4Scale != null ? Level4Scale.Value : 1.25f;
            }
            return Mathf.Max(1f, radius);
        }

        internal static float RangeAt(int q, bool clearing)
        {
            if (clearing)
            {
                // While clearing, the light reaches the same share of the mist-free radius as the
                // vanilla light does of the vanilla field, clamped to 0.3–0.7. With the defaults,
                // 10 / 15 ≈ 0.667, so 15 m gives 10 m and 18.75 m gives 12.5 m.
                float scale = Mathf.Clamp(s_vanillaRange / Mathf.Max(1f, VanillaRadius), 0.3f, 0.7f);
                return RadiusAt(q) * scale;
            }
            // Without clearing, the range is 2.5 m at level 1 and grows 0.25 m a level, capped at
            // 65% of the repel. With the 5 m repel, level 4's 3.25 m meets the cap exactly.
            return Mathf.Min(2.25f + 0.25f * Quality.Clamp(q), s_repelRadius * 0.65f);
        }

        internal static float IntensityAt(int q, bool clearing)
        {
            float def = Brightness != null ? (float)Brightness.DefaultValue : 1.5f;
            // Brightness is read relative to its default, so the default always reproduces the
            // vanilla intensity: 1.5 × 1.5 / 1.5 = 1.5, and a setting of 3 doubles it. The 0.01
            // floor only guards the division.
            float full = (Brightness != null ? Brightness.Value : def) * s_vanillaIntensity / Mathf.Max(0.01f, def);
            q = Quality.Clamp(q);
            // Clearing at level 4 adds 15% (1.725 by default). Without clearing the light runs at
            // a third (0.5). A brightness of 0 gives 0, which Light and Refresh treat as off.
            float scale = clearing ? (q >= 4 ? 1.15f : 1f) : 1f / 3f;
            return Mathf.Max(0f, full * scale);
        }

        /// <summary>The Wisplight ball: custom asset first, the live vanilla item otherwise.</summary>
        private static GameObject Ball()
        {
            // Tries the cached asset first; otherwise it walks from the live Demister item through
            // its equip status effect to the ball. Any missing link, including ObjectDB not yet
            // existing, yields null.
            GameObject ball = PrefabManager.Cache.GetPrefab<GameObject>(BallPrefab);
            if (ball)
            {
                return ball;
            }

            GameObject demister = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Demister") : null;
            ItemDrop drop = demister ? demister.GetComponent<ItemDrop>() : null;
            SE_Demister se = drop ? drop.m_itemData.m_shared.m_equipStatusEffect as SE_Demister : null;
            return se ? se.m_ballPrefab : null;
        }

        /// <summary>Gives the held hammer its repel, its mist clearing field (under
        /// attach/equiped) and its light, headZ along the attach forward.</summary>
        public static void BuildHeld(Transform attach, Transform repel, float headZ)
        {
            // A missing attach point builds nothing, not even an updater.
            if (!attach)
            {
                return;
            }

            Vector3 local = new Vector3(0f, 0f, headZ);

            Transform oldLight = attach.Find(LightName);
            if (oldLight)
            {
                // Destroyed immediately rather than at frame end, so the new light is the only
                // child with this name.
                UnityEngine.Object.DestroyImmediate(oldLight.gameObject);
            }

            GameObject ball = Ball();
            // A missing ball only warns: Field returns null for it and Light makes a plain light,
            // so the hammer still gets its repel and a light.
            if (!ball)
            {
                Warn("the vanilla Wisplight ball was not found; Mjolnir gets a plain light and no mist clearing");
            }

            repel = Repel(attach, repel, local);

            Transform @eq = attach.Find("equiped");
            if (!@eq)
            {
                Warn("no attach/equiped on Mjolnir; its mist clearing is off");
            }

            // The field lives under attach/equiped, so the head position given in attach space is
            // carried through world space into equiped's local space. Without equiped there is no
            // field, and the updater drives only the light.
            GameObject field = @eq ? Field(ball, @eq,
                @eq.InverseTransformPoint(attach.TransformPoint(local))) : null;
            Light light = Light(ball, attach, local);
            // Only the held hammer gets the particle intensity scaler.
            Hook(attach, field, light, false, true);
            Logger.LogDebug($"Mjolnir wisp: repel {s_repelRadius:0.#} m, clearing {VanillaRadius:0.#} m (vanilla), "
                + $"light {s_vanillaRange:0.#} m / {s_vanillaIntensity:0.##} (vanilla)");
        }

        /// <summary>The thrown hammer: a repel, the Wisplight's copied field and light at its head.</summary>
        public static OlyMjolnirWisp BuildThrown(Transform root, Vector3 head)
        {
            // Unlike BuildHeld, this puts every piece directly under root at head, removes nothing
            // but an earlier updater, and returns the new updater.
            if (!root)
            {
                return null;
            }

            GameObject ball = Ball();
            Repel(root, null, head);
            GameObject field = Field(ball, root, head);
            Light light = Light(ball, root, head);
            return Hook(root, field, light, true, false);
        }

        /// <summary>The given repel moved under parent, or a new sphere force field of
        /// s_repelRadius; either way placed at local.</summary>
        private static Transform Repel(Transform parent, Transform repel, Vector3 local)
        {
            // An existing repel is reparented, keeping its local values, then reset to the head. A
            // new one gets a sphere field out to s_repelRadius with a small negative gravity.
            if (repel)
            {
                repel.SetParent(parent, false);
                repel.name = RepelName;
            }
            else
            {
                GameObject fresh = new GameObject(RepelName) { layer = 8 };
                fresh.transform.SetParent(parent, false);
                ParticleSystemForceField bubble = fresh.AddComponent<ParticleSystemForceField>();
                bubble.shape = ParticleSystemForceFieldShape.Sphere;
                bubble.startRange = 0f;
                bubble.endRange = s_repelRadius;
                bubble.gravity = new ParticleSystem.MinMaxCurve(-0.08f);
                bubble.rotationAttraction = new ParticleSystem.MinMaxCurve(1f);
                repel = fresh.transform;
            }

            repel.localPosition = local;
            repel.localRotation = Quaternion.identity;
            repel.localScale = Vector3.one;
            ParticleSystemForceField field = repel.GetComponent<ParticleSystemForceField>();
            // Whichever field ends up here sets s_repelRadius, so a reused repel's range becomes
            // the cap that RangeAt uses for the non-clearing light.
            if (field && field.endRange > 0f)
            {
                s_repelRadius = field.endRange;
            }
            return repel;
        }

        /// <summary>The Wisplight's force field copy with its Demister, inactive until Refresh.</summary>
        private static GameObject Field(GameObject ball, Transform parent, Vector3 local)
        {
            if (!ball)
            {
                return null;
            }

            GameObject field = WeaponVisuals.CopyChild(ball, BallField, parent);
            if (!field)
            {
                return null;
            }
            // A copy that lacks either the force field or the Demister is destroyed, and the
            // hammer is left without clearing.
            if (!field.GetComponent<ParticleSystemForceField>() || !field.GetComponent<Demister>())
            {
                UnityEngine.Object.DestroyImmediate(field);
                Warn("the Wisplight's force field has no Demister; Mjolnir's mist clearing is off");
                return null;
            }

            // Left inactive, so no mist clears until Refresh finds that the unlock applies at the
            // hammer's level.
            field.SetActive(false);
            field.name = FieldName;
            field.transform.localPosition = local;
            field.transform.localRotation = Quaternion.identity;
            field.transform.localScale = Vector3.one;
            // The copy's range becomes VanillaRadius, the basis of RangeAt's clearing ratio;
            // ranges of 1 or less are ignored.
            float range = field.GetComponent<ParticleSystemForceField>().endRange;
            if (range > 1f)
            {
                VanillaRadius = range;
            }
            return field;
        }

        /// <summary>The copy's light (its range and intensity are kept for RangeAt and
        /// IntensityAt to scale from), or a plain one matching it where there is none.</summary>
        private static Light Light(GameObject ball, Transform parent, Vector3 local)
        {
            GameObject go = ball ? WeaponVisuals.CopyChild(ball, BallLight, parent) : null;
            Light light = go ? go.GetComponent<Light>() : null;
            // When the copied child has no Light, it is replaced with a point light in the
            // Wisplight's blue at s_vanillaRange.
            if (!light)
            {
                if (go)
                {
                    UnityEngine.Object.DestroyImmediate(go);
                }
                go = new GameObject(LightName);
                go.transform.SetParent(parent, false);
                light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(0.4824f, 0.803f, 1f);
                light.range = s_vanillaRange;
            }

            // LightLod components and child objects are removed; other components, such as a
            // LightFlicker that Refresh drives, stay.
            foreach (LightLod lod in go.GetComponents<LightLod>())
            {
                UnityEngine.Object.DestroyImmediate(lod);
            }
            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            }

            go.name = LightName;
            go.transform.localPosition = local;
            go.transform.localRotation = Quaternion.identity;
            // The built light's range and, from a real ball, its intensity become the baselines
            // that RangeAt and IntensityAt scale from.
            if (light.range > 1f)
            {
                s_vanillaRange = light.range;
            }

            if (ball && light.intensity > 0.05f)
            {
                s_vanillaIntensity = light.intensity;
            }
            // Starts with shadows off at level 1 and non-clearing values, until Refresh applies
            // the real level.
            light.shadows = LightShadows.None;
            light.range = RangeAt(1, false);
            light.intensity = IntensityAt(1, false);
            light.enabled = light.intensity > 0f;
            return light;
        }

        /// <summary>The per-parent updater and its targets; the particle scaler only where asked.</summary>
        private static OlyMjolnirWisp Hook(Transform parent, GameObject field, Light light,
            bool thrown, bool scaler)
        {
            // An older updater on this parent is destroyed first, so each parent keeps one, and
            // its OnDisable removes it from the live list.
            Transform old = parent.Find(HookName);
            if (old)
            {
                UnityEngine.Object.DestroyImmediate(old.gameObject);
            }
            GameObject hook = new GameObject(HookName);
            hook.transform.SetParent(parent, false);
            if (scaler)
            {
                ParticleIntensityScaler clone = hook.AddComponent<ParticleIntensityScaler>();
                clone.affectStartColor = false;
                clone.affectColorOverLifetime = false;
            }
            OlyMjolnirWisp brain = hook.AddComponent<OlyMjolnirWisp>();
            brain.m_field = field;
            brain.m_light = light;
            brain.m_thrown = thrown;
            return brain;
        }

        private static void Warn(string what)
        {
            if (s_warned)
            {
                return;
            }
            s_warned = true;
            Logger.LogWarning($"Mjolnir: {what}");
        }

        internal static void Add(OlyMjolnirWisp w)
        {
            // Each updater is listed once, however often it is enabled.
            if (w && !s_live.Contains(w))
            {
                s_live.Add(w);
            }
        }

        internal static void Remove(OlyMjolnirWisp w)
        {
            s_live.Remove(w);
        }

        private static void RefreshAll()
        {
            // Destroyed updaters compare as null in Unity and are dropped before the loop.
            s_live.RemoveAll(w => !w);
            foreach (OlyMjolnirWisp w in s_live)
            {
                w.Refresh();
            }
        }

        /// <summary>
        /// Updaters that are currently enabled, added by their OnEnable and removed by their
        /// OnDisable.
        /// </summary>
        private static readonly List<OlyMjolnirWisp> s_live = new List<OlyMjolnirWisp>();
    }

    /// <summary>
    /// Per-hammer updater: holds the copied field and light plus the hammer's level, and applies
    /// the current settings to them.
    /// </summary>
    public class OlyMjolnirWisp : MonoBehaviour
    {
        public GameObject m_field;
        public Light m_light;
        public bool m_thrown;

        private ParticleSystemForceField m_ff;
        private Demister m_demister;
        private static bool s_warned;
        private static bool s_trailFailed;
        /// <summary>
        /// Reflection handles to private fields of LightFlicker and Demister; the Demister handle
        /// is created on first use in LimitTrail.
        /// </summary>
        private static readonly AccessTools.FieldRef<LightFlicker, float> FlickerBase =
            AccessTools.FieldRefAccess<LightFlicker, float>("m_baseIntensity");
        private static AccessTools.FieldRef<Demister, Vector3> s_demisterLast;

        /// <summary>
        /// Level 1 until Apply sets the hammer's real level.
        /// </summary>
        private int m_quality = 1;

        public void Apply(int quality)
        {
            m_quality = Quality.Clamp(quality);
            Refresh();
        }

        private void OnEnable()
        {
            MjolnirWisp.Add(this);
        }

        private void OnDisable()
        {
            MjolnirWisp.Remove(this);
        }

        private void Start()
        {
            Refresh();
        }

        /// <summary>Applies the Mist clearing unlock and radius to the field, and the matching
        /// range and brightness to the light (through its LightFlicker when it has one).</summary>
        public void Refresh()
        {
            try
            {
                // Clearing needs both a field and the unlock at this level.
                bool clearing = m_field && MjolnirWisp.ClearsAt(m_quality);
                if (m_field)
                {
                    if (!m_ff)
                    {
                        m_ff = m_field.GetComponent<ParticleSystemForceField>();
                    }
                    // SetActive is called only when the state actually changes.
                    if (m_field.activeSelf != clearing)
                    {
                        m_field.SetActive(clearing);
                    }
                    if (m_ff)
                    {
                        m_ff.endRange = MjolnirWisp.RadiusAt(m_quality);
                    }
                    // If a parent is inactive the field clears nothing, so the light takes its
                    // small, dimmer non-clearing values.
                    clearing = clearing && m_field.activeInHierarchy;
                }

                if (!m_light)
                {
                    return;
                }
                float intensity = MjolnirWisp.IntensityAt(m_quality, clearing);
                m_light.range = MjolnirWisp.RangeAt(m_quality, clearing);
                m_light.enabled = intensity > 0f;
                bool flicker = false;
                // With a LightFlicker, the intensity is written into its base value by reflection.
                // It is left to the flicker only when the flicker is active and enabled and not
                // listed in LightFlicker.Instances; otherwise it is set on the light directly.
                if (m_light.TryGetComponent<LightFlicker>(out LightFlicker lf))
                {
                    FlickerBase(lf) = intensity;
                    flicker = lf.isActiveAndEnabled && !LightFlicker.Instances.Contains(lf);
                }
                if (!flicker)
                {
                    m_light.intensity = intensity;
                }
            }
            catch (Exception e)
            {
                // Failures are logged once for all updaters, and the rest of that refresh is
                // skipped.
                if (s_warned)
                {
                    return;
                }
                s_warned = true;
                Jotunn.Logger.LogWarning($"Mjolnir wisp failed: {e.Message}");
            }
        }

        /// <summary>Keeps the field's Demister update point at most a metre behind the field,
        /// so the clearing keeps up with a fast-moving hammer.</summary>
        public void LimitTrail()
        {
            // Does nothing when the field is off, or after an earlier failure has turned trail
            // limiting off for every hammer.
            if (s_trailFailed || !m_field || !m_field.activeInHierarchy)
            {
                return;
            }
            try
            {
                s_demisterLast ??= AccessTools.FieldRefAccess<Demister, Vector3>("m_lastUpdatePosition");
                if (!m_demister)
                {
                    m_demister = m_field.GetComponent<Demister>();
                }
                if (!m_demister)
                {
                    return;
                }
                Vector3 pos = m_demister.transform.position;
                // Example: if the stored point is 4 m behind along x, it is moved to 1 m behind
                // along the same line, so it is never more than a metre from the field.
                Vector3 tail = pos - s_demisterLast(m_demister);
                const float trail = 1f;
                if (tail.sqrMagnitude > trail * trail)
                {
                    s_demisterLast(m_demister) = pos - tail.normalized * trail;
                }
            }
            catch (Exception e)
            {
                // Any failure, such as the private field not being found, turns trail limiting off
                // for every hammer for the rest of the session.
                s_trailFailed = true;
                Jotunn.Logger.LogWarning($"Mjolnir wisp trail limit off: {e.Message}");
            }
        }
    }
}
