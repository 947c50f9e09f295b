using System.Collections.Generic;
using OlympianArsenal.Weapons;
using UnityEngine;
using UnityEngine.Rendering;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The shared toolbox for talon_bow's in-flight visuals: imported meshes with their
    /// stand-ins, materials on the board's tuned template, and one glow contract for
    /// every wide-rainbow piece.
    /// </summary>
    internal static class TalonFx
    {
        // ---------------- one glow ----------------
        // Every tracked piece reads Emission × TalonBow.Glow: RefreshGlow repaints
        // them all with the current value.

        /// <summary>A quality band's emission under the board's current glow scale.</summary>
        public static float GlowAt(int q)
        {
            // When TalonBow.Glow is unset, the base scale is 1.6, so the result is 1.6 ×
            // QualityLooks.K(q); for a K of 1 that gives 1.6.
            return (TalonBow.Glow != null ? TalonBow.Glow.Value : 1.6f) * QualityLooks.K(q);
        }

        /// <summary>
        /// Holds the materials that RefreshGlow repaints. Entries are added by TrackGlow, and
        /// destroyed ones are removed only when RefreshGlow runs.
        /// </summary>
        static readonly List<Material> s_glowL4 = new List<Material>();

        /// <summary>WeaponVisuals materials for the hawk/ribbon/ring pieces, tracked
        /// for the glow refresh.</summary>
        public static Material[] TrackGlow(Material[] mats)
        {
            // A null array is handed back unchanged, so a call can wrap a BuildMaterials result
            // without a separate check.
            if (mats == null)
            {
                return mats;
            }
            foreach (var m in mats)
            {
                // Skips null or destroyed materials, materials with no _EmissionColor to repaint,
                // and ones already listed; the Contains check stops a material shared by several
                // pieces from being listed twice.
                if (m && m.HasProperty("_EmissionColor") && !s_glowL4.Contains(m))
                {
                    s_glowL4.Add(m);
                }
            }
            return mats;
        }

        /// <summary>Repaint every tracked Legendary piece with the current glow scale.</summary>
        public static void RefreshGlow()
        {
            // Multiplying a Color by a float also scales alpha, so alpha is set back to 1 on the
            // next line.
            var em = Color.white * GlowAt(4);
            em.a = 1f;
            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet.
            for (var i = s_glowL4.Count - 1; i >= 0; i--)
            {
                // Unity's bool conversion is false for a destroyed material, and such materials
                // are dropped here.
                if (!s_glowL4[i])
                {
                    s_glowL4.RemoveAt(i);
                    continue;
                }
                s_glowL4[i].SetColor("_EmissionColor", em);
            }
        }

        // ---------------- loading ----------------

        /// <summary>
        /// An imported piece mesh with its surface names for WeaponVisuals.BuildMaterials.
        /// False while the asset is missing or fails to load.
        /// </summary>
        public static bool TryLoad(string obj, out Mesh mesh, out List<string> names)
        {
            // Both outs are cleared first, so a caller that gets false never sees a partly filled
            // result.
            mesh = null;
            names = null;
            // LoadModel is reached only when FindAsset has found the model under Models.
            if (WeaponVisuals.FindAsset("Models", obj) == null
                || !WeaponVisuals.LoadModel(obj, out mesh, out names))
            {
                return false;
            }
            // Uses Unity's bool conversion, so a load that reports success but yields no live mesh
            // still returns false.
            return mesh;
        }

        /// <summary>Materials for an imported piece on the board's tuned template,
        /// or on a plain Standard material when there is none.</summary>
        public static Material[] Build(List<string> names,
            Dictionary<string, SurfaceSpec> surfaces, string suffix = "")
        {
            // When there is no template, each call makes a new fallback material; the suffix is
            // passed to BuildMaterials unchanged.
            var source = TalonBow.TemplateMaterial();
            if (!source)
            {
                source = Fallback();
            }
            return WeaponVisuals.BuildMaterials(source, names, surfaces, suffix);
        }

        // ---------------- the shipped piece look ----------------

        // Stand-in dye colours.
        public static readonly Color Blue = new Color(0.32f, 0.64f, 1f);
        public static readonly Color BrightBlue = new Color(0.62f, 0.86f, 1f);

        /// <summary>The template material with a flat colour as both its texture and
        /// its emission map, cached by name.</summary>
        public static Material Solid(string name, Color color, float glow)
        {
            // The cache is keyed by name only, so a later call with the same name but a different
            // colour or glow gets the first material back. A destroyed cached material is rebuilt.
            if (s_mats.TryGetValue(name, out var mat) && mat)
            {
                return mat;
            }
            var source = TalonBow.TemplateMaterial();
            // Copying the template keeps it from being changed by the settings below; Fallback
            // already returns a new material.
            mat = source ? new Material(source) : Fallback();
            mat.name = "OLY_" + name;
            var tex = SolidTexture(color);
            mat.SetColor("_Color", Color.white);
            mat.SetTexture("_MainTex", tex);
            mat.SetTexture("_BumpMap", null);
            mat.SetFloat("_Metallic", 0f);
            mat.SetFloat("_Glossiness", 0.2f);
            // The same flat texture serves as albedo and emission map, so the glow takes on the
            // dye colour scaled by glow.
            mat.SetTexture("_EmissionMap", tex);
            mat.SetColor("_EmissionColor", Color.white * glow);
            // The _EMISSION keyword is turned on only for the Standard shader.
            if (mat.shader && mat.shader.name == "Standard")
            {
                mat.EnableKeyword("_EMISSION");
            }
            // Keeps the material from being freed by an unused-asset sweep while it sits only in
            // this cache.
            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            s_mats[name] = mat;
            return mat;
        }

        /// <summary>
        /// Builds a new Standard material on each call; its name tells it apart from template-based
        /// materials.
        /// </summary>
        static Material Fallback()
        {
            return new Material(Shader.Find("Standard"))
            {
                name = "OLY_TalonFallback",
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
        }

        /// <summary>
        /// Textures are keyed by the hash of the colour at 8 bits per channel, so colours that
        /// differ by less than one step share a texture.
        /// </summary>
        static readonly Dictionary<int, Texture2D> s_solid = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Solid's material cache, keyed by the name passed in, before the OLY_ prefix is added.
        /// </summary>
        static readonly Dictionary<string, Material> s_mats = new Dictionary<string, Material>();

        // ---------------- stand-in meshes ----------------
        // Drawn when the imported shapes are missing.

        /// <summary>A flat band on the XZ plane.</summary>
        public static Mesh Ring(float r, float w, int seg)
        {
            // Each segment is a quad that spans the band's width. With r 1, w 0.03 and seg 48,
            // that runs from radius 0.985 to 1.015 across 7.5°. A seg of 0 or less gives an empty
            // mesh.
            var v = new List<Vector3>();
            var t = new List<int>();
            for (var i = 0; i < seg; i++)
            {
                var a0 = i * Mathf.PI * 2f / seg;
                var a1 = (i + 1) * Mathf.PI * 2f / seg;
                var d0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
                var d1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                Quad(v, t, d0 * (r - w * 0.5f), d0 * (r + w * 0.5f),
                    d1 * (r + w * 0.5f), d1 * (r - w * 0.5f));
            }
            return Make("talon_ring_standin", v, t);
        }

        /// <summary>A diamond outline crossed by a vertical bar and two short strokes,
        /// built from flat bars.</summary>
        public static Mesh Rune()
        {
            // Points lie in the XY plane, since Vector2 corners become z 0. The diamond's corners
            // are (0, .5), (.3, 0), (0, -.5) and (-.3, 0), and the four bars join them in order.
            var v = new List<Vector3>();
            var t = new List<int>();
            var tl = new Vector2(0f, .5f);
            var bl = new Vector2(0f, -.5f);
            var ml = new Vector2(-.3f, 0f);
            var mr = new Vector2(.3f, 0f);
            Bar(v, t, tl, mr, .07f);
            Bar(v, t, mr, bl, .07f);
            Bar(v, t, bl, ml, .07f);
            Bar(v, t, ml, tl, .07f);
            // The vertical bar stops at ±.32, inside the diamond's tips at ±.5.
            Bar(v, t, new Vector2(0f, .32f), new Vector2(0f, -.32f), .07f);
            Bar(v, t, new Vector2(0f, .12f), new Vector2(.14f, .26f), .056f);
            Bar(v, t, new Vector2(0f, -.04f), new Vector2(-.14f, .1f), .056f);
            return Make("talon_mark_standin", v, t);
        }

        /// <summary>A double-pointed diamond body, nose forward (+Z), with a flat tail
        /// fan behind.</summary>
        public static Mesh HawkBody()
        {
            // Four rim points at z 0 are each joined to a nose at +0.32 and a tail at -0.28, which
            // gives eight faces.
            var v = new List<Vector3>();
            var t = new List<int>();
            var nose = new Vector3(0f, 0f, 0.32f);
            var tail = new Vector3(0f, 0f, -0.28f);
            var top = new Vector3(0f, 0.07f, 0f);
            var bot = new Vector3(0f, -0.06f, 0f);
            var l = new Vector3(-0.08f, 0f, 0f);
            var r = new Vector3(0.08f, 0f, 0f);
            var rim = new[] { top, r, bot, l };
            for (var i = 0; i < 4; i++)
            {
                var a = rim[i];
                var b = rim[(i + 1) % 4];
                Tri(v, t, nose, a, b);
                Tri(v, t, tail, b, a);
            }
            // The tail fan lies flat at y 0: 0.06 wide at z -0.24, widening to 0.24 at z -0.48.
            Quad(v, t, new Vector3(-0.03f, 0f, -0.24f), new Vector3(0.03f, 0f, -0.24f),
                new Vector3(0.12f, 0f, -0.48f), new Vector3(-0.12f, 0f, -0.48f));
            return Make("talon_hawk_body_standin", v, t);
        }

        /// <summary>One wing, hinged at the body edge, tipped back — side is -1 or 1.</summary>
        public static Mesh HawkWing(int side)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            // Any negative side mirrors the wing to -X; zero and positive values both give the
            // right wing.
            var s = side < 0 ? -1f : 1f;
            var edgeFore = new Vector3(0f, 0f, 0.1f);
            var edgeAft = new Vector3(0f, 0f, -0.1f);
            var tipFore = new Vector3(0.36f * s, 0.02f, 0.06f);
            var tipAft = new Vector3(0.36f * s, 0.02f, -0.16f);
            // The fletch tip reaches 0.66 out, past the 0.36 wing edge, to form a swept-back
            // point.
            var fletchTip = new Vector3(0.66f * s, 0f, -0.14f);
            Quad(v, t, edgeFore, tipFore, tipAft, edgeAft);
            Tri(v, t, tipFore, fletchTip, tipAft);
            return Make(side < 0 ? "talon_hawk_wing_l_standin" : "talon_hawk_wing_r_standin",
                v, t);
        }

        static void Bar(List<Vector3> v, List<int> t, Vector2 a, Vector2 b, float w)
        {
            // A zero-length bar normalizes to a zero vector, which collapses the quad.
            var d = (b - a).normalized;
            var n = new Vector2(-d.y, d.x) * (w * .5f);
            // Each end is pushed out by half the width, so bars that meet at a corner overlap
            // there rather than leaving a notch.
            a -= d * (w * .5f);
            b += d * (w * .5f);
            Quad(v, t, a - n, a + n, b + n, b - n);
        }

        static void Quad(List<Vector3> v, List<int> t,
            Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // Corners must go around the quad in order; the split runs along the diagonal from a
            // to c.
            Tri(v, t, a, b, c);
            Tri(v, t, a, c, d);
        }

        static void Quad(List<Vector3> v, List<int> t,
            Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            // Vector2 corners are promoted with z 0.
            Quad(v, t, (Vector3)a, (Vector3)b, (Vector3)c, (Vector3)d);
        }

        static void Tri(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, Vector3 c)
        {
            // Adds each triangle twice with opposite winding, so it shows from both sides without
            // a double-sided shader. That costs six vertices per triangle, none of them shared.
            var i = v.Count;
            v.Add(a);
            v.Add(b);
            v.Add(c);
            t.Add(i);
            t.Add(i + 1);
            t.Add(i + 2);
            i = v.Count;
            v.Add(a);
            v.Add(c);
            v.Add(b);
            t.Add(i);
            t.Add(i + 1);
            t.Add(i + 2);
        }

        /// <summary>
        /// Because no vertices are shared, RecalculateNormals gives each face flat normals.
        /// </summary>
        static Mesh Make(string name, List<Vector3> v, List<int> t)
        {
            var mesh = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            var uv = new Vector2[v.Count];
            for (var i = 0; i < uv.Length; i++)
            {
                uv[i] = new Vector2(0.5f, 0.5f);
            }
            mesh.uv = uv;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---------------- rendering ----------------

        public static GameObject Child(Transform parent, string name, Mesh mesh,
            Material[] mats, Vector3 pos, Quaternion rot)
        {
            // The child takes the parent's layer, and SetParent with false keeps pos and rot as
            // local values.
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = mats;
            // Shadows are off both ways for every piece built through this method.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        static Texture2D SolidTexture(Color c)
        {
            var key = ((Color32)c).GetHashCode();
            if (s_solid.TryGetValue(key, out var tex) && tex)
            {
                return tex;
            }
            // A 2×2 texture with point filtering and no mipmaps.
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = "OLY_TalonSolid",
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            tex.SetPixels(new[] { c, c, c, c });
            // Uploads the pixels and releases the CPU copy, so the texture cannot be read or
            // rewritten afterwards.
            tex.Apply(false, true);
            s_solid[key] = tex;
            return tex;
        }
    }
}
