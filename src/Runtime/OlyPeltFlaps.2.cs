/*
 * Removes a set of triangles, given as keys in Drop, from the index buffers of matching skinned
 * meshes under this object. Each LateUpdate checks every cached renderer. m_done remembers the
 * mesh last handled for each renderer, so a mesh is cut once, and a mesh swapped in later is cut
 * again. Drop and VertexCount are static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Cuts the listed triangles out of the coat's mesh: every skinned renderer below whose mesh is
    /// readable, has the coat's vertex count and one submesh loses the triangles in Drop - once per
    /// mesh instance it is handed.
    /// </summary>
    public class OlyPeltFlaps : MonoBehaviour
    {
        internal static HashSet<long> Drop;
        internal static int VertexCount;
        private SkinnedMeshRenderer[] m_renderers;
        private Mesh[] m_done;

        /// <summary>
        /// Sorts the three indices so that any vertex order of a triangle yields one key, then
        /// packs them into 21-bit fields: Key(9, 2, 5) sorts to 2, 5, 9 and returns (2 &lt;&lt; 42)
        /// | (5 &lt;&lt; 21) | 9.
        /// </summary>
        internal static long Key(int a, int b, int c)
        {
            if (a > b) { int t = a; a = b; b = t; }
            if (b > c) { int t = b; b = c; c = t; }
            if (a > b) { int t = a; a = b; b = t; }
            return ((long)a << 42) | ((long)b << 21) | c;
        }

        private void LateUpdate()
        {
            if (Drop == null || Drop.Count == 0)
            {
                return; // nothing to cut
            }
            if (m_renderers == null)
            {
                // Children, inactive ones included, are gathered only once, so renderers added
                // later are never checked.
                m_renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
                m_done = new Mesh[m_renderers.Length];
            }
            for (int r = 0; r < m_renderers.Length; r++)
            {
                SkinnedMeshRenderer smr = m_renderers[r];
                Mesh m = smr ? smr.sharedMesh : null;
                if (!m || ReferenceEquals(m, m_done[r]))
                {
                    continue;
                }
                m_done[r] = m;
                if (m.isReadable && m.vertexCount == VertexCount && m.subMeshCount == 1)
                {
                    int[] t = m.triangles;
                    var kept = new List<int>(t.Length);
                    // Trailing indices short of a full triple are not copied into kept.
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        if (!Drop.Contains(Key(t[i], t[i + 1], t[i + 2])))
                        {
                            kept.Add(t[i]);
                            kept.Add(t[i + 1]);
                            kept.Add(t[i + 2]);
                        }
                    }
                    // The mesh is only written back when kept came out shorter than the original
                    // index list.
                    if (kept.Count != t.Length)
                    {
                        m.triangles = kept.ToArray();
                    }
                }
            }
        }
    }
}
