// Stand-in for UnityEngine's LODGroup and LOD: renderers grouped by the screen height they show at.
namespace UnityEngine
{
    public sealed class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];

        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;

        public LOD[] GetLODs() => (LOD[])m_lods.Clone();

        public void SetLODs(LOD[] lods) => m_lods = lods == null ? new LOD[0] : (LOD[])lods.Clone();

        /// <summary>Fits the group's centre and size around its renderers' bounds.</summary>
        public void RecalculateBounds()
        {
            Bounds? all = null;
            foreach (LOD lod in m_lods)
            {
                if (lod.renderers == null) continue;
                foreach (Renderer r in lod.renderers)
                {
                    if (r == null) continue;
                    Bounds b = r.bounds;
                    if (all == null) all = b;
                    else { Bounds a = all.Value; a.Encapsulate(b); all = a; }
                }
            }
            if (all == null) return;
            localReferencePoint = transform.InverseTransformPoint(all.Value.center);
            Vector3 s = all.Value.size;
            size = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            fadeTransitionWidth = 0f;
            this.renderers = renderers;
        }
    }
}
