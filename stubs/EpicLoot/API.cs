// Stand-in for EpicLoot's API: whether an item is magic, its rarity and the rarity's word.
namespace EpicLoot
{
    public static class API
    {
        private static readonly string[] RarityWords = { "Magic", "Rare", "Epic", "Legendary", "Mythic" };

        public static bool IsMagicItem(ItemDrop.ItemData item) => item.IsMagic();

        public static bool TryGetRarity(ItemDrop.ItemData item, out int rarity)
        {
            rarity = -1;
            return item?.m_customData != null
                && item.m_customData.TryGetValue(ItemDataExtensions.RarityKey, out string s)
                && int.TryParse(s, out rarity) && rarity >= 0 && rarity < RarityWords.Length;
        }

        public static string GetRarityDisplayNameByIndex(int index) =>
            index >= 0 && index < RarityWords.Length ? RarityWords[index] : "";
    }
}
