// Stand-in for AzuExtendedPlayerInventory's VanityPanelController: making the cells of the Vanity item list.
using UnityEngine;
using UnityEngine.UI;

namespace AzuEPI.Game.Panels.Vanity
{
    public static class VanityPanelController
    {
        /// <summary>Adds a cell for variant <paramref name="variant"/> of the item as the grid's last child:
        /// a copy of the slot prefab (with a VanityCell on it) that wakes once it knows its item.
        /// <paramref name="slot"/> is the Vanity slot the list is for.</summary>
        private static void CreateCell(GameObject slotPrefab, GridLayoutGroup grid, ItemDrop.ItemData data, VisSlot slot, int variant)
        {
            bool active = slotPrefab.activeSelf;
            slotPrefab.SetActive(false);
            GameObject go;
            try { go = Object.Instantiate(slotPrefab, grid.transform); }
            finally { slotPrefab.SetActive(active); }
            VanityCell cell = go.GetComponent<VanityCell>();
            if (!cell) cell = go.AddComponent<VanityCell>();
            cell.Item = data;
            cell.Variant = variant;
            go.SetActive(true);
        }
    }
}
