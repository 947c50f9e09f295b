// Stand-in for the game's Demister: clears mist around itself.
using UnityEngine;
public class Demister : MonoBehaviour
{
}
