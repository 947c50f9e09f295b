// Stand-in for Jotunn's ItemManager: custom items (with recipes) and status effects put into the game's ObjectDB.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager s_instance;
        public static ItemManager Instance => s_instance ??= new ItemManager();

        /// <summary>Raised after the custom items are in ObjectDB.</summary>
        public static event Action OnItemsRegistered;

        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();

        internal static void RaiseItemsRegistered() => PrefabManager.Invoke(OnItemsRegistered, nameof(OnItemsRegistered));

        /// <summary>Adds the item prefab to ObjectDB.m_items and ZNetScene, and its recipe to ObjectDB.m_recipes.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.ItemPrefab || !customItem.ItemDrop)
            {
                Logger.LogError("Failed to add a custom item: it has no prefab or no ItemDrop");
                return false;
            }
            string name = customItem.ItemPrefab.name;
            foreach (CustomItem other in Items)
            {
                if (other.ItemPrefab && other.ItemPrefab.name == name)
                {
                    Logger.LogWarning($"Failed to add custom item {name}: one of that name was already added");
                    return false;
                }
            }
            ObjectDB db = ObjectDB.instance;
            if (db && db.GetItemPrefab(name) && db.GetItemPrefab(name) != customItem.ItemPrefab)
            {
                Logger.LogWarning($"Failed to add custom item {name}: the game already has an item of that name");
                return false;
            }

            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (db)
            {
                if (!db.m_items.Contains(customItem.ItemPrefab)) db.m_items.Add(customItem.ItemPrefab);
                Recipe recipe = customItem.Recipe?.Recipe;
                if (recipe && !db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
                db.UpdateRegisters();
            }
            return true;
        }

        // Recipe rows that still hold a Mock get the real item of that name (a row whose item is
        // missing is dropped, with a warning).
        internal void FixRecipeReferences()
        {
            foreach (CustomItem item in Items)
            {
                Recipe recipe = item.Recipe?.Recipe;
                if (!recipe || recipe.m_resources == null) continue;
                var rows = new List<Piece.Requirement>();
                foreach (Piece.Requirement r in recipe.m_resources)
                {
                    if (r?.m_resItem && r.m_resItem.name.StartsWith(PrefabManager.MockPrefix))
                    {
                        string name = r.m_resItem.name.Substring(PrefabManager.MockPrefix.Length);
                        ItemDrop real = PrefabManager.Cache.GetPrefab<ItemDrop>(name);
                        if (!real)
                        {
                            Logger.LogWarning($"{recipe.name}: Mock item {name} could not be resolved; its row is dropped");
                            continue;
                        }
                        r.m_resItem = real;
                    }
                    rows.Add(r);
                }
                if (rows.Count != recipe.m_resources.Length) recipe.m_resources = rows.ToArray();
            }
        }

        /// <summary>Adds the status effect to ObjectDB.m_StatusEffects; false when another of its name is there.</summary>
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            StatusEffect se = customStatusEffect?.StatusEffect;
            if (!se)
            {
                Logger.LogError("Failed to add a custom status effect: it is null");
                return false;
            }
            ObjectDB db = ObjectDB.instance;
            if (db && db.m_StatusEffects.Exists(other => other && other != se && other.name == se.name))
            {
                Logger.LogWarning($"Failed to add status effect {se.name}: one of that name exists");
                return false;
            }
            if (db && !db.m_StatusEffects.Contains(se)) db.m_StatusEffects.Add(se);
            StatusEffects.RemoveAll(other => !other || other.name == se.name);
            StatusEffects.Add(se);
            return true;
        }

        // A new ObjectDB (a new world) gets the custom items, recipes and status effects added
        // before it that it lacks (a name already in it is kept).
        internal void AddTo(ObjectDB db)
        {
            if (!db) return;
            foreach (CustomItem item in Items)
            {
                if (!item.ItemPrefab || db.GetItemPrefab(item.ItemPrefab.name)) continue;
                db.m_items.Add(item.ItemPrefab);
                Recipe recipe = item.Recipe?.Recipe;
                if (recipe && !db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
            }
            foreach (StatusEffect se in StatusEffects)
                if (se && !db.m_StatusEffects.Exists(other => other && other.name == se.name)) db.m_StatusEffects.Add(se);
            db.UpdateRegisters();
        }
    }
}
