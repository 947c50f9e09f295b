// Stand-in for the game's Destructible: a breakable object (rock, stump, pot) with health and a tool tier.
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public DestructibleType GetDestructibleType() => m_destructibleType;

    /// <summary>Takes the hit's damage after resistances (none below the tool tier); at no health it breaks.</summary>
    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier) return;
        HitData h = hit.Clone();
        h.ApplyResistance(m_damages, out HitData.DamageModifier _);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        float health = (m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health) - h.GetTotalDamage();
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("health", health);
        else m_health = health;
        if (health <= 0f)
        {
            m_destroyedEffect.Create(transform.position, transform.rotation, transform);
            if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
            else Object.Destroy(gameObject);
        }
    }
}
