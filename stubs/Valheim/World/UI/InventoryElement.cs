// Stand-in for the game's InventoryElement: one slot of an inventory grid.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public Image m_icon;
    public Image m_equiped;
    public TMP_Text m_amount;
    public bool m_used;
}
