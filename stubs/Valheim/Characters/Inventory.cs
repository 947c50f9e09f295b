// Stand-in for the game's Inventory: a width x height grid of item stacks with weight and change notification.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;

    private readonly string m_name;
    private readonly Sprite m_bkg;
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Recomputes the weight (unless skipped) and tells the listener.</summary>
    public void Changed(bool skipWeightUpdate = false, bool skipNotify = false)
    {
        if (!skipWeightUpdate) UpdateTotalWeight();
        if (!skipNotify) m_onChanged?.Invoke();
    }

    private void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
    }

    public float GetTotalWeight() => m_totalWeight;

    // ---- saving ----

    /// <summary>Writes every stack (prefab name, grid spot and state) to the package.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value ?? "");
            }
        }
    }

    /// <summary>Replaces the contents with what Save wrote; stacks whose prefab ObjectDB lacks are dropped.</summary>
    public void Load(ZPackage pkg)
    {
        // The leading format number is read and thrown away, so every package is parsed in the one
        // layout Save writes, unlike the game's Load, which reads older layouts according to that
        // number.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            int n = pkg.ReadInt();
            var custom = new Dictionary<string, string>();
            for (int k = 0; k < n; k++)
            {
                string key = pkg.ReadString();
                custom[key] = pkg.ReadString();
            }
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            item.m_customData = custom;
            m_inventory.Add(item);
        }
        Changed();
    }

    // ---- finding ----

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Matches(item, name, isPrefabName) && (quality < 0 || item.m_quality == quality)) return item;
        return null;
    }

    public ItemDrop.ItemData GetItem(int index) => m_inventory[index];

    private static bool Matches(ItemDrop.ItemData item, string name, bool isPrefabName)
        => isPrefabName ? item.m_dropPrefab && item.m_dropPrefab.name == name : item.m_shared.m_name == name;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    private bool HaveItem(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) return true;
        return false;
    }

    /// <summary>How many items of that shared name (and quality, unless -1) the grid holds.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality))
                count += item.m_stack;
        return count;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_equipped) list.Add(item);
        return list;
    }

    /// <summary>The first equipped ammo of that type, else the first stack of it.</summary>
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        ItemDrop.ItemData found = null;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            bool isAmmo = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
            if (!isAmmo || item.m_shared.m_ammoType != ammoName) continue;
            if (matchPrefabName != null && (!item.m_dropPrefab || item.m_dropPrefab.name != matchPrefabName)) continue;
            if (item.m_equipped) return item;
            if (found == null) found = item;
        }
        return found;
    }

    // ---- free slots ----

    private int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    private Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>
    /// worldLevel is not checked in this stub, so stacks of different world levels merge, unlike
    /// the game's Inventory, which only tops up a stack whose world level matches.
    /// </summary>
    private ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_stack < item.m_shared.m_maxStackSize)
                return item;
        return null;
    }

    private int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_stack < item.m_shared.m_maxStackSize)
                space += item.m_shared.m_maxStackSize - item.m_stack;
        return space;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int space = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        space += GetEmptySlots() * max;
        return space >= stack;
    }

    // ---- adding ----

    /// <summary>Adds the stack: topping up stacks of the same kind first, then into free slots.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool added = true;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        if (max > 1)
        {
            for (int i = 0; i < item.m_stack; i++)
            {
                ItemDrop.ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free != null)
                {
                    free.m_stack++;
                    continue;
                }
                int rest = item.m_stack - i;
                Vector2i slot = FindEmptySlot(true);
                if (slot.x < 0)
                {
                    added = false;
                    break;
                }
                ItemDrop.ItemData copy = item.Clone();
                copy.m_stack = rest;
                copy.m_gridPos = slot;
                m_inventory.Add(copy);
                break;
            }
        }
        else
        {
            Vector2i slot = FindEmptySlot(true);
            if (slot.x >= 0)
            {
                item.m_gridPos = slot;
                m_inventory.Add(item);
            }
            else added = false;
        }
        Changed();
        return added;
    }

    /// <summary>Puts the item at the grid spot: merged into a stack of the same kind there, else only if the spot is free.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        return AddItem(item, item.m_stack, pos.x, pos.y);
    }

    /// <summary>Adds up to amount of the item at the cell (merging into a stack of the same kind there); skipCheck skips the grid-bounds check.</summary>
    /// <summary>Adds up to amount of the item at the spot, taking what went in off the item's own stack.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipCheck = false)
    {
        int moved = AddAt(item, amount, x, y, skipCheck);
        item.m_stack -= moved;
        return moved > 0;
    }

    // Adds up to amount of the item at the spot; returns how many went in (the item itself is left as it is).
    private int AddAt(ItemDrop.ItemData item, int amount, int x, int y, bool skipCheck = false)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (amount <= 0) return 0;
        if (!skipCheck && (x < 0 || y < 0 || x >= m_width || y >= m_height)) return 0;
        ItemDrop.ItemData there = GetItemAt(x, y);
        int moved;
        if (there != null)
        {
            if (there == item || there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality) return 0;
            moved = Mathf.Min(there.m_shared.m_maxStackSize - there.m_stack, amount);
            if (moved <= 0) return 0;
            there.m_stack += moved;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            moved = amount;
        }
        Changed();
        return moved;
    }

    /// <summary>Makes a new stack from the item prefab of that name (as ObjectDB holds it) and adds it.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, int worldLevel = 0)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (!prefab) return null;
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (!drop) return null;
        int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        ItemDrop.ItemData result = null;
        while (stack > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(stack, max);
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_durability = item.GetMaxDurability();
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_pickedUp = pickedUp;
            item.m_worldLevel = worldLevel;
            stack -= item.m_stack;
            Vector2i slot = FindEmptySlot(true);
            if (slot.x < 0) break;
            item.m_gridPos = slot;
            m_inventory.Add(item);
            result = item;
        }
        Changed();
        return result;
    }

    // ---- removing ----

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Mathf.Min(item.m_stack, amount);
        if (amount == item.m_stack) return RemoveItem(item);
        item.m_stack -= amount;
        Changed();
        return true;
    }

    /// <summary>Removes that many items of the shared name, lowest quality first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        var matches = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality)) matches.Add(item);
        matches.Sort((a, b) => a.m_quality.CompareTo(b.m_quality));
        foreach (ItemDrop.ItemData item in matches)
        {
            if (amount <= 0) break;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // ---- moving between inventories ----

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        ItemDrop.ItemData copy = item.Clone();
        if (!AddItem(copy)) return false;
        fromInventory.RemoveItem(item);
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == this && GetItemAt(x, y) == null && amount >= item.m_stack)
        {
            item.m_gridPos = new Vector2i(x, y);   // a move within the grid
            Changed();
            return true;
        }
        int moved = AddAt(item, amount, x, y);
        if (moved <= 0) return false;
        fromInventory.RemoveItem(item, moved);
        return true;
    }

    /// <summary>Moves every stack this inventory already holds a kind of from the other one; returns how many items moved.</summary>
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            if (item.m_equipped || item.m_shared.m_maxStackSize <= 1) continue;
            if (!HaveItem(item.m_shared.m_name)) continue;
            int space = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
            int take = Mathf.Min(space, item.m_stack);
            if (take <= 0) continue;
            for (int i = 0; i < take; i++)
            {
                ItemDrop.ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free == null) break;
                free.m_stack++;
                moved++;
            }
            fromInventory.RemoveItem(item, take);
        }
        Changed();
        return moved;
    }
}
