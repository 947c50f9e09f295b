// Stand-in for the game's CharacterAnimEvent: the character's animation events (here the attack trigger is run by the attack's own timer).
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
}
