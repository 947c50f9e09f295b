/*
 * Decides whether the worn quiver's model, posed at the back (spot 1) or otherwise at the hip,
 * overlaps the back-slot instances of the parked left and right items. Clips first drops instances
 * that cannot clash or belong to the other spot, then builds an oriented box from the quiver mesh
 * bounds through the bone's world matrix and two pose transforms, and tests it against a box for
 * every enabled renderer of what remains. Results are cached under a string of instance and mesh
 * ids, quality, spot and look version. BackKey gives callers a cheap int for noticing that the
 * back-slot instances changed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // The worn quiver's two looks assume their carrying spot is free: the BACK look sits on
    // the spine, the HIP look at its fixed hip spot. Gear parked on the back or the hip may
    // take the same place. The clash is measured on the MESH: the quiver model's bounds at
    // the spot, through the bone's world matrix, against the world boxes of the parked
    // items' visible renderers; boxes overlap -> it clips. Answers are cached per key.
    internal static class QuiverBackClip
    {
        /// <summary>
        /// Harmony field references reach these non-public VisEquipment and Humanoid fields by
        /// name.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftBack
            = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftBackItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightBack
            = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightBackItemInstance");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft
            = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight
            = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        /// <summary>
        /// Clash answers by key; emptied whole once it passes 256 entries.
        /// </summary>
        private static readonly Dictionary<string, bool> s_seen = new Dictionary<string, bool>();
        /// <summary>
        /// One list refilled by both Key and Hits on each call.
        /// </summary>
        private static readonly List<Renderer> s_rends = new List<Renderer>();

        /// <summary>
        /// Anything using the Bows skill counts as a bow.
        /// </summary>
        private static bool IsBow(ItemDrop.ItemData it)
            => it?.m_shared != null && it.m_shared.m_skillType == Skills.SkillType.Bows;

        // From the player's hidden (parked) items.
        internal static bool Clips(Player p, int q, int spot)
        {
            var vis = p ? p.GetComponent<VisEquipment>() : null;
            // No VisEquipment on the player means no clash.
            return vis && Clips(vis, HiddenLeft(p), HiddenRight(p), q, spot);
        }
        // ... and from any given pair of parked items.
        internal static bool Clips(VisEquipment vis, ItemDrop.ItemData leftItem, ItemDrop.ItemData rightItem,
            int q, int spot)
        {
            if (!vis) return false;
            var left = LeftBack(vis);   // the back-slot instances
            var right = RightBack(vis);
            if (Weapons.GuardianShield.IsOursFast(leftItem)) left = null; // the towed shield is
            if (IsBow(leftItem)) left = null;                   // no clash, and neither is
            if (IsBow(rightItem)) right = null;                 // a parked bow
            // At the back spot only what is not on the hip counts; at the hip only what is.
            if (spot == 1) { if (OnHip(vis, left)) left = null; if (OnHip(vis, right)) right = null; }
            else { if (!OnHip(vis, left)) left = null; if (!OnHip(vis, right)) right = null; }
            // Nothing left to clash with.
            if (!left && !right) return false;
            // p0 names the bone and a first transform; p, r and sc are a second transform layered
            // on it below.
            QuiverLook.SpotPose(spot, out var p0, out var p, out var r, out var sc);
            var bone = QuiverLook.BodyBone(vis, p0.Bone);
            // A missing bone or quiver mesh is reported as no clash and nothing is cached.
            if (!bone || !WeaponVisuals.LoadModel(Weapons.RunicQuiver.ObjFor(q), out var mesh, out _) || !mesh)
                return false;
            // Mesh ids in the key make a changed look on the same instance test again; LookVersion
            // keeps answers apart across look versions.
            var key = Key(left) + "|" + Key(right) + "|" + q + "|" + spot + "|" + Weapons.RunicQuiver.LookVersion;
            if (s_seen.TryGetValue(key, out var hit)) return hit;
            // Bone local-to-world, then the spot pose, then the offset; only the quiver box gets
            // the margin, 0.02 m added to each half-extent.
            var quiver = Box.From(bone.localToWorldMatrix
                * Matrix4x4.TRS(p0.Pos, p0.Rot, Vector3.one * p0.Scale)
                * Matrix4x4.TRS(p, Quaternion.Euler(r), Vector3.one * sc), mesh.bounds, Margin);
            // The right instance is tested only when the left misses; how describes the first hit.
            bool clips = Hits(left, quiver, out var how) || Hits(right, quiver, out how);
            Jotunn.Logger.LogInfo("Runic Quiver back check: spot " + (spot == 2 ? "hip" : "back")
                + ", left " + (left ? left.name : "-") + ", right " + (right ? right.name : "-") + ": "
                + (clips ? "clips (" + how + ")" : "clear"));
            if (s_seen.Count > 256) s_seen.Clear(); // keep the cache small
            s_seen[key] = clips;
            return clips;
        }
        // A key for the current back-slot instances.
        internal static int BackKey(VisEquipment vis)
        {
            if (!vis) return 0;
            var a = LeftBack(vis); var b = RightBack(vis);
            // Folded as a * 31 + b, so swapping left and right changes the key; an empty slot
            // counts as 0.
            return (a ? a.GetInstanceID() : 0) * 31 + (b ? b.GetInstanceID() : 0);
        }

        // An instance under the back-tool attach point counts as on the hip.
        private static bool OnHip(VisEquipment vis, GameObject go)
            => go && vis.m_backTool && go.transform.IsChildOf(vis.m_backTool);

        // The instance id plus the ids of the meshes it draws.
        private static string Key(GameObject go)
        {
            if (!go) return "0";
            int h = go.GetInstanceID();
            // Inactive children are skipped.
            go.GetComponentsInChildren(false, s_rends);
            // Each mesh id is folded in with * 31; int overflow wraps.
            foreach (var r in s_rends) { var m = MeshOf(r, out _); if (m) h = h * 31 + m.GetInstanceID(); }
            return h.ToString();
        }

        private static bool Hits(GameObject go, Box quiver, out string why)
        {
            why = "";
            if (!go) return false;
            go.GetComponentsInChildren(false, s_rends);
            foreach (var r in s_rends)
            {
                if (!r.enabled) continue; // hidden renderers don't count
                var m = MeshOf(r, out var local);
                if (!m) continue;
                // The parked item's box has no margin.
                var b = Box.From(r.transform.localToWorldMatrix, local, 0);
                if (b.Overlaps(quiver)) { why = r.name + " mesh " + m.name + ", box size "
                    + (b.E * 2f).ToString() + " m, " + (b.C - quiver.C).magnitude.ToString("0.00") + " m from the quiver's middle"; return true; }
            }
            return false;
        }

        // The bounds ride along with the mesh: a skinned renderer's own local bounds,
        // a plain renderer's mesh bounds.
        private static Mesh MeshOf(Renderer r, out Bounds local)
        {
            local = default;
            if (r is SkinnedMeshRenderer smr) { local = smr.localBounds; return smr.sharedMesh; }
            if (r is MeshRenderer)
            {
                var f = r.GetComponent<MeshFilter>(); var m = f ? f.sharedMesh : null;
                if (m) local = m.bounds; return m;
            }
            return null;
        }

        private const float Margin = 0.02f;

        // Oriented box: centre, three unit axes, and the half-extent along each axis
        // (margin folded in). Overlap via SAT over the 15 candidate axes.
        private struct Box
        {
            public Vector3 C, A0, A1, A2, E;
            /// <summary>
            /// The transformed unit axes give the box axes; their lengths are the scale, folded
            /// into the extents so the axes stay unit, e.g. scale 2 on x with extents.x 0.1 gives
            /// E.x = 0.2 + margin.
            /// </summary>
            public static Box From(Matrix4x4 m, Bounds b, float margin)
            {
                var ax0 = m.MultiplyVector(Vector3.right);
                var ax1 = m.MultiplyVector(Vector3.up);
                var ax2 = m.MultiplyVector(Vector3.forward);
                // A zero-length axis falls back to the world axis.
                float l0 = ax0.magnitude, l1 = ax1.magnitude, l2 = ax2.magnitude;
                return new Box
                {
                    C = m.MultiplyPoint3x4(b.center),
                    A0 = l0 > 1e-9f ? ax0 / l0 : Vector3.right,
                    A1 = l1 > 1e-9f ? ax1 / l1 : Vector3.up,
                    A2 = l2 > 1e-9f ? ax2 / l2 : Vector3.forward,
                    E = new Vector3(b.extents.x * l0 + margin, b.extents.y * l1 + margin, b.extents.z * l2 + margin),
                };
            }
            private Vector3 Axis(int i) => i == 0 ? A0 : (i == 1 ? A1 : A2);
            // Projected radius of this box onto direction n
            private float Reach(Vector3 n)
                => E.x * Mathf.Abs(Vector3.Dot(A0, n)) + E.y * Mathf.Abs(Vector3.Dot(A1, n)) + E.z * Mathf.Abs(Vector3.Dot(A2, n));
            public bool Overlaps(Box o)
            {
                // d points from this box's centre to the other's.
                var d = o.C - C;
                // The six face normals of both boxes are tried first.
                for (int i = 0; i < 3; i++) { if (Apart(Axis(i), o, d)) return false; if (Apart(o.Axis(i), o, d)) return false; }
                // Then the nine edge cross products; near-parallel pairs give a near-zero cross
                // and are skipped, as the face normals already cover them.
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++)
                {
                    var n = Vector3.Cross(Axis(i), o.Axis(j));
                    if (n.sqrMagnitude < 1e-8f) continue;
                    if (Apart(n.normalized, o, d)) return false;
                }
                // No separating axis among the fifteen means the boxes overlap.
                return true;
            }
            private bool Apart(Vector3 n, Box o, Vector3 d)
                => Mathf.Abs(Vector3.Dot(d, n)) > Reach(n) + o.Reach(n);
        }
    }
}
