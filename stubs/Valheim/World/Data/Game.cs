// Stand-in for the game's Game: the running world's rates and shutdown state.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public static float m_staminaRate = 1f;
    public static float m_moveStaminaRate = 1f;
    public static float m_durabilityRate = 1f;
    public static float m_foodRate = 1f;
    public static bool m_noMap;

    private bool m_shuttingDown;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsShuttingDown() => m_shuttingDown;
}
