// Stand-in for UnityEngine's Renderer: materials (shared and per-instance), property blocks, shadows and bounds.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        // Materials this renderer instanced through .material / .materials (a copy instances its own).
        [NonSerialized] private readonly HashSet<Material> m_instanced = new HashSet<Material>();
        // Property blocks are not saved with the object, as in Unity.
        [NonSerialized] private readonly Dictionary<int, MaterialPropertyBlock> m_blocks = new Dictionary<int, MaterialPropertyBlock>();
        private Bounds? m_localBounds;

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                m_materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(m_materials);
        }

        /// <summary>This renderer's own copy of its first material, made on first use as Unity does.</summary>
        public Material material
        {
            get
            {
                if (m_materials.Length == 0) return null;
                return m_materials[0] = Instanced(m_materials[0]);
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_materials.Length; i++) m_materials[i] = Instanced(m_materials[i]);
                return (Material[])m_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        private Material Instanced(Material m)
        {
            if (m == null || m_instanced.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            m_instanced.Add(copy);
            return copy;
        }

        // ---- property blocks ---------------------------------------------------------------

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetBlock(-1, properties);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetBlock(materialIndex, properties);

        private void SetBlock(int index, MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { m_blocks.Remove(index); return; }
            var copy = new MaterialPropertyBlock();
            properties.CopyTo(copy);
            m_blocks[index] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetBlock(-1, properties);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => GetBlock(materialIndex, properties);

        private void GetBlock(int index, MaterialPropertyBlock properties)
        {
            if (m_blocks.TryGetValue(index, out MaterialPropertyBlock b)) b.CopyTo(properties);
            else properties.Clear();
        }

        // ---- bounds ------------------------------------------------------------------------

        /// <summary>Bounds in the renderer's own space: set ones, else those of what it draws.</summary>
        public Bounds localBounds
        {
            get => m_localBounds ?? DrawnBounds();
            // Once set here, the value is kept for good because nothing clears it, whereas Unity's
            // ResetLocalBounds returns the renderer to the bounds of what it draws.
            set => m_localBounds = value;
        }

        internal virtual Bounds DrawnBounds() => new Bounds(Vector3.zero, Vector3.zero);

        internal virtual Matrix4x4 BoundsMatrix => transform.localToWorldMatrix;

        /// <summary>World-space box around the local bounds.</summary>
        public Bounds bounds => Transform(localBounds, BoundsMatrix);

        internal static Bounds Transform(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center);
            Vector3 e = b.extents;
            var ext = new Vector3(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(c, ext * 2f);
        }
    }
}
