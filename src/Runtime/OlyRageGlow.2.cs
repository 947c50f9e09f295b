using System;
using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The runes of the worn piece glow with the wielder's rage: they grow in as the bar loads,
    /// flash once when it fills, pulse through a combo, and stay dark with no rage level.
    /// </summary>
    public class OlyRageGlow : MonoBehaviour
    {
        public string m_item;
        private readonly List<Material> m_instanced = new List<Material>();
        private readonly List<Material> m_copies = new List<Material>();
        private int m_mapLevel = -1;
        private int m_lastBar5 = -1;
        private float m_shown = -1f;
        private bool m_started;
        private bool m_dead;
        private ZNetView m_nview;
        private Renderer[] m_renderers;
        private float m_flashUntil;

        // the ember the metal is lit with
        private static readonly Color Ember = new Color(1f, 0.36f, 0.08f, 1f);
        private static int s_emissionMap = -1;
        private static int s_emissionColor = -1;

        private void Update()
        {
            if (m_dead)
            {
                return;
            }
            try
            {
                if (!m_started)
                {
                    Begin();
                }
                if (m_dead)
                {
                    return;
                }
                Drive();
            }
            catch (Exception ex)
            {
                m_dead = true;
                SE_OLY_RageSet.WarnOnce("the rune glow", ex);
            }
        }

        private void Begin()
        {
            m_started = true;
            var player = GetComponentInParent<Player>();
            m_nview = player ? player.GetComponent<ZNetView>() : null;
            if (!m_nview)
            {
                m_dead = true;
                return;
            }
            OlyArmorLook look = GetComponent<OlyArmorLook>();
            m_renderers = look && look.m_renderers != null && look.m_renderers.Length > 0
                ? look.m_renderers : GetComponentsInChildren<Renderer>(true);
            RageGlowMaps.Request(m_item); // starts loading the item's glow maps
            if (s_emissionMap < 0)
            {
                s_emissionMap = Shader.PropertyToID("_EmissionMap");
                s_emissionColor = Shader.PropertyToID("_EmissionColor");
            }
        }

        private void Drive()
        {
            RageMeter.Decode(RageMeter.Read(m_nview), out int bar5, out bool combo, out int level);
            float strength = RageSettings.GlowStrength != null ? RageSettings.GlowStrength.Value : 1f;
            if (bar5 >= 100 && m_lastBar5 >= 0 && m_lastBar5 < 100 && !combo)
            {
                m_flashUntil = Time.time + 0.3f; // the bar just filled: one swell, then down
            }
            m_lastBar5 = bar5;
            float target;
            if (level <= 0 || strength <= 0f)
            {
                target = 0f; // no rage level, or the glow is switched off
            }
            else if (combo)
            {
                target = 1f + 0.1f * Mathf.Sin(9.424778f * Time.time); // 0.9-1.1, 1.5 cycles a second
            }
            else if (Time.time < m_flashUntil)
            {
                target = 1f; // the bar just filled
            }
            else
            {
                float f = bar5 / 100f;
                target = 0.6f * f * f; // squared, so the glow grows in late
            }
            if (target <= 0f)
            {
                if (m_shown != 0f && m_instanced.Count > 0)
                {
                    SetColor(Color.black);
                }
                m_shown = 0f;
                return;
            }
            if (level != m_mapLevel)
            {
                if (!RageGlowMaps.TryGet(m_item, level, out Texture2D maps))
                {
                    return; // the maps are not loaded yet - try the next frame
                }
                if (!maps)
                {
                    m_shown = 0f;
                    return; // no glow map for this level
                }
                Instance();
                foreach (Material m in m_instanced)
                {
                    m.SetTexture(s_emissionMap, maps);
                }
                m_mapLevel = level;
                m_shown = -1f; // the instances are fresh - the next value is always applied
            }
            if (Mathf.Abs(target - m_shown) < 0.004f)
            {
                return;
            }
            m_shown = target;
            SetColor(Ember * (2f * strength * target));
        }

        private void SetColor(Color c)
        {
            c.a = 1f;
            foreach (Material m in m_instanced)
            {
                if (m)
                {
                    m.SetColor(s_emissionColor, c);
                }
            }
        }

        private void Instance()
        {
            if (m_instanced.Count > 0 || m_renderers == null)
            {
                return;
            }
            foreach (Renderer r in m_renderers)
            {
                if (!r)
                {
                    continue;
                }
                // the chain materials have their own glow
                foreach (Material m in r.materials)
                {
                    m_copies.Add(m);
                    if (!m || OlyChainGlow.IsChain(m))
                    {
                        continue;
                    }
                    if (m.shader && m.shader.name == "Standard")
                    {
                        m.EnableKeyword("_EMISSION");
                    }
                    m_instanced.Add(m);
                }
            }
        }

        private void OnDestroy()
        {
            foreach (Material m in m_copies)
            {
                if (m)
                {
                    Destroy(m);
                }
            }
            m_copies.Clear();
            m_instanced.Clear();
        }
    }
}
