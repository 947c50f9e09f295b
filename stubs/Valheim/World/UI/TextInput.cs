// Stand-in for the game's TextInput: the text entry dialog (never open here).
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static bool IsVisible() => false;
}
