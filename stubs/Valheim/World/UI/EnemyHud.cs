// Stand-in for the game's EnemyHud: the health readouts over creatures, one per character.
using System.Collections.Generic;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    /// <summary>One creature's readout.</summary>
    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
    }

    public static EnemyHud instance;

    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
