// Stand-in for UnityEngine's MaterialPropertyBlock: per-renderer property overrides, kept by property id.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

        /// <summary>
        /// isEmpty is internal in this stub, but public in Unity; the getters here take only
        /// property ids, while Unity's also take names.
        /// </summary>
        internal bool isEmpty => m_values.Count == 0;

        public void Clear() => m_values.Clear();

        public void SetFloat(string name, float value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_values[nameID] = value;
        public float GetFloat(int nameID) => m_values.TryGetValue(nameID, out object v) && v is float f ? f : 0f;

        public void SetColor(string name, Color value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_values[nameID] = value;
        public Color GetColor(int nameID) => m_values.TryGetValue(nameID, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;

        public void SetTexture(string name, Texture value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => m_values[nameID] = value;
        public Texture GetTexture(int nameID) => m_values.TryGetValue(nameID, out object v) ? v as Texture : null;

        internal void CopyTo(MaterialPropertyBlock other)
        {
            other.m_values.Clear();
            foreach (var kv in m_values) other.m_values[kv.Key] = kv.Value;
        }
    }
}
