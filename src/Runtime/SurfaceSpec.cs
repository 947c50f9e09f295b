using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// How one model surface is dressed: colors, a texture, an emission texture, a metal map, and its metallic
    /// and glossiness values.
    /// </summary>
    internal class SurfaceSpec
    {
        /// <summary>
        /// The sun-gold finish: a grey tint, fully metallic, with glossiness scaled by <paramref name="shine"/>.
        /// </summary>
        /// <param name="shine">Gloss factor, 1 = the standard sun gold.</param>
        public static SurfaceSpec SunGold(string texture, float shine = 1f) => new SurfaceSpec
        {
            Texture = texture,
            Tint = new Color(SunGoldPaint, SunGoldPaint, SunGoldPaint, 1),
            Metallic = 1f,
            Glossiness = Mathf.Clamp01(SunGoldGloss * shine)
        };

        public const float SunGoldPaint = 0.55f;
        public const float SunGoldGloss = 0.45f;

        public string Texture, EmissionTexture, MetalMap;
        public Color MetalColor = Color.white, Tint = Color.white, Emission = Color.black;
        public float Glossiness = 0.4f, Metallic, MetalGloss = -1f;
    }

    /// <summary>
    /// Everything needed to build one model: the file, the per-surface looks, its placement, and the trail and
    /// glow settings.
    /// </summary>
    internal class ModelSpec
    {
        public Dictionary<string, SurfaceSpec> Surfaces = new Dictionary<string, SurfaceSpec>();
        public string Obj;
        public Vector3 Offset = Vector3.zero, Euler = Vector3.zero;
        public float Scale = 1;
        public float TrailBase = 0.2f, TrailTip = 1.5f;
        public Color GlowLight = Color.clear;
        public float GlowIntensity = 1, GlowRange = 3, GlowAt = 0.7f;
        public Color TrailTint = Color.clear;

        public string MeshChild;

        public Quaternion? MeshRotation;

        public string LookKey;

        /// <summary>
        /// The surfaces for a quality level, when the look changes with it.
        /// </summary>
        public System.Func<int, Dictionary<string, SurfaceSpec>> SurfacesFor;
    }
}
