// Stand-in for UnityEngine's LODGroup and LOD: renderers grouped by the screen height they show at.
namespace UnityEngine
{
    public sealed class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];

        // Centre (local) and size of the group, as RecalculateBounds fits them.
        private Vector3 m_localReferencePoint;
        private float m_size = 1f;

        public LOD[] GetLODs() => (LOD[])m_lods.Clone();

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
            m_localReferencePoint = transform.InverseTransformPoint(all.Value.center);
            Vector3 s = all.Value.size;
            m_size = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }
}
