using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // The lightning dash's path along the ground: how far it can run from where the player stands before
    // a wall, an edge, water, lava or a vehicle stops it, and where it lands.
    internal static class DashPath
    {
        public const string NoRoom = "$oly_dash_noroom";

        public const float BodyR = 0.49f;
        public const float BodyH = 1.85f;
        public const float ProbeR = 0.47f;     // the sweep's and the landing test's radius
        public const float Step = 0.25f;       // the walk's step along the ground
        public const float StepUp = 0.45f;     // the sweep starts this high over the feet
        public const float MaxRise = 0.36f;    // more rise than this in one step is a wall
        public const float RayTop = 0.75f;
        public const float WaterStop = 0.6f;
        public const float EdgeMargin = 0.3f;
        public const float EndExtend = 1.5f;

        private static readonly float[] GuardHeights = { 1.2f, 0.55f }; // chest, and a wall under the knees

        private const float SubStep = 0.05f;
        private const float SteepY = 0.57f; // a normal steeper than this is a wall
        private static int s_vehicleLayer = -2; // LayerMask.NameToLayer("vehicle"), cached
        private static int s_worldMask;

        // With vehicles taken as ground, a pulled cart is walked over instead of stopping the dash.
        private static bool s_vehiclesAsGround;
        private static bool s_ignoreWater;
        private static bool s_ignoreWalls;

        // Every cart in the world, read once from Vagon.m_instances.
        private static System.Collections.IList s_carts;
        private static bool s_cartsBound;

        public static int WorldMask
            => s_worldMask == 0
                ? (s_worldMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle"))
                : s_worldMask;

        // --- gating ---------------------------------------------------------------------------

        // Why the dash can't start where the player stands, as a localization key; null if it can.
        public static string StartRefusal(Player p)
        {
            if (!p) return "$oly_dash_busy";
            if (!PlayerFlight.Available || PlayerFlight.Flying) return "$oly_dash_busy";

            Vector3 pos = p.transform.position;

            if (p.GetStandingOnShip() != null) return "$oly_dash_vehicle";
            if (Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out RaycastHit ride,
                EndExtend, WorldMask, QueryTriggerInteraction.Ignore)
                && IsVehicle(ride.collider))
            return "$oly_dash_vehicle";

            if (PullingCart(p)) return "$oly_dash_vehicle";
            if (p.IsSwimming() || Floating.GetLiquidLevel(pos + Vector3.up * WaterStop, 1f, LiquidType.All)
                > pos.y + WaterStop) return "$oly_dash_water";
            if (p.IsDebugFlying() || !p.IsOnGround()) return "$oly_dash_ground";
            if (p.IsEncumbered()) return "$oly_dash_heavy";

            return null;
        }

        // Whether the player is pulling a cart.
        private static bool PullingCart(Player p)
        {
            if (!s_cartsBound)
            {
                s_cartsBound = true;
                try { s_carts = AccessTools.Field(typeof(Vagon), "m_instances")?.GetValue(null) as System.Collections.IList; }
                catch (System.Exception e) { Jotunn.Logger.LogWarning("Lightning dash: the cart list can't be read (" + e.Message + ")"); }
                if (s_carts == null) Jotunn.Logger.LogWarning("Lightning dash: Vagon.m_instances not found (game update?); a cart you pull is not checked");
            }
            if (s_carts == null) return false;
            foreach (object o in s_carts)
                if (o is Vagon v && v && v.IsAttached(p)) return true;
            return false;
        }

        // --- the walk ---------------------------------------------------------------------------

        // One walk along `dir` from where he stands, never farther than `distance + EndExtend`.
        public static Result Plan(Player p, Vector3 dir, float distance, float wallGap, float minRoom, float maxDrop,
            bool vehiclesAsGround = false, bool ignoreWater = false, bool ignoreWalls = false)
        {
            s_vehiclesAsGround = vehiclesAsGround;
            s_ignoreWater = ignoreWater;
            s_ignoreWalls = ignoreWalls;
            try { return PlanInner(p, dir, distance, wallGap, minRoom, maxDrop); }
            finally { s_vehiclesAsGround = false; s_ignoreWater = false; s_ignoreWalls = false; }
        }

        private static Result PlanInner(Player p, Vector3 dir, float distance, float wallGap, float minRoom, float maxDrop)
        {
            Result r = new Result();
            dir.y = 0f;
            if (!p || dir.sqrMagnitude < 1e-6f) { r.Refusal = NoRoom; return r; }
            dir.Normalize();

            Vector3 start = p.transform.position;
            r.Start = start;
            r.Dir = dir;
            r.Feet.Add(start);

            int mask = WorldMask;
            distance = Mathf.Max(0f, distance);
            float far = distance + EndExtend;
            float stopAt = far;
            Stop why = Stop.None;
            float reach = BodyR + wallGap + minRoom;

            // --- walls -----------------------------------------------------------------------

            if (!s_ignoreWalls) foreach (float gh in GuardHeights)
            {
                if (Physics.Raycast(start + Vector3.up * gh, dir, out RaycastHit hit, reach,
                    mask, QueryTriggerInteraction.Ignore))
                {
                    if (hit.normal.y < SteepY || StopsAt(hit.collider))
                    {
                        if (OverCart(hit.collider)) continue; // see OverCart
                        float at = hit.distance - BodyR - wallGap;
                        if (at < stopAt)
                        {
                            stopAt = at;
                            why = StopsAt(hit.collider) ? Stop.Vehicle : Stop.Wall;
                        }
                    }
                }
            }

            // --- along the ground ------------------------------------------------------------

            Vector3 prev = start;
            float sPrev = 0f;
            for (int n = 1; sPrev < stopAt && sPrev < far && n < 200; n++)
            {
                float s = n * Step;
                Vector3 xz = start + dir * s;

                Vector3 foot;
                RaycastHit gh;
                float face = float.MaxValue;
                Stop at = Stop.None;
                bool stepped = false;

                // The probe starts over the last foot point.
                bool capsule = Physics.Raycast(new Vector3(xz.x, prev.y + RayTop, xz.z),
                    Vector3.down, out gh, RayTop + maxDrop, mask, QueryTriggerInteraction.Ignore);
                if (capsule) foot = gh.point;
                else foot = new Vector3(xz.x, prev.y, xz.z);

                if (!capsule) { face = sPrev - EdgeMargin; at = Stop.Edge; stepped = true; }
                else if (s_ignoreWalls && (StopsAt(gh.collider) || foot.y - prev.y > MaxRise)
                         && !OverCart(gh.collider))
                {
                    foot = new Vector3(xz.x, prev.y, xz.z); stepped = true;
                }
                else if (StopsAt(gh.collider) || foot.y - prev.y > MaxRise && !OverCart(gh.collider))
                {
                    at       = StopsAt(gh.collider) ? Stop.Vehicle : Stop.Wall;
                    face     = FaceAt(start, dir, prev, sPrev, mask, maxDrop) - BodyR - wallGap;
                    stepped  = true;
                }
                else if (!s_ignoreWater && !IsVehicle(gh.collider)
                         && Floating.GetLiquidLevel(foot + Vector3.up * WaterStop, 1f, LiquidType.All)
                            > foot.y + WaterStop)
                {
                    face = sPrev - EdgeMargin; at = Stop.Water;
                }
                else if (IsLava(gh, foot))
                {
                    face = sPrev - EdgeMargin; at = Stop.Lava;
                }

                Vector3 delta = (stepped || foot.y < prev.y ? new Vector3(xz.x, prev.y, xz.z) : foot) - prev;
                float got = delta.magnitude;
                if (!s_ignoreWalls && got > 1e-4f
                    && Sweep(prev, delta / got, got, mask, out float hitDist, out bool vehicle))
                {
                    Vector3 flat = delta;
                    flat.y = 0f;
                    float along = sPrev + hitDist * flat.magnitude / got - wallGap - 0.02f;
                    if (along < face) { face = along; at = vehicle ? Stop.Vehicle : Stop.Wall; }
                }

                if (at != Stop.None)
                {
                    if (face >= stopAt) break; // nothing in front of the best stop so far
                    stopAt = face;
                    why = at;
                    break;
                }

                r.Feet.Add(foot);
                prev = foot;
                sPrev = s;
            }

            r.StopAt = stopAt;
            r.Why = stopAt < distance ? why : Stop.None;

            // --- the landing: if someone stands there, the nearest free spot, farther first -----

            float end = Mathf.Min(stopAt, distance);
            if (end >= minRoom && Occupied(p, r.FootAt(end)))
            {
                float ceiling = Mathf.Min(stopAt, distance + EndExtend);
                float best = -1f;
                for (float a = end + Step; a <= ceiling + 1e-3f && best < 0f; a += Step)
                    if (!Occupied(p, r.FootAt(a))) best = a;
                for (float a = end - Step; a >= minRoom - 1e-3f && best < 0f; a -= Step)
                    if (!Occupied(p, r.FootAt(a))) best = Mathf.Max(a, minRoom);
                if (best >= 0f) { end = best; r.Moved = true; }
            }

            r.Length = end;
            r.EndFoot = r.FootAt(end);

            if (end < minRoom) r.Refusal = NoRoom;
            return r;
        }

        // How far past sPrev the ground still rises gently enough before the face that stopped the walk.
        private static float FaceAt(Vector3 start, Vector3 dir, Vector3 prev, float sPrev, int mask, float maxDrop)
        {
            float ok = sPrev;
            for (float s = SubStep; s < Step - 1e-3f; s += SubStep)
            {
                Vector3 xz = start + dir * (sPrev + s);
                if (!Physics.Raycast(new Vector3(xz.x, prev.y + RayTop, xz.z),
                    Vector3.down, out RaycastHit g, RayTop + maxDrop, mask, QueryTriggerInteraction.Ignore)
                    || StopsAt(g.collider)
                    || g.point.y - prev.y > MaxRise * s / Step + 0.02f) break;
                ok = sPrev + s;
            }
            return ok;
        }

        // A capsule cast from one foot point to the next. Ground flat enough to stand on does not count,
        // unless it is a vehicle the dash stops at.
        private static bool Sweep(Vector3 from, Vector3 dir, float dist, int mask, out float hitDist, out bool vehicle)
        {
            hitDist = float.MaxValue;
            vehicle = false;
            Vector3 lower = from + Vector3.up * (StepUp + ProbeR);
            Vector3 upper = from + Vector3.up * (BodyH - ProbeR);
            int n = Physics.CapsuleCastNonAlloc(lower, upper, ProbeR, dir, s_hits, dist, mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = s_hits[i];
                if (!h.collider) continue;
                if (OverCart(h.collider)) continue;

                bool structural = StopsAt(h.collider);
                if (h.distance > 0f && !structural && h.normal.y >= SteepY) continue;

                if (h.distance < hitDist) { hitDist = Mathf.Max(0f, h.distance); vehicle = structural; }
            }
            System.Array.Clear(s_hits, 0, n);
            return hitDist < float.MaxValue;
        }

        private static bool IsLava(RaycastHit gh, Vector3 g)
        {
            Heightmap hm = gh.collider ? gh.collider.GetComponent<Heightmap>() : null;
            return hm && hm.IsLava(g, WaterStop);
        }

        private static bool IsVehicle(Collider c)
        {
            return c && c.gameObject.layer == VehicleLayer;
        }

        // A vehicle stops the dash unless vehicles are taken as ground.
        private static bool StopsAt(Collider c)
        {
            return !s_vehiclesAsGround && IsVehicle(c);
        }

        // With vehicles taken as ground, a cart is walked over.
        private static bool OverCart(Collider c)
        {
            return s_vehiclesAsGround && c && IsVehicle(c) && c.GetComponentInParent<Vagon>();
        }

        // --- the target ------------------------------------------------------------------------

        // Someone else, alive, stands where the body would land.
        public static bool Occupied(Player p, Vector3 foot)
        {
            int n = Physics.OverlapCapsuleNonAlloc(foot + Vector3.up * ProbeR,
                foot + Vector3.up * (BodyH - ProbeR), ProbeR, s_cols,
                Targeting.CharMask, QueryTriggerInteraction.Ignore);

            bool occupied = false;
            for (int i = 0; i < n && !occupied; i++)
            {
                Collider col = s_cols[i];
                if (!col) continue;

                GameObject go = Projectile.FindHitObject(col);
                Character ch = go ? go.GetComponent<Character>() : null;
                if (ch && !ReferenceEquals(ch, p) && !ch.IsDead()) occupied = true;
            }

            System.Array.Clear(s_cols, 0, n);
            return occupied;
        }

        private static readonly Collider[] s_cols = new Collider[32];
        private static readonly RaycastHit[] s_hits = new RaycastHit[16];

        internal sealed class Result
        {
            public Vector3 Start;
            public Vector3 Dir;
            public Vector3 EndFoot;
            public float Length;                     // how far the dash runs, landing room applied
            public float StopAt;                     // where the walk stopped
            public Stop Why;                         // what stopped it short of the distance asked for
            public bool Moved;                       // the landing was moved off someone standing there
            public string Refusal;

            public float Progress(Vector3 pos)
            {
                Vector3 d = pos - Start;
                d.y = 0f;
                return Vector3.Dot(d, Dir);
            }

            public Vector3 FootAt(float s)
            {
                if (Feet.Count == 0) return Start + Dir * Mathf.Max(0f, s);
                s = Mathf.Max(0f, s);
                int last = Feet.Count - 1;
                int i = Mathf.FloorToInt(s / Step);
                if (i >= last) return Feet[last] + Dir * (s - last * Step);
                return Vector3.Lerp(Feet[i], Feet[i + 1], s / Step - i);
            }

            public readonly List<Vector3> Feet = new List<Vector3>();
        }

        public enum Stop { None, Wall, Vehicle, Edge, Water, Lava }

        private static int VehicleLayer
            => s_vehicleLayer == -2 ? (s_vehicleLayer = LayerMask.NameToLayer("vehicle")) : s_vehicleLayer;
    }
}
