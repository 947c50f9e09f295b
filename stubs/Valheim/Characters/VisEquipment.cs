// Stand-in for the game's VisEquipment: which item models a character shows in hands, back and body slots.
using UnityEngine;
public class VisEquipment : MonoBehaviour
{
}
