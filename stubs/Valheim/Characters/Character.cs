// Stand-in for the game's Character: health, stamina, damage, stagger and death of a creature or player.
using UnityEngine;
public class Character : MonoBehaviour, IDestructible
{
}
