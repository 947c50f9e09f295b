// Stand-in for the game's Player: the local player, skills, custom data, messages.
using UnityEngine;
public class Player : Humanoid
{
}
