using System.Collections.Generic;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The Blades of Chaos' chain glow ("Chain glow"): from level 2 the chains glow from the pommel
    /// out, a third of the chain at level 2, two thirds at 3, the whole chain at 4. Links: the heated
    /// links glow in their own shape (the chain's material, lit); Band: a glowing core down the
    /// middle of the chain (the glow material); Off: no glow. Drawn by ChaosBladesRig on three
    /// lines per chain that ride the chain's own points.
    /// </summary>
    internal static class ChaosChainHeat
    {
        internal static ChainGlowStyle Style = ChainGlowStyle.Links;

        private static readonly Color Heat = new Color(1f, 0.38f, 0.08f);
        private static Material s_band, s_links;
        private static bool s_warned;

        /// <summary>True once a glow material was found.</summary>
        internal static bool Ready => s_band || s_links;

        /// <summary>The glow material (a fire trail) for the band, the chain's own material for the links.</summary>
        internal static void Setup(Material glow, Material chain)
        {
            s_band = glow ? new Material(glow) { name = "OLY_ChainHeat_Band" } : null;
            if (s_band) s_band.color = Heat;
            s_links = chain ? new Material(chain) { name = "OLY_ChainHeat_Links" } : null;
            if (s_links)
            {
                s_links.color = Heat;
                if (s_links.HasProperty("_EmissionColor"))
                {
                    s_links.EnableKeyword("_EMISSION");
                    s_links.SetColor("_EmissionColor", Heat * 2f);
                }
            }
            if (!Ready) Logger.LogWarning("Blades of Chaos: no chain glow material found: the chains don't glow");
        }

        /// <summary>
        /// The heated end of the chain's points (pts run from the forearm to the pommel) onto the
        /// three lines: the glow, its core and a brighter tip at the pommel. k is the quality look's
        /// brightness.
        /// </summary>
        internal static void Draw(List<Vector3> pts, LineRenderer chain, LineRenderer[] lines, int level, float k)
        {
            Material mat = Style == ChainGlowStyle.Band ? s_band ?? s_links : s_links ?? s_band;
            bool on = Style != ChainGlowStyle.Off && level >= 2 && mat && chain && chain.enabled && pts.Count >= 2;
            int count = on ? Mathf.Clamp(Mathf.CeilToInt(pts.Count * Mathf.Clamp01((level - 1) / 3f)), 2, pts.Count) : 0;
            for (int i = 0; i < lines.Length; i++)
            {
                LineRenderer line = lines[i];
                if (!line) continue;
                // the tip line covers the last third of the heated part only
                int n = i == 2 ? Mathf.Min(count, Mathf.Max(2, count / 3)) : count;
                line.positionCount = n;
                if (n == 0) continue;
                line.sharedMaterial = mat;
                float width = Style == ChainGlowStyle.Band ? (i == 0 ? 0.6f : 0.3f) : (i == 0 ? 1.15f : 0.9f);
                line.widthMultiplier = chain.widthMultiplier * width;
                Color c = i == 1 ? Color.Lerp(Heat, Color.white, 0.35f) : Heat;
                c.a = Mathf.Clamp01((i == 0 ? 0.45f : 0.8f) * k);
                line.startColor = c;
                line.endColor = c;
                for (int p = 0; p < n; p++) line.SetPosition(p, pts[pts.Count - n + p]);
            }
        }

        internal static void WarnOnce(string why)
        {
            if (s_warned) return;
            s_warned = true;
            Logger.LogWarning("Blades of Chaos: the chain glow failed (" + why + "); the chains stay unlit");
        }
    }
}
