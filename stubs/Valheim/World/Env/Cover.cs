// Stand-in for the game's Cover: whether a point has a roof over it (anything solid above).
using UnityEngine;

public class Cover
{
    /// <summary>True when a ray straight up from the point hits a collider within 30 m.</summary>
    public static bool IsUnderRoof(Vector3 startPos)
    {
        return Physics.Raycast(startPos, Vector3.up, 30f, ~0, QueryTriggerInteraction.Ignore);
    }
}
