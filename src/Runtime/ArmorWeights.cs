using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Blended skin weights for an armor OBJ, read from the .weights file beside it:
    ///   oaw 1                          the header
    ///   verts N                        the OBJ's "v" count
    ///   hash 16hex                     ObjVertexHash of the OBJ (optional)
    ///   v index bone weight [bone weight ...]   an OBJ vertex (0-based) and up to four bones
    /// and # comments. A file made for another OBJ is not used; vertices it doesn't name keep their
    /// rigid group.
    /// </summary>
    internal static class ArmorWeights
    {
        /// <summary>Overwrites the weights of the vertices the file names; false when there is no usable file.</summary>
        public static bool TryApply(string obj, string objPath, List<int> sourceVertex, List<int> faceGroup,
            BoneWeight[] weights, Dictionary<string, int> boneIndex, string who)
        {
            string file = Path.ChangeExtension(obj, ".weights");
            string path = WeaponVisuals.FindAsset("Models", file);
            if (path == null) return false;
            try
            {
                if (sourceVertex.Count != weights.Length || faceGroup.Count != weights.Length)
                    throw new FormatException("the mesh has " + weights.Length + " vertices, " + sourceVertex.Count + " sources");
                var byVertex = new Dictionary<int, BoneWeight>();
                int verts = -1;
                string hash = null;
                bool header = false;
                foreach (string raw in File.ReadLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    switch (t[0])
                    {
                        case "oaw": header = t.Length > 1 && t[1] == "1"; break;
                        case "verts": verts = int.Parse(t[1], CultureInfo.InvariantCulture); break;
                        case "hash": hash = t[1].ToLowerInvariant(); break;
                        case "v": byVertex[int.Parse(t[1], CultureInfo.InvariantCulture)] = Blend(t, boneIndex); break;
                    }
                }
                if (!header) throw new FormatException("not an \"oaw 1\" file");
                ulong objHash = ObjVertexHash(objPath, out int objN);
                if (verts != objN || (hash != null && hash != objHash.ToString("x16")))
                    throw new FormatException("made for another " + obj + " (verts " + verts + " vs " + objN + ")");
                int blended = 0;
                for (int m = 0; m < weights.Length; m++)
                {
                    if (!byVertex.TryGetValue(sourceVertex[m], out BoneWeight w) || w.weight0 <= 0f) continue;
                    weights[m] = w;
                    blended++;
                }
                Logger.LogInfo($"armor model ({who}): {file} blends {blended} of {weights.Length} vertices");
                return blended > 0;
            }
            catch (Exception e)
            {
                Logger.LogWarning($"armor model ({who}): {file} not usable ({e.Message}); rigid groups");
                return false;
            }
        }

        // Up to four of the line's known bones, heaviest first, their weights adding up to 1.
        private static BoneWeight Blend(string[] t, Dictionary<string, int> boneIndex)
        {
            var pairs = new List<KeyValuePair<int, float>>();
            for (int i = 2; i + 1 < t.Length; i += 2)
            {
                float w = float.Parse(t[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture);
                if (w > 0f && boneIndex.TryGetValue(t[i], out int bone)) pairs.Add(new KeyValuePair<int, float>(bone, w));
            }
            pairs.Sort((a, b) => b.Value.CompareTo(a.Value));
            if (pairs.Count > 4) pairs.RemoveRange(4, pairs.Count - 4);
            float sum = 0f;
            foreach (var p in pairs) sum += p.Value;
            var bw = new BoneWeight();
            if (sum <= 0f) return bw;
            if (pairs.Count > 0) { bw.boneIndex0 = pairs[0].Key; bw.weight0 = pairs[0].Value / sum; }
            if (pairs.Count > 1) { bw.boneIndex1 = pairs[1].Key; bw.weight1 = pairs[1].Value / sum; }
            if (pairs.Count > 2) { bw.boneIndex2 = pairs[2].Key; bw.weight2 = pairs[2].Value / sum; }
            if (pairs.Count > 3) { bw.boneIndex3 = pairs[3].Key; bw.weight3 = pairs[3].Value / sum; }
            return bw;
        }

        /// <summary>
        /// 64-bit FNV-1a over the OBJ's "v" lines (each trimmed, followed by a newline), so a sidecar can
        /// tell the OBJ it was made for; vertexCount is the number of "v" lines.
        /// </summary>
        public static ulong ObjVertexHash(string objPath, out int vertexCount)
        {
            ulong h = 14695981039346656037UL;
            vertexCount = 0;
            foreach (string raw in File.ReadLines(objPath))
            {
                string line = raw.Trim();
                if (!line.StartsWith("v ", StringComparison.Ordinal) && !line.StartsWith("v\t", StringComparison.Ordinal)) continue;
                vertexCount++;
                foreach (byte b in Encoding.UTF8.GetBytes(line + "\n"))
                {
                    h ^= b;
                    h *= 1099511628211UL;
                }
            }
            return h;
        }
    }
}
