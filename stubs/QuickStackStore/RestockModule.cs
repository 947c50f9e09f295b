// Stand-in for Quick Stack Store's RestockModule: tops up the player's partial stacks from nearby chests.
using System.Collections.Generic;
using UnityEngine;

namespace QuickStackStore
{
    public static class RestockModule
    {
        /// <summary>Fills each partial stack in the player's inventory up to its stack size with the same
        /// item (same name and quality) taken from the given chests.</summary>
        public static void DoRestock(Player player, List<Container> containers)
        {
            if (!player || containers == null) return;
            Inventory inv = player.GetInventory();
            bool changed = false;
            foreach (ItemDrop.ItemData have in inv.GetAllItems())
            {
                int max = have.m_shared.m_maxStackSize;
                foreach (Container chest in containers)
                {
                    if (have.m_stack >= max) break;
                    if (!chest) continue;
                    Inventory from = chest.GetInventory();
                    foreach (ItemDrop.ItemData there in new List<ItemDrop.ItemData>(from.GetAllItems()))
                    {
                        if (have.m_stack >= max) break;
                        if (there.m_shared.m_name != have.m_shared.m_name || there.m_quality != have.m_quality) continue;
                        int take = Mathf.Min(max - have.m_stack, there.m_stack);
                        from.RemoveItem(there, take);
                        have.m_stack += take;
                        changed = true;
                    }
                }
            }
            if (changed) inv.Changed();
        }
    }
}
