// Stand-in for AzuExtendedPlayerInventory's WeaponVanity: which weapon Vanity slot an item is dressed in.
namespace AzuEPI.Game.Panels.Vanity
{
    public static class WeaponVanity
    {
        /// <summary>The category of the item prefab with that hash: right hand for one- and two-handed
        /// weapons, tools and torches, left hand for shields and bows; null for anything else.</summary>
        public static WeaponVanityCategory ForItemHash(int hash)
        {
            ItemDrop drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash)?.GetComponent<ItemDrop>() : null;
            if (!drop) return null;
            switch (drop.m_itemData.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch:
                    return WeaponVanityCategory.RightHand;
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return WeaponVanityCategory.LeftHand;
                default:
                    return null;
            }
        }
    }
}
