// Stand-in for the game's WeakSpot: a collider on a creature with its own resistances.
using UnityEngine;

public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;

    public Collider m_collider;

    private void Awake()
    {
        if (!m_collider) m_collider = GetComponent<Collider>();
    }
}
