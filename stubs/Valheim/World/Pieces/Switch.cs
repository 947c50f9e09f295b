// Stand-in for the game's Switch: something to use or put an item on; forwards to its callback.
using UnityEngine;

public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public Callback m_onUse;
    public string m_hoverText = "";
    public string m_name = "";

    /// <summary>Uses the switch with an item (or none).</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
}
