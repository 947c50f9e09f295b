// Stand-in for the game's Container: a chest with its own inventory, owned through its ZNetView.
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;

    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Starts empty and is never saved to the ZDO, unlike the game's Container.
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsOwner() => m_nview && m_nview.IsValid() && m_nview.IsOwner();

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("InUse", inUse ? 1 : 0);
    }
}
