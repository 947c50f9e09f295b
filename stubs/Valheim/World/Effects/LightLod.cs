// Stand-in for the game's LightLod: fades a light with camera distance (no camera distance here: the light stays).
using UnityEngine;

public class LightLod : MonoBehaviour
{
}
