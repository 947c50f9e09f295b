/*
 * A component on the quality leaf that shows a level on the model. QualityLookPatch calls Apply
 * after the game sets the quality on the leaf's ParticleIntensityScaler. Apply stores the clamped
 * level, puts that level's materials on the renderers when looks are on, hides or shows the
 * renderers for m_showFrom, and scales the lights and particles from their stored base values by
 * the glow factor and particle scale. Reapply runs it again with the last level after a settings
 * change.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Shows an item's quality level on its model: the level's materials, the renderers' visibility and
    /// the glow of its lights and particles. <see cref="Apply"/> takes the level.
    /// </summary>
    public class OlyQualityLook : MonoBehaviour
    {
        /// <summary>
        /// Key into QualityLooks' material sets and particle scales.
        /// </summary>
        public string m_key;              // the QualityLooks key
        public Renderer[] m_renderers;
        /// <summary>
        /// The renderers are shown only from this level on - 0 means always.
        /// </summary>
        public int m_showFrom;
        public Light[] m_lights;
        /// <summary>
        /// Parallel to m_lights, holding each light's intensity as recorded; the loop stops at the
        /// shorter array.
        /// </summary>
        public float[] m_lightBase;
        public ParticleSystem[] m_systems;
        /// <summary>
        /// m_sizeBase and m_rateBase are parallel to m_systems in the same way.
        /// </summary>
        public float[] m_sizeBase;
        public float[] m_rateBase;

        /// <summary>
        /// Harmony access to the private base intensity of LightFlicker, because the flicker drives
        /// the light's intensity from that value.
        /// </summary>
        private static readonly AccessTools.FieldRef<LightFlicker, float> FlickerBase = AccessTools.FieldRefAccess<LightFlicker, float>("m_baseIntensity");
        private int m_quality;
        private bool m_scaled; // lights/particles were changed at this level - restore them on the way back to a non-upgraded level
        /// <summary>
        /// Static, so all instances share one warning.
        /// </summary>
        private static bool s_warned;
        private static bool s_warnedChildren;

        /// <summary>The quality last applied here.</summary>
        public int ShownQuality => m_quality;

        public void Apply(int quality)
        {
            try
            {
                int q = Quality.Clamp(quality);
                m_quality = q;
                if (transform.childCount > 0 && !s_warnedChildren)
                {
                    s_warnedChildren = true;
                    Jotunn.Logger.LogWarning("quality look '" + m_key + "': the OLY_quality leaf has children; they are dimmed by its scaler");
                }

                if (QualityLooks.Enabled)
                {
                    Material[] mats = QualityLooks.Get(m_key, q);
                    if (mats != null && m_renderers != null)
                    {
                        foreach (Renderer r in m_renderers) { QualityLooks.SetMaterials(r, mats, m_key); }
                    }
                }

                if (m_showFrom > 0 && m_renderers != null)
                {
                    // LookLevel gives 1 when looks are off; with m_showFrom 3 the renderers show
                    // at levels 3 and 4 only.
                    bool shown = QualityLooks.LookLevel(q) >= m_showFrom;
                    foreach (Renderer r in m_renderers) { if ((bool)r) { r.enabled = shown; } }
                }

                float k = QualityLooks.K(q);
                float ps = QualityLooks.ParticleScale(m_key, q);
                bool scale = !Mathf.Approximately(k, 1f) || !Mathf.Approximately(ps, 1f);
                // Skips when both factors are 1 and nothing was scaled; when they return to 1
                // after scaling, one pass writes base × 1 and then clears m_scaled.
                if (!scale && !m_scaled) { return; }
                m_scaled = scale;

                if (m_lights != null && m_lightBase != null)
                {
                    for (int i = 0; i < m_lights.Length && i < m_lightBase.Length; i++)
                    {
                        Light l = m_lights[i];
                        if (!l) { continue; }
                        LightFlicker flicker = l.GetComponent<LightFlicker>();
                        // Writing the flicker's base, not intensity, keeps the flicker from
                        // overwriting the new value.
                        if (flicker) { FlickerBase(flicker) = m_lightBase[i] * k; }
                        else { l.intensity = m_lightBase[i] * k; }
                    }
                }

                if (m_systems != null && m_sizeBase != null && m_rateBase != null)
                {
                    for (int i = 0; i < m_systems.Length && i < m_sizeBase.Length && i < m_rateBase.Length; i++)
                    {
                        ParticleSystem p = m_systems[i];
                        if (!p) { continue; }
                        ParticleSystem.MainModule main = p.main;
                        main.startSizeMultiplier = m_sizeBase[i] * ps;
                        ParticleSystem.EmissionModule emission = p.emission;
                        emission.rateOverTimeMultiplier = m_rateBase[i] * ps;
                    }
                }
            }
            catch (Exception e)
            {
                if (s_warned) { return; }
                s_warned = true;
                Jotunn.Logger.LogWarning("quality look '" + m_key + "' failed: " + e.Message);
            }
        }

        public void Reapply()
        {
            // m_quality is 0 until Apply has run, so a look never applied is not touched.
            if (m_quality > 0) { Apply(m_quality); }
        }
    }

    /// <summary>
    /// Applies the quality look when the game sets the quality on the leaf's particle scaler.
    /// </summary>
    [HarmonyPatch(typeof(ParticleIntensityScaler), "SetQuality")]
    internal static class QualityLookPatch
    {
        private static void Postfix(ParticleIntensityScaler __instance, int quality)
        {
            // TryGetComponent finds the look only on the scaler's own GameObject.
            if (__instance && __instance.TryGetComponent(out OlyQualityLook look)) { look.Apply(quality); }
        }
    }
}
