// Stand-in for the game's MeleeWeaponTrail: a weapon's swing trail with its material, switched on while swinging.
using UnityEngine;

public class MeleeWeaponTrail : MonoBehaviour
{
    private Material _material;

    public bool Emit { get; set; }
}
