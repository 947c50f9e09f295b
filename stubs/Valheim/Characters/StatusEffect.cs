// Stand-in for the game's StatusEffect: a timed effect on a character, with the virtual hooks the game calls.
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public bool m_cooldownIcon;
    public bool m_hidden;
    public float m_cooldown;
    public string m_tooltip = "";
    public float m_ttl;
    internal EffectList m_startEffects = new EffectList();
    internal EffectList m_stopEffects = new EffectList();

    protected Character m_character;
    protected float m_time;
    private List<GameObject> m_startEffectInstances = new List<GameObject>();
    private int m_nameHash;

    /// <summary>A copy for one character; it keeps the template's name hash though its name gets "(Clone)".</summary>
    public StatusEffect Clone()
    {
        NameHash();
        StatusEffect copy = Instantiate(this);
        copy.m_startEffectInstances = new List<GameObject>();
        return copy;
    }

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public virtual bool CanAdd(Character character) => true;

    /// <summary>Starts the effect on the character: start effects and message.</summary>
    public virtual void Setup(Character character)
    {
        // No start message is shown, unlike the game's StatusEffect, which shows its start message
        // to the character.
        m_character = character;
        TriggerStartEffects();
    }

    public virtual void SetLevel(int itemLevel, float skillLevel) { }

    private void TriggerStartEffects()
    {
        RemoveStartEffects();
        if (!m_character || m_startEffects == null) return;
        GameObject[] made = m_startEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform, 1f);
        if (made != null) m_startEffectInstances.AddRange(made);
    }

    private void RemoveStartEffects()
    {
        foreach (GameObject go in m_startEffectInstances)
            if (go) Destroy(go);
        m_startEffectInstances.Clear();
    }

    /// <summary>Called each frame by SEMan: the effect ages by dt.</summary>
    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public void SetDuration(float time) => m_time = time;

    public float GetRemaningTime() => m_ttl - m_time;

    /// <summary>Ends the effect: start effects go, stop effects and message play.</summary>
    public virtual void Stop()
    {
        // No stop message is shown, unlike the game's StatusEffect, which shows its stop message
        // to the character.
        RemoveStartEffects();
        if (!m_character) return;
        m_stopEffects?.Create(m_character.transform.position, m_character.transform.rotation);
    }

    public bool IsSameType(StatusEffect other) => other && other.NameHash() == NameHash();

    public virtual string GetTooltipString() => m_tooltip;

    public virtual string GetIconText()
    {
        if (m_ttl <= 0f) return "";
        return GetTimeString(m_ttl - m_time, false, false);
    }

    /// <summary>Seconds as "1h 2m", "2m 5s" or "5s" (or "01:05" when colon is set).</summary>
    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int total = Mathf.CeilToInt(time);
        int hours = total / 3600;
        int minutes = total / 60 % 60;
        int seconds = total % 60;
        if (hours > 0) return hours + "h " + minutes + "m";
        if (minutes > 0 || alwaysShowMinutes) return minutes + "m " + seconds + "s";
        return seconds + "s";
    }

    // ---- hooks the game calls on each active effect ----

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }

    public virtual void OnDamaged(HitData hit, Character attacker) { }

    public virtual void ModifyTimedBlockBonus(ref float timedBlockBonus) { }

    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    internal virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }

    internal virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    internal virtual void ModifyHealthRegen(ref float regenMultiplier) { }

    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }

    internal virtual void ModifyEitrRegen(ref float eitrRegen) { }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }

    internal virtual void ModifyFallDamage(float baseDamage, ref float damage) { }

    internal virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }

    internal virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }

    internal virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
}
