// Stand-in for Recycle_N_Reclaim's Reclaimer: recycling a whole inventory.
using System.Collections.Generic;

namespace Recycle_N_Reclaim.GamePatches.Recycling
{
    public static class Reclaimer
    {
        /// <summary>Recycles every unequipped item of the inventory that has a recipe.</summary>
        public static void RecycleInventoryForAllRecipes(Inventory inventory)
        {
            if (inventory == null) return;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                if (!item.m_equipped) Utils.InventoryRecycleItem(item, inventory);
        }
    }
}
