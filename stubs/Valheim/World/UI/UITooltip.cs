// Stand-in for the game's UITooltip: a hover tooltip's topic and text; the one shown is static.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    /// <summary>The tooltip being shown, if any.</summary>
    private static UITooltip m_current;

    /// <summary>The shown tooltip's panel.</summary>
    private static GameObject m_tooltip;

    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    /// <summary>Starts showing this tooltip (the pointer entered its object).</summary>
    public void OnHoverStart(GameObject go)
    {
        m_current = this;
        if (!m_tooltip && m_tooltipPrefab) m_tooltip = Object.Instantiate(m_tooltipPrefab);
    }

    private void LateUpdate()
    {
        if (m_current == this && !gameObject.activeInHierarchy) HideTooltip();
    }

    public static void HideTooltip()
    {
        if (m_tooltip) Object.Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }
}
