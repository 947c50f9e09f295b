// Stand-in for UnityEngine's MeshCollider: queried as the oriented box of its mesh's bounds.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override bool TryGetShape(out PhysicsShape shape)
        {
            shape = default;
            Mesh mesh = sharedMesh;
            if (mesh == null) return false;
            Bounds b = mesh.bounds;
            Transform t = transform;
            shape = PhysicsShape.Box(t.TransformPoint(b.center), t.rotation, Vector3.Scale(b.extents, AbsScale(t)));
            return true;
        }
    }
}
