// Stand-in for the game's Vagon: the cart; every awake cart is listed (nothing pulls one here).
using System.Collections.Generic;
using UnityEngine;

public class Vagon : MonoBehaviour
{
    private static readonly List<Vagon> m_instances = new List<Vagon>();

    private Character m_attachedTo;

    private void Awake()
    {
        m_instances.Add(this);
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public bool IsAttached(Character character) => character && m_attachedTo == character;

}
