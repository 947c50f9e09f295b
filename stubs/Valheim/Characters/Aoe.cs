// Stand-in for the game's Aoe: an area that hits what is inside it once, and may chain into a copy at a hit target.
using System.Collections.Generic;
using UnityEngine;

public class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public bool m_useAttackSettings = true;
    public bool m_hitFriendly = true;
    private bool m_hitOwner;
    public short m_hitVariant;
    public float m_attackForce;
    public GameObject m_chainObj;
    public float m_chainStartChance;
    public float m_chainChancePerTarget;
    public int m_chainMinTargets;
    public int m_chainMaxTargets;
    private EffectList m_hitEffects = new EffectList();

    private static readonly Collider[] s_colliders = new Collider[128];

    private Character m_owner;
    private HitData m_hitData;
    private ItemDrop.ItemData m_item;
    private ItemDrop.ItemData m_ammo;
    private bool m_done;
    private float m_time;
    private readonly HashSet<GameObject> m_hitList = new HashSet<GameObject>();
    // Everything a chain of Aoes has hit, shared along the chain so it never jumps back.
    private HashSet<GameObject> m_chainVisited = new HashSet<GameObject>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        m_item = item;
        m_ammo = ammo;
    }

    private void FixedUpdate()
    {
        m_time += Time.fixedDeltaTime;
        if (!m_done)
        {
            m_done = true;
            // The hit check runs once, on the first physics step. The game's Aoe can also check
            // again at a set hit interval while it lasts, and this stub has no such interval.
            CheckHits();
        }
        if (m_ttl > 0f && m_time > m_ttl) Destroy(gameObject);
    }

    /// <summary>Hits everything within the radius once; the first characters hit may start a chain.</summary>
    private void CheckHits()
    {
        var chainTargets = new List<Character>();
        int n = Physics.OverlapSphereNonAlloc(transform.position, m_radius, s_colliders);
        for (int ci = 0; ci < n; ci++)
        {
            Collider c = s_colliders[ci];
            GameObject go = Projectile.FindHitObject(c);
            if (!go || !m_hitList.Add(go)) continue;
            IDestructible d = go.GetComponent<IDestructible>();
            if (d == null) continue;
            Character ch = d as Character;
            if (ch && m_owner)
            {
                if (ch == m_owner && !m_hitOwner) continue;
                if (!m_hitFriendly && !BaseAI.IsEnemy(m_owner, ch)) continue;
            }
            HitData hit = new HitData();
            hit.m_damage = m_damage;
            if (m_useAttackSettings && m_hitData != null) hit.m_damage.Add(m_hitData.m_damage);
            hit.m_pushForce = m_attackForce;
            hit.m_point = c.ClosestPoint(transform.position);
            hit.m_dir = (hit.m_point - transform.position).normalized;
            hit.m_hitCollider = c;
            hit.m_variant = m_hitVariant;
            hit.SetAttacker(m_owner);
            d.Damage(hit);
            m_hitEffects?.Create(hit.m_point, Quaternion.identity);
            if (ch && m_chainVisited.Add(go)) chainTargets.Add(ch);
        }
        if (m_chainObj && chainTargets.Count > 0 && Random.value < m_chainStartChance)
        {
            int chains = Mathf.Clamp(chainTargets.Count, m_chainMinTargets, Mathf.Max(m_chainMinTargets, m_chainMaxTargets));
            for (int i = 0; i < chains && i < chainTargets.Count; i++)
            {
                if (i > 0 && Random.value > m_chainChancePerTarget) break;
                GameObject next = Instantiate(m_chainObj, chainTargets[i].GetCenterPoint(), Quaternion.identity);
                Aoe aoe = next.GetComponent<Aoe>();
                if (aoe) aoe.m_chainVisited = m_chainVisited;
                IProjectile p = next.GetComponent<IProjectile>();
                p?.Setup(m_owner, Vector3.zero, -1f, m_hitData, m_item, m_ammo);
            }
        }
    }
}
