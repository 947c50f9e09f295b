/*
 * Runs a half-second emission fade on a quiver mesh after a shot. Start adds the component and
 * sorts the emissive materials into band and strap groups using the names list. Each Update sets
 * per-material property blocks that scale from zero up to each material's own emission, and at
 * StrapEnd it clears the blocks and removes itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // What the release does to the runes: their glow comes back after the shot, the band
    // first and the strap later and slower; then the renderer's own materials take over again.
    internal class QuiverWake : MonoBehaviour
    {
        internal const float BandEnd = 0.2f;
        internal const float StrapStart = 0.15f;
        internal const float StrapEnd = 0.5f;
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        private readonly List<int> m_band = new List<int>(), m_strap = new List<int>();
        private MeshRenderer m_renderer;
        private Color[] m_full;
        private MaterialPropertyBlock m_block;
        private float m_t;

        /// <summary>
        /// names[i] pairs with material i. Materials without emission, with black emission, or with
        /// other names are left alone, and if none qualify the component is removed at once.
        /// </summary>
        internal static void Start(MeshRenderer r, List<string> names)
        {
            if (!r || names == null) return;
            var w = r.gameObject.AddComponent<QuiverWake>();
            w.m_renderer = r;
            var mats = r.sharedMaterials;
            w.m_full = new Color[mats.Length];
            for (var i = 0; i < names.Count && i < mats.Length; i++)
            {
                if (!mats[i] || !mats[i].HasProperty(EmissionColor)) continue;
                w.m_full[i] = mats[i].GetColor(EmissionColor);
                if (w.m_full[i].maxColorComponent <= 0f) continue;
                if (names[i].StartsWith("OLY_RQ_RuneBand")) w.m_band.Add(i);
                else if (names[i].StartsWith("OLY_RQ_RuneStrap")) w.m_strap.Add(i);
            }

            if (w.m_band.Count == 0 && w.m_strap.Count == 0)
            {
                Destroy(w);
                return;
            }

            w.m_block = new MaterialPropertyBlock();
            // At m_t 0 both factors are 0, so the runes go dark at once rather than on the next
            // Update.
            w.Apply();
        }

        private void Update()
        {
            m_t += Time.deltaTime;
            if (m_t >= StrapEnd)
            {
                // Null blocks hand control back to the materials' own emission.
                if (m_renderer) foreach (var i in Both()) m_renderer.SetPropertyBlock(null, i);
                Destroy(this);
                return;
            }

            Apply();
        }

        private System.Collections.Generic.IEnumerable<int> Both()
        {
            foreach (var i in m_band) yield return i;
            foreach (var i in m_strap) yield return i;
        }

        private void Apply()
        {
            if (!m_renderer) return;
            // E.g. at m_t 0.1 the band is at Ease(0.5) = 0.5, while the strap, at (0.1 - 0.15) /
            // 0.35 below 0, is still 0.
            var band = Ease(m_t / BandEnd);
            // the strap starts later and takes longer, so the band reads first
            var strap = Ease((m_t - StrapStart) / (StrapEnd - StrapStart));
            foreach (var i in m_band) Set(i, band);
            foreach (var i in m_strap) Set(i, strap);
        }

        private void Set(int index, float k)
        {
            m_block.Clear();
            m_block.SetColor(EmissionColor, m_full[index] * k);
            m_renderer.SetPropertyBlock(m_block, index);
        }

        /// <summary>
        /// Smoothstep: 0 at 0, 0.5 at 0.5, 1 at 1, and flat at both ends; inputs are clamped first.
        /// </summary>
        private static float Ease(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }
    }
}
