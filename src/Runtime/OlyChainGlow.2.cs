/*
 * Lights the emission of the armor's chain materials to match the quality of the right-hand item
 * when that item's hash equals Blades, and keeps it black otherwise. The first Update runs Begin,
 * which finds the parent Player's VisEquipment, takes per-renderer material copies, keeps the
 * chain ones in m_chain and primes them with a white emission map and a black color. Later frames
 * pick a target from ByLevel and walk m_shown toward it, writing it to each chain material. A
 * missing setup or any exception sets m_dead, which stops all later work, and OnDestroy destroys
 * every copy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The chain line of the armor burns by the quality of the Blades of Chaos held in the right
    /// hand - dark without them. The chain materials are told apart by name, instanced per renderer
    /// and destroyed with the component.
    /// </summary>
    public class OlyChainGlow : MonoBehaviour
    {
        /// <summary>
        /// With the 2.6 factor in Update this moves a channel 6.5 units a second, so going from
        /// black to the top level's red of about 2.37 takes roughly 0.36 s.
        /// </summary>
        private const float FadeSeconds = 0.4f;
        /// <summary>
        /// Property ids are resolved once, by the first Begin of any instance; -1 marks them as not
        /// yet resolved.
        /// </summary>
        private static int s_emissionMap = -1;
        private static int s_emissionColor = -1;
        private static readonly int Blades = "OLY_BladesOfChaos".GetStableHashCode();
        private static readonly Color Dull = new Color(0.41f, 0.025f, 0.008f, 1f);
        private static readonly Color Ember = new Color(0.91f, 0.11f, 0.008f, 1f);
        /// <summary>
        /// Indexed by look level: levels 0 and 1 are both black, so only levels 2 to 4 glow.
        /// </summary>
        private static readonly Color[] ByLevel = { Color.black, Color.black, Dull * 1.4f,
            Ember * 1.5f, Ember * 2.6f };
        private readonly List<Material> m_chain = new List<Material>();
        /// <summary>
        /// Every material copy taken in Begin, chain or not, so that OnDestroy can destroy them
        /// all.
        /// </summary>
        private readonly List<Material> m_copies = new List<Material>();
        private Color m_shown = Color.black;
        private bool m_started;
        private bool m_dead;
        private VisEquipment m_vis;

        /// <summary>
        /// Matches by an ordinal, case-sensitive search for "_Chain" in the material name; a null
        /// or destroyed material is never a chain.
        /// </summary>
        internal static bool IsChain(Material m)
        {
            return m && m.name.IndexOf("_Chain", StringComparison.Ordinal) >= 0;
        }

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
                // When QualityLooks is off the level is 1, which ByLevel maps to black just like
                // level 0.
                int level = 0;
                if (m_vis && ThrowAcc.VisRightHash(m_vis) == Blades)
                {
                    level = QualityLooks.Enabled
                        ? QualityLooks.LookLevel(ThrowAcc.VisRightQuality(m_vis)) : 1;
                }
                // The clamp keeps an out-of-range look level from indexing past the table.
                Color target = ByLevel[Mathf.Clamp(level, 0, ByLevel.Length - 1)];
                if (target == m_shown)
                {
                    return;
                }
                // Every channel moves by the same step, so a channel with less distance to cover
                // arrives first; alpha stays pinned at 1.
                float step = Time.deltaTime / FadeSeconds * 2.6f;
                m_shown = new Color(
                    Mathf.MoveTowards(m_shown.r, target.r, step),
                    Mathf.MoveTowards(m_shown.g, target.g, step),
                    Mathf.MoveTowards(m_shown.b, target.b, step), 1f);
                foreach (Material m in m_chain)
                {
                    if (m)
                    {
                        m.SetColor(s_emissionColor, m_shown);
                    }
                }
            }
            catch (Exception ex)
            {
                // One failure turns the glow off for good rather than throwing again every frame.
                m_dead = true;
                SE_OLY_RageSet.WarnOnce("the chain glow", ex);
            }
        }

        private void Begin()
        {
            m_started = true;
            var player = GetComponentInParent<Player>();
            m_vis = player ? player.GetComponent<VisEquipment>() : null;
            if (!m_vis)
            {
                m_dead = true;
                return;
            }
            if (s_emissionMap < 0)
            {
                s_emissionMap = Shader.PropertyToID("_EmissionMap");
                s_emissionColor = Shader.PropertyToID("_EmissionColor");
            }
            OlyArmorLook look = GetComponent<OlyArmorLook>();
            Renderer[] rs = look && look.m_renderers != null && look.m_renderers.Length > 0
                ? look.m_renderers : GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in rs)
            {
                if (!r)
                {
                    continue;
                }
                // Renderer.materials hands back instanced copies for this renderer, so these edits
                // never reach the shared materials; each copy is recorded for destruction.
                foreach (Material m in r.materials)
                {
                    m_copies.Add(m);
                    if (!IsChain(m))
                    {
                        continue;
                    }
                    if (m.shader && m.shader.name == "Standard")
                    {
                        m.EnableKeyword("_EMISSION"); // so the burn can show
                    }
                    // A white map lets the emission color alone decide how bright the chain burns.
                    m.SetTexture(s_emissionMap, Texture2D.whiteTexture);
                    m.SetColor(s_emissionColor, Color.black); // dark until the blades are held
                    m_chain.Add(m);
                }
            }
            // With no chain material there is nothing to drive, so Update returns at once from now
            // on.
            if (m_chain.Count == 0)
            {
                m_dead = true;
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
            m_chain.Clear();
        }
    }

}
