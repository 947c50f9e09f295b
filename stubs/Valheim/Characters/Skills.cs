// Stand-in for the game's Skills: a player's skill levels, raised by use.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        All = 999,
    }

    public class Skill
    {
        internal SkillType m_type;
        internal float m_level;
        private float m_accumulator;

        public Skill(SkillType type) { m_type = type; }

        /// <summary>Adds progress; returns true when the level went up.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += factor;
            float need = GetNextLevelRequirement();
            if (m_accumulator < need) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        private float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out Skill skill))
        {
            skill = new Skill(type);
            m_skillData[type] = skill;
        }
        return skill;
    }

    public float GetSkillLevel(SkillType skillType)
    {
        if (skillType == SkillType.None) return 0f;
        // Status effects don't change this level, unlike the game's Skills.
        return m_skillData.TryGetValue(skillType, out Skill skill) ? skill.m_level : 0f;
    }

    /// <summary>The level as a 0..1 factor.</summary>
    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        // The factor goes to Raise unchanged and no level-up is shown, unlike the game's Skills,
        // which scales it by the skill's increase step first.
        GetSkill(skillType).Raise(factor);
    }
}
