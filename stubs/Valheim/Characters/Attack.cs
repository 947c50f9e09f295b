// Stand-in for the game's Attack: an item's attack, started by Humanoid.StartAttack and run through its trigger.
using UnityEngine;
public class Attack
{
}
