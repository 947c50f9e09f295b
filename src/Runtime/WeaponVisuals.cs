using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The mod's own art: files under Assets/Models, Textures, Icons and Hud in the mod's folder,
    /// OBJ models read once, textures by name (no .png), the materials dressed from SurfaceSpecs
    /// (kept by name, so a surface can be re-dressed live), and a weapon's model put on its prefab
    /// as a ModelSpec says.
    /// </summary>
    internal static class WeaponVisuals
    {
        private static readonly Dictionary<string, Mesh> s_meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, List<string>> s_meshNames = new Dictionary<string, List<string>>();
        private static readonly Dictionary<string, Texture2D> s_textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, List<Material>> s_materials = new Dictionary<string, List<Material>>();
        private const string GlowName = "OLY_glow";

        // ------------------------------------------------------------------ files

        /// <summary>The full path of Assets/folder/file in the mod's folder, or null when it isn't there.</summary>
        public static string FindAsset(string folder, string file)
        {
            if (string.IsNullOrEmpty(Plugin.Dir) || string.IsNullOrEmpty(file)) return null;
            string path = Path.Combine(Plugin.Dir, "Assets", folder, file);
            return File.Exists(path) ? path : null;
        }

        /// <summary>An OBJ from Models (read once): one sub-mesh per material, its names in order.</summary>
        public static bool LoadModel(string obj, out Mesh mesh, out List<string> materialNames)
        {
            mesh = null;
            materialNames = null;
            if (string.IsNullOrEmpty(obj)) return false;
            if (!s_meshes.TryGetValue(obj, out mesh) || !mesh)
            {
                string path = FindAsset("Models", obj);
                if (path == null) return false;
                var names = new List<string>();
                try { mesh = ObjLoader.LoadObj(path, names); }
                catch (Exception e)
                {
                    Logger.LogWarning(obj + " could not be read: " + e.Message);
                    mesh = null;
                    return false;
                }
                s_meshes[obj] = mesh;
                s_meshNames[obj] = names;
            }
            materialNames = new List<string>(s_meshNames[obj]);
            return mesh;
        }

        public static bool HasTexture(string name) => !string.IsNullOrEmpty(name) && FindAsset("Textures", name + ".png") != null;

        /// <summary>The preferred texture when it ships, else the fallback.</summary>
        public static string TextureOr(string preferred, string fallback) => HasTexture(preferred) ? preferred : fallback;

        /// <summary>A texture from Textures by name (read once), or null.</summary>
        public static Texture2D GetTexture(string name) => Load(name, "", false, false, false);

        /// <summary>As GetTexture; big textures are compressed.</summary>
        public static Texture2D GetTextureCompressed(string name) => Load(name, "|c", false, true, false);

        /// <summary>A data texture (no colour space); blackTransparent clears the alpha of black texels.</summary>
        public static Texture2D GetLinearTexture(string name, bool blackTransparent) => Load(name, blackTransparent ? "|lb" : "|l", true, false, blackTransparent);

        private static Texture2D Load(string name, string kind, bool linear, bool compress, bool blackTransparent)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (s_textures.TryGetValue(name + kind, out Texture2D tex) && tex) return tex;
            string path = FindAsset("Textures", name + ".png");
            if (path == null) return null;
            try
            {
                tex = ObjLoader.LoadTexture(path, linear, compress);
                if (blackTransparent)
                {
                    Color32[] px = tex.GetPixels32();
                    for (int i = 0; i < px.Length; i++)
                        if (px[i].r == 0 && px[i].g == 0 && px[i].b == 0) px[i].a = 0;
                    tex.SetPixels32(px);
                    tex.Apply(true, false);
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning(name + ".png could not be read: " + e.Message);
                return null;
            }
            s_textures[name + kind] = tex;
            return tex;
        }

        // ------------------------------------------------------------------ materials

        /// <summary>One copy of the template per sub-mesh name, named name + suffix and dressed as its surface says.</summary>
        public static Material[] BuildMaterials(Material template, List<string> names, Dictionary<string, SurfaceSpec> surfaces, string suffix = "")
        {
            if (names == null) return new Material[0];
            var mats = new Material[names.Count];
            for (int i = 0; i < mats.Length; i++)
            {
                string name = names[i] + (suffix ?? "");
                Material m = template ? new Material(template) : new Material(Shader.Find("Standard"));
                m.name = name;
                if (surfaces != null && surfaces.TryGetValue(names[i], out SurfaceSpec spec)) Dress(m, spec);
                if (!s_materials.TryGetValue(name, out List<Material> same)) s_materials[name] = same = new List<Material>();
                same.RemoveAll(x => !x);
                same.Add(m);
                mats[i] = m;
            }
            return mats;
        }

        /// <summary>Re-dresses every material built under this name.</summary>
        public static void UpdateSurface(string materialName, SurfaceSpec spec)
        {
            if (materialName == null || !s_materials.TryGetValue(materialName, out List<Material> same)) return;
            foreach (Material m in same) if (m) Dress(m, spec);
        }

        private static void Dress(Material m, SurfaceSpec s)
        {
            if (s == null) return;
            Texture2D tex = GetTexture(s.Texture);
            if (tex && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_Color")) m.SetColor("_Color", s.Tint);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", s.Metallic);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", s.Glossiness);
            if (m.HasProperty("_MetalGloss")) m.SetFloat("_MetalGloss", s.MetalGloss >= 0f ? s.MetalGloss : s.Glossiness);
            if (m.HasProperty("_MetalColor")) m.SetColor("_MetalColor", s.MetalColor);
            Texture2D metal = s.MetalMap != null ? GetLinearTexture(s.MetalMap, false) : null;
            if (metal && m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", metal);
            bool glows = s.Emission.r > 0f || s.Emission.g > 0f || s.Emission.b > 0f;
            if (glows)
            {
                Texture2D map = GetTexture(s.EmissionTexture);
                m.EnableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", map ? map : Texture2D.whiteTexture);
            }
            else
            {
                m.DisableKeyword("_EMISSION");
            }
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", glows ? s.Emission : Color.black);
        }

        // ------------------------------------------------------------------ models on prefabs

        /// <summary>The spec's mesh child (its path), or the first mesh under 'attach'.</summary>
        public static Transform MeshChildOf(GameObject prefab, ModelSpec spec)
        {
            if (!prefab) return null;
            if (!string.IsNullOrEmpty(spec?.MeshChild)) return prefab.transform.Find(spec.MeshChild);
            Transform attach = prefab.transform.Find("attach");
            if (!attach) return null;
            foreach (MeshFilter mf in attach.GetComponentsInChildren<MeshFilter>(true))
                if (mf.GetComponent<MeshRenderer>()) return mf.transform;
            return null;
        }

        /// <summary>
        /// The spec's OBJ in place of the mesh child's mesh, its materials built on the child's own
        /// material (per level through QualityLooks when the spec has a look key), the hit box fitted,
        /// then placed, with its trail and glow light. False, with the prefab untouched, when the model
        /// or the mesh child is missing.
        /// </summary>
        public static bool Apply(GameObject prefab, ModelSpec spec)
        {
            if (!prefab || spec == null) return false;
            Transform child = MeshChildOf(prefab, spec);
            MeshFilter mf = child ? child.GetComponent<MeshFilter>() : null;
            MeshRenderer mr = child ? child.GetComponent<MeshRenderer>() : null;
            if (!mf || !mr || !mr.sharedMaterial)
            {
                Logger.LogWarning(prefab.name + ": no mesh to put " + spec.Obj + " on; it keeps its look");
                return false;
            }
            if (!LoadModel(spec.Obj, out Mesh mesh, out List<string> names)) return false;
            Material template = mr.sharedMaterial;
            bool looks = !string.IsNullOrEmpty(spec.LookKey) && spec.SurfacesFor != null;
            mf.sharedMesh = mesh;
            mr.sharedMaterials = looks ? QualityLooks.Build(spec.LookKey, template, names, spec.SurfacesFor)[0]
                : BuildMaterials(template, names, spec.Surfaces);
            BoxCollider box = child.GetComponent<BoxCollider>();
            if (box)
            {
                box.center = mesh.bounds.center;
                box.size = Vector3.Max(mesh.bounds.size, Vector3.one * 0.03f);
            }
            ApplyTransform(prefab, spec);
            if (looks)
            {
                Light glow = child.Find(GlowName) ? child.Find(GlowName).GetComponent<Light>() : null;
                Transform attach = prefab.transform.Find("attach");
                QualityLooks.Attach(attach ? attach : child.parent, spec.LookKey, new Renderer[] { mr },
                    glow ? new[] { glow } : null);
            }
            return true;
        }

        /// <summary>Places the mesh child as the spec says: offset, MeshRotation then Euler, scale; and its trail and glow.</summary>
        public static void ApplyTransform(GameObject prefab, ModelSpec spec)
        {
            Transform child = MeshChildOf(prefab, spec);
            if (!child || spec == null) return;
            child.localPosition = spec.Offset;
            child.localRotation = (spec.MeshRotation ?? Quaternion.identity) * Quaternion.Euler(spec.Euler);
            child.localScale = Vector3.one * spec.Scale;

            // The swing trail runs along the model's length (its Y), from TrailBase to TrailTip.
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (t.name != "trail") continue;
                Transform b = t.Find("base"), tip = t.Find("tip");
                if (b) b.position = child.TransformPoint(new Vector3(0f, spec.TrailBase, 0f));
                if (tip) tip.position = child.TransformPoint(new Vector3(0f, spec.TrailTip, 0f));
            }

            // The glow light at GlowAt along the model; a clear colour or no intensity means none.
            Transform glow = child.Find(GlowName);
            bool wants = spec.GlowLight.a > 0f && spec.GlowIntensity > 0f;
            if (!wants)
            {
                if (glow) UnityEngine.Object.DestroyImmediate(glow.gameObject);
                return;
            }
            if (!glow)
            {
                glow = new GameObject(GlowName) { layer = child.gameObject.layer }.transform;
                glow.SetParent(child, false);
                glow.gameObject.AddComponent<Light>();
            }
            glow.localPosition = new Vector3(0f, spec.GlowAt, 0f);
            Light light = glow.GetComponent<Light>();
            light.type = LightType.Point;
            light.color = spec.GlowLight;
            light.intensity = spec.GlowIntensity;
            light.range = spec.GlowRange;
        }

        /// <summary>A copy of the source prefab's child at the path, under the parent; null when either is missing.</summary>
        public static GameObject CopyChild(GameObject src, string path, Transform parent)
        {
            Transform from = src ? src.transform.Find(path) : null;
            if (!from || !parent) return null;
            GameObject copy = UnityEngine.Object.Instantiate(from.gameObject, parent, false);
            copy.name = from.name;
            return copy;
        }
    }
}
