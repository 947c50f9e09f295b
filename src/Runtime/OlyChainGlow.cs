/*
 * On its first Update each chain glow finds its player's VisEquipment and collects the chain
 * materials of its renderers, with emission on and set to black. Each frame after that it fades
 * their emission colour toward a target chosen from the right-hand item's hash and look level. Any
 * exception, or finding no wearer or no chain material, stops it for good.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // Materials named *_Chain glow ember while the wearer holds the Blades of Chaos in the right
    // hand, brighter with the blades' look level.
    public class OlyChainGlow : MonoBehaviour
    {
        private static readonly int Blades = "OLY_BladesOfChaos".GetStableHashCode();
        private static readonly Color Dull = new Color(0.41f, 0.025f, 0.008f, 1f);
        private static readonly Color Ember = new Color(0.91f, 0.11f, 0.008f, 1f);
        /// <summary>
        /// Indexed by look level: 0 and 1 stay black, 2 is a dull ember, and 3 and 4 are brighter
        /// embers. Higher levels clamp to the last entry.
        /// </summary>
        private static readonly Color[] ByLevel = { Color.black, Color.black, Dull * 1.4f, Ember * 1.5f, Ember * 2.6f };
        private static int s_emissionMap = -1;
        private static int s_emissionColor = -1;

        internal static bool IsChain(Material m) => m && m.name.IndexOf("_Chain", StringComparison.Ordinal) >= 0;

        private const float FadeSeconds = 0.4f;
        private readonly List<Material> m_chain = new List<Material>();
        private readonly List<Material> m_copies = new List<Material>();
        private Color m_shown = Color.black;
        private bool m_started;
        private bool m_dead;
        private VisEquipment m_vis;

        private void Update()
        {
            if (m_dead) return;
            try
            {
                if (!m_started) Begin();
                if (m_dead) return;
                int level = 0;
                if (m_vis && ThrowAcc.VisRightHash(m_vis) == Blades)
                    level = QualityLooks.Enabled ? QualityLooks.LookLevel(ThrowAcc.VisRightQuality(m_vis)) : 1;
                Color target = ByLevel[Mathf.Clamp(level, 0, ByLevel.Length - 1)];
                // The exact comparison works because MoveTowards lands exactly on the target.
                if (target == m_shown) return;
                // Each channel moves 6.5 per second. Going from black to the level 4 red of 0.91 ×
                // 2.6 ≈ 2.37 takes about 0.36 seconds.
                float step = Time.deltaTime / FadeSeconds * 2.6f;
                m_shown = new Color(
                    Mathf.MoveTowards(m_shown.r, target.r, step),
                    Mathf.MoveTowards(m_shown.g, target.g, step),
                    Mathf.MoveTowards(m_shown.b, target.b, step), 1f);
                foreach (var m in m_chain) if (m) m.SetColor(s_emissionColor, m_shown);
            }
            catch (Exception e)
            {
                m_dead = true;
                SE_OLY_RageSet.WarnOnce("the chain glow", e);
            }
        }

        private void Begin()
        {
            m_started = true;
            Player player = GetComponentInParent<Player>();
            m_vis = player ? player.GetComponent<VisEquipment>() : null;
            if (!m_vis) { m_dead = true; return; }
            // Property IDs are looked up once and shared by all instances.
            if (s_emissionMap < 0)
            {
                s_emissionMap = Shader.PropertyToID("_EmissionMap");
                s_emissionColor = Shader.PropertyToID("_EmissionColor");
            }
            OlyArmorLook own = GetComponent<OlyArmorLook>();
            // Uses OlyArmorLook's renderer list when it has one; otherwise every child renderer,
            // inactive ones included.
            var renderers = own != null && own.m_renderers != null && own.m_renderers.Length > 0
                ? own.m_renderers : GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                if (!r) continue;
                // Reading materials gives this renderer its own copies, so the glow touches only
                // this wearer. OnDestroy destroys those copies.
                foreach (Material m in r.materials)
                {
                    m_copies.Add(m);
                    if (!IsChain(m)) continue;
                    if (m.shader && m.shader.name == "Standard") m.EnableKeyword("_EMISSION");
                    // A white emission map lets the emission colour alone set the glow.
                    m.SetTexture(s_emissionMap, Texture2D.whiteTexture);
                    m.SetColor(s_emissionColor, Color.black);
                    m_chain.Add(m);
                }
            }
            if (m_chain.Count == 0) m_dead = true;
        }

        private void OnDestroy()
        {
            foreach (var m in m_copies) if (m) Destroy(m);
            m_copies.Clear();
            m_chain.Clear();
        }
    }
}
