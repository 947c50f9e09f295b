// Stand-in for the game's BaseAI: a creature's AI base; here who counts as an enemy of whom, alertness and noise.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    private bool m_aggravatable;
    private float m_hearRange = 9999f;

    protected Character m_character;
    private bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        s_instances.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    internal bool IsAlerted() => m_alerted;

    public bool IsAggravatable() => m_aggravatable;

    /// <summary>Whether a and b fight: players against creatures, creatures of different factions (tamed ones side with players).</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        if (fa == fb) return false;
        if (fa == Character.Faction.PlayerSpawned && fb == Character.Faction.Players) return false;
        if (fb == Character.Faction.PlayerSpawned && fa == Character.Faction.Players) return false;
        return true;
    }

    /// <summary>A projectile's hit makes noise: creatures within range hear it and are alerted.</summary>
    public static void DoProjectileHitNoise(Vector3 center, float range, Character attacker)
    {
        foreach (BaseAI ai in s_instances)
        {
            if (!ai || !ai.m_character || attacker && !IsEnemy(ai.m_character, attacker)) continue;
            if (Vector3.Distance(ai.transform.position, center) <= Mathf.Min(range, ai.m_hearRange)) ai.m_alerted = true;
        }
    }
}
