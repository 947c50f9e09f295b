// Stand-in for the game's Ship: a boat (marks it; no sailing here).
using UnityEngine;

public class Ship : MonoBehaviour
{
}
