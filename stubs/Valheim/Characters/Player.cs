// Stand-in for the game's Player: the local player, controls, stamina and eitr with regen, skills, foods, custom data, tutorials, messages and death.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class Player : Humanoid
{
    /// <summary>One eaten food: what it gives and how long it lasts.</summary>
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        /// <summary>A food may be eaten again in its last ten minutes.</summary>
        public bool CanEatAgain() => m_time < 600f;
    }

    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    /// <summary>The SharedData fields summed over the equipment by UpdateModifiers, in m_equipmentModifierValues order.</summary>
    private static readonly string[] s_equipmentModifierSources =
    {
        "m_runStaminaModifier",
        "m_jumpStaminaModifier",
        "m_attackStaminaModifier",
        "m_blockStaminaModifier",
        "m_dodgeStaminaModifier",
        "m_swimStaminaModifier",
        "m_homeItemsStaminaModifier",
        "m_heatResistanceModifier",
        "m_sneakStaminaModifier",
        "m_movementModifier",
        "m_eitrRegenModifier",
    };

    private float m_maxStamina = 100f;
    private float m_staminaRegen = 6f;
    private float m_staminaRegenDelay = 1f;
    private float m_baseHP = 25f;
    private float m_eiterRegen = 5f;
    private float m_maxCarryWeight = 300f;
    private float m_dodgeStaminaUsage = 15f;
    private float m_runStaminaDrain = 10f;
    private float m_jumpStaminaUsage = 10f;
    private float m_healthRegenTimer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    protected Skills m_skills;
    private float m_stamina = 100f;
    private float m_eitr;
    private float m_maxEitr;
    private float m_staminaRegenTimer;
    private float m_eitrRegenTimer;
    private float m_adrenaline;
    private bool m_inDodge;
    private float m_dodgeInvincibleTimer;
    private bool m_placeMode;
    private string m_emote = "";
    private long m_playerID;
    private string m_playerName = "";
    private StatusEffect m_guardianSE;
    private float m_guardianPowerCooldown;
    private CraftingStation m_currentStation;
    private readonly List<Food> m_foods = new List<Food>();
    private readonly HashSet<string> m_shownTutorials = new HashSet<string>();
    private readonly List<KeyValuePair<string, string>> m_knownTexts = new List<KeyValuePair<string, string>>();
    private readonly float[] m_equipmentModifierValues = new float[s_equipmentModifierSources.Length];
    private static FieldInfo[] s_equipmentModifierFields;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        if (!m_skills) m_skills = gameObject.AddComponent<Skills>();
        m_faction = Faction.Players;
        m_stamina = m_maxStamina;
        SetMaxHealth(m_baseHP);
        SetHealth(m_baseHP);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    /// <summary>Called by the host once the player is in the world (after setting m_localPlayer).</summary>
    public void OnSpawned(bool spawnValkyrie = false)
    {
        // The spawnValkyrie argument is ignored in this stub, whereas the game starts the valkyrie
        // arrival when it is true; here only the highest air altitude is reset to the spawn
        // height.
        m_maxAirAltitude = transform.position.y;
    }

    public override bool IsPlayer() => true;

    /// <summary>
    /// Nothing in this stub sets m_playerID or m_playerName, so these stay 0 and empty, while the
    /// game fills them in from the player's profile.
    /// </summary>
    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public Skills GetSkills() => m_skills;

    /// <summary>The player's visual (model) object: the child holding the body.</summary>
    public GameObject GetVisual()
    {
        Transform visual = transform.Find("Visual");
        return visual ? visual.gameObject : gameObject;
    }

    // ---- frame ----

    protected override void Update()
    {
        base.Update();
        if (IsDead()) return;
        float dt = Time.deltaTime;
        if (m_dodgeInvincibleTimer > 0f)
        {
            m_dodgeInvincibleTimer -= dt;
            if (m_dodgeInvincibleTimer <= 0f) m_inDodge = false;
        }
        UpdateFood(dt);
        UpdateStats(dt);
        UpdateModifiers();
        if (m_localPlayer == this) UpdateEnvStatusEffects(dt);
        HandleRadialInput();
        // The Hide key puts the hand items away, or takes them out again.
        if (m_localPlayer == this && ZInput.GetButtonDown("Hide"))
        {
            if (m_rightItem != null || m_leftItem != null) { if (!InAttack()) HideHandItems(false, true); }
            else ShowHandItems(false, true);
        }
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown -= dt;
    }

    /// <summary>The weather on the player: Freezing where it freezes, else Cold where it is cold, else neither;
    /// Wet, kept fresh, while out in the rain.</summary>
    private void UpdateEnvStatusEffects(float dt)
    {
        if (EnvMan.IsWet() && !InInterior() && !Cover.IsUnderRoof(GetCenterPoint())) m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
        int cold = "Cold".GetStableHashCode(), freezing = "Freezing".GetStableHashCode();
        bool isFreezing = EnvMan.IsFreezing(), isCold = !isFreezing && EnvMan.IsCold();
        if (isFreezing) m_seman.AddStatusEffect(freezing);
        else m_seman.RemoveStatusEffect(freezing, true);
        if (isCold) m_seman.AddStatusEffect(cold);
        else m_seman.RemoveStatusEffect(cold, true);
    }

    public override float GetEquipmentMovementModifier() =>
        m_equipmentModifierValues[Array.IndexOf(s_equipmentModifierSources, "m_movementModifier")];

    /// <summary>Reads the controls of this frame: attacks, block, movement and run.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (IsDead()) return;
        m_run = run;
        m_crouch = crouch;
        m_moveDir = movedir;
        SetBlocking(blockHold);
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack.m_bowDraw)
        {
            // A bow draws while the attack is held (costing stamina) and shoots when it is let go.
            if (attackHold)
            {
                float dt = Time.deltaTime;
                m_attackDrawTime += dt;
                UseStamina(weapon.GetDrawStaminaDrain() * dt);
            }
            else if (m_attackDrawTime > 0f)
            {
                StartAttack(null, false);
                m_attackDrawTime = 0f;
            }
        }
        else
        {
            m_attackDrawTime = 0f;
            if (attack) StartAttack(null, false);
        }
        if (secondaryAttack) StartAttack(null, true);
        if (dodge && !InAttack()) Dodge(movedir);
        if (jump && IsOnGround())
        {
            float cost = m_jumpStaminaUsage + m_jumpStaminaUsage * GetEquipmentJumpStaminaModifier();
            m_seman.ModifyJumpStaminaUsage(cost, ref cost);
            if (HaveStamina(cost))
            {
                UseStamina(cost);
                Vector3 vel = GetVelocity();
                ForceJump(new Vector3(vel.x, m_jumpForce, vel.z));
            }
        }
    }

    /// <summary>Opens the radial menu on its button (nothing to show here beyond the input read).</summary>
    public void HandleRadialInput()
    {
        if (m_localPlayer != this) return;
        // The button state is read and thrown away, so no radial menu opens in this stub, unlike
        // the game.
        ZInput.GetButtonDown("OpenRadial");
    }

    private void Dodge(Vector3 dir)
    {
        float cost = m_dodgeStaminaUsage;
        if (!HaveStamina(cost)) return;
        UseStamina(cost);
        m_inDodge = true;
        m_dodgeInvincibleTimer = 0.5f;
        if (dir.sqrMagnitude > 0f) ApplyPushback(dir, 10f);
    }

    public override bool InDodge() => m_inDodge;

    public override bool IsDodgeInvincible() => m_inDodge && m_dodgeInvincibleTimer > 0f;

    public override bool InEmote() => !string.IsNullOrEmpty(m_emote);

    public void StartEmote(string emote, bool oneshot = true)
    {
        m_emote = oneshot ? "" : emote;
        if (m_zanim) m_zanim.SetTrigger("emote_" + emote);
    }

    public bool InPlaceMode() => m_placeMode;

    /// <summary>
    /// Always null here; the game returns the controller the player is using, such as a ship's
    /// rudder.
    /// </summary>
    public IDoodadController GetDoodadController() => null;

    /// <summary>
    /// Always null in this stub; the game returns the ship under the player's feet.
    /// </summary>
    public Ship GetStandingOnShip() => null;

    /// <summary>
    /// Always false here; the game reports true while the intro plays.
    /// </summary>
    public bool InIntro() => false;

    /// <summary>
    /// This stub ignores fromPoint and gives the plain look direction.
    /// </summary>
    public Vector3 GetAimDir(Vector3 fromPoint) => GetLookDir();

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    /// <summary>The enabled recipes made by hand or at the current station; the stand-in's player knows every recipe.</summary>
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe && recipe.m_enabled && recipe.m_item
                && (!recipe.m_craftingStation || m_currentStation && recipe.m_craftingStation.m_name == m_currentStation.m_name))
                available.Add(recipe);
    }

    // ---- stamina ----

    public override float GetStamina() => m_stamina;

    public override float GetMaxStamina() => m_maxStamina;

    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;

    public override void UseStamina(float stamina)
    {
        if (stamina == 0f) return;
        m_stamina = Mathf.Clamp(m_stamina - stamina, 0f, m_maxStamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    // ---- eitr ----

    public override float GetEitr() => m_eitr;

    public override float GetMaxEitr() => m_maxEitr;

    internal override bool HaveEitr(float amount = 0f) => m_eitr > amount;

    public override void UseEitr(float eitr)
    {
        if (eitr == 0f) return;
        m_eitr = Mathf.Clamp(m_eitr - eitr, 0f, m_maxEitr);
        m_eitrRegenTimer = 2f;
    }

    public override void AddEitr(float v)
    {
        m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    }

    private void SetMaxEitr(float eitr)
    {
        m_maxEitr = Mathf.Max(0f, eitr);
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    public override void AddAdrenaline(float v)
    {
        m_adrenaline = Mathf.Max(0f, m_adrenaline + v);
    }

    /// <summary>
    /// Running costs stamina; stamina and eitr regenerate after their delays, health every 10 s by the foods'
    /// share; each through the status effects' hooks.
    /// </summary>
    private void UpdateStats(float dt)
    {
        if (m_run && m_moveDir.sqrMagnitude > 0f && IsOnGround())
        {
            float drain = m_runStaminaDrain * dt;
            drain += drain * GetEquipmentRunStaminaModifier();
            m_seman.ModifyRunStaminaDrain(drain, ref drain, m_moveDir);
            UseStamina(drain);
        }
        m_healthRegenTimer += dt;
        if (m_healthRegenTimer >= 10f)
        {
            m_healthRegenTimer = 0f;
            float regen = 1f;
            foreach (Food f in m_foods) regen += f.m_health / 100f;
            float multiplier = 1f;
            m_seman.ModifyHealthRegen(ref multiplier);
            if (GetHealth() < GetMaxHealth()) Heal(regen * multiplier);
        }
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
        else if (m_stamina < m_maxStamina)
        {
            float regen = m_staminaRegen;
            m_seman.ModifyStaminaRegen(ref regen);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + regen * dt);
        }
        if (m_eitrRegenTimer > 0f) m_eitrRegenTimer -= dt;
        else if (m_eitr < m_maxEitr)
        {
            float regen = m_eiterRegen;
            m_seman.ModifyEitrRegen(ref regen);
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + regen * dt);
        }
    }

    // ---- food ----

    public List<Food> GetFoods() => m_foods;

    /// <summary>Eats a food item: up to three foods at once; the same food again only once it may be eaten again (then it is renewed).</summary>
    public bool EatFood(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData s = item.m_shared;
        Food f = m_foods.Find(x => x.m_name == s.m_name);
        if (f == null ? m_foods.Count >= 3 : !f.CanEatAgain()) return false;
        if (f == null) m_foods.Add(f = new Food { m_name = s.m_name });
        f.m_item = item;
        f.m_time = s.m_foodBurnTime;
        f.m_health = s.m_food;
        f.m_stamina = s.m_foodStamina;
        return true;
    }

    private void UpdateFood(float dt)
    {
        float hp = m_baseHP;
        float stamina = 100f;
        float eitr = 0f;
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            Food f = m_foods[i];
            f.m_time -= dt;
            if (f.m_time <= 0f)
            {
                m_foods.RemoveAt(i);
                continue;
            }
            hp += f.m_health;
            stamina += f.m_stamina;
            eitr += f.m_eitr;
        }
        if (Mathf.Abs(GetMaxHealth() - hp) > 0.001f) SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
        SetMaxEitr(eitr);
    }

    // ---- skills ----

    public override float GetSkillFactor(Skills.SkillType skill)
    {
        if (!m_skills) return 0f;
        return Mathf.Clamp01(GetSkillLevel(skill) / 100f);
    }

    /// <summary>The skill level with what the status effects add.</summary>
    public override float GetSkillLevel(Skills.SkillType skill)
    {
        if (!m_skills) return 0f;
        float level = m_skills.GetSkillLevel(skill);
        m_seman.ModifySkillLevel(skill, ref level);
        return level;
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills) m_skills.RaiseSkill(skill, value);
    }

    // ---- equipment ----

    /// <summary>Sums the equipped items' SharedData modifier fields into m_equipmentModifierValues.</summary>
    private void UpdateModifiers()
    {
        if (s_equipmentModifierFields == null)
        {
            s_equipmentModifierFields = new FieldInfo[s_equipmentModifierSources.Length];
            for (int i = 0; i < s_equipmentModifierSources.Length; i++)
                s_equipmentModifierFields[i] = typeof(ItemDrop.ItemData.SharedData).GetField(s_equipmentModifierSources[i]);
        }
        for (int i = 0; i < m_equipmentModifierValues.Length; i++)
        {
            float sum = 0f;
            FieldInfo f = s_equipmentModifierFields[i];
            if (f != null)
            {
                foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
                    if (item != null) sum += (float)f.GetValue(item.m_shared);
            }
            m_equipmentModifierValues[i] = sum;
        }
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    /// <summary>Equips or unequips the item (through the action queue when it takes time to put on).</summary>
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (IsItemEquiped(item)) QueueUnequipAction(item);
        else QueueEquipAction(item);
        return true;
    }

    private void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item == null) return;
        // Equips at once: this stub never waits out m_equipDuration, while the game queues the
        // action and puts the item on after that time.
        EquipItem(item);
    }

    private void QueueUnequipAction(ItemDrop.ItemData item)
    {
        if (item == null) return;
        // Unequips at once, with no wait for m_equipDuration as the game's queued action has.
        UnequipItem(item);
    }

    /// <summary>Takes a recipe's materials out of the inventory for the quality crafted.</summary>
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (!req.m_resItem) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // ---- guardian power ----

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        // Nothing in this stub sets m_guardianSE or m_guardianPowerCooldown, so this gives null
        // and 0, unlike the game, where they follow the chosen power and its use.
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    // ---- tutorials and texts ----

    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);

    public void SetSeenTutorial(string name)
    {
        if (!string.IsNullOrEmpty(name)) m_shownTutorials.Add(name);
    }

    public List<KeyValuePair<string, string>> GetKnownTexts() => m_knownTexts;

    /// <summary>Keeps a text for the texts tab under its label; a label already known is kept as it was.</summary>
    public void AddKnownText(string label, string text)
    {
        if (!m_knownTexts.Exists(t => t.Key == label)) m_knownTexts.Add(new KeyValuePair<string, string>(label, text));
    }

    // ---- messages ----

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_localPlayer != this || !MessageHud.instance) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public override void ShowPickupMessage(ItemDrop.ItemData item, int amount)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
    }

    // ---- teleport and death ----

    /// <summary>Moves the player there at once.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // distantTeleport is ignored; there is no loading of a far area as in the game.
        if (IsTeleporting()) return false;
        transform.SetPositionAndRotation(pos, rot);
        if (m_body) m_body.velocity = Vector3.zero;
        m_maxAirAltitude = pos.y;
        return true;
    }

    public override void OnDeath()
    {
        if (IsDead()) return;
        CreateTombStone();
        m_foods.Clear();
        base.OnDeath();
    }

    /// <summary>Moves what the player carries into a tombstone (here: drops the inventory at the spot).</summary>
    private void CreateTombStone()
    {
        if (m_inventory.GetAllItems().Count == 0) return;
        UnequipAllItems();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        m_inventory.RemoveAll();
    }
}
