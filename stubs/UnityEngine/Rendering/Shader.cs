// Stand-in for UnityEngine's Shader: a named shader object found by name, with its declared properties.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly List<string> s_idNames = new List<string>();

        // The properties every stand-in shader declares (those of Unity's Standard shader the game's
        // shaders share), with their default values.
        private static readonly (string name, ShaderPropertyType type, object value)[] s_common =
        {
            ("_Color", ShaderPropertyType.Color, Color.white),
            ("_MainTex", ShaderPropertyType.Texture, null),
            ("_Cutoff", ShaderPropertyType.Range, 0.5f),
            ("_Glossiness", ShaderPropertyType.Range, 0.5f),
            ("_Metallic", ShaderPropertyType.Range, 0f),
            ("_MetallicGlossMap", ShaderPropertyType.Texture, null),
            ("_BumpScale", ShaderPropertyType.Float, 1f),
            ("_BumpMap", ShaderPropertyType.Texture, null),
            ("_EmissionColor", ShaderPropertyType.Color, Color.black),
            ("_EmissionMap", ShaderPropertyType.Texture, null),
            ("_Mode", ShaderPropertyType.Float, 0f),
            ("_SrcBlend", ShaderPropertyType.Float, 1f),
            ("_DstBlend", ShaderPropertyType.Float, 0f),
            ("_ZWrite", ShaderPropertyType.Float, 1f),
            ("_Cull", ShaderPropertyType.Float, 2f),
        };

        private readonly List<string> m_names = new List<string>();
        private readonly List<ShaderPropertyType> m_types = new List<ShaderPropertyType>();
        private readonly Dictionary<string, object> m_defaults = new Dictionary<string, object>();

        private Shader(string name)
        {
            this.name = name;
            foreach (var p in s_common) Declare(p.name, p.type, p.value);
        }

        /// <summary>The shader of that name; every name has one here, made on first look-up.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (s_byName)
            {
                // Unity's Find gives null for a name it has no shader for; here any name, even a
                // misspelt one, gets a new shader with the common properties.
                if (!s_byName.TryGetValue(name, out Shader s))
                {
                    s = new Shader(name);
                    s_byName[name] = s;
                }
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            if (name == null) name = "";
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id))
                {
                    // IDs here count 0, 1, 2 and on in first-request order; Unity's values follow
                    // no such order.
                    id = s_idNames.Count;
                    s_idNames.Add(name);
                    s_ids[name] = id;
                }
                return id;
            }
        }

        internal static string IDToName(int id)
        {
            lock (s_ids) return id >= 0 && id < s_idNames.Count ? s_idNames[id] : null;
        }

        /// <summary>
        /// Unity takes the queue from the shader's Queue tag; here it is guessed from the name, so
        /// "Particles/Standard Unlit" gets 3000 and "Standard" gets 2000.
        /// </summary>
        internal int defaultQueue => name != null && (name.Contains("Transparent") || name.StartsWith("Sprites/") || name.Contains("Particles")) ? 3000 : 2000;

        public int GetPropertyCount() => m_names.Count;

        public string GetPropertyName(int propertyIndex) => m_names[propertyIndex];

        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_types[propertyIndex];

        internal bool Declares(string property) => m_defaults.ContainsKey(property);

        internal object DefaultOf(string property) => m_defaults.TryGetValue(property, out object v) ? v : null;

        /// <summary>A property a material of this shader was given becomes one the shader declares.</summary>
        internal void Declare(string property, ShaderPropertyType type, object value)
        {
            if (property == null || m_defaults.ContainsKey(property)) return;
            m_names.Add(property);
            m_types.Add(type);
            m_defaults[property] = value;
        }
    }
}
