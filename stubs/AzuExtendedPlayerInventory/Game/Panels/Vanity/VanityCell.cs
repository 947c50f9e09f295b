// Stand-in for AzuExtendedPlayerInventory's VanityCell: one entry of the Vanity item list.
using UnityEngine;
using UnityEngine.UI;

namespace AzuEPI.Game.Panels.Vanity
{
    public class VanityCell : MonoBehaviour
    {
        internal ItemDrop.ItemData Item;
        internal int Variant;

        // Shows the item's icon for the variant and its name and description as the tooltip.
        private void Awake()
        {
            if (Item == null) return;
            Sprite[] icons = Item.m_shared.m_icons;
            Image image = GetComponent<Image>();
            if (image && icons != null && Variant >= 0 && Variant < icons.Length) image.sprite = icons[Variant];
            UITooltip tip = GetComponent<UITooltip>();
            if (tip)
            {
                tip.m_topic = Item.m_shared.m_name;
                tip.m_text = Item.m_shared.m_description;
            }
        }
    }
}
