// Stand-in for the game's CraftingStation: a workbench, forge or upgrader.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
}
