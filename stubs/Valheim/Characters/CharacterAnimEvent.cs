// Stand-in for the game's CharacterAnimEvent: animation events of a character.
using UnityEngine;
public class CharacterAnimEvent : MonoBehaviour
{
}
