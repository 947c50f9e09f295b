// Stand-in for the game's PlayerClothWindShelter: shelters a worn cloth from the wind (marks it).
using UnityEngine;

public class PlayerClothWindShelter : MonoBehaviour
{
}
