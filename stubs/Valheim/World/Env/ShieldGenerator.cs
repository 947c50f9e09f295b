// Stand-in for the game's ShieldGenerator: a dome that shelters what is inside its radius.
using System.Collections.Generic;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    private static readonly List<ShieldGenerator> m_instances = new List<ShieldGenerator>();

    public float m_radius = 20f;

    private void Awake()
    {
        m_instances.Add(this);
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public static bool IsInsideShield(Vector3 point)
    {
        foreach (ShieldGenerator s in m_instances)
            if (s && Vector3.Distance(point, s.transform.position) < s.m_radius) return true;
        return false;
    }
}
