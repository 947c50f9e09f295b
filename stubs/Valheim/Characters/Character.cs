// Stand-in for the game's Character: health, stamina hooks, damage through resistances, stagger, push, motion and death of a creature or player.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    internal enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    internal Faction m_faction = Faction.AnimalsVeg;
    private bool m_boss;
    private bool m_tamed;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_staggerDamageFactor;
    internal bool m_staggerWhenBlocked = true;
    private float m_speed = 10f;
    private float m_runSpeed = 10f;
    protected float m_jumpForce = 10f;
    private bool m_flying;
    private Transform m_eye;
    public WeakSpot[] m_weakSpots = new WeakSpot[0];
    public float m_enemyAdrenalineMultiplier = 1f;
    private EffectList m_hitEffects = new EffectList();
    private EffectList m_critHitEffects = new EffectList();
    private EffectList m_backstabHitEffects = new EffectList();
    private EffectList m_deathEffects = new EffectList();

    public Action<float, Character> m_onDamaged;
    private Action m_onDeath;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected CharacterAnimEvent m_animEvent;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;

    protected float m_maxAirAltitude = -10000f;
    protected float m_swimTimer = 999f;
    private float m_swimDepth = 2f;
    protected float m_lastGroundTouch;
    protected bool m_groundContact;
    protected Vector3 m_moveDir = Vector3.zero;
    protected Vector3 m_currentVel = Vector3.zero;
    protected Vector3 m_pushForce = Vector3.zero;
    protected float m_staggerDamage;
    protected float m_staggerTimer;
    protected float m_knockbackTimer;
    protected bool m_run;
    protected bool m_crouch;
    protected bool m_debugFly;

    private float m_currentHealth;
    private float m_maxHealth;
    private bool m_dead;
    private bool m_teleporting;
    private ZDOID m_localId;
    private static uint s_nextLocalId = 1;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_maxHealth = m_health;
        m_currentHealth = m_health;
        m_localId = new ZDOID(0x7fff0000L, s_nextLocalId++);
        if (m_nview && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            m_maxHealth = zdo.GetFloat("max_health", m_health);
            m_currentHealth = zdo.GetFloat("health", m_maxHealth);
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        if (m_knockbackTimer > 0f) m_knockbackTimer -= dt;
        if (m_freezeTimer > 0f)
        {
            m_freezeTimer -= dt;
            if (m_freezeTimer <= 0f && m_animator) m_animator.speed = 1f;
        }
        if (!IsDead()) m_seman.Update(dt);
    }

    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (IsDead() || m_freezeTimer > 0f) return;
        UpdateMotion(dt);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (c && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    // ---- identity ----

    /// <summary>The networked id; a per-instance local id when the character has no ZDO.</summary>
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : m_localId;

    public virtual bool IsPlayer() => false;

    public bool IsBoss() => m_boss;

    public bool IsTamed() => m_tamed;

    public virtual string GetHoverName() => m_name;

    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    public SEMan GetSEMan() => m_seman;

    public BaseAI GetBaseAI() => m_baseAI;

    public ZSyncAnimation GetZAnim() => m_zanim;

    public CapsuleCollider GetCollider() => m_collider;

    public bool IsOwner() => !m_nview || !m_nview.IsValid() || m_nview.IsOwner();

    // ---- points and sizes ----

    public float GetRadius()
    {
        return m_collider ? m_collider.radius : 0.5f;
    }

    public float GetHeight()
    {
        return m_collider ? m_collider.height : 1.8f;
    }

    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position + Vector3.up * GetHeight() * 0.5f;

    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();

    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * GetHeight() * 0.9f;

    /// <summary>Where the character looks: the way it faces.</summary>
    public Vector3 GetLookDir() => transform.forward;

    /// <summary>The look direction's turn about the vertical (its level part).</summary>
    public Quaternion GetLookYaw()
    {
        Vector3 look = GetLookDir();
        Vector3 flat = new Vector3(look.x, 0f, look.z);
        return flat.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(flat.normalized) : transform.rotation;
    }

    // ---- movement ----

    public Vector3 GetVelocity() => m_body ? m_body.velocity : m_currentVel;

    public void SetVelocity(Vector3 vel)
    {
        m_currentVel = vel;
        m_appliedPush = Vector3.zero;
        if (m_body) m_body.velocity = vel;
    }

    public void StopMovementXZ()
    {
        m_currentVel = new Vector3(0f, m_currentVel.y, 0f);
        m_appliedPush = Vector3.zero;
        if (m_body) m_body.velocity = new Vector3(0f, m_body.velocity.y, 0f);
    }

    /// <summary>Throws the character off the ground with this velocity (it replaces the current one); the
    /// character flies on it, kept by UpdateMotion while in the air, until it lands.</summary>
    public void ForceJump(Vector3 force, bool effects = true)
    {
        m_groundContact = false;
        m_forceJumpTimer = ForceJumpAirTime;
        m_maxAirAltitude = transform.position.y;
        SetVelocity(force);
        m_appliedPush = Vector3.zero;
    }

    // A ForceJump keeps the character off the ground this long, so a low or level throw is not stopped at once.
    private const float ForceJumpAirTime = 0.15f;
    // How fast the move input steers the velocity in the air (m/s per second).
    private const float AirControl = 4f;
    private float m_forceJumpTimer;
    // The push that the last motion step put into the velocity (taken out again to find the own motion).
    private Vector3 m_appliedPush;

    public bool IsOnGround() => m_groundContact || Time.time - m_lastGroundTouch < 0.2f;

    public bool IsSwimming() => m_swimTimer < 0.5f;

    public bool IsFlying() => m_flying;

    public bool IsDebugFlying() => m_debugFly;

    public virtual bool IsAttached() => false;

    public virtual bool IsPVPEnabled() => false;

    /// <summary>Makes noise that creatures within the range may hear.</summary>
    public void AddNoise(float range)
    {
        if (range > m_noiseRange) m_noiseRange = range;
    }

    private float m_noiseRange;

    public virtual bool IsEncumbered() => false;

    public virtual bool InInterior() => false;

    public virtual bool IsTeleporting() => m_teleporting;

    public virtual bool InAttack() => false;

    public virtual bool InDodge() => false;

    public virtual bool InMinorAction() => false;

    public virtual bool InEmote() => false;

    public virtual bool CanMove() => !IsStaggering() && !IsDead();

    public virtual bool IsKnockedBack() => m_knockbackTimer > 0f;

    protected virtual bool TakeInput() => true;

    /// <summary>
    /// Moves the character: on the ground by its move direction and speed; in the air (after a jump, a ForceJump
    /// or a fall) it keeps its own velocity, which the move input only steers a little. The push it was given is
    /// added on top (and fades out); the vertical speed is the body's own (gravity). Ground contact is looked for
    /// just below the feet where the last step left the character.
    /// </summary>
    protected virtual void UpdateMotion(float dt)
    {
        bool wasOnGround = m_groundContact;
        // In liquid deeper than the swim depth the character swims (the timer keeps it so a moment after).
        float depth = Floating.GetLiquidLevel(transform.position) - transform.position.y;
        m_swimTimer += dt;
        if (depth > m_swimDepth) m_swimTimer = 0f;
        if (m_forceJumpTimer > 0f)
        {
            m_forceJumpTimer -= dt;
            m_groundContact = false;
        }
        else
        {
            m_groundContact = Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, 0.3f);
        }
        if (m_groundContact) m_lastGroundTouch = Time.time;
        if (m_groundContact && !wasOnGround) OnLanded();
        if (transform.position.y > m_maxAirAltitude || m_groundContact) m_maxAirAltitude = transform.position.y;

        float speed = m_moveDir.sqrMagnitude > 0f ? (m_run ? m_runSpeed : m_speed) : 0f;
        float baseSpeed = speed;
        m_seman.ModifySpeed(baseSpeed, ref speed, this, m_moveDir);
        Vector3 target = m_moveDir.normalized * speed;
        Vector3 vel = m_body ? m_body.velocity : m_currentVel;
        float vertical = vel.y;
        float fallCap = 0f;
        foreach (StatusEffect se in m_seman.GetStatusEffects())
            if (se is SE_Stats stats && stats.m_maxMaxFallSpeed > 0f)
                fallCap = fallCap > 0f ? Mathf.Min(fallCap, stats.m_maxMaxFallSpeed) : stats.m_maxMaxFallSpeed;
        if (fallCap > 0f && vertical < -fallCap) vertical = -fallCap;
        // A swimmer floats a little below its swim depth.
        if (IsSwimming()) vertical = Mathf.Clamp((depth - m_swimDepth - 0.1f) * 5f, -2f, 2f);
        Vector3 horizontal;
        if (m_groundContact)
        {
            horizontal = new Vector3(target.x, 0f, target.z);
        }
        else
        {
            // The own motion is what the velocity holds beyond last step's push.
            horizontal = new Vector3(vel.x - m_appliedPush.x, 0f, vel.z - m_appliedPush.z);
            if (target.sqrMagnitude > 0f)
                horizontal = Vector3.MoveTowards(horizontal, new Vector3(target.x, 0f, target.z), AirControl * dt);
        }
        m_currentVel = horizontal + Vector3.up * vertical + m_pushForce;
        m_appliedPush = m_pushForce;
        m_pushForce = Vector3.Lerp(m_pushForce, Vector3.zero, Mathf.Clamp01(dt * 5f));
        if (m_body) m_body.velocity = m_currentVel;
        else transform.position += m_currentVel * dt;
    }

    /// <summary>A landing hurts after a fall of more than 4 m: up to 100 at 20 m, changed by the status effects.</summary>
    private void OnLanded()
    {
        float fall = m_maxAirAltitude - transform.position.y;
        if (fall <= 4f || IsDebugFlying()) return;
        float damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
        m_seman.ModifyFallDamage(damage, ref damage);
        if (damage <= 0f) return;
        var hit = new HitData();
        hit.m_damage.m_damage = damage;
        hit.m_point = transform.position;
        hit.m_dir = Vector3.up;
        hit.m_hitType = HitData.HitType.Fall;
        Damage(hit);
    }

    /// <summary>Pushes the character along dir; the push fades in UpdateMotion.</summary>
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce == 0f || dir == Vector3.zero) return;
        float mass = m_body ? Mathf.Max(1f, m_body.mass) : 1f;
        Vector3 push = dir.normalized * (pushForce / mass);
        push.y = 0f;
        if (push.magnitude > m_pushForce.magnitude) m_pushForce = push;
    }

    // ---- health ----

    public float GetHealth() => m_currentHealth;

    public virtual void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("health", m_currentHealth);
        if (m_currentHealth <= 0f && !m_dead) OnDeath();
    }

    public float GetMaxHealth() => m_maxHealth;

    internal void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("max_health", health);
        if (m_currentHealth > health) SetHealth(health);
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public virtual bool IsDead() => m_dead;

    /// <summary>Dies: death effects play and the object is destroyed (players stay, flagged dead).</summary>
    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_deathEffects?.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        if (!IsPlayer())
        {
            if (m_nview && m_nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
        }
    }

    /// <summary>Holds the character still (animation and motion) for the duration.</summary>
    public void FreezeFrame(float duration)
    {
        m_freezeTimer = Mathf.Max(m_freezeTimer, duration);
        if (m_animator) m_animator.speed = 0f;
    }

    private float m_freezeTimer;

    public virtual float GetEquipmentMovementModifier() => 0f;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public virtual void AddAdrenaline(float v) { }

    // ---- stamina and eitr (players have them; creatures always have enough) ----

    public virtual bool HaveStamina(float amount = 0f) => true;

    public virtual void UseStamina(float stamina) { }

    public virtual float GetStamina() => 0f;

    public virtual float GetMaxStamina() => 0f;

    internal virtual bool HaveEitr(float amount = 0f) => true;

    public virtual void UseEitr(float eitr) { }

    public virtual void AddEitr(float v) { }

    public virtual float GetEitr() => 0f;

    public virtual float GetMaxEitr() => 0f;

    // ---- skills (only players keep them) ----

    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;

    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    /// <summary>A random factor around the skill's level, as attacks roll their damage.</summary>
    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        float f = GetSkillFactor(skill);
        float low = Mathf.Lerp(0.4f, 1f, f);
        float high = Mathf.Lerp(0.6f, 1f, f);
        return UnityEngine.Random.Range(low, high);
    }

    // ---- damage ----

    /// <summary>The resistances, with those the active status effects add.</summary>
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers mods = weakspot ? weakspot.m_damageModifiers : m_damageModifiers;
        ApplyArmorDamageMods(ref mods);
        m_seman.ApplyDamageMods(ref mods);
        return mods;
    }

    internal virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { }

    internal virtual float GetBodyArmor() => 0f;

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;

    public virtual bool IsBlocking() => false;

    public virtual bool IsDodgeInvincible() => false;

    /// <summary>Takes a hit: sent to the owner (through the "Damage" RPC when networked), who applies it.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid())
        {
            if (!m_registeredDamage)
            {
                m_nview.Register<HitData>("Damage", RPC_Damage);
                m_registeredDamage = true;
            }
            m_nview.InvokeRPC("Damage", hit);
            return;
        }
        RPC_Damage(0L, hit);
    }

    private bool m_registeredDamage;

    /// <summary>
    /// Applies a hit: dodge, the status effects' OnDamaged, block, backstab, resistances, armor, stagger and push,
    /// then the health loss, fire as a burn, and the hit's status effect.
    /// </summary>
    protected void RPC_Damage(long sender, HitData hit)
    {
        if (IsDebugFlying() || IsDead() || IsTeleporting()) return;
        Character attacker = hit.GetAttacker();
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        m_seman.OnDamaged(hit, attacker);
        if (hit.m_blockable && IsBlocking() && BlockAttack(hit, attacker)) return;
        if (hit.m_backstabBonus > 1f && m_baseAI && !m_baseAI.IsAlerted() && Time.time - m_lastHitTime > 300f)
        {
            hit.ApplyModifier(hit.m_backstabBonus);
            m_backstabHitEffects?.Create(hit.m_point, Quaternion.identity, transform);
        }
        m_lastHitTime = Time.time;
        if (IsStaggering() && !IsPlayer())
        {
            hit.ApplyModifier(2f);
            m_critHitEffects?.Create(hit.m_point, Quaternion.identity, transform);
        }
        WeakSpot weakspot = hit.m_hitCollider ? hit.m_hitCollider.GetComponent<WeakSpot>() : null;
        HitData.DamageModifiers mods = GetDamageModifiers(weakspot);
        hit.ApplyResistance(mods, out HitData.DamageModifier significant);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        float fire = hit.m_damage.m_fire;
        hit.m_damage.m_fire = 0f;
        ApplyDamage(hit, true, true, significant);
        if (fire > 0f && !IsDead()) AddFireDamage(fire);
        AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir);
        ApplyPushback(hit.m_dir, hit.m_pushForce);
        if (hit.m_statusEffectHash != 0 && !IsDead())
            m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
    }

    private float m_lastHitTime = -1000f;

    private void ApplyDamageDirect(float dmg)
    {
        SetHealth(GetHealth() - dmg);
    }

    private void AddFireDamage(float fire)
    {
        if (m_seman.AddStatusEffect(SEMan.s_statusEffectBurning, true) is SE_Burning burning) burning.AddFireDamage(fire);
        else ApplyDamageDirect(fire);
    }

    /// <summary>Takes the hit's (already resisted) damage off health, and tells the listeners.</summary>
    protected internal virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDebugFlying() || IsDead() || IsTeleporting()) return;
        float total = hit.GetTotalDamage();
        if (total <= 0.1f) return;
        SetHealth(GetHealth() - total);
        Character attacker = hit.GetAttacker();
        m_onDamaged?.Invoke(total, attacker);
        if (triggerEffects) m_hitEffects?.Create(hit.m_point, Quaternion.identity, transform);
    }

    // ---- stagger ----

    public bool IsStaggering() => m_staggerTimer > 0f;

    /// <summary>Builds up stagger; at the stagger limit (a share of max health) the character staggers.</summary>
    internal void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (m_staggerDamageFactor <= 0f && !IsPlayer() || damage <= 0f) return;
        float baseDamage = damage;
        foreach (StatusEffect se in m_seman.GetStatusEffects())
            if (se is SE_Stats stats) stats.ModifyStagger(baseDamage, ref damage);
        m_staggerDamage += damage;
        float limit = GetMaxHealth() * (IsPlayer() ? 0.4f : m_staggerDamageFactor);
        if (m_staggerDamage >= limit && limit > 0f)
        {
            m_staggerDamage = 0f;
            Stagger(forceDirection);
        }
    }

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        if (m_zanim) m_zanim.SetTrigger("stagger");
    }
}
