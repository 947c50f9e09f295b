// Stand-in for the game's Floating: the liquid level at a point, from the water volumes there.
using UnityEngine;

public class Floating : MonoBehaviour
{
    /// <summary>The highest liquid surface of the kind at the point; -10000 where there is none.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        float level = -10000f;
        foreach (WaterVolume v in WaterVolume.Instances)
        {
            if (!v || (type != LiquidType.All && v.m_liquidType != type)) continue;
            level = Mathf.Max(level, v.GetWaterSurface(p));
        }
        return level;
    }
}
