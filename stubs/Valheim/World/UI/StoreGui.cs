// Stand-in for the game's StoreGui: the trader's window (never open here).
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static bool IsVisible() => false;
}
