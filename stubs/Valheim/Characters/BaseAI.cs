// Stand-in for the game's BaseAI: a creature's AI base.
using UnityEngine;
public class BaseAI : MonoBehaviour
{
}
