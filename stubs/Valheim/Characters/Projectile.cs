// Stand-in for the game's Projectile: flies with gravity, hits the first collider on its path (damage, status effect, area blast, spawn on hit) and times out.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    private string m_statusEffect = "";
    public bool m_canHitWater;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_rayRadius;
    public float m_hitNoise = 50f;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public float m_stayTTL = 1f;
    public bool m_attachToClosestBone;
    public bool m_attachToRigidBody;
    public float m_rotateVisual;
    private GameObject m_hideOnHit;
    public GameObject m_visual;
    public bool m_canChangeVisuals;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public bool m_spawnOnTtl;
    public ItemDrop m_spawnItem;
    public bool m_respawnItemOnHit;
    private EffectList m_hitEffects = new EffectList();
    private EffectList m_hitWaterEffects = new EffectList();

    /// <summary>Told of each hit: the collider (null for water), the point, and whether it was water.</summary>
    public Action<Collider, Vector3, bool> m_onHit;

    private static readonly RaycastHit[] s_hits = new RaycastHit[64];
    private static readonly Collider[] s_colliders = new Collider[128];

    private ZNetView m_nview;
    private Character m_owner;
    private Vector3 m_vel = Vector3.zero;
    private float m_time;
    private bool m_didHit;
    private int m_statusEffectHash;
    private Skills.SkillType m_skill;
    private float m_raiseSkillAmount = 1f;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private HitData m_originalHitData;
    private GameObject m_attachParent;
    private Vector3 m_attachParentOffset;
    private Quaternion m_attachParentOffsetRot;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Sets the projectile going: owner, velocity, and the hit it deals (its damages replace the projectile's own).</summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        m_ammo = ammo;
        if (hitNoise >= 0f) m_hitNoise = hitNoise;
        if (hitData != null)
        {
            m_originalHitData = hitData;
            m_damage = hitData.m_damage;
            m_blockable = hitData.m_blockable;
            m_dodgeable = hitData.m_dodgeable;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
            if (m_statusEffectHash != hitData.m_statusEffectHash) m_statusEffectHash = hitData.m_statusEffectHash;
            m_skill = hitData.m_skill;
            m_raiseSkillAmount = hitData.m_skillRaiseAmount;
        }
        if (m_statusEffectHash == 0 && !string.IsNullOrEmpty(m_statusEffect)) m_statusEffectHash = m_statusEffect.GetStableHashCode();
        if (item != null && m_respawnItemOnHit) m_spawnItem = item.m_dropPrefab ? item.m_dropPrefab.GetComponent<ItemDrop>() : m_spawnItem;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    public Vector3 GetVelocity() => m_vel;

    private void FixedUpdate()
    {
        // This runs on every peer, unlike the game's Projectile, whose FixedUpdate returns early
        // unless its ZNetView is owned here.
        float dt = Time.fixedDeltaTime;
        if (m_attachParent)
        {
            transform.position = m_attachParent.transform.TransformPoint(m_attachParentOffset);
            transform.rotation = m_attachParent.transform.rotation * m_attachParentOffsetRot;
        }
        m_time += dt;
        if (!m_didHit)
        {
            Vector3 from = transform.position;
            m_vel += Vector3.down * m_gravity * dt;
            Vector3 step = m_vel * dt;
            Vector3 to = from + step;
            // m_canHitWater is never read, so the flight never ends at the water surface, unlike
            // the game's Projectile, which can hit water and play its water effects.
            if (step.sqrMagnitude > 0f && FindHit(from, step, out RaycastHit hit))
            {
                transform.position = hit.point;
                OnHit(hit.collider, hit.point, false, hit.normal);
            }
            else
            {
                transform.position = to;
                if (m_vel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_vel);
            }
        }
        float ttl = m_didHit ? m_stayTTL : m_ttl;
        if (m_time > ttl && (!m_didHit || m_time > ttl))
        {
            if (!m_didHit && m_spawnOnTtl) SpawnOnHit(null, null);
            DestroyNow();
        }
    }

    // The nearest collider on the path that is not the owner's.
    private bool FindHit(Vector3 from, Vector3 step, out RaycastHit best)
    {
        best = default;
        float dist = step.magnitude;
        int n = m_rayRadius > 0f
            ? Physics.SphereCastNonAlloc(from, m_rayRadius, step / dist, s_hits, dist)
            : Physics.RaycastNonAlloc(from, step / dist, s_hits, dist);
        bool found = false;
        for (int i = 0; i < n; i++)
        {
            RaycastHit h = s_hits[i];
            if (!h.collider || h.collider.isTrigger) continue;
            if (m_owner && (h.collider.gameObject == m_owner.gameObject || h.collider.transform.IsChildOf(m_owner.transform))) continue;
            if (h.collider.transform.IsChildOf(transform)) continue;
            if (!found || h.distance < best.distance)
            {
                best = h;
                found = true;
            }
        }
        return found;
    }

    /// <summary>The object a collider belongs to: the nearest parent with a ZNetView or something that takes damage.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        if (!collider) return null;
        for (Transform t = collider.transform; t; t = t.parent)
        {
            if (t.GetComponent<ZNetView>() || t.GetComponent<IDestructible>() != null) return t.gameObject;
        }
        return collider.gameObject;
    }

    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        GameObject go = collider ? FindHitObject(collider) : null;
        m_didHit = true;
        m_time = 0f;
        if (water) m_hitWaterEffects?.Create(hitPoint, Quaternion.identity);
        else m_hitEffects?.Create(hitPoint, Quaternion.identity);
        bool hitCharacter = false;
        IDestructible destructible = go ? go.GetComponent<IDestructible>() : null;
        if (destructible != null)
        {
            Character ch = destructible as Character;
            bool allowed = !ch || !m_owner || ch != m_owner && (BaseAI.IsEnemy(m_owner, ch) || ch.IsPlayer() && m_owner.IsPlayer() && ch.IsPVPEnabled());
            if (allowed)
            {
                HitData hit = new HitData();
                hit.m_hitCollider = collider;
                hit.m_damage = m_damage;
                hit.m_pushForce = m_attackForce;
                hit.m_backstabBonus = m_backstabBonus;
                hit.m_ranged = true;
                hit.m_point = hitPoint;
                hit.m_dir = transform.forward;
                hit.m_statusEffectHash = m_statusEffectHash;
                hit.m_skill = m_skill;
                hit.m_skillRaiseAmount = m_raiseSkillAmount;
                hit.m_dodgeable = m_dodgeable;
                hit.m_blockable = m_blockable;
                if (m_originalHitData != null)
                {
                    hit.m_toolTier = m_originalHitData.m_toolTier;
                    hit.m_itemLevel = m_originalHitData.m_itemLevel;
                    hit.m_itemWorldLevel = m_originalHitData.m_itemWorldLevel;
                    hit.m_skillLevel = m_originalHitData.m_skillLevel;
                    hit.m_hitType = m_originalHitData.m_hitType;
                    hit.m_staggerMultiplier = m_originalHitData.m_staggerMultiplier;
                }
                hit.SetAttacker(m_owner);
                destructible.Damage(hit);
                hitCharacter = ch;
                if (m_owner && hitCharacter) m_owner.RaiseSkill(m_skill, m_raiseSkillAmount);
            }
        }
        if (m_aoe > 0f) DoAOE(hitPoint, ref hitCharacter);
        SpawnOnHit(go, collider);
        m_onHit?.Invoke(collider, hitPoint, water);
        if (m_spawnItem && m_respawnItemOnHit) SpawnItem(hitPoint);
        bool stay = go && go.GetComponent<Character>() ? m_stayAfterHitDynamic : m_stayAfterHitStatic;
        if (!stay)
        {
            DestroyNow();
            return;
        }
        // The projectile is attached to the character's root whatever m_attachToClosestBone and
        // m_attachToRigidBody say, unlike the game's Projectile, which can stick to the nearest
        // bone.
        if (go && go.GetComponent<Character>())
        {
            m_attachParent = go;
            m_attachParentOffset = go.transform.InverseTransformPoint(transform.position);
            m_attachParentOffsetRot = Quaternion.Inverse(go.transform.rotation) * transform.rotation;
        }
        if (m_hideOnHit) m_hideOnHit.SetActive(false);
    }

    /// <summary>Deals the projectile's hit to everything else within m_aoe of the point.</summary>
    private void DoAOE(Vector3 hitPoint, ref bool hitCharacter)
    {
        var seen = new HashSet<GameObject>();
        int n = Physics.OverlapSphereNonAlloc(hitPoint, m_aoe, s_colliders);
        for (int i = 0; i < n; i++)
        {
            Collider c = s_colliders[i];
            GameObject go = FindHitObject(c);
            if (!go || !seen.Add(go)) continue;
            IDestructible d = go.GetComponent<IDestructible>();
            if (d == null) continue;
            Character ch = d as Character;
            if (ch && m_owner && (ch == m_owner || !BaseAI.IsEnemy(m_owner, ch))) continue;
            HitData hit = new HitData();
            hit.m_hitCollider = c;
            hit.m_damage = m_damage;
            hit.m_pushForce = m_attackForce;
            hit.m_ranged = true;
            hit.m_point = c.ClosestPoint(hitPoint);
            hit.m_dir = (hit.m_point - hitPoint).normalized;
            hit.m_statusEffectHash = m_statusEffectHash;
            hit.m_dodgeable = m_dodgeable;
            hit.m_blockable = m_blockable;
            hit.SetAttacker(m_owner);
            d.Damage(hit);
            if (ch) hitCharacter = true;
        }
    }

    private void SpawnOnHit(GameObject go, Collider collider)
    {
        GameObject prefab = m_spawnOnHit;
        if (m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0)
            prefab = m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)];
        if (!prefab) return;
        if (m_spawnOnHitChance < 1f && UnityEngine.Random.value > m_spawnOnHitChance) return;
        GameObject spawned = Instantiate(prefab, transform.position, transform.rotation);
        IProjectile p = spawned.GetComponent<IProjectile>();
        if (p != null && m_originalHitData != null) p.Setup(m_owner, m_vel, m_hitNoise, m_originalHitData.Clone(), m_weapon, m_ammo);
    }

    private void SpawnItem(Vector3 point)
    {
        ItemDrop.ItemData item = m_ammo ?? m_weapon;
        if (item == null) return;
        ItemDrop.DropItem(item, 1, point + Vector3.up * 0.2f, transform.rotation);
    }

    private void DestroyNow()
    {
        if (m_nview && m_nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
