using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// v2.2.0's presentation mechanism: one component owns a worn model's renderers'
    /// looks and shows the cached materials of the look it is asked for.
    /// </summary>
    public class OlyArmorLook : MonoBehaviour
    {
        public string m_key;
        public string m_slot;
        public Renderer[] m_renderers;
        public string[] m_rendererKeys;   // v2.3.1: per-renderer own look group (null: the item's own; a loose setter wins its own)
        public Bounds m_bounds;           // v2.3.1: the look's own trimmed AABB when m_ownBounds (Cull with Bones otherwise)
        public bool m_ownBounds;
        internal int ShownLevel;      // v2.3.1: the look this model is cached at (owner's level while it wears)
        internal string StyleKey;
        internal int AppliedVersion = -1;   // v2.3.1: version-per-slot, watched by the party's rigs

        /// <summary>
        /// Shows the given look on every renderer: the style key's (or the item's own) group,
        /// or a renderer's own look group where it has one.
        /// </summary>
        internal void ShowLook(int look)
        {
            if (m_renderers == null) return;
            string who = StyleKey ?? m_key;
            Material[] fallback = QualityLooks.Get(who, look);
            for (int i = 0; i < m_renderers.Length; i++)
            {
                string k = m_rendererKeys != null && i < m_rendererKeys.Length ? m_rendererKeys[i] : null;
                Material[] mats = string.IsNullOrEmpty(k) || k == m_key ? fallback : QualityLooks.Get(k, look);
                if (mats != null) QualityLooks.SetMaterials(m_renderers[i], mats, k ?? who);
            }
        }

        /// <summary>Gives the skinned renderers the look's own bounds for Valheim's frustum culling.</summary>
        internal void ApplyBounds()
        {
            if (m_renderers == null || m_bounds.size.sqrMagnitude <= 0f) return;
            for (int i = 0; i < m_renderers.Length; i++)
                if (m_renderers[i] is SkinnedMeshRenderer smr && smr) smr.localBounds = m_bounds;
        }

        private void Start() // v2.3.1: the item's own trimmed AABB - vanilla Cull with Bones culls against it (by LocalStartPosition)
        {
            if (!m_ownBounds) return;
            try { ApplyBounds(); } catch { }
        }
    }
}
