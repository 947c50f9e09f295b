/*
 * Builds HitData for three kinds of hit: a thrown hit from the weapon's stats, an area hit that
 * follows the running attack's modifiers, and an elemental hit with damage given by the caller.
 * Thrown and Area both start from the weapon's real damage and end with the player's status effect
 * modifiers. Area also passes through AreaAttackOverride.ModifyDamage and the last-chain bonus
 * before the caller's multiplier.
 */
using HarmonyLib;
using Logger = Jotunn.Logger;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>Builds the hit data for the weapons' thrown, area and elemental hits.</summary>
    internal static class HitBuilder
    {
        /// <summary>A ranged hit with the weapon's real damage, skill factor and status effect modifiers.</summary>
        public static HitData Thrown(Player p, ItemDrop.ItemData w, Collider col, Vector3 point, Vector3 dir, float factor)
        {
            ItemDrop.ItemData.SharedData sh = w.m_shared;
            var hit = new HitData();
            hit.m_toolTier = (short)sh.m_toolTier;
            hit.m_pushForce = sh.m_attackForce;
            hit.m_backstabBonus = sh.m_backstabBonus;
            hit.m_damage.Add(w.GetDamage(), 1); // the weapon's real damage
            // The status effect is rolled once per hit; a chance of 1 or more applies it without a
            // roll, and a weapon with no effect gives hash 0.
            hit.m_statusEffectHash = (bool)sh.m_attackStatusEffect &&
                (sh.m_attackStatusEffectChance >= 1f || Random.value < sh.m_attackStatusEffectChance)
                    ? sh.m_attackStatusEffect.NameHash() : 0;
            hit.m_skillLevel = p.GetSkillLevel(sh.m_skillType);
            hit.m_itemLevel = (short)w.m_quality;
            hit.m_itemWorldLevel = (byte)w.m_worldLevel;
            hit.m_blockable = sh.m_blockable;
            hit.m_dodgeable = sh.m_dodgeable;
            hit.m_skill = sh.m_skillType;
            hit.m_skillRaiseAmount = 1f;
            hit.m_variant = sh.m_hitVariant;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_ranged = true;
            hit.m_hitCollider = col;
            hit.m_point = point;
            hit.m_dir = dir;
            hit.SetAttacker(p);
            // One random skill roll scales the push, while damage gets the roll times factor, so a
            // roll of 0.8 with a factor of 1.5 multiplies damage by 1.2.
            float skill = p.GetRandomSkillFactor(sh.m_skillType);
            hit.m_pushForce *= skill;
            hit.m_damage.Modify(skill * factor);
            p.GetSEMan().ModifyAttack(sh.m_skillType, ref hit);  // status effect modifiers
            return hit;
        }

        public static HitData Area(Attack a, Player p, ItemDrop.ItemData w, Character ch, Collider col,
            Vector3 centre, float skillFactor, float mult, float stagger)
        {
            ItemDrop.ItemData.SharedData sh = w.m_shared;
            // Pushes away from the centre, never back toward the caster.
            Vector3 hitPoint = col ? (col is MeshCollider ? col.ClosestPointOnBounds(centre) : col.ClosestPoint(centre))
                : (ch ? ch.GetCenterPoint() : centre);
            Vector3 dir = hitPoint - centre; dir.y = 0f;
            Vector3 fromCaster = hitPoint - p.transform.position;
            // When the flattened direction points back toward the caster, the direction from the
            // caster is used instead. If the hit point equals the centre, dir is zero and stays
            // zero after Normalize.
            if (Vector3.Dot(fromCaster, dir) < 0f) dir = fromCaster;
            dir.Normalize();
            var hit = new HitData();
            hit.m_toolTier = 0;
            hit.m_statusEffectHash = (bool)sh.m_attackStatusEffect
                && sh.m_attackStatusEffectChance >= 1f || (bool)sh.m_attackStatusEffect && Random.Range(0f, 1f) < sh.m_attackStatusEffectChance
                    ? sh.m_attackStatusEffect.NameHash() : 0;
            hit.m_skillLevel = p.GetSkillLevel(sh.m_skillType);
            hit.m_itemLevel = (short)w.m_quality;
            hit.m_itemWorldLevel = (byte)w.m_worldLevel;
            hit.m_pushForce = sh.m_attackForce * skillFactor * a.m_forceMultiplier;
            hit.m_backstabBonus = sh.m_backstabBonus;
            hit.m_staggerMultiplier = stagger;
            hit.m_dodgeable = sh.m_dodgeable;
            hit.m_blockable = sh.m_blockable;
            hit.m_skill = sh.m_skillType;
            hit.m_skillRaiseAmount = a.m_raiseSkillAmount;
            hit.m_damage.Add(w.GetDamage(), 1);
            // Area hits do no mining or chopping damage.
            hit.m_damage.m_pickaxe = 0f;
            hit.m_damage.m_chop = 0f;
            hit.m_point = hitPoint;
            hit.m_dir = dir;
            hit.m_hitCollider = col;
            hit.SetAttacker(p);
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_healthReturn = a.m_attackHealthReturnHit;
            hit.m_eitrAdd = a.m_attackEitrAdd;
            hit.m_variant = sh.m_hitVariant;
            // Order matters: the attack's modifiers come first, then the last-chain boost, then
            // mult, then status effects. A chain multiplier of 2 and a mult of 0.5 cancel out
            // after the first step.
            AreaAttackOverride.ModifyDamage(a, hit, skillFactor);  // the real attack's own modifiers
            if (IsLastChainHit(a))
            {
                hit.m_damage.Modify(a.m_lastChainDamageMultiplier);  // the last chain's damage boost ...
                hit.m_pushForce *= 1.2f;                             // ... and its harder push
            }
            if (mult != 1f) hit.m_damage.Modify(mult);               // the caller's extra multiplier
            p.GetSEMan().ModifyAttack(sh.m_skillType, ref hit);      // status effect modifiers
            return hit;
        }

        private static AccessTools.FieldRef<Attack, int> s_chainLevel;
        private static bool s_chainBound;
        private static bool IsLastChainHit(Attack a)
        {
            // Chains of one level, or a multiplier of 1 or less, never get the boost, and the
            // field is not looked up.
            if (a.m_attackChainLevels <= 1 || a.m_lastChainDamageMultiplier <= 1f) return false;
            if (!s_chainBound)
            {
                // The field is bound once; if it is missing, s_chainLevel stays null and no hit
                // counts as the last.
                s_chainBound = true;
                try { s_chainLevel = AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel"); }
                catch (System.Exception e) { Logger.LogWarning($"Attack.m_currentAttackCainLevel not found: {e.Message}"); }
            }
            // Chain levels count from 0, so with 3 levels the last is level 2.
            return s_chainLevel != null && s_chainLevel(a) == a.m_attackChainLevels - 1;
        }

        /// <summary>A hit with the given damage, push and skill, attributed to the caster.</summary>
        public static HitData Elemental(Player p, Character ch, HitData.DamageTypes dmg, Vector3 dir, float push,
            Skills.SkillType skill, bool blockable, bool dodgeable, short variant, short itemLevel = 0)
        {
            var hit = new HitData();
            hit.m_damage = dmg;       // No skill or SEMan modifiers are applied.
            hit.m_pushForce = push;
            // Near-zero directions give no direction rather than a normalised random one.
            hit.m_dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.zero;
            hit.m_point = ch ? ch.GetCenterPoint() : (p ? p.GetCenterPoint() : Vector3.zero);
            hit.m_skill = skill;
            // Without a player, the skill level is 0 and no attacker is set.
            hit.m_skillLevel = p ? p.GetSkillLevel(skill) : 0f;
            hit.m_blockable = blockable;
            hit.m_dodgeable = dodgeable;
            hit.m_variant = variant;
            hit.m_itemLevel = itemLevel;
            hit.m_hitType = HitData.HitType.PlayerHit;
            if (p) hit.SetAttacker(p);
            return hit;
        }
    }
}
