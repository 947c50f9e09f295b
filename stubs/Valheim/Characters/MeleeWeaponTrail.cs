// Stand-in for the game's MeleeWeaponTrail: a weapon's swing trail.
using UnityEngine;
public class MeleeWeaponTrail : MonoBehaviour
{
}
