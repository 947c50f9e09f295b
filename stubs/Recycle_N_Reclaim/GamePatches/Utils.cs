// Stand-in for Recycle_N_Reclaim's GamePatches.Utils: recycling one item back into its recipe's materials.
namespace Recycle_N_Reclaim.GamePatches
{
    public static class Utils
    {
        /// <summary>Takes the item out of the inventory and puts back the recoverable materials of its
        /// recipe at its quality (per crafted batch in the stack). False when it has no recipe.</summary>
        public static bool InventoryRecycleItem(ItemDrop.ItemData item, Inventory inventory)
        {
            Recipe recipe = ObjectDB.instance ? ObjectDB.instance.GetRecipe(item) : null;
            if (recipe == null || inventory == null || !inventory.ContainsItem(item)) return false;
            int batches = System.Math.Max(1, item.m_stack / System.Math.Max(1, recipe.m_amount));
            inventory.RemoveItem(item);
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (!req.m_recover || !req.m_resItem) continue;
                int amount = 0;
                for (int q = 1; q <= item.m_quality; q++) amount += req.GetAmount(q);
                if (amount * batches > 0)
                    inventory.AddItem(req.m_resItem.gameObject.name, amount * batches, 1, 0, 0L, "");
            }
            return true;
        }
    }
}
