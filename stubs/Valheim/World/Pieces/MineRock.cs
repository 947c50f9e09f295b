// Stand-in for the game's MineRock: a rock of hit areas (colliders under its area root) mined away by pickaxes.
using UnityEngine;

public class MineRock : MonoBehaviour, IDestructible
{
    public string m_name = "";
    public float m_health = 2f;
    public int m_minToolTier;
    public GameObject m_areaRoot;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    private ZNetView m_nview;
    private Collider[] m_hitAreas = new Collider[0];

    public void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = (m_areaRoot ? m_areaRoot.transform : transform).GetComponentsInChildren<Collider>();
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    /// <summary>Takes pickaxe damage on the area that was hit; an area with no health left is gone.</summary>
    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier) return;
        int area = hit.m_hitCollider ? System.Array.IndexOf(m_hitAreas, hit.m_hitCollider) : -1;
        if (area < 0) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        string key = "Health" + area;
        float health = (m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(key, m_health) : m_health) - hit.m_damage.m_pickaxe;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(key, health);
        if (health <= 0f)
        {
            m_destroyedEffect.Create(hit.m_point, Quaternion.identity, transform);
            m_hitAreas[area].gameObject.SetActive(false);
        }
    }
}
