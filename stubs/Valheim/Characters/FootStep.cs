// Stand-in for the game's FootStep: footstep effects by ground material.
using UnityEngine;
public class FootStep : MonoBehaviour
{
}
