// Stand-in for UnityEngine's Physics: ray, shape-cast and overlap queries over the enabled colliders on active objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        internal const int DefaultRaycastLayers = ~(1 << 2);
        internal const int AllLayers = -1;

        // Unity's default for QueryTriggerInteraction.UseGlobal (Physics.queriesHitTriggers).
        private const bool QueriesHitTriggers = true;

        private static Vector3 s_gravity = new Vector3(0f, -9.81f, 0f);

        public static Vector3 gravity
        {
            get => s_gravity;
            set => s_gravity = value;
        }

        private struct Candidate
        {
            public Collider Collider;
            public PhysicsShape Shape;
        }

        [ThreadStatic] private static List<Candidate> s_candidates;
        [ThreadStatic] private static List<RaycastHit> s_found;

        /// <summary>Colliders that a query with this mask and trigger rule sees; forgets destroyed ones.</summary>
        private static List<Candidate> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Candidate> list = s_candidates ?? (s_candidates = new List<Candidate>());
            list.Clear();
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && QueriesHitTriggers);
            List<Collider> live = Collider.s_live;
            for (int i = 0; i < live.Count; i++)
            {
                Collider c = live[i];
                if (!c.IsLive) continue;
                if (c.isTrigger && !triggers) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (!c.TryGetShape(out PhysicsShape shape)) continue;
                list.Add(new Candidate { Collider = c, Shape = shape });
            }
            return list;
        }

        private static RaycastHit MakeHit(Collider c, Vector3 point, Vector3 normal, float distance) =>
            new RaycastHit { m_Collider = c, m_Point = point, m_Normal = normal, m_Distance = distance };

        /// <summary>All hits of a sphere (radius 0 = ray) swept along direction. With reportStartOverlaps, colliders
        /// the sphere already touches come back with distance 0, point zero and normal -direction (as Unity's *All/NonAlloc).</summary>
        private static List<RaycastHit> SweepAll(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction q, bool reportStartOverlaps)
        {
            List<RaycastHit> found = s_found ?? (s_found = new List<RaycastHit>());
            found.Clear();
            float len = direction.magnitude;
            if (len < 1e-9f || maxDistance < 0f || float.IsNaN(maxDistance)) return found;
            Vector3 dir = direction / len;
            foreach (Candidate cand in Candidates(layerMask, q))
            {
                if (cand.Shape.Distance(origin) <= radius)
                {
                    if (reportStartOverlaps) found.Add(MakeHit(cand.Collider, Vector3.zero, -dir, 0f));
                    continue;
                }
                if (cand.Shape.Sweep(origin, dir, radius, maxDistance, out float d, out Vector3 p, out Vector3 n))
                    found.Add(MakeHit(cand.Collider, p, n, d));
            }
            return found;
        }

        private static bool Nearest(List<RaycastHit> found, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (found.Count == 0) return false;
            int best = 0;
            for (int i = 1; i < found.Count; i++)
            {
                if (found[i].distance < found[best].distance) best = i;
            }
            hitInfo = found[best];
            return true;
        }

        private static int Fill(List<RaycastHit> found, RaycastHit[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SweepAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(SweepAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(SweepAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SweepAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return SweepAll(start, 0f, d, d.magnitude, layerMask, queryTriggerInteraction, false).Count > 0;
        }

        /// <summary>Nearest hit of a swept sphere; colliders it overlaps at the start are not reported (as Unity).</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(SweepAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(SweepAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SweepAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        /// <summary>Capsule sweep: colliders the capsule touches at the start come back at distance 0; the others are
        /// found by sweeping spheres spaced along the capsule's segment and keeping each collider's earliest contact.</summary>
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f || maxDistance < 0f) return 0;
            Vector3 dir = direction / len;
            float segLen = (point2 - point1).magnitude;
            // Unity sweeps the exact capsule, but here it is stood in for by 2 to 32 spheres
            // spaced along point1-point2. For example, a segment of length 2 with radius 0.5 gives
            // a spacing of max(0.05, 0.125) = 0.125 and ceil(2 / 0.125) + 1 = 17 spheres. Each
            // hit's distance, point and normal then come from whichever sample sphere touched
            // first, not from the capsule's own surface.
            int samples = Math.Min(32, Math.Max(2, (int)Math.Ceiling(segLen / Math.Max(0.05f, radius * 0.25f)) + 1));
            foreach (Candidate cand in Candidates(layerMask, queryTriggerInteraction))
            {
                if (cand.Shape.DistanceToSegment(point1, point2) <= radius)
                {
                    found.Add(MakeHit(cand.Collider, Vector3.zero, -dir, 0f));
                    continue;
                }
                bool any = false;
                RaycastHit best = default;
                for (int i = 0; i < samples; i++)
                {
                    Vector3 o = Vector3.Lerp(point1, point2, i / (float)(samples - 1));
                    if (cand.Shape.Sweep(o, dir, radius, maxDistance, out float d, out Vector3 p, out Vector3 n)
                        && (!any || d < best.distance))
                    {
                        best = MakeHit(cand.Collider, p, n, d);
                        any = true;
                    }
                }
                if (any) found.Add(best);
            }
            return Fill(found, results);
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Candidate cand in Candidates(layerMask, queryTriggerInteraction))
            {
                if (cand.Shape.OverlapsSphere(position, radius)) return true;
            }
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Candidate cand in Candidates(layerMask, queryTriggerInteraction))
            {
                if (cand.Shape.OverlapsSphere(position, radius)) found.Add(cand.Collider);
            }
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null) return 0;
            int n = 0;
            foreach (Candidate cand in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (cand.Shape.OverlapsSphere(position, radius)) results[n++] = cand.Collider;
            }
            return n;
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null) return 0;
            int n = 0;
            foreach (Candidate cand in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (cand.Shape.OverlapsCapsule(point0, point1, radius)) results[n++] = cand.Collider;
            }
            return n;
        }
        /// <summary>For Rigidbody's step: shortens (and slides) a body collider's move against the other non-trigger
        /// colliders it would run into. blockNormal is the surface normal that stopped it, or zero.</summary>
        internal static Vector3 BlockMove(Rigidbody body, Collider ownCollider, PhysicsShape shape, Vector3 move, float skin, out Vector3 blockNormal)
        {
            blockNormal = Vector3.zero;
            // Unity resolves a rigidbody's contacts in its physics simulation, but here the move
            // is checked only from sample spheres of the body's shape. A sphere gives its centre,
            // a capsule gives five evenly spaced points from P0 to P1, and a box gives its centre
            // with the smallest half extent as radius plus its eight corners as zero-radius
            // points.
            var samples = new List<KeyValuePair<Vector3, float>>();
            switch (shape.Kind)
            {
                case PhysicsShapeKind.Sphere:
                    samples.Add(new KeyValuePair<Vector3, float>(shape.Center, shape.Radius));
                    break;
                case PhysicsShapeKind.Capsule:
                    for (int i = 0; i < 5; i++)
                        samples.Add(new KeyValuePair<Vector3, float>(Vector3.Lerp(shape.P0, shape.P1, i / 4f), shape.Radius));
                    break;
                default:
                    Vector3 e = shape.HalfExtents;
                    samples.Add(new KeyValuePair<Vector3, float>(shape.Center, Math.Min(e.x, Math.Min(e.y, e.z))));
                    for (int i = 0; i < 8; i++)
                    {
                        var corner = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                        samples.Add(new KeyValuePair<Vector3, float>(shape.Center + shape.Rotation * corner, 0f));
                    }
                    break;
            }
            Transform own = body.transform;
            var others = new List<Candidate>();
            foreach (Candidate cand in Candidates(AllLayers, QueryTriggerInteraction.Ignore))
            {
                Transform t = cand.Collider.transform;
                if (t == own || t.IsChildOf(own) || cand.Collider.attachedRigidbody == body) continue;
                if ((ownCollider.excludeLayers.value & (1 << cand.Collider.gameObject.layer)) != 0) continue;
                if ((cand.Collider.excludeLayers.value & (1 << ownCollider.gameObject.layer)) != 0) continue;
                others.Add(cand);
            }
            if (others.Count == 0) return move;

            // Already touching: no moving further into what is touched.
            foreach (Candidate cand in others)
            {
                foreach (var sample in samples)
                {
                    Vector3 closest = cand.Shape.ClosestPoint(sample.Key);
                    Vector3 away = sample.Key - closest;
                    if (away.magnitude > sample.Value + skin || away.sqrMagnitude < 1e-12f) continue;
                    Vector3 n = away.normalized;
                    float into = Vector3.Dot(move, n);
                    if (into < 0f)
                    {
                        move -= n * into;
                        blockNormal = n;
                    }
                }
            }

            float len = move.magnitude;
            if (len < 1e-9f) return move;
            Vector3 dir = move / len;
            float best = float.PositiveInfinity;
            Vector3 bestNormal = Vector3.zero;
            foreach (Candidate cand in others)
            {
                foreach (var sample in samples)
                {
                    if (cand.Shape.Distance(sample.Key) <= sample.Value) continue;
                    if (cand.Shape.Sweep(sample.Key, dir, sample.Value, len + skin, out float d, out Vector3 p, out Vector3 n) && d < best)
                    {
                        best = d;
                        bestNormal = n;
                    }
                }
            }
            if (float.IsPositiveInfinity(best)) return move;
            // This is a stop-and-slide in place of Unity's solved contact response: the body stops
            // skin short of the earliest sweep hit, and the rest of the move loses its part along
            // that hit's normal. For example, a move of length 1 with a hit at 0.6 and skin 0.01
            // goes 0.59 along dir, and the other 0.41 slides along the surface.
            float allowed = Math.Max(0f, best - skin);
            if (allowed >= len) return move;
            Vector3 rest = dir * (len - allowed);
            rest -= bestNormal * Vector3.Dot(rest, bestNormal);
            blockNormal = bestNormal;
            return dir * allowed + rest;
        }
    }
}
