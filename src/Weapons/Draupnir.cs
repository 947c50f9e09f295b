/*
 * Defines a throwing spear item cloned from the game's SpearWolfFang, with its settings, strings,
 * costs and registration. BindConfig binds every tunable, including the level thresholds of three
 * powers, and merges extra tooltip strings into English. Register then clones the base prefab,
 * registers the item and writes the baked stats onto its shared data. It also wires in tooltip,
 * icon, model, throw and blast effects. Register must run after BindConfig, since SetStats reads
 * the baked entries unguarded. Cap and Radius turn the level unlocks into a spear count and a
 * blast reach, using built-in defaults while config is unbound.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Runtime;
using UnityEngine;

namespace OlympianArsenal.Weapons;

/// <summary>
/// The Draupnir Spear: a clone of the Fang Spear that pokes and blocks, and whose throw plants
/// copies that one press of the detonate key sets off. Its level unlocks a wider blast, a
/// deeper bite inside a creature and several spears planted at once.
/// </summary>
internal static class Draupnir
{
    /// <summary>
    /// Prefab names the cloned item's prefab and Token its localization token; IsOurs accepts an
    /// item that matches either one.
    /// </summary>
    public const string Prefab = "OLY_Draupnir", Token = "$item_oly_draupnir";
    /// <summary>
    /// Section heads the main config section and is also the English item name and the Costs weapon
    /// label.
    /// </summary>
    public const string Section = "Draupnir Spear";
    public const string ThrowSection = "Draupnir Spear - Throw", BlastSection = "Draupnir Spear - Blast", LookSection = "Draupnir Spear - Look";
    /// <summary>
    /// The vanilla prefab that CustomItem clones; Register logs an error and stops if the clone
    /// comes back null.
    /// </summary>
    internal const string BasePrefab = "SpearWolfFang";
    /// <summary>
    /// Set only after AddItem succeeds, so it stays null whenever registration fails part way.
    /// </summary>
    internal static GameObject ItemPrefab { get; private set; }

    /// <summary>
    /// Keys carry no leading '$', unlike the tokens that reference them. The {0} and {1} slots are
    /// filled with key names by the code that formats these strings. BindConfig later copies
    /// DraupnirInfo's strings in, replacing any entry with the same key.
    /// </summary>
    public static readonly Dictionary<string, string> English = new()
    {
        ["item_oly_draupnir"] = Section,
        ["item_oly_draupnir_description"] = "A spear forged around the ring that multiplies.",
        ["oly_drau_detonate"] = "Detonate",
        ["oly_drau_first_plant"] = "Press {0} to set off the planted spear",
        ["se_oly_draupnir"] = "Powers",
        ["oly_drau_level"] = "Level",
        ["oly_drau_locked"] = "locked",
        ["oly_drau_unlock_wider"] = "Wider blast: the blast reaches further",
        ["oly_drau_unlock_deep"] = "Deep bite: a blast inside a creature hits harder and staggers it",
        ["oly_drau_unlock_several"] = "Several spears: more spears planted at once, all set off with one press",
        ["oly_drau_keys"] = "Throw {0} · blast {1}",
        ["oly_drau_now_wider"] = "Wider blast",
        ["oly_drau_now_deep"] = "Blast inside: harder, staggers",
        ["oly_drau_now_several"] = "Several spears at once",
        ["oly_drau_later_wider"] = "wider blast",
        ["oly_drau_later_deep"] = "deep bite",
        ["oly_drau_later_several"] = "several spears",
    };

    // what crafting and each upgrade cost, and where their materials come from
    internal static readonly UpgradeCosts.Path Costs = new()
    {
        Prefab = Prefab,
        Weapon = Section,
        WeaponId = 14,
        Classic = new[]
        {
            new UpgradeCosts.Row("FineWood", 8, 0),
            new UpgradeCosts.Row("BlackMetal", 20, 7),
            new UpgradeCosts.Row("LinenThread", 6, 2),
            new UpgradeCosts.Row("Needle", 8, 3),
        },
        Craft = "BlackMetal:20, FineWood:8, LinenThread:6, Needle:8",
        Level2 = "BlackMetal:8, LinenThread:4, Needle:4",
        Level3 = "Carapace:10, YggdrasilWood:6, BlackMetal:8",
        Level4 = "QueenDrop:1, Carapace:10, Mandible:4, Eitr:6",
        Where2 = "$oly_where_plains",
        Where3 = "$oly_where_mistlands",
        Where4 = "$oly_where_queen",
    };

    /// <summary>
    /// These baked entries are read only once, by SetStats during Register, and have no
    /// SettingChanged handler, so later edits do not reach the registered item from here.
    /// </summary>
    private static ConfigEntry<float> _pierce, _piercePerLevel;
    private static ConfigEntry<float> _block, _parry, _blockForce, _blockForcePerLevel, _pokeStamina;
    private static ConfigEntry<float> _durability, _durabilityPerLevel;

    // the three powers, unlocked by the spear's level
    internal static Unlock WiderBlast;      // a planted spear's blast reaches WideRadius instead of BlastRadius
    internal static Unlock DeepBite;        // a spear stuck inside a creature: more damage, and it staggers it
    internal static Unlock SeveralSpears;   // up to SpearsAtFullLevel spears planted at once go off with one press

    /// <summary>
    /// Throw, blast and look settings are internal because the throw, blast and model code read
    /// them directly. Only the handlers subscribed in BindConfig push changes live.
    /// </summary>
    internal static ConfigEntry<float> ThrowStamina, ThrowSpeed, StraightRange, Momentum, FallGravity, ThrowDamage;
    internal static ConfigEntry<bool> AimAtCrosshair, StopAtDomes, StickInCreatures;
    internal static ConfigEntry<float> BlastRadius, WideRadius, BlastDamage, BluntShare, DeepBiteDamage, StaggerMultiplier, PushForce, ExtraBlastDamage;
    internal static ConfigEntry<float> DetonateStamina, ArmDelay, Lifetime;
    internal static ConfigEntry<int> BlastsThatCount, SpearsAtFullLevel;
    internal static ConfigEntry<bool> LineOfSight;
    internal static ConfigEntry<bool> PlantedPulse, SnapEffect, FormFromRing, ReformAfterThrow, ShowWristBand, QuickForm;
    internal static ConfigEntry<float> Glow, SpearGlow, FormSeconds, BandSize, BandSizeBracers;
    internal static ConfigEntry<Vector3> BandOffset, BandRotation, BandOffsetBracers;

    /// <summary>
    /// Binds all entries in section order, hooks the live-change handlers, then merges the tooltip
    /// strings. It must run before Register, which dereferences the baked entries.
    /// </summary>
    public static void BindConfig(ConfigFile cfg)
    {
        // Each AcceptableValueRange makes BepInEx clamp the stored value, so, for example, a
        // pierce above 1000 is read back as 1000.
        _pierce = Cfg.Baked(cfg, Section, "Pierce damage", 95f, "Base pierce damage of the poke (the Fang Spear: 70 pierce).", new AcceptableValueRange<float>(0f, 1000f));
        _piercePerLevel = Cfg.Baked(cfg, Section, "Pierce per upgrade", 6f, "Extra pierce damage per item level.", new AcceptableValueRange<float>(0f, 100f));
        _block = Cfg.Baked(cfg, Section, "Block", 38f, "Block armor.", new AcceptableValueRange<float>(0f, 200f));
        // The range starts at 1, so a parry multiplier can never make a timed block weaker than a
        // plain one.
        _parry = Cfg.Baked(cfg, Section, "Parry bonus", 2f, "Parry (timed block) multiplier.", new AcceptableValueRange<float>(1f, 5f));
        _blockForce = Cfg.Baked(cfg, Section, "Block force", 20f, "How hard a block pushes the attacker back.", new AcceptableValueRange<float>(0f, 200f));
        _blockForcePerLevel = Cfg.Baked(cfg, Section, "Block force per upgrade", 5f, "Extra block force per item level.", new AcceptableValueRange<float>(0f, 50f));
        _pokeStamina = Cfg.Baked(cfg, Section, "Poke stamina", 14f, "Stamina a poke costs.", new AcceptableValueRange<float>(0f, 100f));
        // Durability is a level-1 base; the per-upgrade amount goes into the game's own per-level
        // field in SetStats rather than being added here.
        _durability = Cfg.Baked(cfg, Section, "Durability", 200f, "Durability at level 1 (a poke or a throw wears 1; a detonation nothing).", new AcceptableValueRange<float>(10f, 5000f));
        _durabilityPerLevel = Cfg.Baked(cfg, Section, "Durability per upgrade", 50f, "Extra durability per item level.", new AcceptableValueRange<float>(0f, 1000f));

        // the three powers: a level threshold each (Unlock binds its file key). Wider blast 2,
        // deep bite 3, several spears 4.
        WiderBlast = Unlock.Bind(cfg, Section, "Wider blast", 2,
            "Level unlock: a planted spear's blast reaches \"Wider blast radius\" (\"Draupnir Spear - Blast\") instead of \"Blast radius\".");
        // Each Unlock holds a level threshold bound under Section; Cap and Radius consult these
        // instead of fixed levels.
        DeepBite = Unlock.Bind(cfg, Section, "Deep bite", 3,
            "Level unlock: a spear stuck inside a creature hits that creature harder when it goes off (\"Deep bite multiplier\") and staggers it (never a boss).");
        // Defaults give 2, 3 and 4, and SetStats caps quality at 4, so with defaults all three
        // powers are reachable by the top level.
        SeveralSpears = Unlock.Bind(cfg, Section, "Several spears", 4,
            "Level unlock: up to \"Spears out at full level\" spears can be planted at once and one press sets them all off. Below it, a new throw makes the planted spear fade.");

        // Every throw entry except AimAtCrosshair is bound through Cfg.Synced; aiming goes through
        // Cfg.Local.
        ThrowStamina = Cfg.Synced(cfg, ThrowSection, "Throw stamina", 18f, "Stamina a throw costs.", new AcceptableValueRange<float>(0f, 100f));
        ThrowSpeed = Cfg.Synced(cfg, ThrowSection, "Throw speed", 50f, "How fast the thrown copy flies, in metres per second.", new AcceptableValueRange<float>(10f, 100f));
        StraightRange = Cfg.Synced(cfg, ThrowSection, "Straight range", 50f, "How many metres the copy flies dead straight before it drops. It also drops where the loaded world ends.", new AcceptableValueRange<float>(10f, 150f));
        Momentum = Cfg.Synced(cfg, ThrowSection, "Speed kept as it drops", 0.3f, "Share of its speed the copy keeps as it drops (0 = straight down).", new AcceptableValueRange<float>(0f, 1f));
        FallGravity = Cfg.Synced(cfg, ThrowSection, "Fall gravity", 25f, "How fast a dropping copy speeds up, in m/s².", new AcceptableValueRange<float>(5f, 60f));
        ThrowDamage = Cfg.Synced(cfg, ThrowSection, "Throw damage multiplier", 1.5f, "Damage of the thrown copy's hit, as a multiple of a poke.", new AcceptableValueRange<float>(0f, 5f));
        StopAtDomes = Cfg.Synced(cfg, ThrowSection, "Stop at shield domes", true, "A copy that hits a shield dome from outside shatters on it.");
        StickInCreatures = Cfg.Synced(cfg, ThrowSection, "Stick in creatures", true, "A copy that hits a creature sticks in it and rides along (if the creature dies it drops and stays planted). Off: it drops and plants at the creature's feet, and for 5 seconds Deep bite counts the creature it hit (when the blast reaches it).");
        AimAtCrosshair = Cfg.Local(cfg, ThrowSection, "Aim at crosshair", true, "The copy flies to where the crosshair points (off: straight ahead from your hand, a little above it).");
        // Only stamina and speed rebuild the throw attack when changed. Range, momentum, gravity
        // and damage have no handler here.
        ThrowStamina.SettingChanged += (_, _) => DraupnirSpear.ApplyThrowConfig();
        ThrowSpeed.SettingChanged += (_, _) => DraupnirSpear.ApplyThrowConfig();

        // Radius returns this value below the Wider blast level and whenever WiderBlast is
        // unbound.
        BlastRadius = Cfg.Synced(cfg, BlastSection, "Blast radius", 3.5f, "How far a planted spear's blast reaches, in metres.", new AcceptableValueRange<float>(1f, 10f));
        // Radius switches to this value once WiderBlast applies, whatever its size relative to
        // BlastRadius; its range reaches 12 against BlastRadius's 10.
        WideRadius = Cfg.Synced(cfg, BlastSection, "Wider blast radius", 4.5f, "The blast's reach once \"Wider blast\" is unlocked.", new AcceptableValueRange<float>(1f, 12f));
        BlastDamage = Cfg.Synced(cfg, BlastSection, "Blast damage multiplier", 1.2f, "A blast's damage as a multiple of a poke.", new AcceptableValueRange<float>(0f, 5f));
        BluntShare = Cfg.Synced(cfg, BlastSection, "Blunt share", 0.667f, "Share of the blast that is blunt damage; the rest is pierce.", new AcceptableValueRange<float>(0f, 1f));
        DeepBiteDamage = Cfg.Synced(cfg, BlastSection, "Deep bite multiplier", 1.5f, "Extra multiplier for the creature a spear is stuck in (Deep bite).", new AcceptableValueRange<float>(1f, 5f));
        StaggerMultiplier = Cfg.Synced(cfg, BlastSection, "Stagger multiplier", 2f, "How much a blast adds to a creature's stagger bar.", new AcceptableValueRange<float>(0f, 10f));
        PushForce = Cfg.Synced(cfg, BlastSection, "Push force", 30f, "How hard a blast pushes creatures away (times your skill roll, like a weapon's own push).", new AcceptableValueRange<float>(0f, 200f));
        ExtraBlastDamage = Cfg.Synced(cfg, BlastSection, "Extra blast damage", 0.5f, "When several spears go off around one creature, the strongest hits it fully and each further blast this share.", new AcceptableValueRange<float>(0f, 1f));
        BlastsThatCount = Cfg.Synced(cfg, BlastSection, "Blasts that count", 4, "At most this many blasts of one press hit the same creature.", new AcceptableValueRange<int>(1, 10));
        DetonateStamina = Cfg.Synced(cfg, BlastSection, "Detonate stamina", 10f, "Stamina one press of the detonate key costs (any number of spears).", new AcceptableValueRange<float>(0f, 100f));
        ArmDelay = Cfg.Synced(cfg, BlastSection, "Arm delay", 0.25f, "Seconds after it sticks before a spear can be set off.", new AcceptableValueRange<float>(0f, 5f));
        Lifetime = Cfg.Synced(cfg, BlastSection, "Spear lifetime seconds", 60f, "A planted spear fades (no blast) after this many seconds.", new AcceptableValueRange<float>(5f, 600f));
        // Cap returns this value, raised to at least 1, once SeveralSpears applies; below that
        // level the cap is always 1.
        SpearsAtFullLevel = Cfg.Synced(cfg, BlastSection, "Spears out at full level", 5, "How many spears can be planted at once with \"Several spears\".", new AcceptableValueRange<int>(1, 10));
        LineOfSight = Cfg.Synced(cfg, BlastSection, "Line of sight", true, "A blast only reaches creatures it can see (not through walls).");

        // Glow has no SettingChanged handler in this class, unlike SpearGlow and the band
        // settings.
        PlantedPulse = Cfg.Local(cfg, LookSection, "Planted pulse", true, "A planted spear glows with a slow pale-gold pulse, faster in its last 5 seconds.");
        Glow = Cfg.Local(cfg, LookSection, "Glow", 1f, "Brightness of the planted pulse (0 = off). Changes live.", new AcceptableValueRange<float>(0f, 3f));
        SnapEffect = Cfg.Local(cfg, LookSection, "Snap effect", true, "When a spear sticks, its lower half breaks off, drops and fades.");

        // A live change repaints the model through DraupnirModel.RefreshLooks.
        SpearGlow = Cfg.Local(cfg, LookSection, "Spear glow", 1f, "Brightness of the pale-gold glow in the spear's gold rings (and the head's lattice at levels 3-4). 0 = no glow. Changes live.", new AcceptableValueRange<float>(0f, 3f));
        FormFromRing = Cfg.Local(cfg, LookSection, "Form from the ring", true, "Drawing the spear, it forms from the gold ring in your hand (the shaft grows both ways, the head last, with a short pale-gold shimmer); putting it away, it folds back into the ring. Off: the whole spear at once.");
        FormSeconds = Cfg.Local(cfg, LookSection, "Form seconds", 0.35f, "How long the spear takes to form from the ring.", new AcceptableValueRange<float>(0.1f, 1.5f));
        QuickForm = Cfg.Local(cfg, LookSection, "Quick form while eating", true, "The game puts the spear away for each bite of food and draws it again without a motion: a spear drawn again within 3 seconds of being put away forms in 0.15 seconds instead.");
        ReformAfterThrow = Cfg.Local(cfg, LookSection, "Re-form after a throw", true, "After a throw (a copy leaves the ring) the spear in your hand re-forms quickly from the ring.");
        // not on the back: only the ring shows
        ShowWristBand = Cfg.Local(cfg, LookSection, "Show wrist band", true, "Put away, the spear is not carried on the back: only its ring shows, on your right index finger. Off: nothing shows. Changes live.");
        // The band offsets, rotation, sizes, chest list and visibility all route to
        // OlyDraupnirForm.BandSettingsChanged, hooked below.
        BandOffset = Cfg.Local(cfg, LookSection, "Wrist band offset", new Vector3(0f, -0.02f, 0f), "Where the band sits on a bare wrist, in metres along the hand bone's axes (oly_tune drauband pos). Changes live.");
        BandRotation = Cfg.Local(cfg, LookSection, "Wrist band rotation", Vector3.zero, "Extra turn of the band in degrees (oly_tune drauband rot). Changes live.");
        BandSize = Cfg.Local(cfg, LookSection, "Wrist band size", 1f, "Size of the band on a bare wrist (1 = as designed; oly_tune drauband scale).", new AcceptableValueRange<float>(0.3f, 3f));
        // a chest armour whose bracers reach the wrist gets its own size and offset
        BandSizeBracers = Cfg.Local(cfg, LookSection, "Wrist band size over bracers", 1.15f, "Size of the band when the chest armour has long bracers (\"Long-bracer chests\"), so it fits over them.", new AcceptableValueRange<float>(0.3f, 3f));
        // Unlike the other look values, this offset and the rotation above have no range, so
        // BepInEx applies no clamp.
        BandOffsetBracers = Cfg.Local(cfg, LookSection, "Wrist band offset over bracers", new Vector3(0f, -0.05f, 0f), "Where the band sits over long bracers (a little up the forearm, on the bracer's end), in metres.");
        // Seeded from DefaultLongChests, a comma-separated list of prefab names declared at the
        // end of the class.
        LongBracerChests = Cfg.Local(cfg, LookSection, "Long-bracer chests", DefaultLongChests, "Chest armour (prefab names, comma separated) whose bracers or sleeves reach the wrist: with one of them on, the band uses the \"over bracers\" size and offset.");
        // Each handler is added once per BindConfig call, so calling it again would subscribe
        // duplicates.
        SpearGlow.SettingChanged += (_, _) => DraupnirModel.RefreshLooks();
        BandOffset.SettingChanged += (_, _) => OlyDraupnirForm.BandSettingsChanged();
        BandRotation.SettingChanged += (_, _) => OlyDraupnirForm.BandSettingsChanged();
        BandSize.SettingChanged += (_, _) => OlyDraupnirForm.BandSettingsChanged();
        BandSizeBracers.SettingChanged += (_, _) => OlyDraupnirForm.BandSettingsChanged();
        BandOffsetBracers.SettingChanged += (_, _) => OlyDraupnirForm.BandSettingsChanged();
        LongBracerChests.SettingChanged += (_, _) => OlyDraupnirForm.BandSettingsChanged();
        ShowWristBand.SettingChanged += (_, _) => OlyDraupnirForm.BandSettingsChanged();

        // Debug fit values live in their own advanced section and are read by the model code, not
        // by anything in this class.
        ModelOffset = Cfg.Advanced(cfg, "Debug: model fit", "Draupnir offset", Vector3.zero, "Spear position in the hand, on top of the measured fit (oly_tune draupnir).");
        ModelEuler = Cfg.Advanced(cfg, "Debug: model fit", "Draupnir rotation", Vector3.zero, "Extra spear rotation in degrees (y turns it about its shaft).");
        // ModelScale has no AcceptableValueRange, so any float is stored as given.
        ModelScale = Cfg.Advanced(cfg, "Debug: model fit", "Draupnir scale", 1f, "Size multiplier (1 = the real 2.25 m spear).");

        // Runs last so DraupnirInfo's text overrides any entry above with the same key.
        foreach (var e in DraupnirInfo.English) English[e.Key] = e.Value;
    }

    /// <summary>
    /// Builds and registers the item, then layers on optional parts. Stats are applied unguarded;
    /// tooltip, icon, model and blast effects go through Safe; the throw has its own try.
    /// </summary>
    public static void Register()
    {
        // Crafted only at a forge of station level 4 or higher.
        var config = new ItemConfig
        {
            Name = Token,
            Description = "$item_oly_draupnir_description",
            CraftingStation = CraftingStations.Forge,
            MinStationLevel = 4,
        };
        // Requirement rows are added before cloning so the CustomItem's recipe is built with them.
        UpgradeCosts.AddClassicRows(config, Costs);
        var item = new CustomItem(Prefab, BasePrefab, config);
        // A null prefab means the clone failed; returning here leaves ItemPrefab null and skips
        // every later step.
        if (item.ItemPrefab == null)
        {
            Jotunn.Logger.LogError("could not clone SpearWolfFang");
            return;
        }
        // DontUnloadUnusedAsset keeps Unity's unused-asset sweep from unloading the recipe.
        if (item.Recipe?.Recipe) item.Recipe.Recipe.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        if (!ItemManager.Instance.AddItem(item))
        {
            Jotunn.Logger.LogError("could not register OLY_Draupnir");
            return;
        }
        // Stored only after AddItem succeeds, so a non-null ItemPrefab means the item is
        // registered.
        ItemPrefab = item.ItemPrefab;
        UpgradeCosts.Apply(item, Costs);

        // All later stat, icon and attack edits go to this one shared data object on the prefab's
        // ItemDrop.
        var shared = item.ItemDrop.m_itemData.m_shared;
        // Throws if BindConfig has not run, since SetStats reads the baked entries without null
        // checks.
        SetStats(shared);
        // Registers IsOurs as the thrown-item test, paired with a condition that always returns
        // true.
        StructureGuard.RegisterThrown(IsOurs, () => true);
        Safe("tooltip", () => DraupnirInfo.Register(shared));
        Safe("upgrade tooltip", () => UpgradeCosts.RegisterTooltip(Costs));
        Safe("icon", () => SetIcon(shared));
        Safe("model", () => DraupnirModel.Build(item.ItemPrefab));

        // the secondary attack becomes the throw; without it the spear has none
        try
        {
            // A null return or an exception both set the cloned secondary attack to type None, so
            // the clone keeps no leftover secondary.
            var throwAttack = DraupnirSpear.Register(shared.m_secondaryAttack);
            if (throwAttack != null) shared.m_secondaryAttack = throwAttack;
            else if (shared.m_secondaryAttack != null) shared.m_secondaryAttack.m_attackType = Attack.AttackType.None;
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogError($"Draupnir Spear: throw not available: {e}");
            if (shared.m_secondaryAttack != null) shared.m_secondaryAttack.m_attackType = Attack.AttackType.None;
        }
        // Runs even when the throw failed to register, since its failure is caught above.
        Safe("blast effects", DraupnirBlast.Register);
    }

    /// <summary>
    /// Runs one optional step and logs any exception under the given label, so Register continues
    /// to the next step.
    /// </summary>
    private static void Safe(string what, Action step)
    {
        try { step(); }
        catch (Exception e) { Jotunn.Logger.LogError($"Draupnir Spear: {what} not available: {e}"); }
    }

    /// <summary>
    /// Writes the baked values over the cloned Fang Spear stats.
    /// </summary>
    private static void SetStats(ItemDrop.ItemData.SharedData shared)
    {
        // A fresh DamageTypes holding only pierce drops every other damage type the base spear
        // had.
        shared.m_damages = new HitData.DamageTypes { m_pierce = _pierce.Value };
        shared.m_damagesPerLevel = new HitData.DamageTypes { m_pierce = _piercePerLevel.Value };
        shared.m_blockPower = _block.Value;
        // Zero per-level block power keeps the block armour the same at every quality.
        shared.m_blockPowerPerLevel = 0f;
        shared.m_timedBlockBonus = _parry.Value;
        shared.m_deflectionForce = _blockForce.Value;
        shared.m_deflectionForcePerLevel = _blockForcePerLevel.Value;
        shared.m_maxDurability = _durability.Value;
        shared.m_durabilityPerLevel = _durabilityPerLevel.Value;
        shared.m_useDurability = true;
        // Four levels match the Level2 to Level4 cost rows and the default unlock thresholds.
        shared.m_maxQuality = 4;
        // Clearing these removes the base spear's on-hit status effect and terrain spawn.
        shared.m_attackStatusEffect = null;
        shared.m_spawnOnHitTerrain = null;
        // Poke stamina is applied only when the clone has a primary attack.
        if (shared.m_attack != null) shared.m_attack.m_attackStamina = _pokeStamina.Value;
    }

    /// <summary>
    /// Loads the icon file if one is found. A missing file or a failed load keeps the Fang Spear's
    /// icon and logs at info level, not as an error.
    /// </summary>
    private static void SetIcon(ItemDrop.ItemData.SharedData shared)
    {
        var path = WeaponVisuals.FindAsset("Icons", "icon_draupnir.png");
        var icon = path != null ? AssetUtils.LoadSpriteFromFile(path) : null;
        // Unity's bool conversion treats a null or destroyed sprite as false.
        if (icon)
        {
            shared.m_icons = new[] { icon };
            return;
        }
        Jotunn.Logger.LogInfo("icon_draupnir.png not found yet: the Draupnir Spear keeps the Fang Spear's icon");
    }

    /// <summary>How many spears this item may have planted at once.</summary>
    internal static int Cap(ItemDrop.ItemData item)
    {
        // Returns 1 while SeveralSpears is unbound or its At check fails for this item; the
        // unbound fallback of 5 matches the default.
        if (SeveralSpears == null || !SeveralSpears.At(item)) return 1;
        return Mathf.Max(1, SpearsAtFullLevel != null ? SpearsAtFullLevel.Value : 5);
    }

    /// <summary>The blast's reach at a quality level.</summary>
    internal static float Radius(int quality)
    {
        // Uses BlastRadius unless WiderBlast is bound and its At check passes for this quality;
        // the fallbacks 3.5 and 4.5 match the bound defaults.
        if (WiderBlast == null || !WiderBlast.At(quality)) return BlastRadius != null ? BlastRadius.Value : 3.5f;
        return WideRadius != null ? WideRadius.Value : 4.5f;
    }

    /// <summary>
    /// Returns false for a null item or missing shared data. Otherwise it matches on the drop
    /// prefab's name or, failing that, on the shared name token.
    /// </summary>
    public static bool IsOurs(ItemDrop.ItemData item)
    {
        return item?.m_shared != null
            && ((item.m_dropPrefab && item.m_dropPrefab.name == Prefab) || item.m_shared.m_name == Token);
    }

    // chest armour whose bracers or sleeves reach the wrist (prefab names)
    internal const string DefaultLongChests =
        "OLY_RageChest, OLY_ValkyrieChest, " +
        "ArmorIronChest, ArmorWolfChest, ArmorPaddedCuirass, " +
        "ArmorCarapaceChest, ArmorFlametalChest, " +
        "ArmorDeepNorthHeavyChest, " +
        "ArmorAshlandsMediumChest";
    /// <summary>
    /// Bound in BindConfig with DefaultLongChests as its default; its changes go through
    /// OlyDraupnirForm.BandSettingsChanged.
    /// </summary>
    internal static ConfigEntry<string> LongBracerChests;
    // the model tuning sliders (oly_tune draupnir)
    internal static ConfigEntry<Vector3> ModelOffset, ModelEuler;
    /// <summary>
    /// Bound in BindConfig with a default of 1 and no range.
    /// </summary>
    internal static ConfigEntry<float> ModelScale;
}
