// Stand-in for the game's ZNet: one local peer that is its own server; keeps the network time.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>One entry of the connected players list.</summary>
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    private double m_netTime;
    private readonly long m_sessionID = 1L;
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The local peer's id, the owner of every object it creates.</summary>
    public long GetUID() => m_sessionID;

    public bool IsServer() => true;

    public bool IsDedicated() => false;

    /// <summary>The network time: seconds since this ZNet woke, as a date.</summary>
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public double GetTimeSeconds() => m_netTime;

    /// <summary>The players in the world: here only the local player.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        m_players.Clear();
        Player p = Player.m_localPlayer;
        if (p)
        {
            m_players.Add(new PlayerInfo
            {
                m_name = p.GetPlayerName(),
                m_characterID = p.GetZDOID(),
                m_publicPosition = true,
                m_position = p.transform.position
            });
        }
        return m_players;
    }
}
