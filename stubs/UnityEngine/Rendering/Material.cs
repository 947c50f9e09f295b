// Stand-in for UnityEngine's Material: a shader and the property values, keywords and tags set on it.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Material : Object
    {
        private Shader m_shader;
        private Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();
        private Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private List<string> m_keywords = new List<string>();
        private Dictionary<string, string> m_tags = new Dictionary<string, string>();
        private int m_renderQueue = -1;

        public Material(Shader shader)
        {
            m_shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            name = source.name;
            CopyFrom(source);
        }

        public Shader shader
        {
            get => m_shader;
            set => m_shader = value;
        }

        /// <summary>
        /// This stub always reads and writes "_Color", whereas Unity uses the shader property
        /// marked [MainColor] when the shader has one and falls back to "_Color" otherwise.
        /// </summary>
        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        /// <summary>
        /// This stub always uses "_MainTex", whereas Unity uses the shader property marked
        /// [MainTexture] when the shader has one and falls back to "_MainTex" otherwise.
        /// </summary>
        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        /// <summary>-1 (the default) reads back as the shader's own queue.</summary>
        public int renderQueue
        {
            get => m_renderQueue >= 0 ? m_renderQueue : m_shader != null ? m_shader.defaultQueue : 2000;
            set => m_renderQueue = value;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public string[] shaderKeywords
        {
            get => m_keywords.ToArray();
            set
            {
                m_keywords.Clear();
                if (value != null)
                    foreach (string k in value)
                        if (!string.IsNullOrEmpty(k) && !m_keywords.Contains(k)) m_keywords.Add(k);
            }
        }

        public void EnableKeyword(string keyword)
        {
            if (!string.IsNullOrEmpty(keyword) && !m_keywords.Contains(keyword)) m_keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) m_tags.Remove(tag); else m_tags[tag] = val;
        }

        // ---- properties --------------------------------------------------------------------

        /// <summary>Whether the shader declares it, or a value was set on this material.</summary>
        public bool HasProperty(string name) =>
            name != null && (m_floats.ContainsKey(name) || m_vectors.ContainsKey(name) || m_textures.ContainsKey(name)
                             || (m_shader != null && m_shader.Declares(name)));

        public bool HasProperty(int nameID) => HasProperty(Shader.IDToName(nameID));

        public void SetFloat(string name, float value) { m_floats[name] = value; Declare(name, ShaderPropertyType.Float, 0f); }
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IDToName(nameID), value);
        public float GetFloat(string name) => m_floats.TryGetValue(name, out float f) ? f : Default(name) is float d ? d : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.IDToName(nameID));

        // Unity keeps integers set this way as floats.
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);

        public void SetColor(string name, Color value) { m_vectors[name] = value; Declare(name, ShaderPropertyType.Color, Color.clear); }
        public void SetColor(int nameID, Color value) => SetColor(Shader.IDToName(nameID), value);
        public Color GetColor(string name) => GetVector(name);
        public Color GetColor(int nameID) => GetColor(Shader.IDToName(nameID));

        public Vector4 GetVector(string name)
        {
            if (m_vectors.TryGetValue(name, out Vector4 v)) return v;
            object d = Default(name);
            return d is Color c ? c : d is Vector4 dv ? dv : Vector4.zero;
        }
        public Vector4 GetVector(int nameID) => GetVector(Shader.IDToName(nameID));

        public void SetTexture(string name, Texture value) { m_textures[name] = value; Declare(name, ShaderPropertyType.Texture, null); }
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IDToName(nameID), value);
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out Texture t) ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.IDToName(nameID));

        public bool HasTexture(string name) => HasProperty(name) && (m_textures.ContainsKey(name) || TypeOf(name) == ShaderPropertyType.Texture);
        public bool HasTexture(int nameID) => HasTexture(Shader.IDToName(nameID));

        private ShaderPropertyType? TypeOf(string name)
        {
            if (m_shader == null) return null;
            for (int i = 0; i < m_shader.GetPropertyCount(); i++)
                if (m_shader.GetPropertyName(i) == name) return m_shader.GetPropertyType(i);
            return null;
        }

        private void Declare(string name, ShaderPropertyType type, object zero) => m_shader?.Declare(name, type, zero);

        private object Default(string name) => m_shader?.DefaultOf(name);

        // ---- copies ------------------------------------------------------------------------

        private void CopyFrom(Material source)
        {
            m_shader = source.m_shader;
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_vectors = new Dictionary<string, Vector4>(source.m_vectors);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
            m_keywords = new List<string>(source.m_keywords);
            m_tags = new Dictionary<string, string>(source.m_tags);
            m_renderQueue = source.m_renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        /// <summary>Instantiate's copy: values, keywords and tags of its own.</summary>
        protected internal override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy.CopyFrom(this);
            return copy;
        }
    }
}
