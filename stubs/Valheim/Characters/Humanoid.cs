// Stand-in for the game's Humanoid: a character with inventory, equipment and attacks.
using UnityEngine;
public class Humanoid : Character
{
}
