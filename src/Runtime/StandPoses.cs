/*
 * Places the copies of certain weapons that the game attaches to a buildable Armor stand into
 * fixed display poses. It also shows the quality level the stand stored for each item. OnBackItem
 * is the entry point for each attached copy: it reads the stored level, then looks the item's
 * prefab hash up in one of two pose tables. PlacingSecond picks the second-place table. Place
 * turns and moves the copy so the matching mesh rests in the stand's base or against its back
 * strut. BindConfig must run first: it fills both hash tables and the live-change hooks, and
 * Rebuild makes existing stands attach their items again when the master switch changes.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    internal static class StandPoses
    {
        /// <summary>
        /// Config section shared by the master switch and every per-pose offset and rotation entry.
        /// </summary>
        private const string Section = "Armor stand display";

        /// <summary>
        /// Null until BindConfig runs; OnBackItem treats null as on.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Gap in metres kept between the back-hung shield and the back strut.
        /// </summary>
        private const float BackGap = 0.005f;

        /// <summary>
        /// First-place poses, one per prefab. For OnBase poses, Spot is (stand-local x, stand-local
        /// z) and the lowest mesh point ends Depth below height 0.106. Otherwise Spot is (x,
        /// height) and Depth is the gap behind the strut. Dir(-Cos(35), -Sin(35), 0) gives about
        /// (-0.819, -0.574, 0).
        /// </summary>
        private static readonly StandPose[] Poses = new[]
        {
            new StandPose { Code = "LVB", Name = "Leviathan Axe", Prefab = "OLY_LeviathanAxe", Key = "Leviathan",
                Rest = "the toe of its bit 4.5 cm deep near the end of the front plank foot, turned round so the haft rises to the stand's left in front of the legs",
                Meshes = new[] { "leviathan_axe" }, Along = Dir(-Cos(35), -Sin(35), 0), Side = Dir(Sin(35), -Cos(35), 0), Turn = new Vector3(0, 158, 0),
                OnBase = true, Spot = new Vector2(0.052f, 0.47f), Depth = 0.045f },
            new StandPose { Code = "BOA", Name = "Blade of Olympus", Prefab = "OLY_BladeOfOlympus", Key = "Olympus",
                Rest = "its tip 4.5 cm deep in the right plank foot, leaning out to the right 10 degrees and forward 10 degrees",
                Meshes = new[] { "blade_of_olympus" }, Along = Dir(-Sin(10), -Cos(10), 0), Side = Dir(-Cos(10), Sin(10), 0), Turn = new Vector3(10, 0, 0),
                OnBase = true, Spot = new Vector2(0.42f, -0.078f), Depth = 0.045f },
            new StandPose { Code = "HPB", Name = "Huldra Pick", Prefab = "OLY_HuldraPick", Key = "Huldra Pick",
                Rest = "one point 2.5 cm deep in the front plank foot, the handle rising to the stand's right at 58 degrees",
                Meshes = new[] { "huldra_pick" }, Along = Dir(-Cos(58), -Sin(58), 0), Side = Dir(Sin(58), -Cos(58), 0), Turn = Vector3.zero,
                OnBase = true, Spot = new Vector2(0.1f, 0.3f), Depth = 0.025f },
            new StandPose { Code = "MJB", Name = "Mjolnir", Prefab = "OLY_Mjolnir", Key = "Mjolnir",
                Rest = "one edge of the head on the right plank foot, the handle leaning 48 degrees from upright onto the front of the post",
                Meshes = new[] { "mjolnir" }, Along = Dir(Sin(48) * Cos(-20), -Cos(48), Sin(48) * Sin(-20)), Side = Vector3.right, Turn = Vector3.zero,
                OnBase = true, Spot = new Vector2(0.34f, -0.078f), Depth = 0.004f },
            // Hung open on the back; the mesh may be either the open or the closed shield.
            new StandPose { Code = "GSA", Name = "Guardian Shield", Prefab = "OLY_GuardianShield", Key = "Guardian Shield",
                Rest = "open on the back, face out, its grip at 1.42 m and its back side resting on the end of the stand's back strut",
                Meshes = new[] { "OLY_guardian_shield_open", "guardian_shield" }, Along = Vector3.up, Side = Vector3.right, Turn = Vector3.zero,
                OnBase = false, Spot = new Vector2(0f, 1.42f), Depth = BackGap },
            new StandPose { Code = "DRB", Name = "Draupnir Spear", Prefab = "OLY_Draupnir", Key = "Draupnir Spear",
                Rest = "its butt spike 6 cm deep in the right plank foot, the spear leaning out to the right 18 degrees, blade up, broad face to the front",
                Meshes = new[] { "draupnir_lower" }, Along = Dir(Sin(18), Cos(18), 0), Side = Dir(Cos(18), -Sin(18), 0), Turn = Vector3.zero,
                OnBase = true, Spot = new Vector2(0.42f, -0.078f), Depth = 0.06f },
            new StandPose { Code = "TBB", Name = "Talon Bow", Prefab = "OLY_TalonBow", Key = "Talon Bow",
                Rest = "its lower raven head resting on the right plank foot, the bow standing beside the post, leaning forward 14 degrees, the string toward the post",
                Meshes = new[] { "talon_bow" }, Along = Dir(Sin(2), Cos(2), Sin(14)), Side = Dir(-Cos(2), Sin(2), 0), Turn = Vector3.zero,
                OnBase = true, Spot = new Vector2(0.27f, -0.078f), Depth = 0.01f },
        };

        // The second place: the left plank foot.
        private const float LeftFootZ = 0.078f;

        /// <summary>
        /// Second-place poses on the left foot, mostly mirroring the first-place x values. Keys
        /// carry "(second place)" so they get their own config entries. There is no shield here, so
        /// a second shield finds no pose and keeps the game's look.
        /// </summary>
        private static readonly StandPose[] SecondPoses = new[]
        {
            new StandPose { Code = "LVB2", Name = "Leviathan Axe", Prefab = "OLY_LeviathanAxe", Key = "Leviathan (second place)",
                Rest = "the big side of its bit 4.5 cm deep in the left plank foot, haft rising to the stand's left at 40 degrees, turned 22 degrees towards the front",
                Meshes = new[] { "leviathan_axe" }, Along = Dir(Cos(40), -Sin(40), 0), Side = Dir(-Sin(40), -Cos(40), 0), Turn = new Vector3(0, 22, 0),
                OnBase = true, Spot = new Vector2(-0.24f, LeftFootZ), Depth = 0.045f },
            new StandPose { Code = "BOA2", Name = "Blade of Olympus", Prefab = "OLY_BladeOfOlympus", Key = "Olympus (second place)",
                Rest = "its tip 4.5 cm deep in the left plank foot, leaning out to the left 10 degrees and forward 10 degrees",
                Meshes = new[] { "blade_of_olympus" }, Along = Dir(Sin(10), -Cos(10), 0), Side = Dir(Cos(10), Sin(10), 0), Turn = new Vector3(10, 0, 0),
                OnBase = true, Spot = new Vector2(-0.42f, LeftFootZ), Depth = 0.045f },
            new StandPose { Code = "HPB2", Name = "Huldra Pick", Prefab = "OLY_HuldraPick", Key = "Huldra Pick (second place)",
                Rest = "one point 2.5 cm deep in the left plank foot, the handle rising to the stand's left at 58 degrees",
                Meshes = new[] { "huldra_pick" }, Along = Dir(Cos(58), -Sin(58), 0), Side = Dir(Sin(58), Cos(58), 0), Turn = Vector3.zero,
                OnBase = true, Spot = new Vector2(-0.34f, LeftFootZ), Depth = 0.025f },
            new StandPose { Code = "MJB2", Name = "Mjolnir", Prefab = "OLY_Mjolnir", Key = "Mjolnir (second place)",
                Rest = "standing on its head on the left plank foot, the handle straight up",
                Meshes = new[] { "mjolnir" }, Along = Vector3.down, Side = Vector3.right, Turn = Vector3.zero,
                OnBase = true, Spot = new Vector2(-0.36f, LeftFootZ), Depth = 0.004f },
            new StandPose { Code = "DRB2", Name = "Draupnir Spear", Prefab = "OLY_Draupnir", Key = "Draupnir Spear (second place)",
                Rest = "its butt spike 6 cm deep in the left plank foot's end, the spear leaning out to the left 15 degrees",
                Meshes = new[] { "draupnir_lower" }, Along = Dir(-Sin(15), Cos(15), 0), Side = Dir(Cos(15), Sin(15), 0), Turn = Vector3.zero,
                OnBase = true, Spot = new Vector2(-0.52f, LeftFootZ), Depth = 0.06f },
            new StandPose { Code = "TBB2", Name = "Talon Bow", Prefab = "OLY_TalonBow", Key = "Talon Bow (second place)",
                Rest = "its lower raven head resting on the left plank foot, the bow standing beside the post, leaning out to the left 8 degrees, the string toward the post",
                Meshes = new[] { "talon_bow" }, Along = Dir(-Sin(8), Cos(8), 0), Side = Dir(Cos(8), Sin(8), 0), Turn = Vector3.zero,
                OnBase = true, Spot = new Vector2(-0.31f, LeftFootZ), Depth = 0.01f },
        };



        /// <summary>
        /// Both maps are keyed by the stable hash of the prefab name. They stay empty until
        /// BindConfig fills them, so no weapon is posed before then.
        /// </summary>
        private static readonly Dictionary<int, StandPose> ByHash = new Dictionary<int, StandPose>();
        private static readonly Dictionary<int, StandPose> SecondByHash = new Dictionary<int, StandPose>();

        // Set while the stand's second item is being attached, so its copy takes a pose of the second place.
        internal static bool PlacingSecond;
        /// <summary>
        /// Cache of placement points per shared Mesh object; entries are never removed.
        /// </summary>
        private static readonly Dictionary<Mesh, Vector3[]> Points = new Dictionary<Mesh, Vector3[]>();

        /// <summary>
        /// Unit vector; the callers pass sines and cosines that are often already unit length.
        /// </summary>
        private static Vector3 Dir(float x, float y, float z)
        {
            return new Vector3(x, y, z).normalized;
        }

        /// <summary>
        /// Degree-based sine, so the pose table can be written in degrees.
        /// </summary>
        private static float Sin(float deg)
        {
            return Mathf.Sin(deg * Mathf.Deg2Rad);
        }

        private static float Cos(float deg)
        {
            return Mathf.Cos(deg * Mathf.Deg2Rad);
        }

        /// <summary>
        /// Binds the master switch and every pose's entries. Both hash tables and the change hooks
        /// exist only after this runs.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            Enabled = Cfg.Local(cfg, Section, "Display poses", true,
                "On: on the game's buildable Armor stand, the Leviathan Axe is chopped into the base, the Blade of Olympus and the Huldra Pick are driven into it, Mjolnir rests on it leaning on the post, the Draupnir Spear stands in it, the Talon Bow rests on it beside the post, and the Guardian Shield hangs open on the back (the Blades of Chaos keep their X on the back). A second Olympian weapon on the same stand stands on the stand's left. Off: the game's own look, every weapon put away on the stand's back or hip. Your own view (other players see their own setting; on by default). Changes live.");
            // Turning the switch on or off changes how attached copies are built, so the stands
            // are forced to attach again.
            Enabled.SettingChanged += delegate { Rebuild(); };
            foreach (StandPose pose in Poses) BindPose(cfg, pose, ByHash);
            foreach (StandPose pose in SecondPoses) BindPose(cfg, pose, SecondByHash);
        }

        private static void BindPose(ConfigFile cfg, StandPose pose, Dictionary<int, StandPose> byHash)
        {
            // Two poses in one table with the same prefab would overwrite each other; the later
            // entry wins. Each table is separate, so the same prefab can appear in both.
            pose.Hash = pose.Prefab.GetStableHashCode();
            byHash[pose.Hash] = pose;
            StandPose p = pose;
            // Offset and rotation are stored on the pose, and Place reads them on every call.
            pose.Offset = Cfg.Advanced(cfg, Section, pose.Key + " offset", Vector3.zero,
                "Moves the " + pose.Name + " on the Armor stand, in metres: x towards the stand's right, y up (negative = deeper into the base), z towards the stand's front. (0, 0, 0) = " + pose.Rest + ". Your own view; changes live.");
            pose.Rotation = Cfg.Advanced(cfg, Section, pose.Key + " rotation", Vector3.zero,
                "Turns the " + pose.Name + " on the Armor stand, in degrees about the stand's axes: x tips its top forward, y turns it clockwise seen from above, z leans its top to the stand's left. " + (pose.OnBase ? "It turns about the point in the base and then rests in the base again. " : "It turns about its grip and then rests on the back strut again. ") + "Your own view; changes live.");
            // Offset and rotation edits only re-apply the already placed copies of this pose
            // through OlyStandPose.ApplyAll.
            pose.Offset.SettingChanged += delegate { OlyStandPose.ApplyAll(p); };
            pose.Rotation.SettingChanged += delegate { OlyStandPose.ApplyAll(p); };
        }

        // Called with the copy of an item the game attached to a visible equipment: on an Armor stand,
        // the copy of a posed weapon is moved into its pose.
        internal static void OnBackItem(VisEquipment vis, int hash, GameObject copy)
        {
            // The stored level is shown only for the first item and before the switch check, so
            // levels appear even with poses off.
            if (!PlacingSecond) ShowStoredLevel(vis, hash, copy);
            if (Enabled != null && !Enabled.Value) return;
            // The Nemean Cestus is only handled in the first place, and before the table lookup,
            // because its placement is done by its own rig.
            if (!PlacingSecond && hash == NemeanHash)
            {
                OnNemean(vis, hash, copy);
                return;
            }
            if (!(PlacingSecond ? SecondByHash : ByHash).TryGetValue(hash, out StandPose pose)) return;
            StandPose set = null;
            try
            {
                // Dedicated servers and graphics-less runs draw nothing, so they skip all
                // placement.
                if (Headless()) return;
                ArmorStand stand = vis.GetComponentInParent<ArmorStand>();
                // Only the stand's own VisEquipment on the exact "ArmorStand" prefab is posed;
                // other holders of an ArmorStand component keep the game's look.
                if (!(bool)stand || stand.m_visEquipment != vis || Utils.GetPrefabName(stand.gameObject) != "ArmorStand") return;
                set = pose;
                // When the expected mesh is missing, one warning is logged per pose and the copy
                // is left as attached.
                Transform model = FindModel(copy.transform, pose);
                if (!(bool)model)
                {
                    if (!pose.Warned)
                    {
                        pose.Warned = true;
                        Jotunn.Logger.LogWarning("Armor stand display: no " + pose.Name + " model in the stand's copy (its model files may be missing); it is shown as the game shows it.");
                    }
                    return;
                }
                // A shield fold component on the copy has its m_back flag cleared before the copy
                // is posed.
                OlyShieldFold fold = copy.GetComponent<OlyShieldFold>();
                if ((bool)fold) fold.m_back = false;
                // The copy is reparented under the stand's "Visual" child, or the VisEquipment
                // itself, keeping its world pose. Place then works from that world pose.
                Transform doll = vis.transform.Find("Visual");
                if (!(bool)doll) doll = vis.transform;
                copy.transform.SetParent(doll, true);
                // The pose component is reused if the copy already has one, so a re-attach does
                // not stack components.
                OlyStandPose held = copy.GetComponent<OlyStandPose>();
                if (!(bool)held) held = copy.AddComponent<OlyStandPose>();
                held.Init(pose, stand.transform, model);
                held.Apply();
                // Logged once per pose per session, not once per stand.
                if (!pose.Logged)
                {
                    pose.Logged = true;
                    Jotunn.Logger.LogInfo("Armor stand display: " + pose.Name + " shown on an Armor stand (" + pose.Code + ": " + pose.Rest + ").");
                }
            }
            catch (System.Exception ex)
            {
                // A single flag covers all poses: after the first failure, later failures of any
                // weapon are not logged. set is still null if the failure happened before the
                // stand checks passed.
                if (s_warned) return;
                s_warned = true;
                Jotunn.Logger.LogWarning("Armor stand display failed" + (set != null ? " for the " + set.Name : "") + " (shown as the game shows it from now on where it fails): " + ex);
            }
        }

        // The Nemean Cestus shows itself on the stand through its own rig, at the stand's stored level.
        private static void OnNemean(VisEquipment vis, int hash, GameObject copy)
        {
            try
            {
                if (Headless()) return;
                ArmorStand stand = vis.GetComponentInParent<ArmorStand>();
                if (!(bool)stand || stand.m_visEquipment != vis || Utils.GetPrefabName(stand.gameObject) != "ArmorStand") return;
                // The rig is searched for among inactive children too. If none is found, the copy
                // keeps the game's placement.
                NemeanRig rig = copy.GetComponentInChildren<NemeanRig>(true);
                if (!(bool)rig) return;
                Transform doll = vis.transform.Find("Visual");
                copy.transform.SetParent(doll ? doll : vis.transform, true);
                // The rig receives the stand's transform and the stored level, and positions
                // itself.
                rig.ShowOnStand(stand.transform, StoredQuality(stand, hash));
            }
            catch (System.Exception ex)
            {
                if (s_nemeanWarned) return;
                s_nemeanWarned = true;
                Jotunn.Logger.LogWarning("Armor stand display failed for the Nemean Cestus (shown as the game shows it): " + ex);
            }
        }

        // The copy of an item on a stand shows the level the stand stored for it, whether the display
        // poses are on or off.
        private static void ShowStoredLevel(VisEquipment vis, int hash, GameObject copy)
        {
            try
            {
                // Returns before any stand lookup when the copy has no level look, so most items
                // cost only one component search.
                if (Headless() || !(bool)copy) return;
                OlyQualityLook[] looks = copy.GetComponentsInChildren<OlyQualityLook>(true);
                if (looks.Length == 0) return;
                ArmorStand stand = vis.GetComponentInParent<ArmorStand>();
                // Unlike posing, this does not require the "ArmorStand" prefab name; any stand
                // whose own VisEquipment this is qualifies.
                if (!(bool)stand || stand.m_visEquipment != vis) return;
                int quality = StoredQuality(stand, hash);
                foreach (OlyQualityLook look in looks) look.Apply(quality);
            }
            catch (System.Exception ex)
            {
                if (s_levelWarned) return;
                s_levelWarned = true;
                Jotunn.Logger.LogWarning("Armor stand: could not show an item's level (it shows level 1): " + ex);
            }
        }

        // The quality the stand stored for this item (read into a clone of the item prefab's data),
        // or 1 if it can't be read.
        private static int StoredQuality(ArmorStand stand, int hash)
        {
            // Needs both the stand's synced ZDO and the item prefab from ObjectDB. If either is
            // missing, the result is 1.
            ZNetView nview = stand.GetComponent<ZNetView>();
            ZDO zdo = nview && nview.IsValid() ? nview.GetZDO() : null;
            GameObject ownPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop idrop = ownPrefab ? ownPrefab.GetComponent<ItemDrop>() : null;
            if (zdo == null || !idrop) return 1;
            // Uses the first slot holding this item; with the same item in two slots, the later
            // slot's level is never read.
            for (int i = 0; i < stand.m_slots.Count; i++)
            {
                if (stand.GetAttachedItem(i) != hash) continue;
                // The prefab's item data is cloned so that loading the slot's saved values does
                // not change the shared prefab data.
                ItemDrop.ItemData data = idrop.m_itemData.Clone();
                ItemDrop.LoadFromZDO(data, zdo, i);
                // A stored quality of 0 or below is shown as 1.
                return Mathf.Max(1, data.m_quality);
            }
            return 1;
        }

        // Moves and turns the copy so its model stands in its pose relative to the stand.
        internal static void Place(Transform copy, Transform stand, Transform model, StandPose pose)
        {
            // User rotation is applied in stand axes after the pose's Design rotation, so x, y and
            // z keep their meaning as described in the config text.
            Vector3 plus = pose.Rotation != null ? pose.Rotation.Value : Vector3.zero;
            Vector3 minus = pose.Offset != null ? pose.Offset.Value : Vector3.zero;
            Quaternion turn = Quaternion.Euler(plus) * pose.Design;
            // Ratio of model to stand scale, from their x scales only. A model at 0.5 on a stand
            // at 1 gives 0.5. A zero stand scale divides by 1 instead.
            float standScale = Mathf.Abs(stand.lossyScale.x);
            float scaleFix = Mathf.Abs(model.lossyScale.x) / (standScale > 0.000001f ? standScale : 1f);
            Vector3[] pts = PointsOf(model);
            // A missing mesh or an empty point set leaves the copy where it is.
            if (pts == null || pts.Length == 0) return;
            Vector3 wantLocal, siteError;
            Quaternion wantRot;
            if (pose.OnBase)
            {
                // The lowest point of the turned model sits at its depth in the base.
                Vector3 low = turn * pts[0];
                for (int i = 1; i < pts.Length; i++)
                {
                    Vector3 p = turn * pts[i];
                    if (p.y < low.y) low = p;
                }
                // Example: Leviathan Spot (0.052, 0.47), Depth 0.045, lowest turned point (0.1,
                // -0.3, 0.05), scaleFix 1. This gives wantLocal (-0.048, 0.361, 0.42), so that
                // point lands at (0.052, 0.061, 0.47).
                wantLocal = new Vector3(pose.Spot.x, 0.106f - pose.Depth, pose.Spot.y) - low * scaleFix;
            }
            else
            {
                // The rearmost point of the turned model rests against the back strut.
                float top = float.MinValue;
                for (int i = 0; i < pts.Length; i++)
                {
                    float v = (turn * pts[i]).z;
                    if (v > top) top = v;
                }
                // Takes the point with the greatest stand z. Example: shield Depth 0.005, top
                // 0.03, scaleFix 1 gives z = -0.252, so that point lands at -0.222, 5 mm behind
                // -0.217.
                wantLocal = new Vector3(pose.Spot.x, pose.Spot.y, -0.217f - pose.Depth - top * scaleFix);
            }
            // The user offset is added after resting, so a zero offset gives the described rest
            // and any offset moves the weapon away from it.
            wantLocal += minus;
            // wantRot is the model's rotation relative to the copy. Setting the copy to stand ×
            // turn × inverse(wantRot) leaves the model itself at stand × turn.
            wantRot = Quaternion.Inverse(copy.rotation) * model.rotation;
            copy.rotation = stand.rotation * (turn * Quaternion.Inverse(wantRot));
            // Measured after the rotation is set, since the model's offset from the copy turns
            // with it. The copy is then shifted so the model's origin lands on wantLocal.
            siteError = model.position - copy.position;
            copy.position = stand.TransformPoint(wantLocal) - siteError;
        }

        // The transform of the copy's mesh filter whose mesh is one of the pose's meshes.
        private static Transform FindModel(Transform copy, StandPose pose)
        {
            // Inactive children are included. The first filter in hierarchy order whose mesh name
            // is listed wins, whatever order the names have in Meshes.
            foreach (MeshFilter mf in copy.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh shared = mf.sharedMesh;
                if ((bool)shared && System.Array.IndexOf(pose.Meshes, shared.name) >= 0)
                    return mf.transform;
            }
            return null;
        }

        // Points of the mesh: the vertices its triangles use on a readable mesh, else the 8 corners
        // of its bounds.
        private static Vector3[] PointsOf(Transform model)
        {
            MeshFilter mf = model.GetComponent<MeshFilter>();
            Mesh mesh = (bool)mf ? mf.sharedMesh : null;
            if (!(bool)mesh) return null;
            // Keyed by the shared Mesh instance, so every copy using that mesh reuses one scan.
            if (Points.TryGetValue(mesh, out Vector3[] cached)) return cached;
            // Only vertices referenced by some triangle count, so unused vertices cannot become
            // the lowest or rearmost point.
            if (mesh.isReadable)
            {
                Vector3[] all = mesh.vertices;
                bool[] used = new bool[all.Length];
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    s_tris.Clear();
                    mesh.GetTriangles(s_tris, sub);
                    // Indices outside the vertex array are ignored rather than throwing.
                    foreach (int i in s_tris) if (i >= 0 && i < used.Length) used[i] = true;
                }
                s_tris.Clear();
                List<Vector3> kept = new List<Vector3>(all.Length);
                for (int i = 0; i < all.Length; i++) if (used[i]) kept.Add(all[i]);
                // A readable mesh with no usable triangles falls back to all its vertices. An
                // empty mesh yields an empty array, which Place skips.
                cached = kept.Count > 0 ? kept.ToArray() : all;
            }
            else
            {
                Bounds b = mesh.bounds;
                Vector3 c = b.center, e = b.extents;
                cached = new Vector3[8];
                // Bit 0 of i picks the x sign, bit 1 the y sign and bit 2 the z sign. For example,
                // i = 5 gives (+x, -y, +z).
                for (int i = 0; i < 8; i++)
                    cached[i] = c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
            }
            Points[mesh] = cached;
            return cached;
        }

        private static bool Headless()
        {
            // A null graphics device means nothing is rendered, as in batch mode.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return true;
            ZNet net = ZNet.instance;
            return net != null && net.IsDedicated();
        }

        // The display setting changed: refresh the stand spots and clear the back item hashes of the
        // stands holding a posed weapon, so the game attaches those items again.
        private static void Rebuild()
        {
            try
            {
                // Stand spots are refreshed before the hashes are cleared.
                StandSpots.RefreshAll();
                // The field accessors are built once. If building them fails, both stay null and
                // every later Rebuild only refreshes the spots.
                if (!s_bound)
                {
                    s_bound = true;
                    try
                    {
                        s_leftBackHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftBackItemHash");
                        s_rightBackHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightBackItemHash");
                    }
                    catch (System.Exception ex)
                    {
                        s_rightBackHash = null;
                        s_leftBackHash = null;
                        Jotunn.Logger.LogWarning("Armor stand display: stands change on their next item change only (" + ex.Message + ").");
                    }
                }
                if (s_leftBackHash == null || s_rightBackHash == null) return;
                // Only loaded, active stands are found; others pick up the change when they next
                // attach items.
                foreach (ArmorStand stand in Object.FindObjectsByType<ArmorStand>(FindObjectsSortMode.None))
                {
                    VisEquipment vis = stand ? stand.m_visEquipment : null;
                    if (!(bool)vis || Utils.GetPrefabName(stand.gameObject) != "ArmorStand") continue;
                    int left = s_leftBackHash(vis);
                    int right = s_rightBackHash(vis);
                    // Only stands showing a first-table prefab or the Nemean Cestus on a back slot
                    // are touched.
                    if (!ByHash.ContainsKey(left) && !ByHash.ContainsKey(right) && left != NemeanHash && right != NemeanHash) continue;
                    // Zeroing both cached back hashes makes them differ from the stand's items, so
                    // the game attaches those items again.
                    s_leftBackHash(vis) = 0;
                    s_rightBackHash(vis) = 0;
                }
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("Armor stand display: could not refresh the stands (" + ex.Message + "); they change on their next item change.");
            }
        }

        /// <summary>
        /// One flag for all posing failures, shared across every pose.
        /// </summary>
        private static bool s_warned;
        /// <summary>
        /// Reusable triangle index buffer for PointsOf, cleared before and after each use.
        /// </summary>
        private static readonly List<int> s_tris = new List<int>();
        /// <summary>
        /// Accessors for VisEquipment's private back-item hash fields; they are null until Rebuild
        /// builds them, and stay null if that fails.
        /// </summary>
        private static AccessTools.FieldRef<VisEquipment, int> s_leftBackHash;
        private static AccessTools.FieldRef<VisEquipment, int> s_rightBackHash;
        /// <summary>
        /// Set once the accessor binding has been attempted, whether or not it worked.
        /// </summary>
        private static bool s_bound;

        /// <summary>
        /// Same stable hash that BindPose computes for the pose prefabs, so it compares with the
        /// hashes OnBackItem receives.
        /// </summary>
        private static readonly int NemeanHash = "OLY_NemeanCestus".GetStableHashCode();
        /// <summary>
        /// Separate once-only warning flags, so a Nemean or level failure does not silence posing
        /// warnings.
        /// </summary>
        private static bool s_nemeanWarned;
        private static bool s_levelWarned;
    }
}
