// Stand-in for the game's SE_Burning: fire damage dealt in ticks over its time.
using UnityEngine;

public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;

    private float m_timer;
    private float m_fireDamageLeft;
    private float m_fireDamagePerHit;

    /// <summary>Adds fire to burn: spread over the ticks left in the effect's time.</summary>
    internal bool AddFireDamage(float damage)
    {
        int ticks = Mathf.Max(1, (int)(m_ttl / m_damageInterval));
        m_fireDamageLeft += damage;
        m_fireDamagePerHit = m_fireDamageLeft / ticks;
        return true;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        // The last tick may fall on the frame the effect ends: it still deals its fire.
        if ((m_timer < m_damageInterval && !IsDone()) || m_fireDamageLeft <= 0f || !m_character) return;
        m_timer -= m_damageInterval;
        float dmg = Mathf.Min(m_fireDamagePerHit, m_fireDamageLeft);
        m_fireDamageLeft -= dmg;
        var hit = new HitData();
        hit.m_damage.m_fire = dmg;
        hit.m_point = m_character.GetCenterPoint();
        hit.m_hitType = HitData.HitType.Undefined;
        // Straight off health: the fire was resisted when it landed, and its tick starts no new burn.
        m_character.ApplyDamage(hit, true, false);
    }
}
