// Stand-in for the game's SpawnAbility: spawns creatures or objects from an attack or effect (marks it).
using UnityEngine;

public class SpawnAbility : MonoBehaviour
{
}
