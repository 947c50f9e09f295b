// Stand-in for the game's WearNTear: a building piece's health; hits wear it down until it breaks.
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
        Ashstone,
        Ancient
    }

    public MaterialType m_materialType;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;

    /// <summary>Takes the hit's damage after the piece's resistances; at no health the piece breaks.</summary>
    public void Damage(HitData hit)
    {
        HitData h = hit.Clone();
        h.ApplyResistance(m_damages, out HitData.DamageModifier _);
        float damage = h.GetTotalDamage();
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        float health = GetHealth() - damage;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("health", health);
        if (health <= 0f)
        {
            m_destroyedEffect.Create(transform.position, transform.rotation, transform);
            if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
            else Object.Destroy(gameObject);
        }
    }
}
