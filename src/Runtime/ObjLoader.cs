using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // An OBJ reader: one output vertex per distinct (position, uv, normal)
    // triple, one sub-mesh per material, v/vt/vn indexes (negative ones
    // counted from the end), and the Blender-to-Unity axis flip.
    internal static class ObjLoader
    {
        public static Mesh LoadObj(string path, List<string> materialNames)
        {
            return Load(path, materialNames, null, null, null);
        }

        // Like the above, but `g name` lines put each output vertex in a
        // group. groupNames gets each distinct name in first-seen order;
        // vertexGroup gets the group index per output vertex, -1 for none.
        public static Mesh LoadObj(string path, List<string> materialNames,
                                   List<string> groupNames, List<int> vertexGroup)
        {
            return LoadObj(path, materialNames, groupNames, vertexGroup, null);
        }

        private struct ParseState
        {
            public CultureInfo ci;
            public List<Vector3> positions;
            public List<Vector2> uvs;
            public List<Vector3> normals;
            public Dictionary<long, int> vertexIndex;
            public List<Vector3> outPos;
            public List<Vector2> outUv;
            public List<Vector3> outNormal;
            public bool groups;
            public List<int> vertexGroup;
            public int group;
            public List<int> source;
        }

        // Also the OBJ position index each output vertex came from.
        public static Mesh LoadObj(string path, List<string> materialNames,
                                   List<string> groupNames, List<int> vertexGroup,
                                   List<int> vertexSource)
        {
            if (groupNames == null) throw new ArgumentNullException("groupNames");
            if (vertexGroup == null) throw new ArgumentNullException("vertexGroup");
            return Load(path, materialNames, groupNames, vertexGroup, vertexSource);
        }

        private static Mesh Load(string path, List<string> materialNames, List<string> groupNames,
                                 List<int> vertexGroup, List<int> source)
        {
            ParseState f = default(ParseState);
            f.vertexGroup = vertexGroup; f.source = source;
            f.groups = groupNames != null && f.vertexGroup != null;
            if (f.groups) f.vertexGroup.Clear(); f.source?.Clear(); f.group = -1;
            f.ci = CultureInfo.InvariantCulture;
            f.positions = new List<Vector3>(); f.uvs = new List<Vector2>(); f.normals = new List<Vector3>();
            f.outPos = new List<Vector3>(); f.outUv = new List<Vector2>(); f.outNormal = new List<Vector3>();
            f.vertexIndex = new Dictionary<long, int>();
            var indexByGroup = !f.groups ? null
                : new Dictionary<int, Dictionary<long, int>> { [-1] = f.vertexIndex };
            var triangles = new List<List<int>>();
            List<int> current = null;
            foreach (var rawLine in File.ReadLines(path))
            {
                var parts = rawLine.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0][0] == '#') continue;
                string keyword = parts[0];
                switch (keyword)
                {
                    case "v":
                        f.positions.Add(new Vector3(ParseFloat(parts[1], ref f), ParseFloat(parts[2], ref f), -ParseFloat(parts[3], ref f)));
                        break;
                    case "vn":
                        f.normals.Add(new Vector3(ParseFloat(parts[1], ref f), ParseFloat(parts[2], ref f), -ParseFloat(parts[3], ref f)));
                        break;
                    case "vt":
                        f.uvs.Add(new Vector2(ParseFloat(parts[1], ref f), ParseFloat(parts[2], ref f)));
                        break;

                    case "g":
                        if (!f.groups) break;
                        // A bare `g` names the default group again.
                        if (parts.Length < 2)
                        {
                            f.group = -1;
                        }
                        else
                        {
                            f.group = groupNames.IndexOf(parts[1]);
                            if (f.group < 0) { groupNames.Add(parts[1]); f.group = groupNames.Count - 1; }
                        }
                        if (!indexByGroup.TryGetValue(f.group, out f.vertexIndex))
                            indexByGroup[f.group] = f.vertexIndex = new Dictionary<long, int>();
                        break;

                    case "usemtl":
                        int materialIndex = materialNames.IndexOf(parts[1]);
                        if (materialIndex < 0) { materialNames.Add(parts[1]); triangles.Add(new List<int>()); materialIndex = materialNames.Count - 1; }
                        current = triangles[materialIndex];
                        break;

                    case "f":
                        if (current == null) { materialNames.Add("default"); triangles.Add(current = new List<int>()); }
                        int first = Vertex(parts[1], ref f), second = Vertex(parts[2], ref f);
                        for (int i = 3; i < parts.Length; i++)
                        {
                            // Fan triangulation, wound the other way for the flipped axis.
                            int third = Vertex(parts[i], ref f);
                            current.Add(first); current.Add(third); current.Add(second);
                            second = third;
                        }
                        break;
                }
            }
            var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
            if (f.outPos.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(f.outPos);
            mesh.SetUVs(0, f.outUv);
            // One sub-mesh per material; the prefab's MeshRenderer gets one Material per sub-mesh.
            mesh.subMeshCount = triangles.Count;
            for (int m = 0; m < triangles.Count; m++)
                mesh.SetTriangles(triangles[m], m, false);
            if (f.normals.Count > 0) mesh.SetNormals(f.outNormal); else mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }

        // A copy of the mesh that shows from both sides: every vertex once more with its
        // normal turned, every triangle once more wound the other way, sub-meshes kept.
        public static Mesh TwoSided(Mesh mesh)
        {
            Vector3[] pos = mesh.vertices, nrm = mesh.normals;
            Vector2[] uv = mesh.uv;
            int n = pos.Length;
            var outPos = new List<Vector3>(pos); outPos.AddRange(pos);
            var outUv = new List<Vector2>(uv.Length == n ? uv : new Vector2[n]); outUv.AddRange(uv.Length == n ? uv : new Vector2[n]);
            var outNormal = new List<Vector3>(nrm.Length == n ? nrm : new Vector3[n]);
            for (int i = 0; i < n; i++) outNormal.Add(nrm.Length == n ? -nrm[i] : Vector3.zero);
            var copy = new Mesh { name = mesh.name + "_2sided" };
            if (outPos.Count > 65535) copy.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            copy.SetVertices(outPos);
            copy.SetUVs(0, outUv);
            copy.SetNormals(outNormal);
            copy.subMeshCount = mesh.subMeshCount;
            for (int m = 0; m < mesh.subMeshCount; m++)
            {
                int[] tri = mesh.GetTriangles(m);
                var both = new List<int>(tri);
                for (int i = 0; i + 2 < tri.Length; i += 3) { both.Add(tri[i] + n); both.Add(tri[i + 2] + n); both.Add(tri[i + 1] + n); }
                copy.SetTriangles(both, m, false);
            }
            copy.RecalculateBounds();
            copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return copy;
        }

        public static Texture2D LoadTexture(string path, bool linear = false, bool compressBig = false)
        {
            // Mips on, point filtering, anisotropy off, repeating.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = Path.GetFileNameWithoutExtension(path) };
            ImageConversion.LoadImage(tex, File.ReadAllBytes(path));
            tex.filterMode = FilterMode.Point;
            tex.anisoLevel = 1;
            tex.wrapMode = TextureWrapMode.Repeat;
            // Only big textures (2048 wide and up) with sizes that are a
            // multiple of 4 are compressed, after their mips are built.
            if (compressBig && tex.width >= 2048 && tex.width % 4 == 0 && tex.height % 4 == 0)
            {
                tex.Apply(true, false);
                tex.Compress(true);
            }
            tex.Apply(true, true);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return tex;
        }

        // An OBJ number token, culture-invariant.
        private static float ParseFloat(string s, ref ParseState f) { return float.Parse(s, NumberStyles.Float, f.ci); }

        // An OBJ index token: 1-based, or negative is from the end.
        private static int ParseIndex(string s, int count, ref ParseState f)
        {
            int i = int.Parse(s, f.ci);
            return i >= 0 ? i - 1 : count + i;
        }

        // The output vertex for one OBJ "v/vt/vn" face token, shared
        // between faces through the distinct vertexes' dictionary.
        private static int Vertex(string token, ref ParseState f)
        {
            var idx = token.Split('/');
            int p = ParseIndex(idx[0], f.positions.Count, ref f);
            int t = idx.Length > 1 && idx[1].Length > 0 ? ParseIndex(idx[1], f.uvs.Count, ref f) : -1;
            int n = idx.Length > 2 && idx[2].Length > 0 ? ParseIndex(idx[2], f.normals.Count, ref f) : -1;
            long key = ((long)p << 40) | (((long)(t + 1)) << 20) | (n + 1);
            if (f.vertexIndex.TryGetValue(key, out int output)) return output;
            output = f.outPos.Count;
            f.vertexIndex[key] = output;
            f.outPos.Add(f.positions[p]);
            f.outUv.Add(t >= 0 ? f.uvs[t] : Vector2.zero);
            f.outNormal.Add(n >= 0 ? f.normals[n] : Vector3.zero);
            // A vertex belongs to the group in force when it was first
            // made; each group keeps its own vertexes.
            if (f.groups) f.vertexGroup.Add(f.group);
            if (f.source != null) f.source.Add(p);
            return output;
        }
    }
}
