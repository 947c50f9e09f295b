/*
 * On its first Update each rune glow finds its wearer's network view, takes its renderers and asks
 * RageGlowMaps for the item's maps. Every frame Drive turns the wearer's decoded rage meter into a
 * target brightness. It swaps the emission map only when the meter's level changes and writes an
 * ember emission colour to the instanced non-chain materials. Any exception stops it for good.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // The worn item's rune lights follow the wearer's rage meter (SE_OLY_RageSet): brightness grows
    // with the charge, flashes briefly when the bar fills, and pulses while the rage is active. The
    // emission map is picked by the meter's level.
    public class OlyRageGlow : MonoBehaviour
    {
        private static readonly Color Ember = new Color(1.0f, 0.36f, 0.08f, 1f);
        private static int s_emissionMap = -1;
        private static int s_emissionColor = -1;

        /// <summary>
        /// The item key passed to RageGlowMaps, both for the request and for each level lookup.
        /// </summary>
        public string m_item;
        private readonly List<Material> m_instanced = new List<Material>();
        private readonly List<Material> m_copies = new List<Material>();
        /// <summary>
        /// -1 means no map has been applied yet, so the first non-zero level loads one.
        /// </summary>
        private int m_mapLevel = -1;
        /// <summary>
        /// The last meter value seen; -1 keeps the very first reading from counting as reaching a
        /// full bar.
        /// </summary>
        private int m_lastBar5 = -1;
        private float m_shown = -1f;
        private float m_flashUntil;
        private bool m_started;
        private bool m_dead;
        private ZNetView m_nview;
        private Renderer[] m_renderers;

        private void Update()
        {
            if (m_dead) return;
            try
            {
                if (!m_started) Begin();
                if (m_dead) return;
                Drive();
            }
            catch (Exception e)
            {
                m_dead = true;
                SE_OLY_RageSet.WarnOnce("the rune glow", e);
            }
        }

        private void Begin()
        {
            m_started = true;
            Player player = GetComponentInParent<Player>();
            m_nview = player ? player.GetComponent<ZNetView>() : null;
            if (!m_nview) { m_dead = true; return; }  // only a live wearer carries the effect
            OlyArmorLook own = GetComponent<OlyArmorLook>();
            m_renderers = own != null && own.m_renderers != null && own.m_renderers.Length > 0
                ? own.m_renderers : GetComponentsInChildren<Renderer>(true);
            RageGlowMaps.Request(m_item);
            if (s_emissionMap < 0)
            {
                s_emissionMap = Shader.PropertyToID("_EmissionMap");
                s_emissionColor = Shader.PropertyToID("_EmissionColor");
            }
        }

        private void Drive()
        {
            RageMeter.Decode(RageMeter.Read(m_nview), out int c, out bool active, out int level);
            float strength = RageSettings.GlowStrength != null ? RageSettings.GlowStrength.Value : 1f;
            // Reaching a full bar while the rage is not active flashes briefly.
            if (c >= 100 && m_lastBar5 >= 0 && m_lastBar5 < 100 && !active) m_flashUntil = Time.time + 0.3f;
            m_lastBar5 = c;
            // Examples: when not active, c = 50 gives 0.6 × 0.5 × 0.5 = 0.15 and a full bar gives
            // 0.6. When active, the target pulses between 0.9 and 1.1 once every 2/3 second. Level
            // 0 or a strength of 0 gives 0.
            float target = level <= 0 || strength <= 0f ? 0f
                : active ? 1f + 0.1f * Mathf.Sin(Time.time * Mathf.PI * 3f)
                : Time.time < m_flashUntil ? 1f
                : 0.6f * (c / 100f) * (c / 100f);
            if (target <= 0f)
            {
                // Black is written once when the glow goes out, and only if materials were ever
                // instanced.
                if (m_shown != 0f && m_instanced.Count > 0) SetColor(Color.black);
                m_shown = 0f;
                return;
            }
            if (level != m_mapLevel)
            {
                // While the map is not ready the level stays unapplied, so the lookup is tried
                // again next frame.
                if (!RageGlowMaps.TryGet(m_item, level, out Texture2D map)) return;  // building
                // The level is left unapplied here too, so the lookup repeats on every frame the
                // target is above zero.
                if (!map) { m_shown = 0f; return; }  // item has no rune lights -- nothing shown
                Instance();
                foreach (Material m in m_instanced) m.SetTexture(s_emissionMap, map);
                m_mapLevel = level;
                m_shown = -1f;  // force the first colour write
            }
            // Changes under 0.004 are not written, which spares most steady frames any colour
            // write.
            if (Mathf.Abs(target - m_shown) < 0.004f) return;
            m_shown = target;
            // At strength 1 a full, non-active bar writes Ember × 1.2.
            SetColor(Ember * (2f * strength * target));
        }

        private void SetColor(Color c)
        {
            // Scaling Ember also scales its alpha, so alpha is reset to 1.
            c.a = 1f;
            foreach (Material m in m_instanced) if (m) m.SetColor(s_emissionColor, c);
        }

        // Instances every non-chain material once and turns its emission on.
        private void Instance()
        {
            // Fills the list only once; every later map change reuses it.
            if (m_instanced.Count > 0 || m_renderers == null) return;
            foreach (Renderer r in m_renderers)
            {
                if (!r) continue;
                foreach (Material m in r.materials)
                {
                    m_copies.Add(m);
                    // Chain materials are left to OlyChainGlow.
                    if (!m || OlyChainGlow.IsChain(m)) continue;
                    if (m.shader && m.shader.name == "Standard") m.EnableKeyword("_EMISSION");
                    m_instanced.Add(m);
                }
            }
        }

        private void OnDestroy()
        {
            // Destroys the per-renderer material copies made in Instance.
            foreach (Material m in m_copies) if (m) Destroy(m);
            m_copies.Clear();
            m_instanced.Clear();
        }
    }
}
