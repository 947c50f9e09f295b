// Stand-in for the game's SE_Stats: a status effect that changes regen, carry weight, fall damage, skills, attack damage, stagger and resistances.
using System.Collections.Generic;
using UnityEngine;

public class SE_Stats : StatusEffect
{
    /// <summary>Multiplies stamina regen (1 = unchanged).</summary>
    public float m_staminaRegenMultiplier = 1f;
    private float m_healthRegenMultiplier = 1f;
    public float m_addMaxCarryWeight;
    /// <summary>Added to the fall damage factor: -1 = no fall damage.</summary>
    public float m_fallDamageModifier;
    /// <summary>Caps the fall speed while above 0 (0 = no cap).</summary>
    public float m_maxMaxFallSpeed;
    public Skills.SkillType m_skillLevel = Skills.SkillType.None;
    public float m_skillLevelModifier;
    public Skills.SkillType m_modifyAttackSkill = Skills.SkillType.None;
    /// <summary>Multiplies the damage of attacks with m_modifyAttackSkill (All = every skill).</summary>
    public float m_damageModifier = 1f;
    /// <summary>Added to the stagger a hit builds on the wearer: -0.5 = half.</summary>
    public float m_staggerModifier;
    /// <summary>Extra parry power: 0.1 = +10%, multiplying the timed-block bonus.</summary>
    public float m_timedBlockBonus;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    public override void ModifyTimedBlockBonus(ref float timedBlockBonus)
    {
        timedBlockBonus *= 1f + m_timedBlockBonus;
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        staminaRegen *= m_staminaRegenMultiplier;
    }

    internal override void ModifyHealthRegen(ref float regenMultiplier)
    {
        regenMultiplier *= m_healthRegenMultiplier;
    }

    internal override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        limit += m_addMaxCarryWeight;
        if (limit < 0f) limit = 0f;
    }

    internal override void ModifyFallDamage(float baseDamage, ref float damage)
    {
        damage += baseDamage * m_fallDamageModifier;
        if (damage < 0f) damage = 0f;
    }

    internal override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel == Skills.SkillType.None) return;
        if (m_skillLevel == Skills.SkillType.All || m_skillLevel == skill) level += m_skillLevelModifier;
    }

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_modifyAttackSkill == Skills.SkillType.None) return;
        if (m_modifyAttackSkill == Skills.SkillType.All || m_modifyAttackSkill == skill)
            hitData.m_damage.Modify(m_damageModifier);
    }

    internal override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        modifiers.Apply(m_mods);
    }

    /// <summary>The stagger a hit builds on the wearer, changed by m_staggerModifier.</summary>
    internal void ModifyStagger(float baseStagger, ref float stagger)
    {
        stagger += baseStagger * m_staggerModifier;
    }
}
