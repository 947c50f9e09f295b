// Stand-in for the game's CraftingStation: a workbench, forge or upgrader, and a player's use of it.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;

    /// <summary>A player's use: crafting at this station, with the inventory open.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player)) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null);
        return true;
    }
}
