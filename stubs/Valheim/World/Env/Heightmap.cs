// Stand-in for the game's Heightmap: a terrain patch; its ground reads as grass, or rock on steep slopes.
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    /// <summary>The ground material at a point: stone where the surface is steeper than the limit allows, else grass.</summary>
    public FootStep.GroundMaterial GetGroundMaterial(Vector3 groundNormal, Vector3 point, float limit)
    {
        return groundNormal.y < limit ? FootStep.GroundMaterial.Stone : FootStep.GroundMaterial.Grass;
    }

    /// <summary>Whether the ground at the point is lava: the terrain here has no lava paint, so never.</summary>
    public bool IsLava(Vector3 worldPos, float lavaValue = 0.6f) => false;
}
