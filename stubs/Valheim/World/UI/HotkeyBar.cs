// Stand-in for the game's HotkeyBar: the hotbar under the HUD (not drawn).
using UnityEngine;

public class HotkeyBar : MonoBehaviour
{
}
