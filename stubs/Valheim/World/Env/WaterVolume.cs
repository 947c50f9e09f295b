// Stand-in for the game's WaterVolume: a body of liquid with a flat surface at its height.
using System.Collections.Generic;
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
    internal static readonly List<WaterVolume> Instances = new List<WaterVolume>();

    public LiquidType m_liquidType = LiquidType.Water;
    public float m_surfaceOffset;
    public Vector2 m_size = new Vector2(64f, 64f);

    private void Awake()
    {
        Instances.Add(this);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }

    /// <summary>The surface height, or float.MinValue where the point is outside the volume's square.</summary>
    public float GetWaterSurface(Vector3 point)
    {
        Vector3 c = transform.position;
        if (Mathf.Abs(point.x - c.x) > m_size.x / 2f || Mathf.Abs(point.z - c.z) > m_size.y / 2f) return float.MinValue;
        return c.y + m_surfaceOffset;
    }
}
