/*
 * Loads the shield's OBJ as one merged mesh with a part index for every vertex, and reads the fold
 * numbers from tagged comment lines in the same file, or uses built-in numbers when the file has
 * none. TryLoad runs ObjLoader and checks that every vertex has a valid part. ParseFold, with
 * ParseGroup and Validate, or else BuiltIn, then produces the FoldSpec. Evaluate combines eased
 * time windows into each part's position, rotation and uniform scale at a normalised time t. Bake
 * applies those poses to a copy of the vertices for one frame, while SkinMesh gives the source
 * mesh one full-weight bone per part with identity bind poses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Jotunn;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // The Guardian Shield's folding fan model.
    //
    // Geometry comes from ObjLoader. The fold numbers come from comment lines inside the OBJ itself:
    //
    //   # oly_fold v1 frame=game
    //   # oly_fold turn_centre x y z [axis x y z]
    //   # oly_fold scale S [pivot x y z] [window p s]
    //   # oly_fold slide x y z [window p s]
    //   # oly_fold order turn sink scale slide
    //   # oly_fold seconds [open T] [fold U]
    //   # oly_fold group NAME [fixed] [turn DEG] [turn_window p s] [sink S] [sink_window p s]
    //         [scale yes|no] [slide yes|no] [pivot x y z]
    //
    // A model without fold lines falls back to the built-in numbers for the 16 standard parts.
    // Every fallible step is guarded and reports a reason instead of throwing.
    internal sealed class FoldModel
    {
        public Mesh Mesh;                     // parts merged, in authored game space
        public List<string> Materials;        // the OBJ's material names
        public List<string> GroupNames;       // the OBJ's group names
        public List<int> VertexGroup;         // per vertex: an index into GroupNames
        /// <summary>
        /// Set by TryLoad from the file's fold lines, or from BuiltIn when the file has none.
        /// </summary>
        public FoldSpec Spec;
    }

    /// <summary>
    /// Its only state is s_warnedUnknown; every other member works on the FoldModel, FoldSpec and
    /// arrays passed in.
    /// </summary>
    internal static class FoldObj
    {
        private const string Tag = "oly_fold";

        /// <summary>
        /// ParseFold and ParseGroup share this flag and nothing resets it, so only the first
        /// unknown key in the whole process is logged, across every load.
        /// </summary>
        private static bool s_warnedUnknown;

        // Per-layer axial sink, used only for a model that ships without fold lines.
        private const float BuiltInPitch = 0.0072f;

        /// <summary>
        /// Returns true with model set and why null, or false with model null and why holding a
        /// reason. The loaded mesh is destroyed on every failure path, exceptions included, because
        /// kept is set only just before the success return.
        /// </summary>
        internal static bool TryLoad(string objPath, out FoldModel model, out string why)
        {
            model = null;
            why = null;
            if (string.IsNullOrEmpty(objPath) || !File.Exists(objPath)) { why = "guardian_shield.obj not found"; return false; }

            List<string> mats = new List<string>();
            List<string> groups = new List<string>();
            List<int> vg = new List<int>();
            Mesh mesh = null;
            bool kept = false;
            try
            {
                mesh = ObjLoader.LoadObj(objPath, mats, groups, vg);
                // The group list must line up one-to-one with the vertices, because Bake and
                // SkinMesh index VertexGroup by vertex number.
                if (mesh == null || mesh.vertexCount == 0 || vg.Count != mesh.vertexCount)
                {
                    why = "the model has " + (mesh == null ? 0 : mesh.vertexCount) + " vertices but " + vg.Count + " group entries";
                    return false;
                }

                // Every piece must be in exactly one group: a face in none would sit still while the
                // rest folded.
                bool[] used = new bool[groups.Count];
                // used also records which groups actually own geometry; ParseFold and BuiltIn skip
                // or reject groups by it, so an OBJ group with no faces needs no fold line.
                for (int i = 0; i < vg.Count; i++)
                {
                    if (vg[i] < 0 || vg[i] >= used.Length) { why = "some faces are in no part group (every face must be in exactly one fold_* group)"; return false; }
                    used[vg[i]] = true;
                }

                // ParseFold returns null with why still null only when the file has no tagged
                // lines at all; every other null comes with a reason.
                FoldSpec spec = ParseFold(objPath, groups, used, out why);
                if (spec == null)
                {
                    if (why != null) return false;   // there WAS a fold story and it is broken: do not second-guess it
                    spec = BuiltIn(groups, used, out why);
                    if (spec == null) return false;
                    Jotunn.Logger.LogWarning("Guardian Shield fold: guardian_shield.obj has no '# oly_fold' lines; using the built-in fold numbers (2026-10-05 art script values). Re-export the model to ship its own.");
                }

                mesh.name = "OLY_guardian_shield_parts";
                model = new FoldModel { Mesh = mesh, Materials = mats, GroupNames = groups, VertexGroup = vg, Spec = spec };
                kept = true;
                return true;
            }
            catch (Exception e) { why = "reading guardian_shield.obj failed: " + e.Message; return false; }
            finally { if (!kept && mesh != null) UnityEngine.Object.Destroy(mesh); }
        }

        // --- fold lines -----------------------------------------------------------------------

        private static FoldSpec ParseFold(string path, List<string> objGroups, bool[] used, out string why)
        {
            why = null;
            var ci = CultureInfo.InvariantCulture;
            var s = new FoldSpec();
            bool any = false, header = false, gameFrame = false, hasCentre = false, hasScale = false, hasSlide = false, hasOrder = false;
            var have = new Dictionary<string, FoldGroup>();
            int n = 0;
            // The file is read a second time as plain text, and n counts every line, so the line
            // numbers in messages match the file.
            foreach (string raw in File.ReadLines(path))
            {
                n++;
                int i = 0;
                while (i < raw.Length && char.IsWhiteSpace(raw[i])) i++;
                if (i >= raw.Length || raw[i] != '#') continue;
                // A null separator splits on any whitespace, so both '# oly_fold key' and
                // '#oly_fold key' are accepted; k is then the index of the key token.
                string[] t = raw.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                int k;
                if (t.Length > 1 && t[0] == "#" && t[1] == Tag) k = 2;
                else if (t[0] == "#" + Tag) k = 1;
                else continue;
                // A bare tag line with no key still counts as fold lines being present, so the
                // file is then held to the full header and required-key checks.
                any = true;
                if (k >= t.Length) continue;
                string key = t[k];

                try
                {
                    switch (key)
                    {
                        case "v1":
                            header = true;
                            // frame=game may appear anywhere on the v1 line; a v1 line without it
                            // still fails the header check after the loop.
                            for (int a = k; a < t.Length; a++)
                                if (t[a] == "frame=game") gameFrame = true;
                            break;
                        case "turn_centre":
                            s.TurnCentre = Vec(t, k + 1, ci);
                            // The optional axis follows the three centre numbers, so it is looked
                            // for at k+4 and read from k+5.
                            if (Has(t, k + 4, "axis")) s.TurnAxis = Vec(t, k + 5, ci);
                            hasCentre = true;
                            break;
                        case "scale":
                            s.Scale = Num(t, k + 1, ci);
                            for (int a = k + 2; a < t.Length; a++)
                            {
                                // Each option skips its own values on top of the loop's increment:
                                // three tokens for pivot, two for window. Any other token is
                                // passed over.
                                if (t[a] == "pivot") { s.ScalePivot = Vec(t, a + 1, ci); a += 3; }
                                else if (t[a] == "window") { s.ScaleWindow = Win(t, a + 1, ci); a += 2; }
                            }
                            hasScale = true;
                            break;
                        case "slide":
                            s.Slide = Vec(t, k + 1, ci);
                            // Options start after the three slide numbers, at k+4.
                            for (int a = k + 4; a < t.Length; a++)
                                if (t[a] == "window") { s.SlideWindow = Win(t, a + 1, ci); a += 2; }
                            hasSlide = true;
                            break;
                        case "order":
                            // Only these four words in this order, with nothing after them, are
                            // accepted. Any other order fails the whole parse at once rather than
                            // being reported as a missing key.
                            hasOrder = t.Length == k + 5 && t[k + 1] == "turn" && t[k + 2] == "sink" && t[k + 3] == "scale" && t[k + 4] == "slide";
                            if (!hasOrder) { why = "line " + n + ": the fold order must be 'turn sink scale slide'"; return null; }
                            break;
                        case "seconds":
                            for (int a = k + 1; a < t.Length; a++)
                            {
                                // A time that is not given keeps whatever FoldSpec starts it at;
                                // Validate then requires both times to be above 0.
                                if (t[a] == "open") { s.OpenSeconds = Num(t, a + 1, ci); a++; }
                                else if (t[a] == "fold") { s.FoldSeconds = Num(t, a + 1, ci); a++; }
                            }
                            break;
                        case "group":
                        {
                            if (k + 1 >= t.Length) throw new FormatException("a group line without a name");
                            var g = ParseGroup(t, k + 1, ci);
                            // Part names are matched exactly and case-sensitively by List.IndexOf.
                            int gi = objGroups.IndexOf(g.Name);
                            if (gi < 0) { Jotunn.Logger.LogWarning("Guardian Shield fold: line " + n + " names a part '" + g.Name + "' the model doesn't have; ignored"); break; }
                            if (!used[gi]) break;   // a part no face is in
                            if (have.ContainsKey(g.Name)) { Jotunn.Logger.LogWarning("Guardian Shield fold: line " + n + " repeats part '" + g.Name + "'; the first line is kept"); break; }
                            have[g.Name] = g;
                            s.Groups.Add(g);
                            break;
                        }
                        default:
                            if (!s_warnedUnknown) { s_warnedUnknown = true; Jotunn.Logger.LogInfo("Guardian Shield fold: line " + n + ": unknown key '" + key + "' ignored (a newer art script?)"); }
                            break;
                    }
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
                {
                    // Missing tokens surface as IndexOutOfRangeException from the token helpers
                    // and bad numbers as FormatException, so one short or malformed line fails the
                    // whole parse, naming its line.
                    why = "line " + n + " of the fold numbers can't be read (" + e.Message + ")"; return null;
                }
            }

            // With no tagged line anywhere, the null return with why still null tells TryLoad to
            // fall back to BuiltIn.
            if (!any) return null;
            if (!header || !gameFrame) why = "the fold lines lack the 'v1 ... frame=game' header (an older or newer format)";
            else if (!hasCentre) why = "the fold lines lack 'turn_centre'";
            else if (!hasScale) why = "the fold lines lack 'scale'";
            else if (!hasSlide) why = "the fold lines lack 'slide'";
            else if (!hasOrder) why = "the fold lines lack 'order turn sink scale slide'";
            if (why != null) return null;
            // Every group that owns faces needs its own group line; otherwise that part would be
            // missing from s.Groups.
            for (int i = 0; i < objGroups.Count; i++) if (used[i] && !have.ContainsKey(objGroups[i])) { why = "part '" + objGroups[i] + "' has no fold line"; return null; }

            if (!Validate(s, out why)) return null;
            return s;
        }

        /// <summary>
        /// Reads the options that follow the name, advancing i past each option's values. A value
        /// missing at the end of the line throws IndexOutOfRangeException, and a non-number throws
        /// FormatException, for ParseFold to report.
        /// </summary>
        private static FoldGroup ParseGroup(string[] t, int at, CultureInfo ci)
        {
            var g = new FoldGroup { Name = t[at] };
            for (int i = at + 1; i < t.Length; i++)
                switch (t[i])
                {
                    case "fixed": g.Fixed = true; break;
                    case "turn": g.TurnDeg = Num(t, i + 1, ci); i++; break;
                    case "turn_window": g.TurnWindow = Win(t, i + 1, ci); i += 2; break;
                    case "sink": g.Sink = Num(t, i + 1, ci); i++; break;
                    case "sink_window": g.SinkWindow = Win(t, i + 1, ci); i += 2; break;
                    case "scale": g.Scales = YesNo(t, i + 1); i++; break;
                    case "slide": g.Slides = YesNo(t, i + 1); i++; break;
                    case "pivot": g.Pivot = Vec(t, i + 1, ci); g.HasPivot = true; i += 3; break;
                    default:
                        if (!s_warnedUnknown) { s_warnedUnknown = true; Jotunn.Logger.LogInfo("Guardian Shield fold: unknown part key '" + t[i] + "' on '" + g.Name + "' ignored"); }
                        break;
                }
            return g;
        }

        /// <summary>
        /// The range tests are written negated so that a NaN scale or time also fails. For example,
        /// a scale of 0.4 passes, 0.05 fails and 2 passes.
        /// </summary>
        private static bool Validate(FoldSpec s, out string why)
        {
            why = null;
            if (s.Groups.Count == 0) why = "no part has fold numbers";
            else if (!s.Groups.Exists(g => g.Fixed)) why = "no part is marked fixed (the grip, which never moves)";
            else if (s.TurnAxis.sqrMagnitude < 1e-8f) why = "the turn axis is zero";
            else if (!(s.Scale > 0.05f) || !(s.Scale <= 2f)) why = "the folded size " + s.Scale + " is out of range (0.05-2)";
            else if (!(s.OpenSeconds > 0f) || !(s.FoldSeconds > 0f)) why = "the open and fold times must be above 0";
            if (why != null) return false;
            // The axis is normalised so that the sink offset in Evaluate, TurnAxis times Sink, is
            // measured in model units.
            s.TurnAxis.Normalize();
            return true;
        }

        // --- fold line tokens and the built-in fold ---

        private static bool Has(string[] t, int i, string word) { return i < t.Length && t[i] == word; }
        /// <summary>
        /// The invariant culture makes '0.5' parse with a dot whatever the game's locale is;
        /// NumberStyles.Float allows a sign, an exponent and surrounding whitespace.
        /// </summary>
        private static float Num(string[] t, int i, CultureInfo ci) { return float.Parse(t[i], NumberStyles.Float, ci); }
        private static Vector3 Vec(string[] t, int i, CultureInfo ci) { return new Vector3(Num(t, i, ci), Num(t, i + 1, ci), Num(t, i + 2, ci)); }
        private static Vector2 Win(string[] t, int i, CultureInfo ci) { return new Vector2(Num(t, i, ci), Num(t, i + 1, ci)); }
        /// <summary>
        /// Accepts yes/true/1 and no/false/0 in any letter case; anything else throws
        /// FormatException, which ParseFold reports as a line error.
        /// </summary>
        private static bool YesNo(string[] t, int i)
        {
            string v = t[i].ToLowerInvariant();
            if (v == "yes" || v == "true" || v == "1") return true;
            if (v == "no" || v == "false" || v == "0") return false;
            throw new FormatException("'" + t[i] + "' is not yes or no");
        }

        /// <summary>
        /// Indexed by blade number 00 to 11, with the same six turns repeated for each half of the
        /// blades.
        /// </summary>
        private static readonly float[] BuiltInBladeTurn = { 15f, 45f, 75f, -75f, -45f, -15f, 15f, 45f, 75f, -75f, -45f, -15f };
        /// <summary>
        /// A blade's layer times BuiltInPitch gives its sink: layer 5 gives 5 × 0.0072 = 0.036
        /// along the turn axis.
        /// </summary>
        private static readonly int[] BuiltInBladeLayer = { 5, 3, 1, 1, 3, 5, 6, 4, 2, 2, 4, 6 };

        /// <summary>
        /// Builds 16 parts: a fixed grip, the hub, twelve blades and two arms. Unlike parsed
        /// numbers, these are not passed through Validate.
        /// </summary>
        private static FoldSpec BuiltIn(List<string> objGroups, bool[] used, out string why)
        {
            why = null;
            var s = new FoldSpec
            {
                TurnCentre = new Vector3(0f, 0f, -0.06f),
                TurnAxis = Vector3.forward,
                Scale = 0.4f,
                ScalePivot = Vector3.zero,
                Slide = new Vector3(0f, 0.13f, -0.006f),
                OpenSeconds = 0.065f,
                FoldSeconds = 0.250f,
                BuiltIn = true,
            };
            // Sinking happens over the first 15% of the cycle; the blades then turn from 0.15 to
            // the end, and the arms turn over the first 70%.
            var wv = new Vector2(0f, 0.15f);
            s.Groups.Add(new FoldGroup { Name = "fold_grip", Fixed = true });
            s.Groups.Add(new FoldGroup { Name = "fold_hub" });
            for (int i = 0; i < 12; i++)
                s.Groups.Add(new FoldGroup { Name = "fold_blade" + i.ToString("00", CultureInfo.InvariantCulture), TurnDeg = BuiltInBladeTurn[i], TurnWindow = new Vector2(0.15f, 1f), Sink = BuiltInBladeLayer[i] * BuiltInPitch, SinkWindow = wv });
            s.Groups.Add(new FoldGroup { Name = "fold_armR", TurnDeg = 90f, TurnWindow = new Vector2(0f, 0.7f), Sink = 0.005f, SinkWindow = wv });
            s.Groups.Add(new FoldGroup { Name = "fold_armL", TurnDeg = 90f, TurnWindow = new Vector2(0f, 0.7f), Sink = 0.005f, SinkWindow = wv });

            int c = 0;
            // Every used OBJ group must be a built-in name, and the used count must also equal 16,
            // so a model that lacks a built-in part is refused too.
            for (int i = 0; i < objGroups.Count; i++) if (used[i]) { c++; if (!s.Groups.Exists(x => x.Name == objGroups[i])) { why = "no fold lines, and part '" + objGroups[i] + "' is not one of the built-in 16"; return null; } }
            if (c != s.Groups.Count) { why = "no fold lines, and the model has " + c + " parts instead of the built-in 16"; return null; }
            return s;
        }

        // --- the pose ---------------------------------------------------------------------

        // The fold window ease: smoothstep between two fractions of the cycle.
        internal static float Ease(Vector2 w, float t)
        {
            // When the window's end is not after its start, the ease becomes a hard step at w.y.
            // With window (0.15, 1) and t = 0.575, x = 0.5 and the result is 0.25 × 2 = 0.5; at t
            // ≤ 0.15 it is 0, and at t ≥ 1 it is 1.
            float x = w.y > w.x ? Mathf.Clamp01((t - w.x) / (w.y - w.x)) : (t >= w.y ? 1f : 0f);
            return x * x * (3f - 2f * x);
        }

        // One part's pose: turn about its pivot (its own, else the spec's TurnCentre), sink along the
        // turn axis, scale about the scale pivot, then slide. A fixed part never moves.
        internal static void Evaluate(FoldSpec s, FoldGroup g, float t, out Vector3 pos, out Quaternion rot, out float scale)
        {
            // A null group gets the identity pose as well, so a bone slot without a group stays
            // where it was authored.
            if (g == null || g.Fixed)
            {
                pos = Vector3.zero;
                rot = Quaternion.identity;
                scale = 1f;
                return;
            }
            float e = Ease(g.TurnWindow, t);
            rot = Quaternion.AngleAxis(g.TurnDeg * e, s.TurnAxis);
            // Scale goes from 1 towards s.Scale: with Scale 0.4 and an ease of 0.5, 1 +
            // (−0.6)(0.5) = 0.7. A part that doesn't scale keeps 1.
            scale = 1f + (s.Scale - 1f) * (g.Scales ? Ease(s.ScaleWindow, t) : 0f);
            Vector3 pivot = g.HasPivot ? g.Pivot : s.TurnCentre;
            Vector3 sinkOff = s.TurnAxis * (g.Sink * Ease(g.SinkWindow, t));
            // pos is chosen so that pos + scale * (rot * p) equals slide + ScalePivot + scale *
            // (pivot + rot * (p − pivot) + sinkOff − ScalePivot). In that order, p is turned about
            // the pivot, sunk, scaled about ScalePivot and then slid. With every ease at 0 it
            // reduces to zero, which is the authored pose.
            pos = s.Slide * (g.Slides ? Ease(s.SlideWindow, t) : 0f) + s.ScalePivot + scale * (pivot - rot * pivot + sinkOff - s.ScalePivot);
        }

        // Bake one frame's fan into a new mesh: each vertex moved by its part's bone
        // (point = pos + scale * (rot * p)), normals rotated and renormalised.
        // One submesh per OBJ material, as in the source.
        internal static Mesh Bake(FoldModel m, int[] boneOfGroup, FoldGroup[] bones, float t)
        {
            // boneOfGroup maps an OBJ group index to a slot in bones; a null or fixed entry in
            // bones leaves that slot unmoved.
            Mesh src = m.Mesh;
            var pos = new Vector3[bones.Length];
            var rot = new Quaternion[bones.Length];
            var scl = new float[bones.Length];
            // Poses are worked out once per bone, not once per vertex.
            for (int i = 0; i < bones.Length; i++) Evaluate(m.Spec, bones[i], t, out pos[i], out rot[i], out scl[i]);

            // Unity's vertices and normals getters return new arrays, so editing v and nrm leaves
            // the source mesh untouched.
            var v = src.vertices;
            var nrm = src.normals;
            // Normals are carried over only when there is one per vertex; otherwise they are
            // rebuilt once the triangles are set.
            bool hasN = nrm != null && nrm.Length == v.Length;
            for (int i = 0; i < v.Length; i++)
            {
                int b = boneOfGroup[m.VertexGroup[i]];
                v[i] = pos[b] + scl[b] * (rot[b] * v[i]);
                // Normals get only the rotation, since a uniform scale does not change their
                // direction; normalising removes rounding drift.
                if (hasN) nrm[i] = (rot[b] * nrm[i]).normalized;
            }

            // An object initializer assigns in the order written, so indexFormat is set before
            // vertices, which lets a mesh with more than 65535 vertices keep 32-bit indices.
            var baked = new Mesh
            {
                name = "OLY_guardian_shield_folded",
                // The same index format as the source.
                indexFormat = src.indexFormat,
                vertices = v,
                uv = src.uv,
                subMeshCount = src.subMeshCount,
            };
            // Triangles are copied per submesh with bounds calculation off, and the bounds are
            // then computed once below.
            for (int i = 0; i < src.subMeshCount; i++) baked.SetTriangles(src.GetTriangles(i), i, false);
            if (hasN) baked.normals = nrm; else baked.RecalculateNormals();
            baked.RecalculateBounds();
            // Tangents are computed last because they depend on the final normals and uvs.
            baked.RecalculateTangents();

            // The caller owns the baked mesh: this flag keeps Unity's unused-asset sweep from
            // unloading it, so it has to be destroyed explicitly.
            baked.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return baked;
        }

        // The skin mesh: each vertex owned by its part's bone at weight 1, bind poses identity.
        internal static Mesh SkinMesh(FoldModel m, int[] boneOfGroup, int boneCount)
        {
            // Works on the source mesh itself: the returned mesh is m.Mesh, renamed, with bone
            // weights and bind poses written onto it.
            Mesh src = m.Mesh;
            var w = new BoneWeight[src.vertexCount];
            // Each vertex gets exactly one bone at full weight, picked through boneOfGroup just as
            // in Bake.
            for (int i = 0; i < w.Length; i++) w[i] = new BoneWeight { boneIndex0 = boneOfGroup[m.VertexGroup[i]], weight0 = 1f };
            var ibp = new Matrix4x4[boneCount];
            // Identity bind poses leave the vertices in authored space, so each bone's own
            // transform makes up the whole of its part's motion.
            for (int i = 0; i < boneCount; i++) ibp[i] = Matrix4x4.identity;
            src.boneWeights = w;
            src.bindposes = ibp;
            src.name = "OLY_guardian_shield_skin";
            src.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return src;
        }
    }
}
