/*
 * In LateUpdate, each skinned mesh under this object loses the triangles whose vertex triples are
 * in Drop. This runs once per mesh, and only after Drop and VertexCount are set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    public class OlyPeltFlaps : MonoBehaviour
    {
        internal static HashSet<long> Drop;
        internal static int VertexCount;
        private SkinnedMeshRenderer[] m_renderers;
        private Mesh[] m_done;

        /// <summary>
        /// Sorts the three indices so a triangle matches whatever its winding, then packs them into
        /// 21 bits each. Key(5, 2, 9) packs 2, 5, 9 as (2 &lt;&lt; 42) | (5 &lt;&lt; 21) | 9.
        /// </summary>
        internal static long Key(int a, int b, int c)
        {
            if (a > b) { int t = a; a = b; b = t; }
            if (b > c) { int t = b; b = c; c = t; }
            if (a > b) { int t = a; a = b; b = t; }
            return ((long)a << 42) | ((long)b << 21) | (long)c;
        }

        private void LateUpdate()
        {
            if (Drop == null || Drop.Count == 0) return;
            if (m_renderers == null)
            {
                m_renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
                m_done = new Mesh[m_renderers.Length];
            }
            for (int i = 0; i < m_renderers.Length; i++)
            {
                SkinnedMeshRenderer r = m_renderers[i];
                Mesh mesh = r ? r.sharedMesh : null;
                // m_done remembers the mesh handled for each renderer. Each mesh is filtered once,
                // and again only if the renderer gets a different mesh.
                if (mesh == null || mesh == m_done[i]) continue;
                m_done[i] = mesh;
                // Only readable, single-submesh meshes with exactly VertexCount vertices are
                // changed; all others are marked done and left alone.
                if (!mesh.isReadable || mesh.vertexCount != VertexCount || mesh.subMeshCount != 1) continue;
                int[] tri = mesh.triangles;
                var kept = new List<int>(tri.Length);
                for (int t = 0; t + 2 < tri.Length; t += 3)
                    if (!Drop.Contains(Key(tri[t], tri[t + 1], tri[t + 2])))
                    { kept.Add(tri[t]); kept.Add(tri[t + 1]); kept.Add(tri[t + 2]); }
                // The shared mesh itself is changed, so every renderer using it loses the same
                // triangles.
                if (kept.Count != tri.Length) mesh.triangles = kept.ToArray();
            }
        }
    }
}
