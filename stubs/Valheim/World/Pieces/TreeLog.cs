// Stand-in for the game's TreeLog: a felled log cut up by chopping.
using UnityEngine;

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    /// <summary>Takes chop damage; at no health the log is gone.</summary>
    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        m_health -= hit.m_damage.m_chop;
        if (m_health <= 0f)
        {
            m_destroyedEffect.Create(transform.position, transform.rotation, transform);
            if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
            else Object.Destroy(gameObject);
        }
    }
}
