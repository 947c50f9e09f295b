// Stand-in for the game's EffectList: a list of effect prefabs that Create instantiates at a spot.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    /// <summary>One effect prefab and how it is placed.</summary>
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        if (m_effectPrefabs == null) return false;
        foreach (EffectData d in m_effectPrefabs)
            if (d != null && d.m_enabled && d.m_prefab) return true;
        return false;
    }

    /// <summary>
    /// Instantiates each enabled prefab of the variant (or of every variant when either side is -1):
    /// at the spot, or attached under the parent (or its named child); scaled when the entry asks for it.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default)
    {
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData data in m_effectPrefabs)
        {
            if (data == null || !data.m_enabled || !data.m_prefab) continue;
            if (variant >= 0 && data.m_variant >= 0 && data.m_variant != variant) continue;

            Transform parent = baseParent;
            if (parent && !string.IsNullOrEmpty(data.m_childTransform))
            {
                Transform child = Utils.FindChild(parent, data.m_childTransform);
                if (child) parent = child;
            }

            Vector3 pos = basePos;
            Quaternion rot = data.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot;
            if (parent && data.m_inheritParentRotation) rot = parent.rotation;

            GameObject go = data.m_attach && parent
                ? UnityEngine.Object.Instantiate(data.m_prefab, pos, rot, parent)
                : UnityEngine.Object.Instantiate(data.m_prefab, pos, rot);

            if (data.m_scale)
            {
                Vector3 s = data.m_prefab.transform.localScale * scale;
                if (parent && data.m_multiplyParentVisualScale) s *= parent.lossyScale.x;
                go.transform.localScale = s;
            }
            else if (parent && data.m_inheritParentScale && !data.m_attach)
            {
                go.transform.localScale = Vector3.Scale(go.transform.localScale, parent.lossyScale);
            }
            made.Add(go);
        }
        return made.ToArray();
    }
}
