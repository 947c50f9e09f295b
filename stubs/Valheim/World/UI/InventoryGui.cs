// Stand-in for the game's InventoryGui: the inventory and crafting panel's state, the open container, the recipe list, and crafting.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TextsDialog m_textsDialog;
    public Image m_recipeIcon;
    public RectTransform m_recipeListRoot;
    public Button m_stackAllButton;
    public Button m_takeAllButton;
    public int m_multiCraftAmount = 1;

    private bool m_visible;
    private Container m_currentContainer;
    private bool m_firstContainerUpdate = true;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_multiCrafting;
    private string m_recipeTooltip = "";
    private bool m_upgradeTab;
    private readonly List<GameObject> m_recipeList = new List<GameObject>();
    private List<Recipe> m_availableRecipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || !player) return;
        if (m_playerGrid) m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
        UpdateContainer(player);
        UpdateRecipe(player, Time.deltaTime);
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (container) m_currentContainer = container;
        m_firstContainerUpdate = true;
        UpdateRecipeList();
    }

    public void OnTabUpgradePressed()
    {
        m_upgradeTab = true;
        UpdateRecipeList();
    }

    public void Hide()
    {
        CloseContainer();
        m_visible = false;
    }

    private void CloseContainer()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    /// <summary>Shows the open container's inventory, claiming it while this peer owns it.</summary>
    private void UpdateContainer(Player player)
    {
        if (!m_currentContainer) return;
        if (!m_currentContainer.IsOwner())
        {
            CloseContainer();
            return;
        }
        m_currentContainer.SetInUse(true);
        if (m_containerGrid) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, null);
        m_firstContainerUpdate = false;
    }

    /// <summary>Shows the chosen recipe: its item's icon and its crafting tooltip for the level it makes.</summary>
    private void UpdateRecipe(Player player, float dt)
    {
        if (!m_craftRecipe || !m_craftRecipe.m_item)
        {
            m_recipeTooltip = "";
            return;
        }
        ItemDrop.ItemData item = m_craftUpgradeItem ?? m_craftRecipe.m_item.m_itemData;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (m_recipeIcon) m_recipeIcon.sprite = item.GetIcon();
        m_recipeTooltip = ItemDrop.ItemData.GetTooltip(item, quality, true, item.m_worldLevel);
    }

    /// <summary>
    /// Lists anew the recipes the local player can use here: each one in the craft tab; in the upgrade tab,
    /// one row per item of the bag that its recipe can raise a level.
    /// </summary>
    private void UpdateRecipeList()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        foreach (GameObject row in m_recipeList) Destroy(row);
        m_recipeList.Clear();
        Inventory inv = player.GetInventory();
        player.GetAvailableRecipes(ref m_availableRecipes);
        foreach (Recipe recipe in m_availableRecipes)
        {
            if (!m_upgradeTab)
            {
                AddRecipeToList(player, recipe, null, HaveRequirements(inv, recipe, 1, 1));
                continue;
            }
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                    AddRecipeToList(player, recipe, item, HaveRequirements(inv, recipe, item.m_quality + 1, 1));
        }
    }

    /// <summary>Adds a row for a recipe to the recipe list, with the icon of the item the recipe makes.</summary>
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        if (!m_recipeListRoot || !recipe || !recipe.m_item) return;
        var row = new GameObject(recipe.m_item.name);
        row.transform.SetParent(m_recipeListRoot, false);
        m_recipeList.Add(row);
        var icon = new GameObject("icon");
        icon.transform.SetParent(row.transform, false);
        icon.AddComponent<Image>().sprite = recipe.m_item.m_itemData.GetIcon();
    }

    /// <summary>Equips or unequips the clicked item of the player's inventory.</summary>
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || !player || !player.GetInventory().ContainsItem(item)) return;
        if (item.m_equipped) player.UnequipItem(item);
        else player.EquipItem(item);
    }

    /// <summary>
    /// Crafts the chosen recipe, or upgrades the chosen item one quality level: needs the resources
    /// for that level and room for a new item; pays through ConsumeResources.
    /// </summary>
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (!recipe || !recipe.m_item || !player) return;
        Inventory inv = player.GetInventory();
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality) return;
        int multi = m_craftUpgradeItem == null && m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        if (!HaveRequirements(inv, recipe, quality, multi)) return;
        if (m_craftUpgradeItem != null)
        {
            if (!inv.ContainsItem(m_craftUpgradeItem)) return;
            m_craftUpgradeItem.m_quality = quality;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
            inv.Changed();
        }
        else
        {
            if (!inv.HaveEmptySlot()) return;
            inv.AddItem(recipe.m_item.gameObject.name, recipe.m_amount * multi, quality, 0, player.GetPlayerID(), player.GetPlayerName());
        }
        player.ConsumeResources(recipe.m_resources, quality, -1, multi);
    }

    /// <summary>Whether the inventory holds the recipe's resources for that quality level, <paramref name="multi"/> times.</summary>
    private static bool HaveRequirements(Inventory inv, Recipe recipe, int quality, int multi)
    {
        foreach (Piece.Requirement r in recipe.m_resources)
        {
            if (r == null || !r.m_resItem) continue;
            int need = r.GetAmount(quality) * multi;
            if (need > 0 && inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }
}
