// Stand-in for the game's KeyHints: the key hint panel of the HUD (not drawn).
using UnityEngine;

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
