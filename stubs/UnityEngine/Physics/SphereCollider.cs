// Stand-in for UnityEngine's SphereCollider: a sphere collider.
using System;

namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override bool TryGetShape(out PhysicsShape shape)
        {
            Transform t = transform;
            Vector3 s = AbsScale(t);
            shape = PhysicsShape.Sphere(t.TransformPoint(center), radius * Math.Max(s.x, Math.Max(s.y, s.z)));
            return true;
        }
    }
}
