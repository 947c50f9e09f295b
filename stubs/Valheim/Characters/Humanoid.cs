// Stand-in for the game's Humanoid: a character with an inventory, equipment slots shown through VisEquipment, attacks and blocking.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A character with an inventory, hand and armor slots shown through VisEquipment, attacks,
/// blocking and pickup; the Update calls attack upkeep, then equipment upkeep, then the block
/// timer.
/// </summary>
public class Humanoid : Character
{
    public float m_blockStaminaDrain = 10f;
    public float m_perfectBlockStaminaDrain;
    public ItemDrop m_unarmedWeapon;
    public EffectList m_pickupEffects = new EffectList();
    private EffectList m_equipEffects = new EffectList();
    private EffectList m_perfectBlockEffect = new EffectList();

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    protected Attack m_previousAttack;
    protected float m_timeSinceLastAttack;
    protected float m_lastCombatTimer = 999f;
    protected float m_blockTimer = 9999f;
    protected bool m_blocking;
    protected float m_attackDrawTime;
    protected float m_useItemTime;
    protected bool m_hidHandsOnEat;

    protected readonly HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    private int m_setCount;

    public ItemDrop.ItemData LeftItem => m_leftItem;
    public ItemDrop.ItemData RightItem => m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    protected virtual void OnInventoryChanged() { }

    public Inventory GetInventory() => m_inventory;

    public VisEquipment GetVisEquipment() => m_visEquipment;

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        UpdateAttack(dt);
        UpdateEquipment(dt);
        UpdateBlock(dt);
    }

    // ---- attacks ----

    /// <summary>Starts the current weapon's primary or secondary attack; its trigger runs in a later frame.</summary>
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() && !HaveQueuedChain() || InDodge() || !CanMove() || IsKnockedBack() || IsStaggering() || InMinorAction())
            return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        if (secondaryAttack && !weapon.HaveSecondaryAttack()) return false;
        if (!secondaryAttack && !weapon.HavePrimaryAttack()) return false;
        if (m_currentAttack != null)
        {
            m_currentAttack.Stop();
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack.Clone() : weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack,
                m_timeSinceLastAttack, GetAttackDrawPercentage()))
            return false;
        ClearActionQueue();
        StartAttackGroundCheck();
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        m_lastCombatTimer = 0f;
        return true;
    }

    protected virtual void ClearActionQueue() { }

    protected void StartAttackGroundCheck() { }

    private bool HaveQueuedChain() => m_currentAttack != null && m_currentAttack.CanStartChainAttack();

    private void UpdateAttack(float dt)
    {
        m_lastCombatTimer += dt;
        m_timeSinceLastAttack += dt;
        if (m_currentAttack == null) return;
        m_currentAttack.Update(dt);
        if (m_currentAttack != null && m_currentAttack.IsDone())
        {
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
            m_timeSinceLastAttack = 0f;
        }
    }

    public override bool InAttack() => m_currentAttack != null;

    public float GetTimeSinceLastAttack() => m_timeSinceLastAttack;

    /// <summary>How far a bow is drawn, 0..1, from the time the draw has been held.</summary>
    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        float duration = weapon.m_shared.m_attack.m_drawDurationMin;
        if (duration <= 0f) return 1f;
        return Mathf.Clamp01(m_attackDrawTime / duration);
    }

    // ---- weapon and ammo ----

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
            return m_leftItem;
        if (m_unarmedWeapon) return m_unarmedWeapon.m_itemData;
        return null;
    }

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    private ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null) return m_leftItem;
        return GetCurrentWeapon();
    }

    // ---- equipment ----

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        return m_rightItem == item || m_leftItem == item || m_helmetItem == item || m_chestItem == item
            || m_legItem == item || m_shoulderItem == item || m_utilityItem == item || m_ammoItem == item;
    }

    /// <summary>Puts the item in its slot (hands by type, armor slots, ammo); what was there is taken off.</summary>
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item) && !(m_unarmedWeapon && item == m_unarmedWeapon.m_itemData)) return false;
        if (InAttack() || InDodge()) return false;
        if (IsSwimming() && !IsOnGround() && item.IsWeapon() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool)
            return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && m_leftItem == null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
                {
                    m_leftItem = item;
                }
                else
                {
                    UnequipItem(m_rightItem, triggerEquipEffects);
                    if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
                        UnequipItem(m_leftItem, triggerEquipEffects);
                    m_rightItem = item;
                }
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && (m_rightItem.IsTwoHanded() || m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch))
                    UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, triggerEquipEffects);
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                UnequipItem(m_leftItem, triggerEquipEffects);
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        if (IsItemEquiped(item))
        {
            item.m_equipped = true;
            m_hiddenLeftItem = null;
            m_hiddenRightItem = null;
        }
        SetupEquipment();
        if (triggerEquipEffects) m_equipEffects?.Create(transform.position, Quaternion.identity);
        return true;
    }

    /// <summary>Takes the item out of whatever slot holds it.</summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenLeftItem == item) { m_hiddenLeftItem = null; SetupVisEquipment(m_visEquipment, false); }
        if (m_hiddenRightItem == item) { m_hiddenRightItem = null; SetupVisEquipment(m_visEquipment, false); }
        if (!IsItemEquiped(item)) return;
        if (item.IsWeapon() && m_currentAttack != null && m_currentAttack.GetWeapon() == item)
        {
            m_currentAttack.Stop();
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
        if (m_rightItem == item) m_rightItem = null;
        else if (m_leftItem == item) m_leftItem = null;
        else if (m_chestItem == item) m_chestItem = null;
        else if (m_legItem == item) m_legItem = null;
        else if (m_helmetItem == item) m_helmetItem = null;
        else if (m_shoulderItem == item) m_shoulderItem = null;
        else if (m_utilityItem == item) m_utilityItem = null;
        else if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        if (m_rightItem != null) UnequipItem(m_rightItem, false);
        if (m_leftItem != null) UnequipItem(m_leftItem, false);
        if (m_chestItem != null) UnequipItem(m_chestItem, false);
        if (m_legItem != null) UnequipItem(m_legItem, false);
        if (m_helmetItem != null) UnequipItem(m_helmetItem, false);
        if (m_ammoItem != null) UnequipItem(m_ammoItem, false);
        if (m_shoulderItem != null) UnequipItem(m_shoulderItem, false);
        if (m_utilityItem != null) UnequipItem(m_utilityItem, false);
    }

    /// <summary>Puts the hand items away (kept as hidden, shown again by ShowHandItems); false if the hands were empty.</summary>
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_leftItem == null && m_rightItem == null) return false;
        ItemDrop.ItemData left = m_leftItem;
        ItemDrop.ItemData right = m_rightItem;
        if (!onlyRightHand) UnequipItem(m_leftItem);
        UnequipItem(m_rightItem);
        if (!onlyRightHand) m_hiddenLeftItem = left;
        m_hiddenRightItem = right;
        SetupVisEquipment(m_visEquipment, false);
        return true;
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData left = m_hiddenLeftItem;
        ItemDrop.ItemData right = m_hiddenRightItem;
        if (left == null && right == null) return;
        if (!onlyRightHand) m_hiddenLeftItem = null;
        m_hiddenRightItem = null;
        if (!onlyRightHand && left != null) EquipItem(left);
        if (right != null) EquipItem(right);
    }

    /// <summary>Refreshes the shown models, the equipment status effects and the set bonus.</summary>
    protected void SetupEquipment()
    {
        if (m_visEquipment) SetupVisEquipment(m_visEquipment, false);
        UpdateEquipmentStatusEffects();
    }

    /// <summary>Tells the VisEquipment which item models to show.</summary>
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!visEq) return;
        if (!isRagdoll)
        {
            visEq.SetLeftItem(m_leftItem != null ? PrefabName(m_leftItem) : "", m_leftItem?.m_variant ?? 0, m_leftItem?.m_quality ?? 1);
            visEq.SetRightItem(m_rightItem != null ? PrefabName(m_rightItem) : "", m_rightItem?.m_quality ?? 1);
            visEq.SetLeftBackItem(m_hiddenLeftItem != null ? PrefabName(m_hiddenLeftItem) : "", m_hiddenLeftItem?.m_variant ?? 0, m_hiddenLeftItem?.m_quality ?? 1);
            visEq.SetRightBackItem(m_hiddenRightItem != null ? PrefabName(m_hiddenRightItem) : "", m_hiddenRightItem?.m_quality ?? 1);
        }
        visEq.SetChestItem(m_chestItem != null ? PrefabName(m_chestItem) : "");
        visEq.SetLegItem(m_legItem != null ? PrefabName(m_legItem) : "");
        visEq.SetHelmetItem(m_helmetItem != null ? PrefabName(m_helmetItem) : "");
        visEq.SetShoulderItem(m_shoulderItem != null ? PrefabName(m_shoulderItem) : "", m_shoulderItem?.m_variant ?? 0, m_shoulderItem?.m_quality ?? 1);
        visEq.SetUtilityItem(m_utilityItem != null ? PrefabName(m_utilityItem) : "");
    }

    private static string PrefabName(ItemDrop.ItemData item) => item.m_dropPrefab ? item.m_dropPrefab.name : "";

    /// <summary>
    /// Keeps the equipped items' equip status effects and the worn set's bonus on the character, each at its
    /// item's quality and the wearer's skill; effects no longer worn are removed.
    /// </summary>
    private void UpdateEquipmentStatusEffects()
    {
        var wanted = new Dictionary<StatusEffect, ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in EquippedItems())
        {
            if (item.m_shared.m_equipStatusEffect) wanted[item.m_shared.m_equipStatusEffect] = item;
            if (HaveSetEffect(item)) wanted[item.m_shared.m_setStatusEffect] = item;
        }
        foreach (StatusEffect se in m_equipmentStatusEffects)
            if (!wanted.ContainsKey(se)) m_seman.RemoveStatusEffect(se.NameHash());
        foreach (KeyValuePair<StatusEffect, ItemDrop.ItemData> kv in wanted)
        {
            float skill = GetSkillLevel(kv.Value.m_shared.m_skillType);
            StatusEffect have = m_seman.GetStatusEffect(kv.Key.NameHash());
            if (have) have.SetLevel(kv.Value.m_quality, skill);
            else m_seman.AddStatusEffect(kv.Key, false, kv.Value.m_quality, skill);
        }
        m_equipmentStatusEffects.Clear();
        foreach (StatusEffect se in wanted.Keys) m_equipmentStatusEffects.Add(se);
    }

    private IEnumerable<ItemDrop.ItemData> EquippedItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            if (item != null) yield return item;
    }

    private bool HaveSetEffect(ItemDrop.ItemData item)
    {
        if (item == null || !item.m_shared.m_setStatusEffect || string.IsNullOrEmpty(item.m_shared.m_setName) || item.m_shared.m_setSize <= 1)
            return false;
        return GetSetCount(item.m_shared.m_setName) >= item.m_shared.m_setSize;
    }

    private int GetSetCount(string setName)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in EquippedItems())
            if (item.m_shared.m_setName == setName) count++;
        return count;
    }

    /// <summary>Per-frame equipment upkeep: a swimming player's hand items are put away; durability drain of held
    /// items that drain over time; a broken item that is destroyed when broken goes.</summary>
    protected void UpdateEquipment(float dt)
    {
        if (IsPlayer() && IsSwimming() && !IsOnGround()) HideHandItems();
        foreach (ItemDrop.ItemData item in EquippedItems())
        {
            if (!item.m_shared.m_useDurability) continue;
            bool draining = item.m_shared.m_durabilityDrain > 0f;
            if (draining) item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt);
            if (item.m_durability <= 0f && (draining || item.m_shared.m_destroyBroken))
            {
                UnequipItem(item, false);
                if (item.m_shared.m_destroyBroken) m_inventory.RemoveItem(item);
            }
        }
    }

    // ---- equipment sums ----

    internal override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            if (item != null) armor += item.GetArmor();
        return armor;
    }

    internal override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            if (item != null) mods.Apply(item.m_shared.m_damageModifiers);
    }

    public override float GetEquipmentMovementModifier() => SumEquipment(s => s.m_movementModifier);
    public float GetEquipmentBlockStaminaModifier() => SumEquipment(s => s.m_blockStaminaModifier);
    public float GetEquipmentAttackStaminaModifier() => SumEquipment(s => s.m_attackStaminaModifier);
    internal float GetEquipmentRunStaminaModifier() => SumEquipment(s => s.m_runStaminaModifier);
    internal float GetEquipmentJumpStaminaModifier() => SumEquipment(s => s.m_jumpStaminaModifier);

    private float SumEquipment(Func<ItemDrop.ItemData.SharedData, float> field)
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in EquippedItems()) sum += field(item.m_shared);
        return sum;
    }

    // ---- blocking ----

    internal void SetBlocking(bool blocking)
    {
        m_blocking = blocking;
    }

    public override bool IsBlocking()
    {
        if (!m_blocking || InAttack() || IsStaggering() || IsDead()) return false;
        return GetCurrentBlocker() != null;
    }

    private void UpdateBlock(float dt)
    {
        if (IsBlocking())
        {
            if (m_blockTimer < 0f || m_blockTimer > 9000f) m_blockTimer = 0f;
            else m_blockTimer += dt;
        }
        else
        {
            m_blockTimer = -1f;
        }
    }

    /// <summary>
    /// Blocks a hit from the front with the blocker: a parry (timed block) multiplies the block power by the
    /// timed-block bonus and staggers the attacker; stamina is spent; what the block power stops is taken off,
    /// the rest gets through; a blocked attacker is pushed back by the blocker's deflection force.
    /// </summary>
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0f) return false;
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer != -1f && m_blockTimer < 0.25f;
        float skillFactor = GetSkillFactor(Skills.SkillType.Blocking);
        float blockPower = blocker.GetBlockPower(skillFactor);
        if (parry)
        {
            float bonus = blocker.m_shared.m_timedBlockBonus;
            m_seman.ModifyTimedBlockBonus(ref bonus);
            blockPower *= bonus;
        }
        float modifier = GetEquipmentBlockStaminaModifier();
        float drain = parry ? m_perfectBlockStaminaDrain : m_blockStaminaDrain;
        // The cost is asked for twice: first with the equipment modifier added (to see it can be paid),
        // then with it taken off (what is spent).
        float check = drain + drain * modifier;
        float checkUse = check;
        m_seman.ModifyBlockStaminaUsage(check, ref checkUse);
        bool staminaOk = HaveStamina(checkUse);
        float spend = drain - drain * modifier;
        float spendUse = spend;
        m_seman.ModifyBlockStaminaUsage(spend, ref spendUse);
        UseStamina(spendUse);
        float total = hit.GetTotalBlockableDamage();
        bool success = staminaOk && total <= blockPower;
        float stagger = Mathf.Max(0f, total - blockPower);
        if (staminaOk)
        {
            float factor = total > 0f ? Mathf.Clamp01((total - Mathf.Min(total, blockPower)) / total) : 0f;
            hit.m_damage.m_blunt *= factor;
            hit.m_damage.m_slash *= factor;
            hit.m_damage.m_pierce *= factor;
            hit.m_damage.m_fire *= factor;
            hit.m_damage.m_frost *= factor;
            hit.m_damage.m_lightning *= factor;
        }
        if (!success || stagger > 0f) AddStaggerDamage(stagger, hit.m_dir);
        RaiseSkill(Skills.SkillType.Blocking, success ? 1f : 0.5f);
        hit.m_pushForce = 0f;
        if (attacker && success)
        {
            attacker.ApplyPushback(-hit.m_dir, blocker.GetDeflectionForce());
            if (parry && attacker.m_staggerWhenBlocked) attacker.Stagger(-hit.m_dir);
        }
        if (parry && success)
        {
            m_perfectBlockEffect?.Create(hit.m_point, Quaternion.identity);
            if (blocker.m_shared.m_perfectBlockStatusEffect) m_seman.AddStatusEffect(blocker.m_shared.m_perfectBlockStatusEffect, true);
        }
        // The rest of the hit (if any) still lands.
        ApplyDamage(hit, true, false);
        return true;
    }

    // ---- pickup ----

    /// <summary>Picks up a world item into the inventory (all of the stack that fits).</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (IsTeleporting() || !go) return false;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (!drop || !drop.CanPickup(autoPickupDelay)) return false;
        drop.Load();
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item)) return false;
        int stack = item.m_stack;
        ItemDrop.ItemData added = item.Clone();
        added.m_dropPrefab = item.m_dropPrefab ? item.m_dropPrefab : ObjectDB.instance?.GetItemPrefab(ItemDrop.GetPrefabName(go.name));
        added.m_pickedUp = true;
        if (!m_inventory.AddItem(added)) return false;
        if (ZNetScene.instance && go.GetComponent<ZNetView>()) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        if (autoequip && added.IsWeapon() && m_rightItem == null && m_leftItem == null && m_inventory.ContainsItem(added))
            EquipItem(added);
        m_pickupEffects?.Create(transform.position, Quaternion.identity);
        ShowPickupMessage(added, stack);
        return true;
    }

    /// <summary>
    /// The body is empty in this stub, so a pickup shows nothing, where the game's Humanoid puts a
    /// message on screen naming the item and the amount picked up.
    /// </summary>
    public virtual void ShowPickupMessage(ItemDrop.ItemData item, int amount) { }
}
