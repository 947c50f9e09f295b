// Stand-in for the game's EnemyHud: the health readouts over the creatures near the player, one per character.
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

    // The readouts follow the characters near the local player (bosses from farther off); the dead, gone or far lose theirs.
    private void LateUpdate()
    {
        foreach (Character c in Character.GetAllCharacters())
            if (Near(c) && !m_huds.ContainsKey(c))
            {
                var gui = new GameObject("EnemyHud " + c.m_name);
                gui.transform.SetParent(transform, false);
                m_huds.Add(c, new HudData { m_character = c, m_gui = gui });
            }
        foreach (Character c in new List<Character>(m_huds.Keys))
            if (!Near(c))
            {
                Destroy(m_huds[c].m_gui);
                m_huds.Remove(c);
            }
    }

    private static bool Near(Character c)
    {
        Player p = Player.m_localPlayer;
        return p && c && c != p && !c.IsDead()
            && Vector3.Distance(c.transform.position, p.transform.position) < (c.IsBoss() ? 100f : 30f);
    }
}
