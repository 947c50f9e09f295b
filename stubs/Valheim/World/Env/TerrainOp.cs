// Stand-in for the game's TerrainOp: a one-off terrain edit (hoe, pickaxe); marks it, no terrain here.
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
}
