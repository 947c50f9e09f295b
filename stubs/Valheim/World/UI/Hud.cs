// Stand-in for the game's Hud: the in-game HUD's parts (kept, not drawn) and its bar flashes.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;
    public TextMeshProUGUI m_healthText;
    public TextMeshProUGUI m_adrenalineText;
    public RectTransform m_healthPanel;
    public RectTransform m_foodBarRoot;
    public RectTransform m_gpRoot;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;
    public RectTransform m_adrenalineBarRoot;
    public GameObject m_buildHud;
    public GameObject m_shipHudRoot;
    public float m_statusEffectSpacing = 55f;
    public int m_effectsPerRow = 7;

    private readonly List<RectTransform> m_statusEffects = new List<RectTransform>();
    private float m_staminaFlashTime;
    private float m_eitrFlashTime;
    private bool m_userHidden;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsVisible() => m_rootObject ? m_rootObject.activeSelf : !m_userHidden;

    /// <summary>Flashes the stamina bar: the player lacked stamina.</summary>
    public void StaminaBarEmptyFlash()
    {
        m_staminaFlashTime = Time.time;
    }

    /// <summary>Flashes the eitr bar: the player lacked eitr.</summary>
    public void EitrBarEmptyFlash()
    {
        m_eitrFlashTime = Time.time;
    }

    public static bool IsUserHidden() => instance && instance.m_userHidden;

    /// <summary>Whether the radial menu is open: there is none here.</summary>
    public static bool InRadial() => false;

    public static bool IsPieceSelectionVisible() => false;
}
