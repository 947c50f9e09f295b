// Stand-in for the game's ItemDrop.ItemData: one item stack (quality, durability, stack, custom data) and its stats by quality.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public partial class ItemDrop
{
    [Serializable]
    public partial class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            TwoHandedWeaponLeft = 22,
        }

        public enum AnimationState
        {
            Unarmed,
            OneHanded,
            TwoHandedClub,
            Bow,
            Shield,
            Torch,
            LeftTorch,
            Atgeir,
            TwoHandedAxe,
            FishingRod,
            Crossbow,
            Knives,
            Staves,
            Greatsword,
            MagicItem,
            DualAxes,
        }

        public enum HelmetHairType
        {
            Default,
            Hidden,
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        internal bool m_pickedUp;
        internal long m_crafterID;
        internal string m_crafterName = "";
        public Vector2i m_gridPos = Vector2i.zero;
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        [NonSerialized] public GameObject m_dropPrefab;
        [NonSerialized] public GameObject m_lastProjectile;

        /// <summary>A copy of the stack sharing its SharedData, with its own custom data.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>Same kind of item (same name, quality and world level): what stacks together.</summary>
        public bool IsSameType(ItemData other)
            => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;

        internal bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool:
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Ammo:
                case ItemType.Torch:
                case ItemType.Utility:
                case ItemType.Attach_Atgeir:
                    return true;
                default:
                    return false;
            }
        }

        internal bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Torch:
                    return true;
                default:
                    return false;
            }
        }

        internal bool IsTwoHanded()
            => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft
            || m_shared.m_itemType == ItemType.Bow;

        internal bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);

        internal bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        // ---- stats by quality ----

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        /// <summary>Base damages plus the per-level damages for each quality above 1.</summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damages = m_shared.m_damages.Clone();
            if (quality > 1) damages.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damages;
        }

        internal float GetArmor() => GetArmor(m_quality, m_worldLevel);

        internal float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);

        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        internal float GetBlockPower(float skillFactor) => GetBlockPower(m_quality, skillFactor);

        /// <summary>Block power grows by half again at full Blocking skill.</summary>
        private float GetBlockPower(int quality, float skillFactor)
        {
            float power = GetBaseBlockPower(quality);
            return power + power * skillFactor * 0.5f;
        }

        public float GetDeflectionForce() => GetDeflectionForce(m_quality);

        public float GetDeflectionForce(int quality) => m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        /// <summary>The weight of the whole stack (or of stackOverride items).</summary>
        public float GetWeight(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            return m_shared.m_weight * stack;
        }

        /// <summary>Stamina per second while a bow is drawn.</summary>
        public float GetDrawStaminaDrain()
        {
            if (m_shared.m_attack == null) return 0f;
            return m_shared.m_attack.m_drawStaminaDrain;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            // An out-of-range variant is clamped to the nearest icon in this stub, unlike the
            // game, which indexes the icon array directly and throws.
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public string GetStatusEffectTooltip(int quality, float skillLevel)
        {
            StatusEffect se = m_shared.m_attackStatusEffect;
            if (se == null) return "";
            se.SetLevel(quality, skillLevel);
            return "<color=orange>" + se.m_name + "</color>\n" + se.GetTooltipString() + "\n";
        }

        private string GetSetStatusEffectTooltip(int quality, float skillLevel)
        {
            StatusEffect se = m_shared.m_setStatusEffect;
            if (se == null) return "";
            se.SetLevel(quality, skillLevel);
            return se.GetTooltipString();
        }

        private string GetEquipStatusEffectTooltip(int quality, float skillLevel)
        {
            StatusEffect se = m_shared.m_equipStatusEffect;
            if (se == null) return "";
            se.SetLevel(quality, skillLevel);
            return se.GetTooltipString();
        }

        /// <summary>The item's tooltip text at a quality: description, weight, durability, damages, armor, block and effects.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool useStats = true)
        {
            // This stub's tooltip leaves out lines the game adds, such as the crafter's name and
            // the note that an item can't be teleported.
            Player player = Player.m_localPlayer;
            SharedData s = item.m_shared;
            var sb = new StringBuilder(256);
            sb.Append(s.m_description);
            sb.Append("\n");
            if (s.m_value > 0) sb.AppendFormat("\n$item_value: <color=orange>{0}</color>", s.m_value);
            sb.AppendFormat("\n$item_weight: <color=orange>{0}</color>", item.GetWeight(stackOverride).ToString("0.0"));
            if (s.m_maxQuality > 1 && !crafting) sb.AppendFormat("\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            if (s.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float dur = crafting ? max : item.m_durability;
                sb.AppendFormat("\n$item_durability: <color=orange>{0}%</color> <color=yellow>({1}/{2})</color>",
                    (max > 0f ? Mathf.CeilToInt(dur / max * 100f) : 100), Mathf.CeilToInt(dur), Mathf.CeilToInt(max));
            }
            switch (s.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Torch:
                case ItemType.Tool:
                case ItemType.Ammo:
                {
                    HitData.DamageTypes d = item.GetDamage(qualityLevel, worldLevel);
                    AppendDamage(sb, "$inventory_blunt", d.m_blunt);
                    AppendDamage(sb, "$inventory_slash", d.m_slash);
                    AppendDamage(sb, "$inventory_pierce", d.m_pierce);
                    AppendDamage(sb, "$inventory_fire", d.m_fire);
                    AppendDamage(sb, "$inventory_frost", d.m_frost);
                    AppendDamage(sb, "$inventory_lightning", d.m_lightning);
                    AppendDamage(sb, "$inventory_chop", d.m_chop);
                    AppendDamage(sb, "$inventory_pickaxe", d.m_pickaxe);
                    if (s.m_attack != null && s.m_attack.m_attackStamina > 0f)
                        sb.AppendFormat("\n$item_staminause: <color=orange>{0}</color>", s.m_attack.m_attackStamina);
                    if (s.m_attackForce > 0f) sb.AppendFormat("\n$item_knockback: <color=orange>{0}</color>", s.m_attackForce);
                    if (s.m_backstabBonus > 1f) sb.AppendFormat("\n$item_backstab: <color=orange>{0}x</color>", s.m_backstabBonus);
                    break;
                }
                case ItemType.Shield:
                    sb.AppendFormat("\n$item_blockarmor: <color=orange>{0}</color>", item.GetBaseBlockPower(qualityLevel));
                    sb.AppendFormat("\n$item_blockforce: <color=orange>{0}</color>", item.GetDeflectionForce(qualityLevel));
                    if (s.m_timedBlockBonus > 1f) sb.AppendFormat("\n$item_parrybonus: <color=orange>{0}x</color>", s.m_timedBlockBonus);
                    break;
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                    sb.AppendFormat("\n$item_armor: <color=orange>{0}</color>", item.GetArmor(qualityLevel, worldLevel));
                    break;
            }
            if (s.m_movementModifier != 0f)
                sb.AppendFormat("\n$item_movement_modifier: <color=orange>{0}%</color>", (s.m_movementModifier * 100f).ToString("+0;-0"));
            if (s.m_equipStatusEffect != null)
            {
                string tip = item.GetEquipStatusEffectTooltip(qualityLevel, player ? player.GetSkillLevel(s.m_skillType) : 0f);
                if (!string.IsNullOrEmpty(tip)) sb.Append("\n\n" + tip);
            }
            string attackSe = item.GetStatusEffectTooltip(qualityLevel, player ? player.GetSkillLevel(s.m_skillType) : 0f);
            if (!string.IsNullOrEmpty(attackSe)) sb.Append("\n\n" + attackSe);
            if (s.m_setStatusEffect != null && !string.IsNullOrEmpty(s.m_setName))
            {
                sb.AppendFormat("\n\n$item_seteffect (<color=orange>{0}</color> $item_parts):<color=orange>{1}</color>",
                    s.m_setSize, item.GetSetStatusEffectTooltip(qualityLevel, 0f));
            }
            return sb.ToString();
        }

        private static void AppendDamage(StringBuilder sb, string label, float value)
        {
            if (value > 0f) sb.AppendFormat("\n{0}: <color=orange>{1}</color>", label, Mathf.RoundToInt(value));
        }
    }
}
