// Stand-in for the game's Cinder: a flying ember that can set things alight (marks it).
using UnityEngine;

public class Cinder : MonoBehaviour
{
}
