/*
 * Cuts the character's cloth body material away under the worn chest and leg armour, so the skin
 * does not show through. Start finds the renderer's cloth slot, and Update checks the equipped
 * item hashes four times a second. When they change, Update chooses among the original material, a
 * fully hidden copy, and a cut copy. LoadOnce reads the atlas pixels and indexes the mask files
 * once for all instances. Cut combines up to two masks, read through Mask and Sample, into a new
 * alpha channel. Every derived material is cached in static dictionaries and shared between
 * characters.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using OlympianArsenal.Armor;

namespace OlympianArsenal.Runtime
{
    /// Swaps the body's cloth material for a copy whose atlas is cut away
    /// where the worn chest and legs have a tattoo mask
    /// (OLY_TattooMask_<item>.png). A chest with no mask hides the cloth
    /// altogether; legs with no mask use the leather legs' mask.
    public class OlyTattooBody : MonoBehaviour
    {
        const string MaskPrefix = "OLY_TattooMask_";
        const string FallbackLegs = "ArmorLeatherLegs";
        const string Atlas = "OLY_Rage_Helmet";

        /// <summary>
        /// Reads private VisEquipment fields; these values are the stable hashes of the equipped
        /// item names, which is why mask files are keyed by the same hash.
        /// </summary>
        static readonly AccessTools.FieldRef<VisEquipment, int> ChestHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
        static readonly AccessTools.FieldRef<VisEquipment, int> LegsHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
        static readonly Dictionary<int, string> s_maskFiles = new Dictionary<int, string>();
        static readonly Dictionary<int, float[]> s_masks = new Dictionary<int, float[]>();
        static readonly Dictionary<int, int> s_maskSize = new Dictionary<int, int>();
        /// <summary>
        /// Cut materials are keyed by the chest and leg hashes together; see Cut for how the key is
        /// packed.
        /// </summary>
        static readonly Dictionary<long, Material> s_cut = new Dictionary<long, Material>();
        static readonly Dictionary<Material, Material> s_hidden = new Dictionary<Material, Material>();

        static bool s_loaded;
        /// <summary>
        /// Atlas pixels are kept on the CPU so that each new cut can start from an unmodified copy.
        /// </summary>
        static Color32[] s_atlas;
        static int s_atlasW;
        static int s_atlasH;

        VisEquipment m_vis;
        Renderer m_renderer;
        Material[] m_shown;
        Material[] m_current;
        int m_body = -1;
        /// <summary>
        /// Starting at int.MinValue means the first poll always counts as a change, even when both
        /// slots are empty (hash 0).
        /// </summary>
        int m_lastChest = int.MinValue;
        int m_lastLegs = int.MinValue;
        float m_next;

        void Start()
        {
            m_vis = GetComponentInParent<VisEquipment>();
            m_renderer = GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (m_vis && m_renderer)
            {
                m_shown = m_renderer.sharedMaterials;
                m_current = (Material[])m_shown.Clone();
                for (int i = 0; i < m_shown.Length; i++)
                {
                    // If several materials contain "_Cloth", the last one wins.
                    if (m_shown[i] && m_shown[i].name.Contains("_Cloth"))
                    {
                        m_body = i;
                    }
                }
            }
            if (m_body < 0)
            {
                // This also covers a missing VisEquipment or renderer, so Update can dereference
                // both without checks.
                enabled = false;
            }
        }

        void Update()
        {
            if (Time.time < m_next)
            {
                return;
            }
            // Polls at most every 0.25 s instead of every frame.
            m_next = Time.time + 0.25f;
            int chest = ChestHash(m_vis);
            int legs = LegsHash(m_vis);
            if (chest == m_lastChest && legs == m_lastLegs)
            {
                return;
            }
            m_lastChest = chest;
            m_lastLegs = legs;
            Material body = m_shown[m_body];
            if (chest != 0 || legs != 0)
            {
                LoadOnce();
            }
            // An empty slot, or the Rage piece without a mask of its own, cuts nothing.
            bool noChest = chest == 0 || (chest == RageArmor.ChestHash && !s_maskFiles.ContainsKey(chest));
            bool noLegs = legs == 0 || (legs == RageArmor.LegsHash && !s_maskFiles.ContainsKey(legs));
            if (noChest && noLegs)
            {
                m_current[m_body] = body;
            }
            else
            {
                LoadOnce();
                int cutChest = noChest ? 0 : chest;
                int cutLegs = noLegs ? 0 : legs;
                if (cutChest != 0 && !s_maskFiles.ContainsKey(cutChest))
                {
                    // A chest item with no mask file hides the cloth entirely, whatever the legs
                    // are.
                    m_current[m_body] = Hidden(body);
                }
                else
                {
                    if (cutLegs != 0 && !s_maskFiles.ContainsKey(cutLegs))
                    {
                        // Legs without their own mask borrow the leather legs' mask; if that file
                        // is also absent, Sample treats it as weight 0.
                        cutLegs = FallbackLegs.GetStableHashCode();
                    }
                    // Cut returns null only when the atlas failed to load; the cloth is then
                    // hidden rather than shown uncut.
                    m_current[m_body] = Cut(body, cutChest, cutLegs) ?? Hidden(body);
                }
            }
            // A whole array is assigned because sharedMaterials returns and takes copies, not live
            // references.
            m_renderer.sharedMaterials = m_current;
        }

        static void LoadOnce()
        {
            if (s_loaded)
            {
                return;
            }
            // This is set before loading, so a missing or unreadable atlas is not retried on later
            // calls.
            s_loaded = true;
            string path = WeaponVisuals.FindAsset("Textures", Atlas + ".png");
            if (path == null)
            {
                return;
            }
            Texture2D tex = ReadPng(path);
            if (tex)
            {
                s_atlas = tex.GetPixels32();
                s_atlasW = tex.width;
                s_atlasH = tex.height;
                Object.Destroy(tex);
            }
            // Mask files are looked up next to the atlas. "OLY_TattooMask_ArmorLeatherLegs.png"
            // registers under the hash of "ArmorLeatherLegs".
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(path), MaskPrefix + "*.png"))
            {
                string item = Path.GetFileNameWithoutExtension(file).Substring(MaskPrefix.Length);
                s_maskFiles[item.GetStableHashCode()] = file;
            }
        }

        static Texture2D ReadPng(string path)
        {
            // The last argument makes the texture linear, so mask values are read without sRGB
            // conversion.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
            {
                return null;
            }
            return tex;
        }

        // The mask's red channel as a 0-1 weight, read once per item.
        static float[] Mask(int item, out int size)
        {
            size = 0;
            if (item == 0)
            {
                return null;
            }
            float[] mask;
            if (s_masks.TryGetValue(item, out mask))
            {
                size = s_maskSize[item];
                return mask;
            }
            string file;
            if (!s_maskFiles.TryGetValue(item, out file))
            {
                return null;
            }
            Texture2D tex = ReadPng(file);
            if (!tex)
            {
                return null;
            }
            Color32[] px = tex.GetPixels32();
            // Width alone is stored because Sample treats the mask as square.
            size = tex.width;
            mask = new float[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                mask[i] = px[i].r / 255f;
            }
            Object.Destroy(tex);
            s_masks[item] = mask;
            s_maskSize[item] = size;
            return mask;
        }

        static Material Cut(Material body, int chest, int legs)
        {
            // The chest hash fills the high 32 bits and the legs hash fills the low 32, so each
            // pair gets its own key. For example, chest 1 and legs 2 give 0x0000000100000002.
            long key = (long)chest << 32 ^ (uint)legs;
            Material cut;
            if (s_cut.TryGetValue(key, out cut))
            {
                return cut;
            }
            if (s_atlas == null)
            {
                return null;
            }
            int chestSize, legsSize;
            float[] chestMask = Mask(chest, out chestSize);
            float[] legsMask = Mask(legs, out legsSize);
            Color32[] px = (Color32[])s_atlas.Clone();
            for (int y = 0; y < s_atlasH; y++)
            {
                for (int x = 0; x < s_atlasW; x++)
                {
                    int i = y * s_atlasW + x;
                    // Texels that are already fully transparent are left as they are.
                    if (px[i].a != 0)
                    {
                        // Sampling at texel centres in UV space lets a mask of any size line up
                        // with the atlas.
                        float u = (x + 0.5f) / s_atlasW;
                        float v = (y + 0.5f) / s_atlasH;
                        float w = Mathf.Max(Sample(chestMask, chestSize, u, v), Sample(legsMask, legsSize, u, v));
                        if (w > 0f)
                        {
                            // The alpha fades by the stronger of the two weights. Alpha 200 with
                            // weight 0.25 becomes 150; weight 1 makes it 0.
                            px[i].a = (byte)(px[i].a * (1f - w));
                        }
                    }
                }
            }
            var tex = new Texture2D(s_atlasW, s_atlasH, TextureFormat.RGBA32, true, false)
            {
                name = Atlas + "_Cut",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            tex.SetPixels32(px);
            // Builds mipmaps and then releases the CPU-side copy, which is never read again.
            tex.Apply(true, true);
            cut = new Material(body) { name = body.name + "_Cut", hideFlags = HideFlags.DontUnloadUnusedAsset };
            cut.mainTexture = tex;
            s_cut[key] = cut;
            return cut;
        }

        // Bilinear read of a square mask.
        static float Sample(float[] m, int size, float u, float v)
        {
            if (m == null || size == 0)
            {
                return 0f;
            }
            // The half-texel shift centres the samples. With size 4 and u = 0.5, fx = 1.5, which
            // blends texels 1 and 2 equally.
            float fx = u * size - 0.5f;
            float fy = v * size - 0.5f;
            int x0 = Mathf.Clamp((int)fx, 0, size - 1);
            int y0 = Mathf.Clamp((int)fy, 0, size - 1);
            // At the last row or column, x1 and y1 repeat the edge texel.
            int x1 = Mathf.Min(x0 + 1, size - 1);
            int y1 = Mathf.Min(y0 + 1, size - 1);
            float tx = Mathf.Clamp01(fx - x0);
            float ty = Mathf.Clamp01(fy - y0);
            float top = Mathf.Lerp(m[y0 * size + x0], m[y0 * size + x1], tx);
            float bottom = Mathf.Lerp(m[y1 * size + x0], m[y1 * size + x1], tx);
            return Mathf.Lerp(top, bottom, ty);
        }

        // A copy whose alpha cutoff discards every pixel.
        static Material Hidden(Material m)
        {
            Material hidden;
            if (s_hidden.TryGetValue(m, out hidden))
            {
                return hidden;
            }
            hidden = new Material(m) { name = m.name + "_Hidden", hideFlags = HideFlags.DontUnloadUnusedAsset };
            if (hidden.HasProperty("_Cutoff"))
            {
                // 1.01 lies above any alpha value, so the alpha test rejects every pixel. A shader
                // without _Cutoff leaves the copy looking like the original.
                hidden.SetFloat("_Cutoff", 1.01f);
            }
            s_hidden[m] = hidden;
            return hidden;
        }
    }
}
