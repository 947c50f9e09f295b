// Stand-in for the game's ZoneSystem: ground heights, found by casting down onto the colliders.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The height of the terrain (a Heightmap's collider) under the point; 0 where there is none.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        Vector3 from = new Vector3(p.x, 10000f, p.z);
        for (int i = 0; i < 32; i++)
        {
            if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, from.y + 10000f)) break;
            if (hit.collider && hit.collider.GetComponent<Heightmap>()) return hit.point.y;
            from = hit.point + Vector3.down * 0.01f;
        }
        return 0f;
    }

    /// <summary>The height of the highest solid surface under a point high above p.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = p.y - 1000f;
        if (Physics.Raycast(new Vector3(p.x, p.y + heightMargin, p.z), Vector3.down, out RaycastHit hit, 2000f, ~0, QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        return false;
    }
}
