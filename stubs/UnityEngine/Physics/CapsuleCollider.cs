// Stand-in for UnityEngine's CapsuleCollider: a capsule along the local X, Y or Z axis.
using System;

namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>0 = X, 1 = Y, 2 = Z axis.</summary>
        public int direction { get; set; } = 1;

        internal override bool TryGetShape(out PhysicsShape shape)
        {
            Transform t = transform;
            Vector3 s = AbsScale(t);
            int axis = direction < 0 || direction > 2 ? 1 : direction;
            float axisScale = s[axis];
            float radScale = Math.Max(s[(axis + 1) % 3], s[(axis + 2) % 3]);
            float r = radius * radScale;
            float half = Math.Max(0f, height * axisScale * 0.5f - r);
            Vector3 c = t.TransformPoint(center);
            Vector3 localAxis = Vector3.zero;
            localAxis[axis] = 1f;
            Vector3 worldAxis = (t.rotation * localAxis).normalized;
            shape = PhysicsShape.Capsule(c - worldAxis * half, c + worldAxis * half, r);
            return true;
        }
    }
}
