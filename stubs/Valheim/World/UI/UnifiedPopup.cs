// Stand-in for the game's UnifiedPopup: a stack of popups (kept, not drawn).
using System.Collections.Generic;
using UnityEngine;

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;

    private readonly Stack<PopupBase> m_popups = new Stack<PopupBase>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsAvailable() => instance != null;

    public static bool IsVisible() => instance && instance.m_popups.Count > 0;

    public static void Push(PopupBase popup)
    {
        if (instance) instance.m_popups.Push(popup);
    }

    public static void Pop()
    {
        if (instance && instance.m_popups.Count > 0) instance.m_popups.Pop();
    }
}
