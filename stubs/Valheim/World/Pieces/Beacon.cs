// Stand-in for the game's Beacon: a marker that the wishbone senses; every awake beacon is listed.
using System.Collections.Generic;
using UnityEngine;

public class Beacon : MonoBehaviour
{
    private static readonly List<Beacon> m_instances = new List<Beacon>();

    public float m_range = 20f;

    private void Awake()
    {
        m_instances.Add(this);
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }

    /// <summary>Adds the beacons whose range reaches the point.</summary>
    public static void FindBeaconsInRange(Vector3 point, List<Beacon> beacons)
    {
        foreach (Beacon b in m_instances)
            if (b && Vector3.Distance(point, b.transform.position) < b.m_range) beacons.Add(b);
    }
}
