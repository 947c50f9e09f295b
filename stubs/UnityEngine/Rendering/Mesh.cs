// Stand-in for UnityEngine's Mesh: vertex channels, sub-meshes, skinning data and bounds, copied in and out like Unity's.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals;
        /// <summary>
        /// Tangents, colours and the second uv channel have no public properties in this stub,
        /// unlike Unity; they are filled only by RecalculateTangents, SetUVs(1),
        /// SetVertexBufferParams and SetVertexBufferData.
        /// </summary>
        private Vector4[] m_tangents;
        private Color[] m_colors;
        private Vector2[] m_uv;
        private Vector2[] m_uv2;
        private BoneWeight[] m_boneWeights;
        private Matrix4x4[] m_bindposes = new Matrix4x4[0];
        private readonly List<SubMesh> m_subMeshes = new List<SubMesh> { new SubMesh() };
        private Bounds m_bounds;
        private bool m_readable = true;

        // The layouts given to SetVertexBufferParams / SetIndexBufferParams, which raw data then follows.
        private VertexAttributeDescriptor[] m_layout;
        private int[] m_rawIndices;

        private sealed class SubMesh
        {
            public int[] indices = new int[0];   // absolute vertex indices (base vertex applied)
            public MeshTopology topology = MeshTopology.Triangles;
            public SubMesh Copy() => new SubMesh { indices = (int[])indices.Clone(), topology = topology };
        }

        public Mesh() { }

        // ---- readability -------------------------------------------------------------------

        public bool isReadable => m_readable;

        /// <summary>
        /// Only the flag changes here and the vertex data stays in memory, whereas Unity frees the
        /// mesh's CPU-side copy when markNoLongerReadable is true.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) m_readable = false;
        }

        private bool CanRead(string what)
        {
            if (m_readable) return true;
            Debug.LogError($"Not allowed to access {what} on mesh '{name}' (isReadable is false; Read/Write must be enabled in import settings)");
            return false;
        }

        // ---- vertex channels ---------------------------------------------------------------

        public int vertexCount => m_vertices.Length;

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public Vector3[] vertices
        {
            get => CanRead("vertices") ? (Vector3[])m_vertices.Clone() : new Vector3[0];
            set => SetPositions(value == null ? new Vector3[0] : (Vector3[])value.Clone());
        }

        public Vector3[] normals
        {
            get => CanRead("normals") && m_normals != null ? (Vector3[])m_normals.Clone() : new Vector3[0];
            set => m_normals = Channel(value, "normals");
        }

        public Vector2[] uv
        {
            get => CanRead("uv") && m_uv != null ? (Vector2[])m_uv.Clone() : new Vector2[0];
            set => m_uv = Channel(value, "uv");
        }

        public int[] triangles
        {
            get
            {
                if (!CanRead("triangles")) return new int[0];
                var all = new List<int>();
                foreach (SubMesh s in m_subMeshes)
                    if (s.topology == MeshTopology.Triangles) all.AddRange(s.indices);
                return all.ToArray();
            }
            set
            {
                int[] idx = CheckIndices(value, 0);
                if (idx == null) return;
                m_subMeshes.Clear();
                m_subMeshes.Add(new SubMesh { indices = idx });
                RecalculateBounds();
            }
        }

        public BoneWeight[] boneWeights
        {
            get => CanRead("boneWeights") && m_boneWeights != null ? (BoneWeight[])m_boneWeights.Clone() : new BoneWeight[0];
            set => m_boneWeights = Channel(value, "boneWeights");
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])m_bindposes.Clone();
            set => m_bindposes = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone();
        }

        public Bounds bounds
        {
            get => m_bounds;
            set => m_bounds = value;
        }

        public void SetVertices(List<Vector3> inVertices) => SetPositions(inVertices == null ? new Vector3[0] : inVertices.ToArray());

        public void SetNormals(List<Vector3> inNormals) => m_normals = Channel(inNormals?.ToArray(), "normals");

        /// <summary>
        /// Only channels 0 and 1 are kept here, and only as Vector2 lists; Unity's SetUVs takes
        /// channels 0 to 7 and also accepts Vector3 and Vector4 lists.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            Vector2[] data = Channel(uvs?.ToArray(), "uv");
            switch (channel)
            {
                case 0: m_uv = data; break;
                case 1: m_uv2 = data; break;
                default: throw new ArgumentOutOfRangeException(nameof(channel), "this stand-in keeps uv channels 0 and 1");
            }
        }

        private void SetPositions(Vector3[] positions)
        {
            int n = positions.Length;
            if (n != m_vertices.Length)
            {
                // Other channels follow the new vertex count, as Unity resizes them.
                Resize(ref m_normals, n);
                Resize(ref m_tangents, n);
                Resize(ref m_colors, n);
                Resize(ref m_uv, n);
                Resize(ref m_uv2, n);
                Resize(ref m_boneWeights, n);
            }
            m_vertices = positions;
        }

        private static void Resize<T>(ref T[] channel, int n)
        {
            if (channel != null) Array.Resize(ref channel, n);
        }

        private T[] Channel<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0) return null;
            if (value.Length != m_vertices.Length)
            {
                Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return null;
            }
            return (T[])value.Clone();
        }

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return m_vertices.Length > 0;
                case VertexAttribute.Normal: return m_normals != null;
                case VertexAttribute.Tangent: return m_tangents != null;
                case VertexAttribute.Color: return m_colors != null;
                case VertexAttribute.TexCoord0: return m_uv != null;
                case VertexAttribute.TexCoord1: return m_uv2 != null;
                case VertexAttribute.BlendWeight:
                case VertexAttribute.BlendIndices: return m_boneWeights != null;
                default: return false;
            }
        }

        // ---- sub-meshes --------------------------------------------------------------------

        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (m_subMeshes.Count > value) m_subMeshes.RemoveAt(m_subMeshes.Count - 1);
                while (m_subMeshes.Count < value) m_subMeshes.Add(new SubMesh());
            }
        }

        public int[] GetTriangles(int submesh)
        {
            CheckSubMesh(submesh);
            if (!CanRead("triangles")) return new int[0];
            SubMesh s = m_subMeshes[submesh];
            return s.topology == MeshTopology.Triangles ? (int[])s.indices.Clone() : new int[0];
        }

        public void GetTriangles(List<int> triangles, int submesh)
        {
            if (triangles == null) throw new ArgumentNullException(nameof(triangles));
            triangles.Clear();
            triangles.AddRange(GetTriangles(submesh));
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= m_subMeshes.Count)
            {
                Debug.LogError($"Failed setting triangles. Submesh index is out of bounds ({submesh} of {m_subMeshes.Count}).");
                return;
            }
            int[] idx = CheckIndices(triangles, baseVertex);
            if (idx == null) return;
            m_subMeshes[submesh] = new SubMesh { indices = idx };
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, baseVertex);

        private int[] CheckIndices(int[] indices, int baseVertex)
        {
            if (indices == null) indices = new int[0];
            var idx = new int[indices.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                int v = indices[i] + baseVertex;
                if (v < 0 || v >= m_vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return null;
                }
                idx[i] = v;
            }
            return idx;
        }

        private void CheckSubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_subMeshes.Count)
                throw new IndexOutOfRangeException($"Specified sub mesh ({submesh}) is out of range. Must be between 0 and {m_subMeshes.Count - 1}.");
        }

        /// <summary>
        /// Here indexStart is the sum of the earlier sub-meshes' index counts, and the indices
        /// already have their base vertex added, so firstVertex and vertexCount come from their min
        /// and max; Unity instead hands back the indexStart and baseVertex that SetSubMesh was
        /// given.
        /// </summary>
        public SubMeshDescriptor GetSubMesh(int index)
        {
            CheckSubMesh(index);
            int start = 0;
            for (int i = 0; i < index; i++) start += m_subMeshes[i].indices.Length;
            SubMesh s = m_subMeshes[index];
            var d = new SubMeshDescriptor(start, s.indices.Length, s.topology);
            if (s.indices.Length > 0)
            {
                int lo = int.MaxValue, hi = int.MinValue;
                foreach (int v in s.indices) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
                d.firstVertex = lo;
                d.vertexCount = hi - lo + 1;
                d.bounds = BoundsOf(s.indices);
            }
            return d;
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            CheckSubMesh(index);
            int[] source = m_rawIndices ?? IndexBuffer();
            if (desc.indexStart < 0 || desc.indexCount < 0 || desc.indexStart + desc.indexCount > source.Length)
                throw new ArgumentException("SubMesh index range is outside the index buffer.", nameof(desc));
            var idx = new int[desc.indexCount];
            for (int i = 0; i < idx.Length; i++)
            {
                idx[i] = source[desc.indexStart + i] + desc.baseVertex;
                if ((flags & MeshUpdateFlags.DontValidateIndices) == 0 && (idx[i] < 0 || idx[i] >= m_vertices.Length))
                    throw new ArgumentException("SubMesh indices reference out of bounds vertices.", nameof(desc));
            }
            m_subMeshes[index] = new SubMesh { indices = idx, topology = desc.topology };
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        // ---- recalculation -----------------------------------------------------------------

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds();
            b.SetMinMax(min, max);
            m_bounds = b;
        }

        private Bounds BoundsOf(int[] indices)
        {
            Vector3 min = m_vertices[indices[0]], max = min;
            foreach (int i in indices) { min = Vector3.Min(min, m_vertices[i]); max = Vector3.Max(max, m_vertices[i]); }
            var b = new Bounds();
            b.SetMinMax(min, max);
            return b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (SubMesh s in m_subMeshes)
            {
                if (s.topology != MeshTopology.Triangles) continue;
                for (int i = 0; i + 2 < s.indices.Length; i += 3)
                {
                    int a = s.indices[i], b = s.indices[i + 1], c = s.indices[i + 2];
                    // Area-weighted face normal (Unity's winding: clockwise is the front).
                    Vector3 face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n.Length > 0 ? n : null;
        }

        public void RecalculateTangents()
        {
            int count = m_vertices.Length;
            if (count == 0) return;
            Vector3[] nrm = m_normals ?? new Vector3[count];
            var tan = new Vector3[count];
            var bit = new Vector3[count];
            if (m_uv != null)
            {
                foreach (SubMesh s in m_subMeshes)
                {
                    if (s.topology != MeshTopology.Triangles) continue;
                    for (int i = 0; i + 2 < s.indices.Length; i += 3)
                    {
                        int a = s.indices[i], b = s.indices[i + 1], c = s.indices[i + 2];
                        Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                        Vector2 d1 = m_uv[b] - m_uv[a], d2 = m_uv[c] - m_uv[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (Mathf.Abs(det) < 1e-12f) continue;
                        float r = 1f / det;
                        Vector3 t = (e1 * d2.y - e2 * d1.y) * r;
                        Vector3 bt = (e2 * d1.x - e1 * d2.x) * r;
                        tan[a] += t; tan[b] += t; tan[c] += t;
                        bit[a] += bt; bit[b] += bt; bit[c] += bt;
                    }
                }
            }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = nrm[i];
                Vector3 t = tan[i] - n * Vector3.Dot(n, tan[i]);   // Gram-Schmidt
                if (t.sqrMagnitude < 1e-12f)
                {
                    // No usable uv: any direction across the normal.
                    t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right);
                    if (t.sqrMagnitude < 1e-12f) t = Vector3.right;
                }
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_tangents = result;
        }

        // ---- whole-mesh operations ---------------------------------------------------------

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            m_vertices = new Vector3[0];
            m_normals = null;
            m_tangents = null;
            m_colors = null;
            m_uv = null;
            m_uv2 = null;
            m_boneWeights = null;
            m_subMeshes.Clear();
            m_subMeshes.Add(new SubMesh());
            m_bounds = default;
            m_rawIndices = null;
            if (!keepVertexLayout) m_layout = null;
        }

        /// <summary>
        /// Only positions, normals and the first uv channel are merged here; the sources' tangents,
        /// colours, second uv channel and bone weights are dropped, whereas Unity combines those
        /// channels too.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            if (combine == null) throw new ArgumentNullException(nameof(combine));
            var pos = new List<Vector3>();
            var nrm = new List<Vector3>();
            var uv0 = new List<Vector2>();
            bool anyNormals = false, anyUv = false;
            var merged = new List<int>();
            var subs = new List<SubMesh>();
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                if (!m.m_readable) throw new InvalidOperationException($"Cannot combine mesh '{m.name}': it is not readable.");
                int baseV = pos.Count;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                Matrix4x4 nmat = mat.inverse;   // normals go through the inverse transpose
                for (int i = 0; i < m.m_vertices.Length; i++)
                {
                    pos.Add(mat.MultiplyPoint3x4(m.m_vertices[i]));
                    if (m.m_normals != null)
                    {
                        anyNormals = true;
                        Vector3 v = m.m_normals[i];
                        nrm.Add(new Vector3(
                            nmat.m00 * v.x + nmat.m10 * v.y + nmat.m20 * v.z,
                            nmat.m01 * v.x + nmat.m11 * v.y + nmat.m21 * v.z,
                            nmat.m02 * v.x + nmat.m12 * v.y + nmat.m22 * v.z).normalized);
                    }
                    else nrm.Add(Vector3.zero);
                    if (m.m_uv != null) { anyUv = true; uv0.Add(m.m_uv[i]); } else uv0.Add(Vector2.zero);
                }
                if (ci.subMeshIndex < 0 || ci.subMeshIndex >= m.m_subMeshes.Count) continue;
                SubMesh src = m.m_subMeshes[ci.subMeshIndex];
                var idx = new int[src.indices.Length];
                for (int i = 0; i < idx.Length; i++) idx[i] = src.indices[i] + baseV;
                if (mergeSubMeshes) merged.AddRange(idx);
                else subs.Add(new SubMesh { indices = idx, topology = src.topology });
            }
            Clear();
            m_vertices = pos.ToArray();
            m_normals = anyNormals ? nrm.ToArray() : null;
            m_uv = anyUv ? uv0.ToArray() : null;
            m_subMeshes.Clear();
            if (mergeSubMeshes) m_subMeshes.Add(new SubMesh { indices = merged.ToArray() });
            else m_subMeshes.AddRange(subs);
            if (m_subMeshes.Count == 0) m_subMeshes.Add(new SubMesh());
            RecalculateBounds();
        }

        // ---- raw buffers (what a renderer would hold) --------------------------------------

        public int vertexBufferCount => 1;

        /// <summary>
        /// The list is built from whichever channels are present, always as Float32 (UInt32 for
        /// blend indices), and ignores any layout given to SetVertexBufferParams; Unity reports the
        /// formats and streams the mesh actually has. For the same reason vertexBufferCount is
        /// fixed at 1 in this stub.
        /// </summary>
        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            var list = new List<VertexAttributeDescriptor>();
            if (m_vertices.Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3));
            if (m_normals != null) list.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            if (m_tangents != null) list.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
            if (m_colors != null) list.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4));
            if (m_uv != null) list.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2));
            if (m_uv2 != null) list.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord1, VertexAttributeFormat.Float32, 2));
            if (m_boneWeights != null)
            {
                list.Add(new VertexAttributeDescriptor(VertexAttribute.BlendWeight, VertexAttributeFormat.Float32, 4));
                list.Add(new VertexAttributeDescriptor(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 4));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Only stream 0 and 32-bit formats are accepted here; Unity also allows several streams
        /// and formats such as Float16 and UNorm8.
        /// </summary>
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            if (attributes == null) throw new ArgumentNullException(nameof(attributes));
            foreach (VertexAttributeDescriptor a in attributes)
            {
                if (a.stream != 0) throw new ArgumentException("This stand-in keeps every vertex attribute in stream 0.");
                if (a.format != VertexAttributeFormat.Float32 && a.format != VertexAttributeFormat.UInt32 && a.format != VertexAttributeFormat.SInt32)
                    throw new ArgumentException($"Vertex format {a.format} is not supported by this stand-in.");
            }
            m_layout = (VertexAttributeDescriptor[])attributes.Clone();
            Clear(true);
            m_vertices = new Vector3[vertexCount];
            foreach (VertexAttributeDescriptor a in m_layout)
            {
                switch (a.attribute)
                {
                    case VertexAttribute.Normal: m_normals = new Vector3[vertexCount]; break;
                    case VertexAttribute.Tangent: m_tangents = new Vector4[vertexCount]; break;
                    case VertexAttribute.Color: m_colors = new Color[vertexCount]; break;
                    case VertexAttribute.TexCoord0: m_uv = new Vector2[vertexCount]; break;
                    case VertexAttribute.TexCoord1: m_uv2 = new Vector2[vertexCount]; break;
                    case VertexAttribute.BlendWeight:
                    case VertexAttribute.BlendIndices: m_boneWeights = new BoneWeight[vertexCount]; break;
                }
            }
        }

        private static int Stride(VertexAttributeDescriptor[] layout)
        {
            int s = 0;
            foreach (VertexAttributeDescriptor a in layout) s += 4 * a.dimension;
            return s;
        }

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
            VertexAttributeDescriptor[] layout = GetVertexAttributes();
            int stride = Stride(layout);
            return new GraphicsBuffer(PackVertices(layout, stride), m_vertices.Length, stride);
        }

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (stream != 0) throw new ArgumentOutOfRangeException(nameof(stream));
            VertexAttributeDescriptor[] layout = m_layout ?? GetVertexAttributes();
            int stride = Stride(layout);
            byte[] bytes = PackVertices(layout, stride);
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            byte[] src = System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count)).ToArray();
            if (meshBufferStart * size + src.Length > bytes.Length)
                throw new ArgumentException("Vertex data goes past the end of the vertex buffer; call SetVertexBufferParams first.");
            Buffer.BlockCopy(src, 0, bytes, meshBufferStart * size, src.Length);
            UnpackVertices(layout, stride, bytes);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        private byte[] PackVertices(VertexAttributeDescriptor[] layout, int stride)
        {
            int n = m_vertices.Length;
            var bytes = new byte[n * stride];
            using (var w = new BinaryWriter(new MemoryStream(bytes)))
            {
                for (int v = 0; v < n; v++)
                {
                    foreach (VertexAttributeDescriptor a in layout)
                    {
                        float[] f = Read(a.attribute, v);
                        for (int k = 0; k < a.dimension; k++)
                        {
                            float x = k < f.Length ? f[k] : 0f;
                            if (a.format == VertexAttributeFormat.Float32) w.Write(x); else w.Write((int)x);
                        }
                    }
                }
            }
            return bytes;
        }

        private void UnpackVertices(VertexAttributeDescriptor[] layout, int stride, byte[] bytes)
        {
            int n = m_vertices.Length;
            using (var r = new BinaryReader(new MemoryStream(bytes)))
            {
                for (int v = 0; v < n; v++)
                {
                    foreach (VertexAttributeDescriptor a in layout)
                    {
                        var f = new float[a.dimension];
                        for (int k = 0; k < a.dimension; k++)
                            f[k] = a.format == VertexAttributeFormat.Float32 ? r.ReadSingle() : r.ReadInt32();
                        Write(a.attribute, v, f);
                    }
                }
            }
        }

        private float[] Read(VertexAttribute attr, int v)
        {
            switch (attr)
            {
                case VertexAttribute.Position: { Vector3 p = m_vertices[v]; return new[] { p.x, p.y, p.z }; }
                case VertexAttribute.Normal: { Vector3 p = m_normals[v]; return new[] { p.x, p.y, p.z }; }
                case VertexAttribute.Tangent: { Vector4 p = m_tangents[v]; return new[] { p.x, p.y, p.z, p.w }; }
                case VertexAttribute.Color: { Color c = m_colors[v]; return new[] { c.r, c.g, c.b, c.a }; }
                case VertexAttribute.TexCoord0: { Vector2 p = m_uv[v]; return new[] { p.x, p.y }; }
                case VertexAttribute.TexCoord1: { Vector2 p = m_uv2[v]; return new[] { p.x, p.y }; }
                case VertexAttribute.BlendWeight: { BoneWeight b = m_boneWeights[v]; return new[] { b.weight0, b.weight1, b.weight2, b.weight3 }; }
                case VertexAttribute.BlendIndices: { BoneWeight b = m_boneWeights[v]; return new float[] { b.boneIndex0, b.boneIndex1, b.boneIndex2, b.boneIndex3 }; }
                default: return new float[0];
            }
        }

        private void Write(VertexAttribute attr, int v, float[] f)
        {
            float F(int k) => k < f.Length ? f[k] : 0f;
            switch (attr)
            {
                case VertexAttribute.Position: m_vertices[v] = new Vector3(F(0), F(1), F(2)); break;
                case VertexAttribute.Normal: m_normals[v] = new Vector3(F(0), F(1), F(2)); break;
                case VertexAttribute.Tangent: m_tangents[v] = new Vector4(F(0), F(1), F(2), F(3)); break;
                case VertexAttribute.Color: m_colors[v] = new Color(F(0), F(1), F(2), F(3)); break;
                case VertexAttribute.TexCoord0: m_uv[v] = new Vector2(F(0), F(1)); break;
                case VertexAttribute.TexCoord1: m_uv2[v] = new Vector2(F(0), F(1)); break;
                case VertexAttribute.BlendWeight:
                {
                    BoneWeight b = m_boneWeights[v];
                    b.weight0 = F(0); b.weight1 = F(1); b.weight2 = F(2); b.weight3 = F(3);
                    m_boneWeights[v] = b;
                    break;
                }
                case VertexAttribute.BlendIndices:
                {
                    BoneWeight b = m_boneWeights[v];
                    b.boneIndex0 = (int)F(0); b.boneIndex1 = (int)F(1); b.boneIndex2 = (int)F(2); b.boneIndex3 = (int)F(3);
                    m_boneWeights[v] = b;
                    break;
                }
            }
        }

        private int[] IndexBuffer()
        {
            var all = new List<int>();
            foreach (SubMesh s in m_subMeshes) all.AddRange(s.indices);
            return all.ToArray();
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int[] idx = IndexBuffer();
            bool wide = indexFormat == IndexFormat.UInt32;
            int stride = wide ? 4 : 2;
            var bytes = new byte[idx.Length * stride];
            for (int i = 0; i < idx.Length; i++)
            {
                if (wide) BitConverter.GetBytes(idx[i]).CopyTo(bytes, i * 4);
                else BitConverter.GetBytes((ushort)idx[i]).CopyTo(bytes, i * 2);
            }
            return new GraphicsBuffer(bytes, idx.Length, stride);
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            m_rawIndices = new int[indexCount];
        }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (m_rawIndices == null) m_rawIndices = IndexBuffer();
            byte[] src = System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count)).ToArray();
            int stride = indexFormat == IndexFormat.UInt32 ? 4 : 2;
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            int first = meshBufferStart * size / stride;
            int n = src.Length / stride;
            if (first + n > m_rawIndices.Length)
                throw new ArgumentException("Index data goes past the end of the index buffer; call SetIndexBufferParams first.");
            for (int i = 0; i < n; i++)
                m_rawIndices[first + i] = stride == 4 ? BitConverter.ToInt32(src, i * 4) : BitConverter.ToUInt16(src, i * 2);
        }

        // ---- copies (Instantiate) ----------------------------------------------------------

        internal void CopyFrom(Mesh src)
        {
            m_vertices = (Vector3[])src.m_vertices.Clone();
            m_normals = (Vector3[])src.m_normals?.Clone();
            m_tangents = (Vector4[])src.m_tangents?.Clone();
            m_colors = (Color[])src.m_colors?.Clone();
            m_uv = (Vector2[])src.m_uv?.Clone();
            m_uv2 = (Vector2[])src.m_uv2?.Clone();
            m_boneWeights = (BoneWeight[])src.m_boneWeights?.Clone();
            m_bindposes = (Matrix4x4[])src.m_bindposes.Clone();
            m_subMeshes.Clear();
            foreach (SubMesh s in src.m_subMeshes) m_subMeshes.Add(s.Copy());
            m_bounds = src.m_bounds;
            m_readable = src.m_readable;
            indexFormat = src.indexFormat;
            m_layout = (VertexAttributeDescriptor[])src.m_layout?.Clone();
            m_rawIndices = (int[])src.m_rawIndices?.Clone();
        }
    }
}
