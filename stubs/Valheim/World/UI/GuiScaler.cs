// Stand-in for the game's GuiScaler: the UI scale setting applied to every canvas scaler.
using UnityEngine;

public class GuiScaler : MonoBehaviour
{
    private static float m_largeGuiScale = 1f;

    public static void SetScale(float scale)
    {
        m_largeGuiScale = Mathf.Clamp(scale, 0.5f, 2f);
    }

    /// <summary>Reads the saved scale back: nothing is saved here, so the default.</summary>
    public static void LoadGuiScale()
    {
        m_largeGuiScale = 1f;
    }
}
