// Stand-in for the game's SEMan: the status effects on one character, updated each frame and asked for modifiers.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly List<StatusEffect> m_removeStatusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    /// <summary>
    /// The view is kept but never read, so nothing here is sent over the network, unlike the game's
    /// SEMan.
    /// </summary>
    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>Ages every effect by dt; effects that are done are stopped and removed.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            if (!se) continue;
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_removeStatusEffects.Add(se);
        }
        if (m_removeStatusEffects.Count == 0) return;
        foreach (StatusEffect se in m_removeStatusEffects)
        {
            se.Stop();
            m_statusEffects.Remove(se);
        }
        m_removeStatusEffects.Clear();
    }

    /// <summary>Adds the effect of that name from ObjectDB.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = -1)
    {
        // The effect is added on this peer whether or not it owns the character, unlike the game's
        // SEMan, which adds it only on the owner and sends other peers' requests by RPC.
        if (nameHash == 0) return null;
        StatusEffect have = GetStatusEffect(nameHash);
        if (have)
        {
            if (resetTime)
            {
                have.ResetTime();
                have.SetLevel(itemLevel, skillLevel);
            }
            return have;
        }
        StatusEffect template = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (!template) return null;
        return AddStatusEffect(template, false, itemLevel, skillLevel, worldLevel);
    }

    /// <summary>Adds a copy of the effect (one per name): set up on the character, then given its level.
    /// When already present, it is only restarted if resetTime is set.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = -1)
    {
        if (!statusEffect) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have)
        {
            if (resetTime)
            {
                have.ResetTime();
                have.SetLevel(itemLevel, skillLevel);
            }
            return have;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        clone.SetLevel(itemLevel, skillLevel);
        return clone;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
        => se && RemoveStatusEffect(se.NameHash(), quiet);

    /// <summary>Stops and removes the effect of that name; quiet skips its stop effects.</summary>
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        if (nameHash == 0) return false;
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            StatusEffect se = m_statusEffects[i];
            if (!se || se.NameHash() != nameHash) continue;
            if (quiet) se.m_stopEffects = new EffectList();
            se.Stop();
            m_statusEffects.RemoveAt(i);
            return true;
        }
        return false;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se && se.NameHash() == nameHash) return se;
        return null;
    }

    // ---- asked by the character, passed to each effect ----

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData);
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker);
    }

    public void ModifyTimedBlockBonus(ref float timedBlockBonus)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyTimedBlockBonus(ref timedBlockBonus);
    }

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }

    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyBlockStaminaUsage(baseStaminaUse, ref staminaUse);
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }

    internal void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyRunStaminaDrain(baseDrain, ref drain, dir);
        if (minZero && drain < 0f) drain = 0f;
    }

    internal void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse);
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }

    internal void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier);
    }

    public void ModifyStaminaRegen(ref float staminaRegen)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaRegen);
    }

    internal void ModifyEitrRegen(ref float eitrRegen)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyEitrRegen(ref eitrRegen);
    }

    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, character, dir);
    }

    internal void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyFallDamage(baseDamage, ref damage);
        if (damage < 0f) damage = 0f;
    }

    internal void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref mods);
    }

    internal void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySkillLevel(skill, ref level);
    }

    internal void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit);
    }
}
