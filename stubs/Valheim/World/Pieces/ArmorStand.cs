// Stand-in for the game's ArmorStand: slots that hold items (kept in the ZDO) and show them through a VisEquipment.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ArmorStand : MonoBehaviour
{
    /// <summary>One place on the stand: its switch, the equipment slot it shows, and what it shows.</summary>
    [Serializable]
    public class ArmorStandSlot
    {
        public Switch m_switch;
        public VisSlot m_slot;
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
        public int m_visualHash;
        public int m_visualVariant;
        public string m_currentItemName = "";
    }

    public string m_name = "$piece_armorstand";
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    public VisEquipment m_visEquipment;
    public ZNetView m_netViewOverride;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = m_netViewOverride ? m_netViewOverride : GetComponent<ZNetView>();
        if (!m_visEquipment) m_visEquipment = GetComponentInChildren<VisEquipment>();
        foreach (ArmorStandSlot slot in m_slots)
            if (slot.m_switch) slot.m_switch.m_onUse = UseItem;
    }

    private void Update()
    {
        UpdateVisual();
    }

    private static int ItemKey(int index) => (index + "_item").GetStableHashCode();
    private static int VariantKey(int index) => (index + "_variant").GetStableHashCode();

    /// <summary>The name hash of the item prefab on the place; 0 when empty.</summary>
    public int GetAttachedItem(int index)
    {
        if (m_nview == null || !m_nview.IsValid() || index < 0 || index >= m_slots.Count) return 0;
        return m_nview.GetZDO().GetInt(ItemKey(index), 0);
    }

    public bool HaveAttachment(int index) => GetAttachedItem(index) != 0;

    /// <summary>Whether the item may go on the place: it has a drop prefab and is of a type the place takes.</summary>
    public bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item)
    {
        if (slot == null || item == null || !item.m_dropPrefab) return false;
        return slot.m_supportedTypes == null || slot.m_supportedTypes.Count == 0
            || slot.m_supportedTypes.Contains(item.m_shared.m_itemType);
    }

    /// <summary>Puts the item on the place of the switch used: kept in the ZDO and taken from the user's inventory.</summary>
    public bool UseItem(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_nview == null || !m_nview.IsValid()) return false;
        int index = m_slots.FindIndex(s => s.m_switch == caller);
        if (index < 0 || HaveAttachment(index) || !CanAttach(m_slots[index], item)) return false;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ItemKey(index), item.m_dropPrefab.name.GetStableHashCode());
        zdo.Set(VariantKey(index), item.m_variant);
        ItemDrop.SaveToZDO(item, zdo, index);
        if (user)
        {
            user.UnequipItem(item, false);
            user.GetInventory().RemoveItem(item, 1);
        }
        UpdateVisual();
        return true;
    }

    /// <summary>Takes the item off the place.</summary>
    public void DestroyAttachment(int index)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ItemKey(index), 0);
        UpdateVisual();
    }

    private void UpdateVisual()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Count; i++)
            SetVisualItem(i, zdo.GetInt(ItemKey(i), 0), zdo.GetInt(VariantKey(i), 0));
    }

    /// <summary>Shows the item (hash 0: nothing) on the place through the stand's VisEquipment.</summary>
    public void SetVisualItem(int index, int itemHash, int variant)
    {
        ArmorStandSlot slot = m_slots[index];
        if (slot.m_visualHash == itemHash && slot.m_visualVariant == variant) return;
        slot.m_visualHash = itemHash;
        slot.m_visualVariant = variant;
        slot.m_currentItemName = "";
        string prefabName = "";
        if (itemHash != 0)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                ZLog.LogWarning("Missing item prefab " + itemHash);
                return;
            }
            slot.m_currentItemName = drop.m_itemData.m_shared.m_name;
            prefabName = prefab.name;
        }
        if (m_visEquipment) m_visEquipment.SetItem(slot.m_slot, prefabName, variant);
    }
}
