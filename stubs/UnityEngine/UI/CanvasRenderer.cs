// Stand-in for UnityEngine's CanvasRenderer: the per-graphic alpha the UI draws with (no drawing).
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        /// <summary>Nothing cross-fades here, so a graphic's renderer alpha stays 1.</summary>
        public float GetAlpha() => 1f;
    }
}
