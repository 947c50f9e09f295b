// Stand-in for the game's TerrainModifier: a building piece's edit of the terrain (marks it; no terrain here).
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
}
