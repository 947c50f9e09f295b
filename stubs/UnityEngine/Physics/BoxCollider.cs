// Stand-in for UnityEngine's BoxCollider: an oriented box collider.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryGetShape(out PhysicsShape shape)
        {
            Transform t = transform;
            shape = PhysicsShape.Box(t.TransformPoint(center), t.rotation, Vector3.Scale(size * 0.5f, AbsScale(t)));
            return true;
        }
    }
}
