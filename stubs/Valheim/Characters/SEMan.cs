// Stand-in for the game's SEMan: the status effects on one character.
using UnityEngine;
public class SEMan
{
}
