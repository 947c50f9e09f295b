// Stand-in for UnityEngine's MeshRenderer: draws the mesh of the MeshFilter beside it.
namespace UnityEngine
{
    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds DrawnBounds()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }
}
