// Stand-in for the game's CamShaker: a camera shake of a strength within a range, after a delay.
using UnityEngine;

public class CamShaker : MonoBehaviour
{
    public float m_strength = 1f;
    public float m_range = 50f;
    public float m_delay;
}
