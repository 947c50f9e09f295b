// Stand-in for the game's ObjectDB: the item prefabs, recipes and status effects, with lookups by name and hash.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Rebuilds the hash lookup from m_items.</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    /// <summary>The item prefab of that name hash; one added to m_items only is found too.</summary>
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item) return item;
        foreach (GameObject go in m_items)
        {
            if (go && go.name.GetStableHashCode() == hash)
            {
                m_itemByHash[hash] = go;
                return go;
            }
        }
        return null;
    }

    /// <summary>The recipe that makes an item of the same shared name.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return null;
        foreach (Recipe recipe in m_recipes)
        {
            if (recipe && recipe.m_item && recipe.m_item.m_itemData?.m_shared?.m_name == item.m_shared.m_name)
                return recipe;
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se && se.NameHash() == nameHash) return se;
        return null;
    }
}
