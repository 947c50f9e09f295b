// Stand-in for the game's ItemDrop.ItemData.SharedData: what all items of one kind share (name, type, stats, attacks, effects).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop
{
    public partial class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public ItemType m_attachOverride;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public float m_equipDuration = 1f;

            // durability
            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain;

            // armor
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public HelmetHairType m_helmetHideHair;
            public HelmetHairType m_helmetHideBeard;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_heatResistanceModifier;
            public float m_homeItemsStaminaModifier;
            public float m_runStaminaModifier;
            public float m_jumpStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_sneakStaminaModifier;
            public Material m_armorMaterial;
            public bool m_iceSkates;
            public bool m_iceShoes;
            public List<ItemStand.OrientationSettings> m_itemStandOffsets = new List<ItemStand.OrientationSettings>();

            // food: health, stamina and how long it lasts (s)
            public float m_food;
            public float m_foodStamina;
            public float m_foodBurnTime;

            // block
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            /// <summary>Added to the blocker on each parry (timed block) with this item.</summary>
            public StatusEffect m_perfectBlockStatusEffect;

            // weapon
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public string m_ammoType = "";

            // effects
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public short m_hitVariant;
        }
    }
}
