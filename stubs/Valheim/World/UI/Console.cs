// Stand-in for the game's Console: the in-game console terminal (never drawn here).
public class Console : Terminal
{
    public static Console m_instance;

    public static Console instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    /// <summary>Whether the console window is open: there is no window here.</summary>
    public static bool IsVisible() => false;
}
