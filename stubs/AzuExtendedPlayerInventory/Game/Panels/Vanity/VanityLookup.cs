// Stand-in for AzuExtendedPlayerInventory's VanityLookup: the icon of an item variant.
using UnityEngine;

namespace AzuEPI.Game.Panels.Vanity
{
    internal static class VanityLookup
    {
        /// <summary>The icon of variant <paramref name="variant"/> of the item prefab with that hash.</summary>
        private static bool TryGetIcon(int hash, int variant, out Sprite sprite)
        {
            sprite = null;
            ItemDrop drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash)?.GetComponent<ItemDrop>() : null;
            Sprite[] icons = drop ? drop.m_itemData.m_shared.m_icons : null;
            if (icons == null || variant < 0 || variant >= icons.Length) return false;
            sprite = icons[variant];
            return sprite;
        }
    }
}
