// Stand-in for the game's Demister: clears mist around itself, tracking where it last updated.
using UnityEngine;

public class Demister : MonoBehaviour
{
    private Vector3 m_lastUpdatePosition;

    private void Awake()
    {
        m_lastUpdatePosition = transform.position;
    }

    private void Update()
    {
        m_lastUpdatePosition = transform.position;
    }
}
