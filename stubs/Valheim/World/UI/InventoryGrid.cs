// Stand-in for the game's InventoryGrid: one element per slot of an inventory, kept up to date.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps one element per slot, each with an icon image and an equipped-marker image, and rebuilds
/// them all when the grid's size changes. It then fills the icons, leaving the dragged item's slot
/// blank. DropItem moves items into the inventory last given to UpdateInventory and does nothing
/// once that was null.
/// </summary>
public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    private int m_width;
    private int m_height;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Rebuilds the elements when the size changes, then shows each slot's item icon.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (inventory == null) return;
        if (m_width != inventory.GetWidth() || m_height != inventory.GetHeight() || m_elements.Count != m_width * m_height)
        {
            foreach (InventoryElement e in m_elements) if (e) Object.Destroy(e.gameObject);
            m_elements.Clear();
            m_width = inventory.GetWidth();
            m_height = inventory.GetHeight();
            for (int y = 0; y < m_height; y++)
            {
                for (int x = 0; x < m_width; x++)
                {
                    var go = new GameObject("element (" + x + "," + y + ")");
                    go.transform.SetParent(transform, false);
                    go.AddComponent<Image>();
                    InventoryElement el = go.AddComponent<InventoryElement>();
                    el.m_pos = new Vector2i(x, y);
                    var icon = new GameObject("icon");
                    icon.transform.SetParent(go.transform, false);
                    el.m_icon = icon.AddComponent<Image>();
                    var equiped = new GameObject("equiped");
                    equiped.transform.SetParent(go.transform, false);
                    el.m_equiped = equiped.AddComponent<Image>();
                    m_elements.Add(el);
                }
            }
        }
        foreach (InventoryElement el in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(el.m_pos.x, el.m_pos.y);
            el.m_used = item != null && item != dragItem;
            el.m_icon.enabled = el.m_used;
            el.m_icon.sprite = el.m_used ? item.GetIcon() : null;
            el.m_equiped.enabled = el.m_used && item.m_equipped;
        }
    }

    /// <summary>Moves (part of) a dragged stack onto the slot.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || item == null) return false;
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}
