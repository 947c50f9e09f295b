// Stand-in helper for GameObject.CreatePrimitive: builds the meshes of Unity's primitives (a sphere of diameter 1).
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PrimitiveMeshes
    {
        private static Mesh s_sphere;

        /// <summary>Unity's built-in sphere: radius 0.5 about the origin, shared like the built-in one.</summary>
        internal static Mesh Sphere
        {
            get
            {
                if (s_sphere != null) return s_sphere;
                // Built as a 24-by-16 latitude-longitude grid, so its vertex count, order and UVs
                // need not match Unity's built-in sphere mesh.
                const int Slices = 24, Stacks = 16;
                var v = new List<Vector3>();
                var n = new List<Vector3>();
                var uv = new List<Vector2>();
                for (int i = 0; i <= Stacks; i++)
                {
                    float lat = Mathf.PI * i / Stacks;               // 0 at the top
                    for (int j = 0; j <= Slices; j++)
                    {
                        float lon = 2f * Mathf.PI * j / Slices;
                        var d = new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon));
                        v.Add(d * 0.5f);
                        n.Add(d);
                        uv.Add(new Vector2((float)j / Slices, 1f - (float)i / Stacks));
                    }
                }
                var t = new List<int>();
                for (int i = 0; i < Stacks; i++)
                    for (int j = 0; j < Slices; j++)
                    {
                        int a = i * (Slices + 1) + j, b = a + Slices + 1;
                        // Clockwise seen from outside, Unity's front face.
                        t.Add(a); t.Add(a + 1); t.Add(b);
                        t.Add(a + 1); t.Add(b + 1); t.Add(b);
                    }
                var m = new Mesh { name = "Sphere" };
                m.SetVertices(v);
                m.SetNormals(n);
                m.SetUVs(0, uv);
                m.SetTriangles(t, 0);
                m.RecalculateTangents();
                return s_sphere = m;
            }
        }
    }
}
