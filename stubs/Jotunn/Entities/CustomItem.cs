// Stand-in for Jotunn's CustomItem: an item cloned from a game item, with its name, description and recipe.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; set; }
        public ItemDrop ItemDrop { get; set; }
        public CustomRecipe Recipe { get; set; }

        /// <summary>Clones <paramref name="basePrefabName"/> as <paramref name="name"/> and applies the config.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (!ItemPrefab) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (!ItemDrop)
            {
                Logger.LogWarning($"CustomItem {name}: {basePrefabName} has no ItemDrop");
                return;
            }
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            Apply(itemConfig);
        }

        private void Apply(ItemConfig config)
        {
            if (config == null) return;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(config.Name)) shared.m_name = config.Name;
            if (!string.IsNullOrEmpty(config.Description)) shared.m_description = config.Description;

            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + ItemPrefab.name;
            recipe.m_item = ItemDrop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = config.MinStationLevel;
            if (!string.IsNullOrEmpty(config.CraftingStation))
            {
                recipe.m_craftingStation = PrefabManager.Cache.GetPrefab<CraftingStation>(config.CraftingStation);
                if (!recipe.m_craftingStation)
                    Logger.LogWarning($"{ItemPrefab.name}: crafting station {config.CraftingStation} not found");
            }

            var rows = new List<Piece.Requirement>();
            foreach (RequirementConfig r in config.Requirements)
            {
                if (r == null || string.IsNullOrEmpty(r.Item)) continue;
                // The material is looked up at once and dropped with a warning if absent; Jotunn
                // instead puts in a Mock placeholder that is resolved when the item is registered.
                ItemDrop res = PrefabManager.Cache.GetPrefab<ItemDrop>(r.Item);
                if (!res)
                {
                    Logger.LogWarning($"{ItemPrefab.name}: recipe item {r.Item} not found");
                    continue;
                }
                rows.Add(new Piece.Requirement
                {
                    m_resItem = res,
                    m_amount = r.Amount,
                    m_amountPerLevel = r.AmountPerLevel,
                    m_recover = r.Recover
                });
            }
            recipe.m_resources = rows.ToArray();
            Recipe = new CustomRecipe(recipe);
        }
    }
}
