// Stand-in for UnityEngine's MeshFilter: which mesh a MeshRenderer draws (shared, or its own copy).
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        private Mesh m_mesh;
        // Whether the mesh is this filter's own copy (a copied filter makes its own again).
        [System.NonSerialized] private bool m_own;

        public Mesh sharedMesh
        {
            get => m_mesh;
            set { m_mesh = value; m_own = false; }
        }

        /// <summary>This filter's own copy of its mesh, made on first use as Unity does.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_mesh != null && !m_own)
                {
                    var copy = new Mesh();
                    copy.CopyFrom(m_mesh);
                    copy.name = m_mesh.name + " Instance";
                    m_mesh = copy;
                    m_own = true;
                }
                return m_mesh;
            }
            set { m_mesh = value; m_own = true; }
        }
    }
}
