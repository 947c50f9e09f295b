// Stand-in for Quick Stack Store's TrashModule: trashing one item, and quick trash of the flagged ones.
using System.Collections.Generic;

namespace QuickStackStore
{
    public static class TrashModule
    {
        /// <summary>Item names (shared token or prefab name) the player flagged as trash.</summary>
        public static readonly HashSet<string> TrashFlagged = new HashSet<string>();

        /// <summary>Trashes the item dragged onto the trash can: its whole stack leaves the inventory.</summary>
        public static void TrashItem(InventoryGui inventoryGui, Inventory fromInventory, ItemDrop.ItemData item)
        {
            if (fromInventory == null || item == null) return;
            fromInventory.RemoveItem(item);
        }

        /// <summary>Trashes every unequipped item of the local player that is flagged as trash.</summary>
        public static void QuickTrash()
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            Inventory inv = player.GetInventory();
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (item.m_equipped) continue;
                string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : null;
                if (TrashFlagged.Contains(item.m_shared.m_name) || (prefab != null && TrashFlagged.Contains(prefab)))
                    inv.RemoveItem(item);
            }
        }
    }
}
