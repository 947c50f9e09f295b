// Stand-in for the game's UIGamePad: a UI element's gamepad button and its hint object.
using UnityEngine;

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}
