// Stand-in for the game's CinderSpawner: spawns cinders from a fire (marks it).
using UnityEngine;

public class CinderSpawner : MonoBehaviour
{
}
