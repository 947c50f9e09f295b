// Stand-in for the game's ItemDrop: an item lying in the world, and its ItemData (one stack) with SharedData (the item kind).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;
    private float m_spawnTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        // Items of one kind share their SharedData with the prefab, as the game does.
        string prefabName = GetPrefabName(gameObject.name);
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        if (prefab)
        {
            m_itemData.m_dropPrefab = prefab;
            ItemDrop proto = prefab.GetComponent<ItemDrop>();
            if (proto && proto != this) m_itemData.m_shared = proto.m_itemData.m_shared;
        }
        else if (m_itemData.m_dropPrefab == null)
        {
            m_itemData.m_dropPrefab = gameObject;
        }
        if (m_nview && m_nview.IsValid())
        {
            if (m_nview.GetZDO().GetByteArray("0_itemData".GetStableHashCode()) == null) Save();
            else Load();
        }
    }

    /// <summary>The prefab name of an instance: "(Clone)" and anything after a space cut off.</summary>
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        return name.Trim();
    }

    /// <summary>Auto-pickup waits half a second after the drop appeared.</summary>
    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (autoPickupDelay && Time.time - m_spawnTime < 0.5f) return false;
        return true;
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public void Save()
    {
        if (m_nview && m_nview.IsValid()) SaveToZDO(m_itemData, m_nview.GetZDO(), 0);
    }

    public void Load()
    {
        if (m_nview && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO(), 0);
    }

    private static int DataKey(int index) => (index + "_itemData").GetStableHashCode();

    /// <summary>Writes the item's own state (not its shared data) into the ZDO under "<index>_itemData".</summary>
    public static void SaveToZDO(ItemData itemData, ZDO zdo, int index = 0)
    {
        using (var ms = new MemoryStream())
        using (var w = new BinaryWriter(ms))
        {
            w.Write(itemData.m_durability);
            w.Write(itemData.m_stack);
            w.Write(itemData.m_quality);
            w.Write(itemData.m_variant);
            w.Write(itemData.m_crafterID);
            w.Write(itemData.m_crafterName ?? "");
            w.Write(itemData.m_worldLevel);
            w.Write(itemData.m_pickedUp);
            w.Write(itemData.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in itemData.m_customData)
            {
                w.Write(kv.Key);
                w.Write(kv.Value ?? "");
            }
            w.Flush();
            zdo.Set(DataKey(index), ms.ToArray());
        }
    }

    /// <summary>Reads what SaveToZDO wrote; the item keeps its values when the ZDO holds none.</summary>
    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index = 0)
    {
        byte[] data = zdo.GetByteArray(DataKey(index));
        if (data == null || data.Length <= 2) return;
        using (var ms = new MemoryStream(data))
        using (var r = new BinaryReader(ms))
        {
            itemData.m_durability = r.ReadSingle();
            itemData.m_stack = r.ReadInt32();
            itemData.m_quality = r.ReadInt32();
            itemData.m_variant = r.ReadInt32();
            itemData.m_crafterID = r.ReadInt64();
            itemData.m_crafterName = r.ReadString();
            itemData.m_worldLevel = r.ReadInt32();
            itemData.m_pickedUp = r.ReadBoolean();
            int count = r.ReadInt32();
            itemData.m_customData.Clear();
            for (int i = 0; i < count; i++)
            {
                string key = r.ReadString();
                itemData.m_customData[key] = r.ReadString();
            }
        }
    }

    /// <summary>Spawns a world copy of the item at the position.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (!drop) return null;
        ItemData.SharedData shared = drop.m_itemData.m_shared;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_shared = shared ?? item.m_shared;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}
