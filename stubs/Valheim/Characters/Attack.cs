// Stand-in for the game's Attack: an item's attack, started by Humanoid.StartAttack, then (a moment later, as the animation would) run through its trigger: melee, area, projectile or none.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile,
    }

    // A character, item or other object met by a melee or area attack.
    private class HitPoint
    {
        public GameObject go;
        public Vector3 avgPoint = Vector3.zero;
        public int count;
        public Vector3 firstPoint;
        public Collider collider;
        public Vector3 closestPoint;
        public float closestDistance = 999999f;
    }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public bool m_consumeItem;
    public bool m_hitTerrain = true;
    public bool m_hitFriendly;
    public bool m_pickaxeSpecial;
    public bool m_snowShovel;
    public bool m_cantUseInDungeon;
    public bool m_toggleFlying;
    public bool m_attackKillsSelf;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackAdrenaline;
    public float m_attackHealthReturnHit;
    public float m_attackEitrAdd;
    public float m_selfDamage;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_damageMultiplier = 1f;
    public float m_lastChainDamageMultiplier = 2f;
    public float m_raiseSkillAmount = 1f;
    /// <summary>What kinds of thing hit raise the weapon's skill.</summary>
    public DestructibleType m_skillHitType = DestructibleType.Character;
    public Skills.SkillType m_specialHitSkill;
    public DestructibleType m_specialHitType;
    public string m_attackOriginJoint = "";
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public float m_attackOffset;
    public GameObject m_spawnOnTrigger;
    public bool m_requiresReload;
    public bool m_attach;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_maxYAngle;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;
    public float m_attackHitNoise;
    public float m_attackStartNoise;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public float m_drawStaminaDrain;
    public AnimationCurve m_drawVelocityCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    public GameObject m_attackProjectile;
    public float m_projectileVelMin = 2f;
    public float m_projectileVel = 10f;
    public float m_projectileAccuracyMin = 20f;
    public float m_projectileAccuracy = 10f;
    public bool m_destroyPreviousProjectile;
    public float m_recoilPushback;

    // Seconds from the start to the trigger (the animation's hit frame), and to the attack's end.
    private const float m_attackStartTime = 0.3f;
    private const float m_attackLength = 0.8f;

    // Set by Start for the attack that runs.
    private Humanoid m_character;
    private Rigidbody m_body;
    private ZSyncAnimation m_zanim;
    private CharacterAnimEvent m_animEvent;
    private VisEquipment m_visEquipment;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammoItem;
    private float m_attackDrawPercentage;
    private int m_currentAttackCainLevel;
    private float m_time;
    private bool m_triggered;
    private bool m_abortAttack;
    private bool m_wasInAttack;

    private static readonly List<HitPoint> s_hitPoints = new List<HitPoint>();
    private static readonly Collider[] s_colliders = new Collider[128];

    public Attack Clone() => (Attack)MemberwiseClone();

    public ItemDrop.ItemData GetWeapon() => m_weapon;

    /// <summary>
    /// Starts the attack for the character: chains off the previous attack, pays the stamina (eitr, health),
    /// takes ammo; false when it cannot be paid for.
    /// </summary>
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent,
        VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack,
        float attackDrawPercentage)
    {
        if (m_attackAnimation == "") return false;
        m_character = character;
        m_body = body;
        m_zanim = zanim;
        m_animEvent = animEvent;
        m_visEquipment = visEquipment;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        if (m_attackChainLevels > 1 && previousAttack != null && previousAttack.m_attackAnimation == m_attackAnimation
            && timeSinceLastAttack < 1f)
        {
            m_currentAttackCainLevel = (previousAttack.m_currentAttackCainLevel + 1) % m_attackChainLevels;
        }
        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina + 0.1f))
        {
            if (character.IsPlayer()) Hud.instance?.StaminaBarEmptyFlash();
            return false;
        }
        float eitr = GetAttackEitr();
        if (eitr > 0f && !character.HaveEitr(eitr + 0.1f))
        {
            if (character.IsPlayer()) Hud.instance?.EitrBarEmptyFlash();
            return false;
        }
        float health = GetAttackHealth();
        if (health > 0f && character.GetHealth() <= health) return false;
        if (m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile)
        {
            if (!weapon.m_shared.m_ammoType.Equals("") && !EquipAmmoItem(character, weapon)) return false;
            if (!weapon.m_shared.m_ammoType.Equals("") && !HaveAmmo(character, weapon)) return false;
        }
        character.UseStamina(stamina);
        character.UseEitr(eitr);
        if (health > 0f) character.SetHealth(character.GetHealth() - health);
        weapon.m_shared.m_startEffect?.Create(character.transform.position, character.transform.rotation, character.transform);
        m_startEffect?.Create(character.transform.position, character.transform.rotation, character.transform);
        if (m_zanim)
        {
            m_zanim.SetInt("attack_chain", m_currentAttackCainLevel);
            m_zanim.SetTrigger(m_attackAnimation);
        }
        m_time = 0f;
        m_triggered = false;
        m_abortAttack = false;
        m_wasInAttack = true;
        return true;
    }

    /// <summary>The stamina the attack costs: its own, lowered by skill, then changed by equipment and status effects.</summary>
    public float GetAttackStamina()
    {
        if (m_attackStamina <= 0f) return 0f;
        float cost = m_attackStamina;
        float skill = m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);
        cost -= cost * 0.33f * skill;
        float baseCost = cost;
        cost += baseCost * m_character.GetEquipmentAttackStaminaModifier();
        m_character.GetSEMan().ModifyAttackStaminaUsage(baseCost, ref cost);
        return cost;
    }

    private float GetAttackEitr()
    {
        if (m_attackEitr <= 0f) return 0f;
        float skill = m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);
        return m_attackEitr - m_attackEitr * 0.33f * skill;
    }

    private float GetAttackHealth()
    {
        if (m_attackHealth <= 0f && m_attackHealthPercentage <= 0f) return 0f;
        return m_attackHealth + m_character.GetHealth() * m_attackHealthPercentage / 100f;
    }

    /// <summary>Advances the attack: the trigger fires at m_attackStartTime, the attack ends at m_attackLength.</summary>
    public void Update(float dt)
    {
        if (m_abortAttack) return;
        m_time += dt;
        if (!m_triggered && m_time >= m_attackStartTime)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
    }

    public bool IsDone() => m_abortAttack || m_triggered && m_time >= Mathf.Max(m_attackLength, m_attackStartTime);

    internal bool CanStartChainAttack() => m_triggered && m_attackChainLevels > 1 && m_time < m_attackLength;

    public void Stop()
    {
        m_wasInAttack = false;
    }

    public void Abort()
    {
        m_abortAttack = true;
    }

    /// <summary>The animation's hit frame: what the attack type does, then the item may be used up.</summary>
    public void OnAttackTrigger()
    {
        if (m_character == null || m_weapon == null) return;
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical:
                DoMeleeAttack();
                break;
            case AttackType.Area:
                DoAreaAttack();
                break;
            case AttackType.Projectile:
                ProjectileAttackTriggered();
                break;
            case AttackType.None:
                DoNonAttack();
                break;
            case AttackType.TriggerProjectile:
                ProjectileAttackTriggered();
                break;
        }
        if (m_consumeItem) ConsumeItem();
    }

    private void ConsumeItem()
    {
        if (m_weapon.m_shared.m_maxStackSize > 1 && m_weapon.m_stack > 1)
        {
            m_weapon.m_stack--;
            return;
        }
        m_character.UnequipItem(m_weapon, false);
        m_character.GetInventory().RemoveItem(m_weapon);
    }

    // ---- ammo ----

    /// <summary>The ammo the weapon shoots: the equipped ammo if it fits, else the first stack of its type.</summary>
    private static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return null;
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo != null && (!character.GetInventory().ContainsItem(ammo) || ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType))
            ammo = null;
        if (ammo == null) ammo = character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
        return ammo;
    }

    private static bool EquipAmmoItem(Humanoid character, ItemDrop.ItemData weapon)
    {
        ItemDrop.ItemData ammo = FindAmmo(character, weapon);
        if (ammo == null) return false;
        if (ammo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && !character.IsItemEquiped(ammo))
            return character.EquipItem(ammo, true);
        return true;
    }

    private static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        return FindAmmo(character, weapon) != null;
    }

    /// <summary>Takes one of the ammo out of the inventory; false when there is none.</summary>
    private bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        m_ammoItem = null;
        ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        ItemDrop.ItemData ammo = FindAmmo(m_character, m_weapon);
        if (ammo == null) return false;
        m_character.GetInventory().RemoveItem(ammo, 1);
        m_ammoItem = ammo;
        ammoItem = ammo;
        return true;
    }

    // ---- projectile ----

    /// <summary>Fires the projectile(s): the weapon's, else the ammo's, with speed from the draw.</summary>
    public void ProjectileAttackTriggered()
    {
        if (!UseAmmo(out ItemDrop.ItemData ammoItem))
        {
            if (m_character is Player p) p.Message(MessageHud.MessageType.Center, "$msg_outof " + m_weapon.m_shared.m_ammoType);
            return;
        }
        Transform origin = GetAttackOrigin();
        m_weapon.m_shared.m_triggerEffect?.Create(origin.position, m_character.transform.rotation, origin);
        m_triggerEffect?.Create(origin.position, m_character.transform.rotation, origin);
        FireProjectileBurst(ammoItem);
    }

    private void FireProjectileBurst(ItemDrop.ItemData ammoItem)
    {
        GameObject prefab = m_attackProjectile;
        if (!prefab && ammoItem != null) prefab = ammoItem.m_shared.m_attack.m_attackProjectile;
        if (!prefab) return;
        GetProjectileSpawnPoint(out Vector3 pos, out Vector3 dir);
        float draw = m_bowDraw ? m_attackDrawPercentage : 1f;
        float curve = m_drawVelocityCurve != null ? m_drawVelocityCurve.Evaluate(draw) : draw;
        float speed = Mathf.Lerp(m_projectileVelMin, m_projectileVel, curve);
        float accuracy = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, curve);
        if (m_destroyPreviousProjectile && m_weapon.m_lastProjectile)
        {
            if (ZNetScene.instance) ZNetScene.instance.Destroy(m_weapon.m_lastProjectile);
            else UnityEngine.Object.Destroy(m_weapon.m_lastProjectile);
            m_weapon.m_lastProjectile = null;
        }
        {
            // Only one projectile is fired per trigger here. The game's Attack can fire several
            // projectiles per shot, and in bursts, which this stub has no settings for.
            Vector3 axis = Vector3.Cross(dir, Vector3.up);
            Quaternion spread = Quaternion.AngleAxis(UnityEngine.Random.Range(-accuracy, accuracy), Vector3.up)
                * Quaternion.AngleAxis(UnityEngine.Random.Range(-accuracy, accuracy), axis);
            Vector3 shotDir = spread * dir;
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(shotDir));
            HitData hitData = new HitData();
            hitData.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
            hitData.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
            hitData.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
            hitData.m_staggerMultiplier = m_staggerMultiplier;
            hitData.m_damage.Add(m_weapon.GetDamage());
            if (ammoItem != null) hitData.m_damage.Add(ammoItem.GetDamage());
            hitData.m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect ? m_weapon.m_shared.m_attackStatusEffect.NameHash() : 0;
            hitData.m_blockable = m_weapon.m_shared.m_blockable;
            hitData.m_dodgeable = m_weapon.m_shared.m_dodgeable;
            hitData.m_skill = m_weapon.m_shared.m_skillType;
            hitData.m_skillRaiseAmount = m_raiseSkillAmount;
            hitData.m_skillLevel = m_character.GetSkillLevel(m_weapon.m_shared.m_skillType);
            hitData.m_itemLevel = (short)m_weapon.m_quality;
            hitData.m_itemWorldLevel = (byte)m_weapon.m_worldLevel;
            hitData.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            hitData.m_ranged = true;
            hitData.SetAttacker(m_character);
            ModifyDamage(hitData, m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType));
            m_character.GetSEMan().ModifyAttack(m_weapon.m_shared.m_skillType, ref hitData);
            IProjectile projectile = go.GetComponent<IProjectile>();
            projectile?.Setup(m_character, shotDir * speed, m_attackHitNoise, hitData, m_weapon, ammoItem);
            m_weapon.m_lastProjectile = go;
        }
    }

    /// <summary>Where the projectile leaves from: the attack origin raised by the attack height, ahead by its range
    /// and aside by its offset (the character's own axes); the aim is the look direction from there.</summary>
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform origin = GetAttackOrigin();
        Transform t = m_character.transform;
        spawnPoint = origin.position + t.up * m_attackHeight + t.forward * m_attackRange + t.right * m_attackOffset;
        aimDir = m_character is Player player ? player.GetAimDir(spawnPoint) : m_character.GetLookDir();
        if (aimDir.sqrMagnitude < 1e-6f) aimDir = t.forward;
        aimDir.Normalize();
    }

    // ---- melee and area ----

    /// <summary>The joint the attack comes from (its origin joint, else the character).</summary>
    private Transform GetAttackOrigin()
    {
        if (!string.IsNullOrEmpty(m_attackOriginJoint))
        {
            Transform joint = FindChild(m_character.transform, m_attackOriginJoint);
            if (joint) return joint;
        }
        return m_character.transform;
    }

    private static Transform FindChild(Transform t, string name)
    {
        if (t.name == name) return t;
        foreach (Transform child in t)
        {
            Transform found = FindChild(child, name);
            if (found) return found;
        }
        return null;
    }

    /// <summary>Multiplies the hit's damage by the attack's own multiplier, the chain bonus and the rolled skill factor.</summary>
    private void ModifyDamage(HitData hitData, float damageFactor = 1f)
    {
        if (m_damageMultiplier != 1f) hitData.m_damage.Modify(m_damageMultiplier);
        if (damageFactor != 1f) hitData.m_damage.Modify(damageFactor);
        if (m_attackChainLevels > 1 && m_currentAttackCainLevel == m_attackChainLevels - 1 && m_lastChainDamageMultiplier > 1f)
        {
            hitData.m_damage.Modify(m_lastChainDamageMultiplier);
            hitData.m_pushForce *= 1.2f;
        }
    }

    /// <summary>Swings in front of the character: every hittable collider within range and the swing's angle is hit once.</summary>
    private void DoMeleeAttack()
    {
        Transform origin = GetAttackOrigin();
        Vector3 center = origin.position + Vector3.up * m_attackHeight + m_character.transform.right * m_attackOffset;
        Vector3 forward = m_character.transform.forward;
        m_weapon.m_shared.m_triggerEffect?.Create(center, m_character.transform.rotation, origin);
        m_triggerEffect?.Create(center, m_character.transform.rotation, origin);
        float radius = m_attackRange + Mathf.Max(0.2f, m_attackRayWidth);
        s_hitPoints.Clear();
        // Targets are gathered with a single overlap sphere and then kept only if they lie within
        // the swing angle. The game's Attack instead sweeps sphere casts across the attack angle.
        int n = Physics.OverlapSphereNonAlloc(center, radius, s_colliders);
        for (int i = 0; i < n; i++)
        {
            Collider c = s_colliders[i];
            if (!c || c.gameObject == m_character.gameObject || c.transform.IsChildOf(m_character.transform)) continue;
            Vector3 point = c.ClosestPoint(center);
            Vector3 to = point - center;
            to.y = 0f;
            if (to.sqrMagnitude > 0.0001f && Vector3.Angle(forward, to) > m_attackAngle * 0.5f + 10f) continue;
            GameObject go = Projectile.FindHitObject(c);
            if (!go || go == m_character.gameObject) continue;
            AddHitPoint(s_hitPoints, go, c, point, to.magnitude, false);
        }
        ApplyHits(center);
    }

    /// <summary>Hits everything around the area centre (range ahead of the character) within the ray width.</summary>
    private void DoAreaAttack()
    {
        Transform origin = GetAttackOrigin();
        Vector3 center = origin.position + Vector3.up * m_attackHeight + m_character.transform.forward * m_attackRange
            + m_character.transform.right * m_attackOffset;
        m_weapon.m_shared.m_triggerEffect?.Create(center, m_character.transform.rotation, origin);
        m_triggerEffect?.Create(center, m_character.transform.rotation, origin);
        s_hitPoints.Clear();
        int n = Physics.OverlapSphereNonAlloc(center, m_attackRayWidth, s_colliders);
        for (int i = 0; i < n; i++)
        {
            Collider c = s_colliders[i];
            if (!c || c.gameObject == m_character.gameObject || c.transform.IsChildOf(m_character.transform)) continue;
            GameObject go = Projectile.FindHitObject(c);
            if (!go || go == m_character.gameObject) continue;
            Vector3 point = c.ClosestPoint(center);
            AddHitPoint(s_hitPoints, go, c, point, Vector3.Distance(point, center), true);
        }
        ApplyHits(center);
    }

    /// <summary>Collects one hit point per object met; a collider closer than the last one replaces it.</summary>
    private void AddHitPoint(List<HitPoint> list, GameObject go, Collider collider, Vector3 point, float distance, bool multiCollider)
    {
        HitPoint hp = null;
        foreach (HitPoint h in list)
        {
            if (h.go == go)
            {
                hp = h;
                break;
            }
        }
        if (hp == null)
        {
            hp = new HitPoint { go = go, collider = collider, firstPoint = point };
            list.Add(hp);
        }
        hp.avgPoint += point;
        hp.count++;
        if (distance < hp.closestDistance)
        {
            hp.closestPoint = point;
            hp.closestDistance = distance;
            hp.collider = collider;
        }
    }

    /// <summary>Deals the weapon's hit to each object met; raises skill, drains durability, spawns on hit.</summary>
    private void ApplyHits(Vector3 center)
    {
        int hits = 0;
        bool raise = false;
        Vector3 sum = Vector3.zero;
        float skillFactor = m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType);
        foreach (HitPoint hp in s_hitPoints)
        {
            if (!hp.go) continue;
            IDestructible target = hp.go.GetComponent<IDestructible>();
            if (target == null) continue;
            Character ch = hp.go.GetComponent<Character>();
            if (ch && !m_hitFriendly && ch != m_character && !BaseAI.IsEnemy(m_character, ch) && !(ch.IsPlayer() && m_character.IsPlayer() && ch.IsPVPEnabled()))
                continue;
            Vector3 point = hp.count > 0 ? hp.avgPoint / hp.count : hp.firstPoint;
            Vector3 dir = point - center;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = m_character.transform.forward;
            HitData hit = new HitData();
            hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
            hit.m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect
                && (m_weapon.m_shared.m_attackStatusEffectChance >= 1f || UnityEngine.Random.value < m_weapon.m_shared.m_attackStatusEffectChance)
                ? m_weapon.m_shared.m_attackStatusEffect.NameHash() : 0;
            hit.m_skillLevel = m_character.GetSkillLevel(m_weapon.m_shared.m_skillType);
            hit.m_itemLevel = (short)m_weapon.m_quality;
            hit.m_itemWorldLevel = (byte)m_weapon.m_worldLevel;
            hit.m_pushForce = m_weapon.m_shared.m_attackForce * skillFactor * m_forceMultiplier;
            hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
            hit.m_staggerMultiplier = m_staggerMultiplier;
            hit.m_dodgeable = m_weapon.m_shared.m_dodgeable;
            hit.m_blockable = m_weapon.m_shared.m_blockable;
            hit.m_skill = m_weapon.m_shared.m_skillType;
            hit.m_skillRaiseAmount = m_raiseSkillAmount;
            hit.m_damage.Add(m_weapon.GetDamage());
            hit.m_point = point;
            hit.m_dir = dir.normalized;
            hit.m_hitCollider = hp.collider;
            hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            hit.m_healthReturn = m_attackHealthReturnHit;
            hit.m_eitrAdd = m_attackEitrAdd;
            hit.m_variant = m_weapon.m_shared.m_hitVariant;
            hit.SetAttacker(m_character);
            ModifyDamage(hit, skillFactor);
            if (s_hitPoints.Count > 1) hit.m_damage.Modify(1f / Mathf.Sqrt(s_hitPoints.Count));
            m_character.GetSEMan().ModifyAttack(m_weapon.m_shared.m_skillType, ref hit);
            target.Damage(hit);
            if ((m_skillHitType & target.GetDestructibleType()) != 0) raise = true;
            SpawnOnHit(hp.go);
            hits++;
            sum += point;
        }
        if (hits == 0) return;
        Vector3 avg = sum / hits;
        m_weapon.m_shared.m_hitEffect?.Create(avg, Quaternion.identity);
        m_hitEffect?.Create(avg, Quaternion.identity);
        if (m_weapon.m_shared.m_useDurability && m_character.IsPlayer())
            m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
        m_character.AddNoise(m_attackHitNoise);
        if (raise) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
        if (m_attackHealthReturnHit > 0f) m_character.Heal(m_attackHealthReturnHit * hits);
        if (m_attackEitrAdd > 0f) m_character.AddEitr(m_attackEitrAdd * hits);
    }

    /// <summary>Spawns the attack's (or the weapon's) on-hit object at the object hit, by chance.</summary>
    private void SpawnOnHit(GameObject target)
    {
        GameObject prefab = m_spawnOnHit ? m_spawnOnHit : m_weapon.m_shared.m_spawnOnHit;
        if (!prefab || !target) return;
        if (m_spawnOnHitChance > 0f && m_spawnOnHitChance < 1f && UnityEngine.Random.value > m_spawnOnHitChance) return;
        GameObject go = UnityEngine.Object.Instantiate(prefab, target.transform.position, Quaternion.identity);
        IProjectile p = go.GetComponent<IProjectile>();
        if (p != null)
        {
            HitData hit = new HitData();
            hit.SetAttacker(m_character);
            p.Setup(m_character, Vector3.zero, m_attackHitNoise, hit, m_weapon, m_ammoItem);
        }
    }

    /// <summary>An attack without a hit (a special, a buff): only its trigger effects play.</summary>
    private void DoNonAttack()
    {
        Transform origin = GetAttackOrigin();
        m_weapon.m_shared.m_triggerEffect?.Create(origin.position, m_character.transform.rotation, origin);
        m_triggerEffect?.Create(origin.position, m_character.transform.rotation, origin);
        if (m_spawnOnTrigger)
        {
            GameObject go = UnityEngine.Object.Instantiate(m_spawnOnTrigger, origin.position, m_character.transform.rotation);
            IProjectile p = go.GetComponent<IProjectile>();
            if (p != null)
            {
                HitData hit = new HitData();
                hit.m_damage.Add(m_weapon.GetDamage());
                hit.SetAttacker(m_character);
                p.Setup(m_character, m_character.transform.forward, m_attackHitNoise, hit, m_weapon, null);
            }
        }
    }
}
