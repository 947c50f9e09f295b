// Stand-in for the game's HitData: one hit's damages, push, stagger, source and the damage-type maths.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds one hit's damage amounts, push, stagger and source, with the resistance, armor and total
/// maths over the damage amounts. This stub has no poison or spirit damage, while the game's hits
/// and resistances also carry those two types, so every total, armor share and resistance here
/// leaves them out.
/// </summary>
public class HitData
{
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak,
    }

    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    /// <summary>The amount of each damage type in a hit (or an item's damages).</summary>
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;

        public DamageTypes Clone() => this;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
        }

        /// <summary>Damage that hurts a character (chop and pickaxe only hurt trees and rocks).</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning;

        /// <summary>What builds up stagger: physical and lightning damage.</summary>
        internal float GetTotalStaggerDamage() => m_blunt + m_slash + m_pierce + m_lightning;

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;

        /// <summary>What a shield can stop: physical and elemental damage.</summary>
        public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning;

        /// <summary>Armor takes off physical and elemental damage: half the armor value or less.</summary>
        internal void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning;
            if (total <= 0f) return;
            float reduced = ApplyArmor(total, ac);
            float f = reduced / total;
            m_blunt *= f;
            m_slash *= f;
            m_pierce *= f;
            m_fire *= f;
            m_frost *= f;
            m_lightning *= f;
        }

        private static float ApplyArmor(float dmg, float ac)
        {
            float result = Mathf.Clamp01(dmg / (ac * 4f)) * dmg;
            if (ac < dmg / 2f) result = dmg - ac;
            return result;
        }

        /// <summary>Applies each type's resistance; significant is the strongest one that met a real amount.</summary>
        internal void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
        {
            significantModifier = DamageModifier.Immune;
            m_blunt = ApplyModifier(m_blunt, modifiers.m_blunt, ref significantModifier);
            m_slash = ApplyModifier(m_slash, modifiers.m_slash, ref significantModifier);
            m_pierce = ApplyModifier(m_pierce, modifiers.m_pierce, ref significantModifier);
            m_chop = ApplyModifier(m_chop, modifiers.m_chop, ref significantModifier);
            m_pickaxe = ApplyModifier(m_pickaxe, modifiers.m_pickaxe, ref significantModifier);
            m_fire = ApplyModifier(m_fire, modifiers.m_fire, ref significantModifier);
            m_frost = ApplyModifier(m_frost, modifiers.m_frost, ref significantModifier);
            m_lightning = ApplyModifier(m_lightning, modifiers.m_lightning, ref significantModifier);
        }

        private static float ApplyModifier(float dmg, DamageModifier mod, ref DamageModifier significant)
        {
            if (dmg <= 0f) return dmg;
            float result = dmg * DamageModifiers.Factor(mod);
            if (significant == DamageModifier.Immune || mod != DamageModifier.Ignore && mod != DamageModifier.Immune)
                significant = mod;
            return result;
        }
    }

    /// <summary>A character's resistance to each damage type.</summary>
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;

        public DamageModifiers Clone() => this;

        /// <summary>The damage multiplier of a modifier.</summary>
        internal static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }

        /// <summary>Lays the pairs over these modifiers: a stronger resistance (or immunity) wins, Normal and Ignore count as "none".</summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (DamageModPair pair in modifiers)
            {
                DamageModifier current = GetModifier(pair.m_type);
                if (Rank(pair.m_modifier) > Rank(current)) SetModifier(pair.m_type, pair.m_modifier);
            }
        }

        // Higher wins when modifiers are combined: immune over resistances over normal over weaknesses.
        private static int Rank(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Ignore: return 7;
                case DamageModifier.Immune: return 6;
                case DamageModifier.VeryResistant: return 5;
                case DamageModifier.Resistant: return 4;
                case DamageModifier.SlightlyResistant: return 3;
                case DamageModifier.Normal: return 2;
                case DamageModifier.SlightlyWeak: return 1;
                case DamageModifier.Weak: return 0;
                default: return -1; // VeryWeak
            }
        }

        private DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                default: return DamageModifier.Normal;
            }
        }

        private void SetModifier(DamageType type, DamageModifier mod)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = mod; break;
                case DamageType.Slash: m_slash = mod; break;
                case DamageType.Pierce: m_pierce = mod; break;
                case DamageType.Chop: m_chop = mod; break;
                case DamageType.Pickaxe: m_pickaxe = mod; break;
                case DamageType.Fire: m_fire = mod; break;
                case DamageType.Frost: m_frost = mod; break;
                case DamageType.Lightning: m_lightning = mod; break;
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public HitType m_hitType;
    public float m_healthReturn;
    public float m_eitrAdd;
    public Collider m_hitCollider;
    public short m_variant;

    // The attacker, kept here too so a character without a networked id is still found.
    private Character m_attackerCharacter;

    public HitData Clone()
    {
        var copy = (HitData)MemberwiseClone();
        return copy;
    }

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    }

    /// <summary>The character that dealt this hit, found by its id among the living characters.</summary>
    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        if (m_attackerCharacter && m_attackerCharacter.GetZDOID() == m_attacker) return m_attackerCharacter;
        foreach (Character c in Character.GetAllCharacters())
            if (c && c.GetZDOID() == m_attacker) return c;
        return null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    internal void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        m_damage.ApplyResistance(modifiers, out significantModifier);
    }

    internal void ApplyArmor(float ac)
    {
        m_damage.ApplyArmor(ac);
    }
}
