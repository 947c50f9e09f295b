// Stand-in for EpicLoot's ItemDataExtensions: an item's magic data, kept in its custom data.
using System;
using EpicLoot.LegendarySystem;

namespace EpicLoot
{
    public static class ItemDataExtensions
    {
        // Custom-data keys: an item is magic when it has a rarity (0 Magic .. 4 Mythic); a unique
        // legendary has its id; the enchantments are their effect types, comma-separated.
        public const string RarityKey = "EpicLoot.Rarity";
        public const string LegendaryIdKey = "EpicLoot.LegendaryID";
        public const string EffectsKey = "EpicLoot.Effects";

        public static bool IsMagic(this ItemDrop.ItemData item) => API.TryGetRarity(item, out _);

        /// <summary>The item's magic data, or null when it is not magic.</summary>
        public static MagicItem GetMagicItem(this ItemDrop.ItemData item)
        {
            if (!item.IsMagic()) return null;
            item.m_customData.TryGetValue(LegendaryIdKey, out string id);
            return new MagicItem { LegendaryID = id ?? "" };
        }

        /// <summary>Whether one of the item's enchantments is of that effect type. <paramref name="checkSetItems"/>
        /// also counts a worn set's bonuses; the stand-in has no sets, so only the item's own count.</summary>
        public static bool HasMagicEffect(this ItemDrop.ItemData item, string effectType, bool checkSetItems)
        {
            if (!item.IsMagic() || !item.m_customData.TryGetValue(EffectsKey, out string effects)) return false;
            foreach (string e in effects.Split(','))
                if (string.Equals(e.Trim(), effectType, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>EpicLoot's name: a unique legendary's own name, else the rarity word and the item's name.</summary>
        public static string GetDisplayName(this ItemDrop.ItemData item)
        {
            if (!API.TryGetRarity(item, out int rarity)) return item.m_shared.m_name;
            LegendaryInfo legendary = UniqueLegendaryHelper.Find(item.GetMagicItem().LegendaryID);
            return legendary != null ? legendary.Name : API.GetRarityDisplayNameByIndex(rarity) + " " + item.m_shared.m_name;
        }

        /// <summary>EpicLoot's description: a unique legendary's own, else the item's.</summary>
        public static string GetDescription(this ItemDrop.ItemData item)
        {
            LegendaryInfo legendary = item.IsMagic() ? UniqueLegendaryHelper.Find(item.GetMagicItem().LegendaryID) : null;
            return legendary != null ? legendary.Description : item.m_shared.m_description;
        }
    }
}
