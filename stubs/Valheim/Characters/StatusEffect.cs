// Stand-in for the game's StatusEffect: a timed effect on a character with virtual hooks.
using UnityEngine;
public class StatusEffect : ScriptableObject
{
}
