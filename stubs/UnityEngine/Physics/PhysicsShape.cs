// Stand-in helper for UnityEngine's physics: a collider's world shape (sphere, capsule, oriented box) and its geometric queries.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unity has no such public type. In this stub, a collider is reduced to a sphere, a capsule or
    /// an oriented box, and queries answer for that shape, not for the collider's exact geometry.
    /// For example, a MeshCollider is answered as the box of its mesh's bounds.
    /// </summary>
    internal enum PhysicsShapeKind
    {
        Sphere,
        Capsule,
        Box
    }

    /// <summary>A convex world-space shape: sphere (Center, Radius), capsule (P0-P1, Radius) or oriented box
    /// (Center, Rotation, HalfExtents).</summary>
    internal struct PhysicsShape
    {
        public PhysicsShapeKind Kind;
        public Vector3 Center;
        public float Radius;
        public Vector3 P0;
        public Vector3 P1;
        public Quaternion Rotation;
        public Vector3 HalfExtents;

        public static PhysicsShape Sphere(Vector3 center, float radius) =>
            new PhysicsShape { Kind = PhysicsShapeKind.Sphere, Center = center, Radius = Math.Abs(radius), Rotation = Quaternion.identity };

        public static PhysicsShape Capsule(Vector3 p0, Vector3 p1, float radius) =>
            new PhysicsShape { Kind = PhysicsShapeKind.Capsule, P0 = p0, P1 = p1, Center = (p0 + p1) * 0.5f, Radius = Math.Abs(radius), Rotation = Quaternion.identity };

        public static PhysicsShape Box(Vector3 center, Quaternion rotation, Vector3 halfExtents) =>
            new PhysicsShape
            {
                Kind = PhysicsShapeKind.Box, Center = center, Rotation = rotation,
                HalfExtents = new Vector3(Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z))
            };

        /// <summary>World axis-aligned bounds.</summary>
        public Bounds GetBounds()
        {
            switch (Kind)
            {
                case PhysicsShapeKind.Sphere:
                    return new Bounds(Center, Vector3.one * (2f * Radius));
                case PhysicsShapeKind.Capsule:
                {
                    var b = new Bounds(P0, Vector3.one * (2f * Radius));
                    b.Encapsulate(new Bounds(P1, Vector3.one * (2f * Radius)));
                    return b;
                }
                default:
                {
                    Vector3 ax = Rotation * new Vector3(HalfExtents.x, 0f, 0f);
                    Vector3 ay = Rotation * new Vector3(0f, HalfExtents.y, 0f);
                    Vector3 az = Rotation * new Vector3(0f, 0f, HalfExtents.z);
                    var ext = new Vector3(
                        Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                        Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                        Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                    return new Bounds(Center, ext * 2f);
                }
            }
        }

        /// <summary>Closest point of the solid shape to p (p itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 p)
        {
            switch (Kind)
            {
                case PhysicsShapeKind.Sphere:
                {
                    Vector3 d = p - Center;
                    float m = d.magnitude;
                    return m <= Radius ? p : Center + d / m * Radius;
                }
                case PhysicsShapeKind.Capsule:
                {
                    Vector3 s = ClosestOnSegment(P0, P1, p);
                    Vector3 d = p - s;
                    float m = d.magnitude;
                    return m <= Radius ? p : s + d / m * Radius;
                }
                default:
                {
                    Quaternion inv = Quaternion.Inverse(Rotation);
                    Vector3 l = inv * (p - Center);
                    Vector3 c = new Vector3(
                        Mathf.Clamp(l.x, -HalfExtents.x, HalfExtents.x),
                        Mathf.Clamp(l.y, -HalfExtents.y, HalfExtents.y),
                        Mathf.Clamp(l.z, -HalfExtents.z, HalfExtents.z));
                    return Center + Rotation * c;
                }
            }
        }

        /// <summary>Distance from p to the solid shape (0 when inside).</summary>
        public float Distance(Vector3 p) => (ClosestPoint(p) - p).magnitude;

        /// <summary>Smallest distance from the segment a-b to the shape (a convex function along the segment).</summary>
        public float DistanceToSegment(Vector3 a, Vector3 b)
        {
            if ((b - a).sqrMagnitude < 1e-12f) return Distance(a);
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3f;
                float m2 = hi - (hi - lo) / 3f;
                if (Distance(a + (b - a) * m1) <= Distance(a + (b - a) * m2)) hi = m2;
                else lo = m1;
            }
            float best = Distance(a + (b - a) * ((lo + hi) * 0.5f));
            return Math.Min(best, Math.Min(Distance(a), Distance(b)));
        }

        /// <summary>Casts a sphere of radius r from origin along unit dir. Hits only if the sphere does not overlap at the start.
        /// Gives the travel distance, the contact point on the shape and the surface normal there.</summary>
        public bool Sweep(Vector3 origin, Vector3 dir, float r, float maxDistance, out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = 0f;
            point = Vector3.zero;
            normal = Vector3.zero;
            float t;
            switch (Kind)
            {
                case PhysicsShapeKind.Sphere:
                    if (!RaySphere(origin, dir, Center, Radius + r, out t)) return false;
                    break;
                case PhysicsShapeKind.Capsule:
                    if (!RayCapsule(origin, dir, P0, P1, Radius + r, out t)) return false;
                    break;
                default:
                {
                    Quaternion inv = Quaternion.Inverse(Rotation);
                    Vector3 lo = inv * (origin - Center);
                    Vector3 ld = inv * dir;
                    if (!RayRoundedBox(lo, ld, HalfExtents, r, out t)) return false;
                    break;
                }
            }
            if (t < 0f || t > maxDistance) return false;
            Vector3 at = origin + dir * t;
            distance = t;
            point = ClosestPoint(at);
            normal = SurfaceNormal(at, point, dir);
            if (r > 0f && (at - point).sqrMagnitude > 1e-12f) point = at + (point - at).normalized * r;
            else if (r > 0f) point = at - normal * r;
            // Contact point lies on the shape's surface.
            point = ClosestPoint(point);
            return true;
        }

        private Vector3 SurfaceNormal(Vector3 at, Vector3 onShape, Vector3 dir)
        {
            Vector3 d = at - onShape;
            if (d.sqrMagnitude > 1e-10f) return d.normalized;
            switch (Kind)
            {
                case PhysicsShapeKind.Sphere:
                {
                    Vector3 n = at - Center;
                    return n.sqrMagnitude > 1e-12f ? n.normalized : -dir;
                }
                case PhysicsShapeKind.Capsule:
                {
                    Vector3 n = at - ClosestOnSegment(P0, P1, at);
                    return n.sqrMagnitude > 1e-12f ? n.normalized : -dir;
                }
                default:
                {
                    Quaternion inv = Quaternion.Inverse(Rotation);
                    Vector3 l = inv * (at - Center);
                    int axis = 0;
                    float best = -1f;
                    for (int i = 0; i < 3; i++)
                    {
                        float e = Math.Max(HalfExtents[i], 1e-6f);
                        float k = Math.Abs(l[i]) / e;
                        if (k > best) { best = k; axis = i; }
                    }
                    Vector3 n = Vector3.zero;
                    n[axis] = l[axis] >= 0f ? 1f : -1f;
                    return Rotation * n;
                }
            }
        }

        /// <summary>True when a sphere at c with radius r overlaps the shape.</summary>
        public bool OverlapsSphere(Vector3 c, float r) => Distance(c) <= r;

        /// <summary>True when the capsule a-b with radius r overlaps the shape.</summary>
        public bool OverlapsCapsule(Vector3 a, Vector3 b, float r) => DistanceToSegment(a, b) <= r;

        /// <summary>True when the oriented box overlaps the shape (separating-axis test for boxes,
        /// closest-point tests for round shapes).</summary>
        public bool OverlapsBox(Vector3 center, Quaternion rotation, Vector3 halfExtents)
        {
            var box = Box(center, rotation, halfExtents);
            switch (Kind)
            {
                case PhysicsShapeKind.Sphere:
                    return box.Distance(Center) <= Radius;
                case PhysicsShapeKind.Capsule:
                    return box.DistanceToSegment(P0, P1) <= Radius;
                default:
                    return BoxesOverlap(this, box);
            }
        }

        private static bool BoxesOverlap(PhysicsShape a, PhysicsShape b)
        {
            Vector3[] aa = { a.Rotation * Vector3.right, a.Rotation * Vector3.up, a.Rotation * Vector3.forward };
            Vector3[] ba = { b.Rotation * Vector3.right, b.Rotation * Vector3.up, b.Rotation * Vector3.forward };
            Vector3 t = b.Center - a.Center;
            for (int i = 0; i < 3; i++)
            {
                if (Separated(aa[i], t, a, aa, b, ba)) return false;
                if (Separated(ba[i], t, a, aa, b, ba)) return false;
            }
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    Vector3 axis = Vector3.Cross(aa[i], ba[j]);
                    if (axis.sqrMagnitude < 1e-10f) continue;
                    if (Separated(axis.normalized, t, a, aa, b, ba)) return false;
                }
            }
            return true;
        }

        private static bool Separated(Vector3 axis, Vector3 t, PhysicsShape a, Vector3[] aa, PhysicsShape b, Vector3[] ba)
        {
            float ra = 0f, rb = 0f;
            for (int i = 0; i < 3; i++)
            {
                ra += a.HalfExtents[i] * Math.Abs(Vector3.Dot(aa[i], axis));
                rb += b.HalfExtents[i] * Math.Abs(Vector3.Dot(ba[i], axis));
            }
            return Math.Abs(Vector3.Dot(t, axis)) > ra + rb;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * t;
        }

        /// <summary>Entry distance of a ray into a sphere; false when it misses or starts inside.</summary>
        private static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float c0 = Vector3.Dot(m, m) - r * r;
            if (c0 <= 0f) return false; // starts inside
            float b = Vector3.Dot(m, d);
            if (b > 0f) return false;
            float disc = b * b - c0;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        /// <summary>Entry distance of a ray into a capsule; false when it misses or starts inside.</summary>
        private static bool RayCapsule(Vector3 o, Vector3 d, Vector3 p0, Vector3 p1, float r, out float t)
        {
            t = 0f;
            if ((o - ClosestOnSegment(p0, p1, o)).sqrMagnitude <= r * r) return false; // starts inside
            float best = float.PositiveInfinity;
            if (RaySphere(o, d, p0, r, out float ts) && ts < best) best = ts;
            if (RaySphere(o, d, p1, r, out ts) && ts < best) best = ts;
            Vector3 axis = p1 - p0;
            float len = axis.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = axis / len;
                Vector3 m = o - p0;
                Vector3 dp = d - u * Vector3.Dot(d, u);
                Vector3 mp = m - u * Vector3.Dot(m, u);
                float a = Vector3.Dot(dp, dp);
                if (a > 1e-12f)
                {
                    float b = Vector3.Dot(dp, mp);
                    float c = Vector3.Dot(mp, mp) - r * r;
                    float disc = b * b - a * c;
                    if (disc >= 0f)
                    {
                        float tc = (-b - (float)Math.Sqrt(disc)) / a;
                        if (tc >= 0f)
                        {
                            float s = Vector3.Dot(m + d * tc, u);
                            if (s >= 0f && s <= len && tc < best) best = tc;
                        }
                    }
                }
            }
            if (float.IsPositiveInfinity(best)) return false;
            t = best;
            return true;
        }

        /// <summary>Entry distance of a ray into an axis-aligned box [-e, e]; false when it misses or starts inside.</summary>
        private static bool RayAabb(Vector3 o, Vector3 d, Vector3 e, out float t)
        {
            t = 0f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -e[i] || o[i] > e[i]) return false;
                    continue;
                }
                float inv = 1f / d[i];
                float t1 = (-e[i] - o[i]) * inv;
                float t2 = (e[i] - o[i]) * inv;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                if (t1 > tmin) tmin = t1;
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmax < 0f) return false;
            if (tmin < 0f) return false; // starts inside
            t = tmin;
            return true;
        }

        /// <summary>Entry distance of a ray into the box [-e, e] grown by a radius r (Minkowski sum with a sphere).</summary>
        private static bool RayRoundedBox(Vector3 o, Vector3 d, Vector3 e, float r, out float t)
        {
            t = 0f;
            if (r <= 0f) return RayAabb(o, d, e, out t);
            Vector3 c = new Vector3(Mathf.Clamp(o.x, -e.x, e.x), Mathf.Clamp(o.y, -e.y, e.y), Mathf.Clamp(o.z, -e.z, e.z));
            if ((o - c).sqrMagnitude <= r * r) return false; // starts inside
            float best = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                Vector3 grown = e;
                grown[i] += r;
                if (RayAabb(o, d, grown, out float ts) && ts < best) best = ts;
            }
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3, k = (i + 2) % 3;
                for (int sj = -1; sj <= 1; sj += 2)
                {
                    for (int sk = -1; sk <= 1; sk += 2)
                    {
                        Vector3 a = Vector3.zero;
                        a[j] = sj * e[j];
                        a[k] = sk * e[k];
                        Vector3 b = a;
                        a[i] = -e[i];
                        b[i] = e[i];
                        if (RayCapsule(o, d, a, b, r, out float ts) && ts < best) best = ts;
                    }
                }
            }
            if (float.IsPositiveInfinity(best)) return false;
            t = best;
            return true;
        }
    }
}
