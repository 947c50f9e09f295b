using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Hides the parts of the player's body that a worn chest or leg piece fully
    /// covers, so the skin can't poke through the armor. Where such a piece is worn,
    /// a copy of the body's mesh without the covered triangles is shown instead, with
    /// the vertices a piece's sidecar names tucked in. Which vertices a piece covers
    /// is measured against the body mesh's own rest pose. Every mesh is cached, so
    /// nothing allocates after the first use of a combination.
    ///
    /// Every equipment change passes through VisEquipment's two setters, which also
    /// run on the other players in sight, so every player is tracked, and their mesh
    /// is replaced in VisEquipment's list as well as on the renderer.
    ///
    /// A body whose mesh is not the game's own (another mod, such as Blacksmith's
    /// Tools, changed it) is left exactly as found.
    /// </summary>
    internal static class BodyHiding
    {
        internal const string Section = "Armor fit";
        private const string BlacksmithsToolsGuid = "GoldenJude_BlacksmithTools";

        internal static ConfigEntry<bool> Enabled;

        // Every armor line's own covering regions
        private static readonly Dictionary<string, Region[]> Table = new Dictionary<string, Region[]>
        {
            ["OLY_ValkyrieChest"] = new [] { new Region { Bones = new [] { "Spine", "Spine1", "Spine2" }, MinWeight = 0.75f,
                MinHeight = 1.24f, MaxHeight = 1.44f, MaxSide = 0.1f } },
            ["OLY_ValkyrieLegs"] = new Region[0],
            ["OLY_RageChest"] = new [] {
                new Region { Bones = new [] { "RightArm" }, MinWeight = 0.9f,
                    MinHeight = 1.43f } },
            ["OLY_RageLegs"] = new [] {
                new Region { Bones = new [] { "LeftFoot", "LeftToeBase" }, MinWeight = 0.9f },
                new Region { Bones = new [] { "RightFoot", "RightToeBase" }, MinWeight = 0.9f } },
        };

        // What the mesh can't say about itself, per piece: measured triangles to
        // leave out and body vertices to tuck in. A piece with a readable sidecar
        // uses it instead of its table rule.
        private static readonly Dictionary<string, string> Sidecars = new Dictionary<string, string>
        {
            ["OLY_ValkyrieChest"] = "valkyrie_chest.bodyhide",
            ["OLY_ValkyrieLegs"] = "valkyrie_legs.bodyhide"
        };

        private static bool On => Enabled != null && Enabled.Value;

        // A covering region: vertices whose weights on the chosen bones add up to at
        // least MinWeight and that stand inside the height and side limits.
        internal sealed class Region
        {
            public string[] Bones;
            public float MinWeight = 0.9f;      // the share of the chosen bones' weights that counts as cover
            public float MinHeight = float.NegativeInfinity;
            public float MaxHeight = float.PositiveInfinity;
            public float MaxSide = float.PositiveInfinity;  // how far off the axis a vertex may start
        }

        // What one armor piece asks of the body's mesh: whole covering regions, exact
        // triangles to step aside and points to tuck in. Built once, from the line's
        // table and its sidecar.
        private sealed class Piece
        {
            public string Prefab;
            public int Hash;
            public Region[] Regions;            // whole covering regions, the weight+height test
            public Vector3[] Tris;              // triples, in this mesh's own positions
            public Vector3[] Tucks;             // point+target pairs
            public bool Covers { get { return Regions.Length > 0 || Tris != null || Tucks != null; } }
        }

        private static Dictionary<int, Piece> s_pieces;     // hash -> its piece; only armor with a line

        private static Piece PieceOf(int hash)
        {
            if (hash == 0) return null;
            if (s_pieces == null)
            {
                s_pieces = new Dictionary<int, Piece>();
                var names = new HashSet<string>(Table.Keys);
                names.UnionWith(Sidecars.Keys);     // a line can carry a sidecar with no rule of its own
                foreach (string name in names)
                {
                    int id = name.GetStableHashCode();
                    SidecarData side;
                    string file;
                    side = Sidecars.TryGetValue(name, out file) ? ReadSidecar(file) : null;
                    s_pieces[id] = new Piece { Prefab = name, Hash = id,
                        Tris = side != null ? side.Tris : null, Tucks = side != null ? side.Tucks : null,
                        Regions = side != null ? new Region[0] : (Table.TryGetValue(name, out Region[] rule) ? rule : new Region[0]) };
                }
            }
            return s_pieces.TryGetValue(hash, out var one) ? one : null;
        }

        // A piece's own file: "oabh 1", then "tri x y z x y z x y z" triples and
        // "tuck rx ry rz tx ty tz" pairs, a body vertex's rest position and the offset
        // it is tucked by. Comments start with #.
        private static SidecarData ReadSidecar(string file)
        {
            string path = WeaponVisuals.FindAsset("Models", file);
            if (path == null) return null;
            try
            {
                var c = CultureInfo.InvariantCulture;
                var tris = new List<Vector3>();
                var tucks = new List<Vector3>();    // interleaved: point, target
                bool header = false;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string ln = raw.Trim();
                    if (ln.Length == 0 || ln[0] == '#') continue;
                    if (!header) { if (ln != "oabh 1") throw new FormatException("not an oabh 1 file"); header = true; continue; }
                    string[] tok = ln.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (tok.Length == 10 && tok[0] == "tri")
                        for (int k = 0; k < 3; k++)
                            tris.Add(new Vector3(float.Parse(tok[1 + 3 * k], c), float.Parse(tok[2 + 3 * k], c), float.Parse(tok[3 + 3 * k], c)));
                    else if (tok.Length == 7 && tok[0] == "tuck")
                        for (int k = 0; k < 2; k++)
                            tucks.Add(new Vector3(float.Parse(tok[1 + 3 * k], c), float.Parse(tok[2 + 3 * k], c), float.Parse(tok[3 + 3 * k], c)));
                    else
                        throw new FormatException("bad line: " + ln);
                }
                if (tris.Count == 0 && tucks.Count == 0) return null;   // a file with nothing in it changes nothing
                Logger.LogInfo($"body hiding: {file}: {tris.Count / 3} measured body triangles, {tucks.Count / 2} tucked body points");
                return new SidecarData { Tris = tris.Count > 0 ? tris.ToArray() : null, Tucks = tucks.Count > 0 ? tucks.ToArray() : null };
            }
            catch (Exception e)
            {
                Logger.LogWarning("body hiding: " + file + " can't be read (" + e.Message + "); that piece uses no sidecar");
                return null;
            }
        }

        public static void BindConfig(ConfigFile cfg)
        {
            Cfg.Map(Section, "Hide body under armor (test)", out var saved, out var section);
            Cfg.Removed(cfg, saved, new[] { section });
            Enabled = Cfg.Local(cfg, Section, "Hide body under armor", true,
                "On: where one of this mod's chest or leg pieces fully covers the body, that part of the body is not drawn and the skin round the shoulders is tucked in under the plates, so it can't poke through the metal (on you and on everyone you see wearing it). Only your own view; changes live. If another mod already changes the body (Blacksmith's Tools), this steps aside for it.");
            Enabled.SettingChanged += (_, __) => Switched();
            Cfg.SaveIfTidied(cfg);
        }

        // ---- shape tracking ----

        private sealed class SidecarData
        {
            public Vector3[] Tris;              // triples
            public Vector3[] Tucks;             // point+target pairs
        }

        private static readonly Dictionary<int, OlyBodyHide> s_states = new Dictionary<int, OlyBodyHide>();
        private static readonly HashSet<VisEquipment> s_dirty = new HashSet<VisEquipment>();
        private static readonly Predicate<VisEquipment> s_gone = v => !(bool)v;        // named once: a lambda in the hot prune site is a fresh delegate a frame
        private static int s_purgedFrame = -1;

        // ---- worn armor, tracked per player ----

        // The game's worn items come from two private fields, bound once on first use
        private static AccessTools.FieldRef<VisEquipment, int> s_curChest;
        private static AccessTools.FieldRef<VisEquipment, int> s_curLegs;
        private static bool s_bound;
        private static bool s_boundOk;

        private static void Switched()
        {
            try
            {
                if (!On)
                {
                    s_dirty.Clear();
                    foreach (var state in new List<OlyBodyHide>(s_states.Values))
                        if ((bool)state && state.Entry != null) Restore(state, "switched off");
                    Logger.LogInfo("body hiding: off");
                    return;
                }
                Logger.LogInfo("body hiding: on (test); every player wearing a covering piece is checked on its next frame");
                foreach (var v in VisEquipment.Instances)
                    if (v is VisEquipment vis && (bool)vis && vis.m_isPlayer && !vis.m_isArmorStand)
                        s_dirty.Add(vis);
            }
            catch (Exception e) { Warn("switch", e); }
        }

        private static bool Bind()
        {
            if (s_bound) return s_boundOk;
            s_bound = true;
            try
            {
                s_curChest = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
                s_curLegs  = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
                s_boundOk = true;
            }
            catch (Exception e)
            {
                Logger.LogWarning("body hiding: VisEquipment's worn-armor fields were not found (" + e.Message + "); it stays off");
            }
            return s_boundOk;
        }

        private static void Changed(VisEquipment vis)
        {
            try
            {
                if (!On && s_states.Count == 0) return;
                if (!(bool)vis || !vis.m_isPlayer || vis.m_isArmorStand || !Bind()) return;
                if ((On && (PieceOf(s_curChest.Invoke(vis)) != null || PieceOf(s_curLegs.Invoke(vis)) != null))
                    || s_states.ContainsKey(vis.GetInstanceID()))
                    s_dirty.Add(vis);
            }
            catch (Exception e) { Warn("equip change", e); }
        }

        // ---- applying ----

        private static void Refresh(VisEquipment vis)
        {
            if (!(bool)vis || !Bind()) return;
            var body = vis.m_bodyModel;
            if (!(bool)body) return;
            s_states.TryGetValue(vis.GetInstanceID(), out var state);
            if (!(bool)state) state = null;

            Piece chest = null, legs = null;
            if (On)
            {
                chest = PieceOf(s_curChest.Invoke(vis));
                legs  = PieceOf(s_curLegs.Invoke(vis));
                if (chest != null && !chest.Covers) chest = null;
                if (legs != null && !legs.Covers) legs = null;
            }
            if (chest == null && legs == null)
            {
                if ((bool)state && state.Entry != null)
                    Restore(state, On ? "no covering piece worn" : "switched off");
                return;
            }

            long key = ((long)(chest != null ? chest.Hash : 0) << 32) | (uint)(legs != null ? legs.Hash : 0);
            var shown = body.sharedMesh;
            bool had = (bool)state && state.Entry != null && ReferenceEquals(shown, state.Entry.Mesh);
            if (had && state.Entry.Key == key) return;      // still what is shown: the setter ran for another line

            if ((bool)state && state.Entry != null && !had)
                Restore(state, "the body mesh changed under it");

            // The mesh to build from, which must be the body's own: the game's, or the
            // original behind the one we put there
            var basis = had ? state.Entry.Original : shown;
            if (!IsOriginal(basis))
            {
                if ((bool)state && state.Entry != null) Restore(state, "the body mesh was changed by something else");
                Foreign(vis, shown);
                return;
            }
            // Which model slot renders the shown mesh; a player with models but none
            // rendering it is left be
            var models = vis.m_models;
            int slot = -1;
            if (models != null)
                for (int k = 0; k < models.Length; k++)
                    if (models[k] != null && ReferenceEquals(models[k].m_mesh, shown)) { slot = k; break; }
            if (slot < 0 && models != null && models.Length > 0) { Foreign(vis, shown); return; }

            var entry = Acquire(basis, key, chest, legs);
            if (entry == null)
            {
                if ((bool)state && state.Entry != null) Restore(state, "nothing to hide");
                return;
            }

            if (slot >= 0) vis.m_models = WithMesh(models, slot, entry.Mesh);
            body.sharedMesh = entry.Mesh;
            if (!(bool)state)
            {
                state = vis.gameObject.AddComponent<OlyBodyHide>();
                state.Vis = vis; state.Body = body; state.VisId = vis.GetInstanceID();
                s_states[state.VisId] = state;
            }
            var was = state.Entry;
            state.Entry = entry; state.Slot = slot;
            state.enabled = true;
            if (was != null) Release(was);
            Logger.LogInfo("body hiding: " + Who(vis) + " (" + basis.name + ") wears " + Names(chest, legs) + ": "
                           + $"{entry.Removed} of {entry.Total} body triangles hidden, {entry.Tucked} body vertices tucked in");
        }

        private static void Restore(OlyBodyHide state, string why)
        {
            var entry = state.Entry;
            if (entry == null) return;
            var vis = state.Vis;
            if ((bool)vis && state.Slot >= 0)
            {
                var models = vis.m_models;
                if (models != null && state.Slot < models.Length && models[state.Slot] != null
                    && ReferenceEquals(models[state.Slot].m_mesh, entry.Mesh))
                    vis.m_models = WithMesh(models, state.Slot, entry.Original);
            }
            if ((bool)state.Body && ReferenceEquals(state.Body.sharedMesh, entry.Mesh))
                state.Body.sharedMesh = entry.Original;
            state.Entry = null; state.Slot = -1;
            state.enabled = false;
            Release(entry);
            Logger.LogInfo("body hiding: " + Who(vis) + " shows the whole body again (" + why + ")");
        }

        internal static void Check(OlyBodyHide state)
        {
            try
            {
                var entry = state.Entry; if (entry == null || !(bool)state.Body) return;
                var shown = state.Body.sharedMesh;
                if (ReferenceEquals(shown, entry.Mesh)) return;
                bool theGames = IsOriginal(shown);
                Restore(state, theGames ? "the game changed the body model" : "the body mesh was changed by something else");
                if (theGames) { if ((bool)state.Vis) s_dirty.Add(state.Vis); }     // put back what we hid
                else Foreign(state.Vis, shown);                                    // and don't undo a stranger's change
            }
            catch (Exception e) { Warn("check", e); }
        }

        internal static void Forget(OlyBodyHide state)
        {
            try
            {
                if (s_states.TryGetValue(state.VisId, out var was) && ReferenceEquals(was, state)) s_states.Remove(state.VisId);
                var entry = state.Entry; state.Entry = null;
                if (entry != null) Release(entry);
            }
            catch (Exception e) { Warn("clean-up", e); }
        }

        // A copy of the player's model list with one slot's mesh swapped. The models'
        // own base materials are kept.
        private static VisEquipment.PlayerModel[] WithMesh(VisEquipment.PlayerModel[] models, int slot, Mesh mesh)
        {
            var copy = (VisEquipment.PlayerModel[])models.Clone();
            copy[slot] = new VisEquipment.PlayerModel { m_mesh = mesh, m_baseMaterial = models[slot].m_baseMaterial };
            return copy;
        }

        // Each body vertex near a tuck point is moved by that point's offset, carried
        // back through the vertex's own blended skin. In place on the mesh copy.
        private static int Tuck(Body data, Mesh copy, Vector3[] tucks)
        {
            var verts = copy.vertices;
            int tucked = 0;
            for (int v = 0; v < data.Rest.Length && v < verts.Length; v++)
            {
                var d = data.Rest[v];
                int best = -1; float d2 = 6e-5f * 0.6f;
                for (int t = 0; t + 1 < tucks.Length; t += 2)      // point+target pairs
                {
                    float s = (tucks[t] - d).sqrMagnitude;
                    if (s <= d2) { d2 = s; best = t; }
                }
                if (best < 0) continue;
                var w = data.Weights[v];
                var m = Blend(data.Skin, w);
                var inv = m.inverse;
                if (float.IsNaN(inv.m00)) continue;             // a singular bind pose: what is, stays
                var p = verts[v];
                verts[v] = p + inv.MultiplyVector(tucks[best + 1]);
                tucked++;
            }
            if (tucked > 0) copy.vertices = verts;
            return tucked;
        }

        // The weighted sum of the four bones' skin matrices, rotation part only
        private static Matrix4x4 Blend(Matrix4x4[] m, BoneWeight w)
        {
            var r = default(Matrix4x4);
            Add(ref r, m, w.boneIndex0, w.weight0);
            Add(ref r, m, w.boneIndex1, w.weight1);
            Add(ref r, m, w.boneIndex2, w.weight2);
            Add(ref r, m, w.boneIndex3, w.weight3);
            r.m33 = 1f; r.m03 = r.m13 = r.m23 = 0f;
            return r;
        }

        private static void Add(ref Matrix4x4 r, Matrix4x4[] m, int bone, float weight)
        {
            if (weight <= 0f || bone < 0 || bone >= m.Length) return;
            for (int a = 0; a < 3; a++)
                for (int b = 0; b < 3; b++)
                    r[a, b] += m[bone][a, b] * weight;
        }

        internal sealed class Entry
        {
            public string Id;
            public Mesh Original, Mesh;
            public long Key;
            public int Refs;
            public int Removed, Total, Tucked;          // what the cut covers, of how many triangles; how many body vertices were pulled
        }

        private static readonly Dictionary<string, Entry> s_entries = new Dictionary<string, Entry>();
        private static HashSet<Mesh> s_originals;       // the meshes the game renders; null until the first mesh is seen
        // A mesh that was asked about but is unreadable is remembered too and never asked twice
        private static readonly Dictionary<int, Body> s_bodies = new Dictionary<int, Body>();

        // A mesh's own rest pose per skinned vertex and its weights, cached
        private sealed class Body
        {
            public Vector3[] Rest;
            public Matrix4x4[] Skin;            // bone world to mesh
            public BoneWeight[] Weights;
            public Dictionary<string, int> BoneIndex;   // name -> first bone index with that name
        }

        // The triangles to leave out: what the line's rule passes, and what the
        // sidecar lists. A triangle must be passed whole.
        private static Entry Acquire(Mesh original, long key, Piece chest, Piece legs)
        {
            string id = original.GetInstanceID() + ":" + key;
            if (s_entries.TryGetValue(id, out var had) && had.Mesh)
            {
                had.Refs++;
                return had;
            }

            var data = BodyOf(original);
            if (data == null) return null;                      // nothing to measure by: the body stays whole

            var rules = new List<Region>();
            if (chest != null) rules.AddRange(chest.Regions);
            if (legs != null) rules.AddRange(legs.Regions);
            var passed = new bool[rules.Count][];
            for (int r = 0; r < rules.Count; r++) passed[r] = Passing(data, rules[r]);
            var listed = new List<Vector3[]>();
            if (chest != null && chest.Tris != null) listed.Add(chest.Tris);
            if (legs != null && legs.Tris != null) listed.Add(legs.Tris);

            Mesh mesh = null;
            try
            {
                mesh = UnityEngine.Object.Instantiate(original);
                mesh.name = original.name + "_OLY_hidden";
                mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;

                int removed = 0, total = 0;
                var kept = new List<int>();
                for (int m = 0; m < original.subMeshCount; m++)
                {
                    var t = original.GetTriangles(m);
                    kept.Clear();
                    for (int j = 0; j + 2 < t.Length; j += 3)
                    {
                        total++;
                        if (Hidden(passed, t[j], t[j + 1], t[j + 2]) || Listed(data, listed, t[j], t[j + 1], t[j + 2])) removed++;
                        else { kept.Add(t[j]); kept.Add(t[j + 1]); kept.Add(t[j + 2]); }
                    }
                    mesh.SetTriangles(kept, m, false);
                }
                int tucked = 0;
                if (chest != null && chest.Tucks != null) tucked += Tuck(data, mesh, chest.Tucks);
                if (legs != null && legs.Tucks != null) tucked += Tuck(data, mesh, legs.Tucks);

                if (removed == 0 && tucked == 0) { UnityEngine.Object.Destroy(mesh); return null; }    // named nothing on the mesh
                var entry = new Entry { Id = id, Original = original, Mesh = mesh, Key = key,
                    Refs = 1, Removed = removed, Total = total, Tucked = tucked };
                s_entries[id] = entry;
                return entry;
            }
            catch { if (mesh) UnityEngine.Object.Destroy(mesh); throw; }
        }

        private static void Release(Entry e)
        {
            if (--e.Refs > 0) return;
            if (s_entries.TryGetValue(e.Id, out var current) && ReferenceEquals(current, e)) s_entries.Remove(e.Id);
            if ((bool)e.Mesh) UnityEngine.Object.Destroy(e.Mesh);
        }

        private static bool Hidden(bool[][] pass, int a, int b, int c)
        {
            for (int r = 0; r < pass.Length; r++)
            {
                var p = pass[r];
                if (p == null || a >= p.Length || b >= p.Length || c >= p.Length) continue;
                if (p[a] && p[b] && p[c]) return true;
            }
            return false;
        }

        // Is this triangle one a sidecar lists: matched against the listed triangles
        // in the body's rest pose, centroid first, then every corner.
        private static bool Listed(Body data, List<Vector3[]> listed, int a, int b, int c)
        {
            if (listed.Count == 0 || a >= data.Rest.Length || b >= data.Rest.Length || c >= data.Rest.Length) return false;
            var p = data.Rest[a]; var q = data.Rest[b]; var r = data.Rest[c];
            var centroid = (p + q + r) / 3f;
            foreach (var tris in listed)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    if ((((tris[i] + tris[i + 1] + tris[i + 2]) / 3f) - centroid).sqrMagnitude > 6e-5f * 0.6f) continue;
                    if (Near(p, tris, i, 6e-5f * 0.6f) && Near(q, tris, i, 6e-5f * 0.6f) && Near(r, tris, i, 6e-5f * 0.6f)) return true;
                }
            return false;
        }

        private static bool Near(Vector3 p, Vector3[] t, int i, float tol2)
        {
            return (t[i] - p).sqrMagnitude <= tol2 || (t[i + 1] - p).sqrMagnitude <= tol2 || (t[i + 2] - p).sqrMagnitude <= tol2;
        }

        // Which vertices the region covers: the shares of the chosen bones' weights
        // add up, and the vertex must stand inside the region's limits in the rest pose.
        private static bool[] Passing(Body data, Region region)
        {
            var chosen = new List<int>();
            foreach (string name in region.Bones)
                if (data.BoneIndex.TryGetValue(name, out int index)) chosen.Add(index);
            if (chosen.Count == 0) return null;

            var pass = new bool[data.Rest.Length];
            for (int v = 0; v < pass.Length; v++)
            {
                var p = data.Rest[v];
                if (p.y < region.MinHeight || p.y > region.MaxHeight || Mathf.Abs(p.x) > region.MaxSide) continue;
                var w = data.Weights[v];
                float cover = 0f;
                if (chosen.Contains(w.boneIndex0)) cover += w.weight0;
                if (chosen.Contains(w.boneIndex1)) cover += w.weight1;
                if (chosen.Contains(w.boneIndex2)) cover += w.weight2;
                if (chosen.Contains(w.boneIndex3)) cover += w.weight3;
                if (cover < region.MinWeight) continue;
                pass[v] = true;
            }
            return pass;
        }

        // The meshes the Player prefab's body and models render
        private static bool IsOriginal(Mesh mesh)
        {
            if (!(bool)mesh) return false;
            if (s_originals == null)
            {
                var prefab = ArmorVisuals.PlayerPrefab();
                var vis = (bool)prefab ? prefab.GetComponent<VisEquipment>() : null;
                if (!(bool)vis || !(bool)vis.m_bodyModel)
                {
                    if (!s_warnedPrefab)
                    {
                        s_warnedPrefab = true;
                        Logger.LogWarning("body hiding: the Player prefab's body was not found; nothing is hidden");
                    }
                    return false;
                }
                s_originals = new HashSet<Mesh>();
                if ((bool)vis.m_bodyModel.sharedMesh) s_originals.Add(vis.m_bodyModel.sharedMesh);
                if (vis.m_models != null)
                    foreach (var model in vis.m_models)
                        if (model != null && (bool)model.m_mesh) s_originals.Add(model.m_mesh);
            }
            return s_originals.Contains(mesh);
        }

        private static Body BodyOf(Mesh mesh)
        {
            int id = mesh.GetInstanceID();
            if (s_bodies.TryGetValue(id, out var had)) return had;
            s_bodies[id] = null;                        // known-unreadable: don't ask twice

            if (!mesh.isReadable)
            {
                Logger.LogWarning("body hiding: the body mesh " + mesh.name + " can't be read; nothing is hidden on it");
                return null;
            }
            var prefab = ArmorVisuals.PlayerPrefab();
            var skinned = prefab != null ? prefab.GetComponent<VisEquipment>()?.m_bodyModel : null;
            var boneTransforms = skinned != null ? skinned.bones : null;
            var binds = mesh.bindposes;
            var verts = mesh.vertices;
            var weights = mesh.boneWeights;
            if (boneTransforms == null || boneTransforms.Length == 0 || binds.Length != boneTransforms.Length
                || weights.Length != verts.Length)
            {
                Logger.LogWarning($"body hiding: {mesh.name}: {(boneTransforms == null ? 0 : boneTransforms.Length)} bones, {binds.Length} bind poses, " +
                                  $"{weights.Length} weights for {verts.Length} vertices; nothing is hidden on it");
                return null;
            }
            // Every vertex skinned by the prefab's own bones, in the prefab's space
            var toBody = prefab.transform.worldToLocalMatrix;
            var worlds = new Matrix4x4[boneTransforms.Length];
            var byName = new Dictionary<string, int>(boneTransforms.Length);
            for (int b = 0; b < boneTransforms.Length; b++)
            {
                if (boneTransforms[b] == null) { worlds[b] = Matrix4x4.zero; continue; }
                worlds[b] = toBody * boneTransforms[b].localToWorldMatrix * binds[b];
                if (!byName.ContainsKey(boneTransforms[b].name)) byName[boneTransforms[b].name] = b;
            }
            var rest = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                var w = weights[i];
                var p = Vector3.zero;
                p += Skin(worlds, w.boneIndex0, w.weight0, verts[i]);
                p += Skin(worlds, w.boneIndex1, w.weight1, verts[i]);
                p += Skin(worlds, w.boneIndex2, w.weight2, verts[i]);
                p += Skin(worlds, w.boneIndex3, w.weight3, verts[i]);
                rest[i] = p;
            }
            var data = new Body { Rest = rest, Skin = worlds, Weights = weights, BoneIndex = byName };
            s_bodies[id] = data;
            return data;
        }

        private static Vector3 Skin(Matrix4x4[] m, int bone, float weight, Vector3 v)
        {
            if (weight <= 0f || bone < 0 || bone >= m.Length) return Vector3.zero;
            return m[bone].MultiplyPoint3x4(v) * weight;
        }

        private static void Foreign(VisEquipment vis, Mesh shown)
        {
            if (s_warnedForeign || s_originals == null) return;
            s_warnedForeign = true;
            bool blacksmithsTools = Chainloader.PluginInfos.ContainsKey(BlacksmithsToolsGuid);
            Logger.LogInfo("body hiding: " + Who(vis) + "'s body mesh (" + (shown ? shown.name : "none") + ") is not the game's own"
                           + (blacksmithsTools ? " (Blacksmith's Tools hides body parts itself)" : " (another mod changed it)")
                           + "; body hiding leaves such bodies alone (said once)");
        }

        private static bool s_warnedPrefab, s_warnedForeign;
        private static bool s_warned;

        private static void Warn(string what, Exception e)
        {
            if (s_warned) return;
            s_warned = true;
            Logger.LogWarning("body hiding: " + what + " failed (" + e.GetType().Name + ": " + e.Message + "); the body may show where it was hidden");
        }

        private static string Who(VisEquipment vis)
        {
            if (!(bool)vis) return "a player";
            var player = vis.GetComponent<Player>();
            string name = player != null ? player.GetPlayerName() : null;
            return string.IsNullOrEmpty(name) ? vis.gameObject.name : name;
        }

        private static string Names(Piece chest, Piece legs)
        {
            return legs == null ? chest.Prefab : chest == null ? legs.Prefab : chest.Prefab + " + " + legs.Prefab;
        }

        [HarmonyPatch(typeof(VisEquipment), "SetChestEquipped")]
        private static class ChestChanged
        {
            private static void Postfix(VisEquipment __instance, bool __result)
            {
                if (__result) BodyHiding.Changed(__instance);
            }
        }

        // Same, for the legs
        [HarmonyPatch(typeof(VisEquipment), "SetLegEquipped")]
        private static class LegsChanged
        {
            private static void Postfix(VisEquipment __instance, bool __result)
            {
                if (__result) BodyHiding.Changed(__instance);
            }
        }

        // After the game's own equipment visuals, so the body is cut in the same frame
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static class AfterVisuals
        {
            private static void Postfix(VisEquipment __instance)
            {
                if (s_dirty.Count == 0) return;         // nobody waiting: the common frame stops here
                try
                {
                    if (s_dirty.Remove(__instance)) BodyHiding.Refresh(__instance);
                    else if (Time.frameCount != s_purgedFrame)                          // others: prune once a frame
                    {
                        s_purgedFrame = Time.frameCount;
                        s_dirty.RemoveWhere(s_gone);                                    // destroyed before their refresh
                    }
                }
                catch (Exception e) { Warn("refresh", e); }
            }
        }
    }
}
