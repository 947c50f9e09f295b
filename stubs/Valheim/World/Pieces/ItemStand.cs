// Stand-in for the game's ItemStand: a wall or floor stand holding one item (kept in the ZDO), shown by its attach child.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    /// <summary>How a stand holds its item; an item's offsets name the orientations they apply to.</summary>
    [Flags]
    public enum Orientation
    {
        Up = 1,
        Vertical = 2,
        Horizontal = 4,
        AllOtherLeft = 8
    }

    /// <summary>An item's pose on stands of the named orientations.</summary>
    [Serializable]
    public class OrientationSettings
    {
        public Orientation m_orientations;
        public Vector3 m_position;
        public Vector3 m_rotation;
        public Vector3 m_scale = Vector3.one;
    }

    public string m_name = "$piece_itemstand";
    public Transform m_attachOther;
    public bool m_canBeRemoved = true;
    public StatusEffect m_guardianPower;
    public Orientation m_orientationType = Orientation.Vertical;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public string m_currentItemName = "";
    public ZNetView m_netViewOverride;

    private ZNetView m_nview;
    private GameObject m_visualItem;
    private int m_visualHash;

    private const int DataIndex = -1;

    private void Awake()
    {
        m_nview = m_netViewOverride ? m_netViewOverride : GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdateVisual();
    }

    private string AttachedName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("item", "") : "";

    public bool HaveAttachment() => AttachedName() != "";

    /// <summary>Whether the item fits: it has an attach child on its drop prefab, and a type the stand takes.</summary>
    public bool CanAttach(ItemDrop.ItemData item)
    {
        if (item == null || !item.m_dropPrefab || !item.m_dropPrefab.transform.Find("attach")) return false;
        return m_supportedTypes == null || m_supportedTypes.Count == 0 || m_supportedTypes.Contains(item.m_shared.m_itemType);
    }

    /// <summary>Hangs one of the item on the stand: kept in the ZDO and taken from the user's inventory.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_nview == null || !m_nview.IsValid() || HaveAttachment() || !CanAttach(item)) return false;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("item", item.m_dropPrefab.name);
        ItemDrop.SaveToZDO(item, zdo, DataIndex);
        if (user)
        {
            user.UnequipItem(item, false);
            user.GetInventory().RemoveItem(item, 1);
        }
        UpdateVisual();
        return true;
    }

    /// <summary>Takes the item off the stand.</summary>
    public void DestroyAttachment()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("item", "");
        UpdateVisual();
    }

    private void UpdateVisual()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        string name = AttachedName();
        int hash = name == "" ? 0 : name.GetStableHashCode();
        int quality = 1, variant = 0;
        if (hash != 0 && ObjectDB.instance)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop)
            {
                ItemDrop.ItemData data = drop.m_itemData.Clone();
                ItemDrop.LoadFromZDO(data, m_nview.GetZDO(), DataIndex);
                quality = data.m_quality;
                variant = data.m_variant;
            }
        }
        SetVisualItem(hash, variant, quality);
    }

    /// <summary>Shows a copy of the item prefab's attach child, posed by its offsets for this stand's orientation, at the item's quality.</summary>
    public void SetVisualItem(int itemHash, int variant, int quality)
    {
        if (m_visualHash == itemHash) return;
        m_visualHash = itemHash;
        if (m_visualItem) UnityEngine.Object.Destroy(m_visualItem);
        m_visualItem = null;
        m_currentItemName = "";
        if (itemHash == 0) return;
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        Transform attach = prefab ? prefab.transform.Find("attach") : null;
        if (!drop || !attach)
        {
            ZLog.LogWarning("Missing item prefab " + itemHash);
            return;
        }
        m_currentItemName = drop.m_itemData.m_shared.m_name;
        Transform parent = m_attachOther ? m_attachOther : transform;
        m_visualItem = UnityEngine.Object.Instantiate(attach.gameObject, parent, false);
        m_visualItem.transform.localPosition = attach.localPosition;
        m_visualItem.transform.localRotation = attach.localRotation;
        OrientationSettings pose = PoseFor(drop.m_itemData.m_shared.m_itemStandOffsets);
        if (pose != null)
        {
            m_visualItem.transform.localPosition = pose.m_position;
            m_visualItem.transform.localRotation = Quaternion.Euler(pose.m_rotation);
            m_visualItem.transform.localScale = pose.m_scale;
        }
        foreach (ParticleIntensityScaler s in m_visualItem.GetComponentsInChildren<ParticleIntensityScaler>()) s.SetQuality(quality);
    }

    // The first entry naming this stand's orientation; else an AllOtherLeft entry; else none.
    private OrientationSettings PoseFor(List<OrientationSettings> offsets)
    {
        if (offsets == null) return null;
        foreach (OrientationSettings o in offsets)
            if ((o.m_orientations & m_orientationType) != 0) return o;
        foreach (OrientationSettings o in offsets)
            if ((o.m_orientations & Orientation.AllOtherLeft) != 0) return o;
        return null;
    }
}
