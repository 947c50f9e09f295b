// Stand-in for the game's Menu: the Esc menu's buttons and whether it is shown.
using UnityEngine;
using UnityEngine.UI;

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public GameObject m_root;
    public Button m_settingsButton;
    public Button m_logoutButton;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        UpdateNavigation();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (m_root && m_root.activeSelf != m_visible) m_root.SetActive(m_visible);
    }

    /// <summary>Chains the buttons for pad navigation: nothing to chain without a layout.</summary>
    private void UpdateNavigation()
    {
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show()
    {
        m_visible = true;
        UpdateNavigation();
    }

    public void Hide()
    {
        m_visible = false;
    }
}
