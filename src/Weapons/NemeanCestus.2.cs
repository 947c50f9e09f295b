// The Nemean Cestus: lion-headed gauntlets cloned from Flesh Rippers.
//
// The secondary attack is cloned from the base and loses its animation; the
// model is rebuilt from the lion head and sleeve meshes on the hands
// (attach_skin), a static head with the hit collider (attach) and a
// sheathed rig (attach_back).
//
// Unlocks: Lion's might (lvl 3) - physical resistances are undone - and
// Guard breaker (lvl 4) - blocks can't stop the punch, and a blocking target
// staggers harder. Per-level: blunt 70 / 82 / 94 / 106; weight 2.

namespace OlympianArsenal.Weapons;

using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using OlympianArsenal.Runtime;
using UnityEngine;

/// <summary>
/// Holds everything for the Nemean Cestus item: config binding, the clone and stat setup in
/// Register, the per-hit unlock logic, and the model rebuild. BindConfig must run before Register,
/// because Register reads _blunt and _bluntPerLevel and the hit hook reads the unlocks.
/// </summary>
internal static class NemeanCestus
{
    /// <summary>
    /// The clone's prefab name. IsOurs matches dropped or held items by it, and Costs, ItemManager
    /// and the log lines refer to it.
    /// </summary>
    public const string Prefab = "OLY_NemeanCestus";
    /// <summary>
    /// Localization token used as the item name. IsOurs also accepts an item whose shared name
    /// equals it when its drop prefab differs.
    /// </summary>
    public const string Token  = "$item_oly_nemeancestus";
    private const string BasePrefab = "FistFenrirClaw"; // Flesh Rippers
    /// <summary>
    /// Key shared by QualityLooks.Build and every QualityLooks.Attach call, so the static head and
    /// both rigs swap looks as one set.
    /// </summary>
    private const string LookKey = "nemean";
    private const string PowerSE = "SE_OLY_NemeanPower";
    public const string Section = "Nemean Cestus";

    // Loaded in BuildVisuals: the lion heads and sleeves per level, and the
    // chain link with its materials.
    internal static readonly Mesh[] Heads = new Mesh[4];
    /// <summary>
    /// Indexed by level minus one, like Heads. All rigs are built from index 0, and later entries
    /// stay null if an earlier model fails to load, because BuildVisuals returns at the first
    /// failure.
    /// </summary>
    internal static readonly Mesh[] Sleeves = new Mesh[4];
    /// <summary>
    /// Stays null, with LinkMats also null, when the chain link model does not load. LinkMats is
    /// only built after a successful load.
    /// </summary>
    internal static Mesh Link;
    internal static Material[] LinkMats;

    // ---- config (balance synced; looks per client) ----
    private static ConfigEntry<float> _blunt, _bluntPerLevel;
    /// <summary>
    /// Synced balance values, read where the jab is handled rather than in this class.
    /// </summary>
    internal static ConfigEntry<float> JabReach, JabStagger;
    internal static ConfigEntry<float> GuardBreakStagger;
    /// <summary>
    /// Both unlocks are tested per hit in OnHit against the weapon's level: Lion's might from level
    /// 3 and Guard breaker from level 4.
    /// </summary>
    internal static Unlock GuardBreaker, LionsMight;
    /// <summary>
    /// Local look options, so each client may differ without affecting balance.
    /// </summary>
    internal static ConfigEntry<bool> Chains, Fists, HolsterDrop; internal static ConfigEntry<float> LinkScale;
    // Model fit: gauntlet offsets from the wrist (metres) and extra turns
    // (degrees), lion head offset and tilt.
    internal static ConfigEntry<Vector3> OffsetR, OffsetL, EulerR, EulerL, HeadOffset, HeadTilt;
    // Default fit.
    private static readonly Vector3 FitOffset = new Vector3(-0.010f, 0.100f, -0.020f);
    /// <summary>
    /// Debug fit scale; allowed range 0.5 to 2.
    /// </summary>
    internal static ConfigEntry<float> ModelScale;

    // ---- translations (en) ----
    public static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        ["item_oly_nemeancestus"] = Section,
        ["item_oly_nemeancestus_description"] =
            "Lion-headed gauntlets hammered from the hide of the Nemean lion. The lions " +
            "leap out on their chains to strike from afar. Upgrading them lets the lion " +
            "grow.",
        ["se_oly_nemeanpower"] = "Powers of the Nemean lion",
        ["oly_nemean_now_guardbreak"] = "Guard breaker: blocks can't stop your punches",
        ["oly_nemean_later_guardbreak"] = "guard breaker",
        ["oly_nemean_now_might"] = "Lion's might: hard hides and shells can't soften your blows",
        ["oly_nemean_later_might"] = "lion's might",
    };

    /// <summary>
    /// The 22 here is also passed to CreateInfoSE, RegisterHitHook and UnlockTooltips.Register,
    /// which ties the status effect, hook and tooltips to this weapon.
    /// </summary>
    internal static readonly UpgradeCosts.Path Costs = new UpgradeCosts.Path
    {
        Prefab = Prefab, Weapon = Section, WeaponId = 22,
        Classic = new[] // silver, claws, chain and fur
        {
            new UpgradeCosts.Row("Silver", 20, 8), new UpgradeCosts.Row("WolfClaw", 4, 2),
            new UpgradeCosts.Row("Chain", 2), new UpgradeCosts.Row("WolfPelt", 3),
        },
        Craft = "Silver:20, WolfClaw:4, Chain:2, WolfPelt:3",
        Level2 = "Silver:8, WolfClaw:4, Obsidian:4, WolfPelt:2",
        Level3 = "BlackMetal:15, WolfClaw:6, LoxPelt:4, Chain:2",
        Level4 = "Eitr:10, BlackMetal:15, Carapace:8, ScaleHide:4, WolfClaw:8",
        Where2 = "$oly_where_mountains", Where3 = "$oly_where_plains", Where4 = "$oly_where_mistlands",
    };

    /// <summary>
    /// Must run before Register and before any hit, since those read the entries bound here.
    /// </summary>
    public static void BindConfig(ConfigFile cfg)
    {
        // Default 70 plus 12 per level gives 70, 82, 94 and 106 for levels 1 to 4. The game adds
        // the per-level value once for each level above 1, e.g. level 3 is 70 + 2 × 12 = 94.
        _blunt = Cfg.Baked(cfg, Section, "Blunt damage", 70f,
            "Base blunt damage (Flesh Rippers: 60 slash; Mjolnir: 70 blunt + 20 lightning).",
            new AcceptableValueRange<float>(0f, 1000f));
        _bluntPerLevel = Cfg.Baked(cfg, Section, "Blunt per upgrade", 12f,
            "Extra blunt damage per item level (70 / 82 / 94 / 106).",
            new AcceptableValueRange<float>(0f, 100f));
        Cfg.Migrate(_bluntPerLevel, 6f, 12f, "2.2.1");
        // The range floor of 2 m matches the reach of the other punches, so the jab never reaches
        // shorter.
        JabReach = Cfg.Synced(cfg, Section, "Chain jab reach", 2.5f,
            "How far (m) the combo's last punch reaches: the lion fist shoots out on its chain " +
            "(the other punches: 2 m).",
            new AcceptableValueRange<float>(2f, 10f));
        JabStagger = Cfg.Synced(cfg, Section, "Chain jab stagger", 2f,
            "Stagger multiplier of the chain jab (on top of the combo finisher's double damage).",
            new AcceptableValueRange<float>(0f, 10f));
        GuardBreaker = Unlock.Bind(cfg, Section, "Guard breaker", 4,
            "Your punches can't be blocked by an enemy that is blocking (players in PvP, " +
            "creatures with shields), and they stagger it harder (\"Guard breaker stagger\").");
        // The floor of 1 means a guard-broken hit is never made to stagger less. OnHit also clamps
        // to at least 1.
        GuardBreakStagger = Cfg.Synced(cfg, Section, "Guard breaker stagger", 2f,
            "Stagger multiplier on a guard-broken hit.",
            new AcceptableValueRange<float>(1f, 10f));
        LionsMight = Unlock.Bind(cfg, Section, "Lions might", 3,
            "Monsters that resist blunt, slash or pierce (Seekers, Lox, Trolls, Morgen ...) take your " +
            "hits as if they didn't: they take what any other monster would, stagger included. " +
            "Weaknesses still count; immunities, players and buildings are left alone.");
        Chains = Cfg.Local(cfg, Section, "Show chains", true,
            "Draw the chains while a lion fist is out.");
        Fists = Cfg.Local(cfg, Section, "Clenched fists", true,
            "With the Cestus in the hands, the fingers stay curled into a fist (they poked out of the " +
            "gauntlets in the open-handed idle and walk).");
        HolsterDrop = Cfg.Local(cfg, Section, "Put-away drop", true,
            "Putting the Cestus away drops the lion heads to the ground (they sink into dust); drawing " +
            "it, they leap back into the fists if they still lie near, else they regrow on the fists from sand.");
        LinkScale = Cfg.Local(cfg, Section, "Chain link size", 1.4f,
            "Size of the chain links (1 = the model's 4 cm links).",
            new AcceptableValueRange<float>(0.5f, 3f));
        // These fit entries are read live by the rig code, so edits in game move the model without
        // re-registering.
        OffsetR = Cfg.Advanced(cfg, "Nemean Cestus - Debug: model fit", "Right offset", FitOffset,
            "Right gauntlet position from the wrist, in metres: x = towards the back of the hand, " +
            "y = along the forearm to the fist, z = to the thumb side (oly_tune nemeanR). Changes live.");
        EulerR = Cfg.Advanced(cfg, "Nemean Cestus - Debug: model fit", "Right rotation", Vector3.zero,
            "Right gauntlet extra turn (degrees, same axes). Changes live.");
        OffsetL = Cfg.Advanced(cfg, "Nemean Cestus - Debug: model fit", "Left offset", FitOffset,
            "Left gauntlet position from the wrist (as the right one).");
        EulerL = Cfg.Advanced(cfg, "Nemean Cestus - Debug: model fit", "Left rotation", Vector3.zero,
            "Left gauntlet extra turn (degrees).");
        ModelScale = Cfg.Advanced(cfg, "Nemean Cestus - Debug: model fit", "Scale", 1.25f,
            "Gauntlet scale.", new AcceptableValueRange<float>(0.5f, 2f));
        HeadOffset = Cfg.Advanced(cfg, "Nemean Cestus - Debug: model fit", "Head offset", Vector3.zero,
            "Both lion heads' extra position from their sleeve, in metres on the same axes " +
            "(x = towards the back of the hand: negative = under the fist; y = forward). " +
            "Changes live (oly_tune nemeanhead).");
        HeadTilt = Cfg.Advanced(cfg, "Nemean Cestus - Debug: model fit", "Head tilt", Vector3.zero,
            "Both lion heads' extra turn round their back (the hinge on the sleeve's ring), " +
            "degrees on the same axes: z positive = the snout swings down under the fist. " +
            "Changes live (oly_tune nemeanhead rot).");
    }

    // Per-level quality look: Q3 and Q4 add a glow texture, Q4 a darker tint,
    // less metal gloss and stronger emission.
    private static Dictionary<string, SurfaceSpec> SurfacesFor(int level)
    {
        // Example at level 4: the Q4 texture and glow, a 0.55 grey tint, metal gloss 0.45 and
        // emission 2.2. At level 2 there is no glow texture, so Emission is black and the Q2
        // texture falls back to Q1 if missing.
        int q = Quality.Clamp(level);
        // If the glow texture is not found, emitTex is presumably null, so the Emission line below
        // turns black and the level shows no glow.
        string emitTex = q >= 3 ? WeaponVisuals.TextureOr("OLY_Nemean_Q" + q + "_Glow") : null;
        float emitMax = q >= 4 ? 2.2f : 1.2f;
        return new Dictionary<string, SurfaceSpec>
        {
            [Prefab] = new SurfaceSpec
            {
                Texture = WeaponVisuals.TextureOr("OLY_Nemean_Q" + q, "OLY_Nemean_Q1"),
                MetalMap = "OLY_Nemean_Metal",
                Metallic = 1f, Glossiness = 0.3f, MetalGloss = q >= 4 ? 0.45f : 0.5f,
                Tint = q >= 4 ? new Color(0.55f, 0.55f, 0.55f) : Color.white,
                EmissionTexture = emitTex,
                Emission = emitTex != null ? new Color(emitMax, emitMax, emitMax) : Color.black,
            },
        };
    }

    /// <summary>
    /// Builds the item from the Flesh Rippers clone. It stops with an error, and leaves the item
    /// unregistered, if cloning or AddItem fails.
    /// </summary>
    public static void Register()
    {
        ItemConfig config = new ItemConfig
        {
            Name = Token,
            Description = "$item_oly_nemeancestus_description",
            CraftingStation = CraftingStations.Forge,
            MinStationLevel = 3,
        };
        // Rows go into the ItemConfig before the CustomItem is built, because the constructor
        // consumes the config to make the recipe.
        UpgradeCosts.AddClassicRows(config, Costs);
        CustomItem item = new CustomItem(Prefab, BasePrefab, config);
        if (item.ItemPrefab == null)
        {
            Jotunn.Logger.LogError("could not clone FistFenrirClaw");
            return;
        }
        // DontUnloadUnusedAsset keeps Unity's unused-asset unloading from discarding the recipe
        // object.
        if (item.Recipe?.Recipe) item.Recipe.Recipe.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        if (!ItemManager.Instance.AddItem(item))
        {
            Jotunn.Logger.LogError("could not register OLY_NemeanCestus");
            return;
        }
        // Applied only after AddItem succeeds, so the cost path attaches to a registered item.
        UpgradeCosts.Apply(item, Costs);

        ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
        // Replacing the whole DamageTypes struct drops the base item's slash, leaving only blunt
        // from config.
        s.m_damages = new HitData.DamageTypes { m_blunt = _blunt.Value };
        s.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = _bluntPerLevel.Value };
        // Levels 1 to 4, which matches the four head and sleeve meshes and the Q1 to Q4 looks.
        s.m_maxQuality = 4;
        s.m_weight = 2f;
        // The item is attached as a two-handed weapon.
        s.m_attachOverride = ItemDrop.ItemData.ItemType.TwoHandedWeapon;

        // The secondary attack is shared with the base item: clone it, then
        // drop its animation.
        if (s.m_secondaryAttack != null)
        {
            // Cloning first matters: writing to the shared attack would also strip the animation
            // from Flesh Rippers.
            s.m_secondaryAttack = Effects.CloneAttack(s.m_secondaryAttack);
            s.m_secondaryAttack.m_attackAnimation = "";
        }
        // Runs after the stats are set; if it bails out early the item still registers, keeping
        // the base claws' look.
        BuildVisuals(item.ItemPrefab);

        // Level 1 icon.
        string icon = WeaponVisuals.FindAsset("Icons", "icon_nemean_cestus_Q1.png");
        // If the icon file is missing, sprite stays null and the base item's icons are kept.
        Sprite sprite = icon != null ? Jotunn.Utils.AssetUtils.LoadSpriteFromFile(icon) : null;
        if (sprite) s.m_icons = new[] { sprite };

        // Unlock powers: info status effect, per-hit hook and tooltip lines.
        SE_OLY_Power status = UnlockTooltips.CreateInfoSE<SE_OLY_Power>(PowerSE, 22, "$se_oly_nemeanpower");
        // The info effect is worn while equipped. Its hook runs OnHit only for items IsOurs
        // accepts.
        s.m_equipStatusEffect = status;
        SE_OLY_Power.RegisterHitHook(22, IsOurs, OnHit);
        UnlockTooltips.Register(22, TooltipLines);
        UpgradeCosts.RegisterTooltip(Costs);
    }

    /// <summary>
    /// Each line shows the unlock's "now" text when reached, otherwise its "later" name.
    /// </summary>
    private static void TooltipLines(TipLines t)
    {
        t.Unlock(GuardBreaker, TipLines.T("$oly_nemean_now_guardbreak"), "$oly_nemean_later_guardbreak");
        t.Unlock(LionsMight, TipLines.T("$oly_nemean_now_might"), "$oly_nemean_later_might");
    }

    /// <summary>
    /// Runs once per outgoing hit with the hit passed by ref, so changes to damage, block or
    /// stagger land on the hit actually sent. Might runs before the guard-break changes, and each
    /// unlock is applied on its own.
    /// </summary>
    private static void OnHit(SE_OLY_Power se, Player p, ItemDrop.ItemData weapon, Character target, ref HitData hit)
    {
        // The Unity bool test also rejects a target object that has been destroyed.
        if (hit == null || !target) return;
        if (LionsMight.At(weapon)) Might(target, hit);
        if (!GuardBreaker.At(weapon)) return;
        // Guard breaker also marks a hit on a non-blocking target as unblockable; only the extra
        // stagger needs IsBlocking.
        hit.m_blockable = false; // blocks no longer stop the punch
        // A blocking target staggers harder.
        if (target.IsBlocking()) hit.m_staggerMultiplier *= Mathf.Max(1f, GuardBreakStagger.Value);
    }

    // Lion's might: undo the target's blunt, slash and pierce resistances,
    // taking the hit weak spot's modifiers if there is one. Players untouched.
    private static void Might(Character target, HitData hit)
    {
        // Only non-player characters get the boost.
        if (target.IsPlayer()) return;
        // Stays null when no weak spot's collider is the exact one struck. GetDamageModifiers then
        // gives the body's modifiers.
        WeakSpot spot = null; // exact collider match
        if (hit.m_hitCollider && target.m_weakSpots != null)
            foreach (WeakSpot w in target.m_weakSpots)
                if (w && w.m_collider == hit.m_hitCollider) { spot = w; break; }
        // Modifiers of the exact part struck, so a weak spot's own resistances are the ones
        // undone.
        HitData.DamageModifiers mods = target.GetDamageModifiers(spot);
        // Used only in the trace log below.
        float before = hit.m_damage.GetTotalPhysicalDamage();
        // Pre-scales each physical bucket so the target's own resistance brings it back to plain
        // damage. Example: 100 blunt on a Resistant target becomes 200 here, then is halved to 100
        // when applied. Fire, frost and other buckets are untouched.
        hit.m_damage.m_blunt *= Undo(mods.m_blunt);
        hit.m_damage.m_slash *= Undo(mods.m_slash);
        hit.m_damage.m_pierce *= Undo(mods.m_pierce);
        if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            Jotunn.Logger.LogInfo($"Lion's might: {target.name} blunt {mods.m_blunt}: physical {before:0.#} -> {hit.m_damage.GetTotalPhysicalDamage():0.#} sent");
    }

    /// The multiplier that takes a resisted bucket back to normal:
    /// Resistant 0.5 → x2, VeryResistant 0.25 → x4, SlightlyResistant 0.75
    /// → x4/3; everything else (weaknesses, immunity) stays x1.
    private static float Undo(HitData.DamageModifier m)
    {
        // Only the three resistance levels are matched. Weak, immune, ignore and normal all fall
        // to 1, so weaknesses keep their bonus and immunity still gives zero.
        switch (m)
        {
            case HitData.DamageModifier.Resistant:          return 2f;
            case HitData.DamageModifier.VeryResistant:      return 4f;
            // Four thirds in float: 0.75 × 4/3 = 1, so SlightlyResistant also returns to plain
            // damage.
            case HitData.DamageModifier.SlightlyResistant:  return 1.3333334f;
            default:                                        return 1f;
        }
    }

    // ------------------------------------------------ model + tunable rig

    /// Loads the lion meshes, builds the per-level looks, then rebuilds the
    /// prefab's attach_skin rig, the static head under 'attach' and a
    /// sheathed 'attach_back' rig.
    private static void BuildVisuals(GameObject prefab)
    {
        // A template material is required for every look. Without one nothing is rebuilt and the
        // prefab keeps the base claws.
        Material template = FindTemplate(prefab);
        if (!template)
        {
            Jotunn.Logger.LogError("Flesh Rippers material not found; the Nemean Cestus keeps the claws");
            return;
        }
        // Heads and sleeves for each level; the first head's material names
        // drive the looks.
        List<string> k1 = null;
        for (int v = 1; v <= 4; v++)
        {
            // A failed load returns at once, so no rig, static head or looks are built, and later
            // array slots stay null.
            if (!WeaponVisuals.LoadModel($"nemean_head_L{v}.obj", out Heads[v - 1], out List<string> hn)) return;
            if (!WeaponVisuals.LoadModel($"nemean_sleeve_L{v}.obj", out Sleeves[v - 1], out List<string> sn)) return;
            // Only the level-1 head's material names feed QualityLooks.Build. The other levels'
            // meshes must use the same material slots.
            if (k1 == null) k1 = hn;
        }
        if (WeaponVisuals.LoadModel("nemean_chain_link.obj", out Link, out List<string> ln))
            LinkMats = WeaponVisuals.BuildMaterials(template, ln, new Dictionary<string, SurfaceSpec>
            {
                // chain iron
                ["OLY_NemeanIron"] = new SurfaceSpec { Texture = "OLY_Nemean_Iron", Metallic = 0.75f, Glossiness = 0.4f, MetalColor = new Color(0.8f, 0.8f, 0.8f) },
            });
        // looks[0] is the level-1 material set, which seeds every renderer built below.
        var looks = QualityLooks.Build(LookKey, template, k1, SurfacesFor);
        Material[] claw = looks[0];

        // attach_skin: the gauntlet rig on the hands
        Transform fists = prefab.transform.Find("attach_skin");
        // Built as the unsheathed rig, which is the only kind that gets the 'equiped' child.
        if (fists)
            BuildRig(fists, claw, closed: false);
        else
            Jotunn.Logger.LogWarning("Flesh Rippers has no attach_skin; the Nemean Cestus shows no gauntlets in the hands");

        // attach: the claws hidden, a static head and sleeve in their place
        Transform attach = prefab.transform.Find("attach");
        // Both the static head and the rebuilt attach_back depend on 'attach' being present.
        // Without it neither is made.
        if (attach)
        {
            // includeInactive is true, so inactive claw parts are hidden too. The colliders are
            // disabled so only the box added below takes the hit.
            foreach (Renderer r in attach.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (Collider c in attach.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            GameObject staticRoot = new GameObject("OLY_nemean_static") { layer = attach.gameObject.layer };
            staticRoot.transform.SetParent(attach, false);
            // The 90° turn on x orients the head and sleeve meshes inside the attach point.
            staticRoot.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            List<Renderer> staticRs = new List<Renderer>();
            GameObject st = Piece(staticRoot.transform, "head", Heads[0], claw, staticRs);
            Piece(staticRoot.transform, "sleeve", Sleeves[0], claw, staticRs);
            BoxCollider sc = st.AddComponent<BoxCollider>(); // the blow's hit point
            // The box sits 0.1 m below the head mesh's bounds centre on the head's local y, sized
            // 0.25 × 0.45 × 0.2 m.
            sc.center = Heads[0].bounds.center + new Vector3(0f, -0.1f, 0f);
            sc.size = new Vector3(0.25f, 0.45f, 0.2f);
            staticRoot.AddComponent<NemeanStatic>();
            QualityLooks.Attach(attach, LookKey, staticRs.ToArray());

            // attach_back: rebuilt as a sheathed rig.
            Transform back = prefab.transform.Find("attach_back");
            // DestroyImmediate takes effect at once, so the new object of the same name never
            // coexists with the old one.
            if (back) Object.DestroyImmediate(back.gameObject);
            GameObject backRoot = new GameObject("attach_back") { layer = attach.gameObject.layer };
            // Created inactive, then moved to first place among the prefab's children.
            backRoot.SetActive(false);
            backRoot.transform.SetParent(prefab.transform, false);
            backRoot.transform.SetAsFirstSibling();
            BuildRig(backRoot.transform, claw, closed: true);
        }
    }

    /// <summary>
    /// Prefers a material whose shader name contains "Creature". Otherwise it takes the first
    /// renderer with any material, and returns null only when no renderer has one.
    /// </summary>
    private static Material FindTemplate(GameObject prefab)
    {
        foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            if (r && r.sharedMaterial && r.sharedMaterial.shader && r.sharedMaterial.shader.name.Contains("Creature"))
                return r.sharedMaterial;
        foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            if (r && r.sharedMaterial) return r.sharedMaterial;
        return null;
    }

    /// Clears the root, then builds hand_R / hand_L (sleeve) and head_R /
    /// head_L (lion head); unsheathed rigs also get an inactive 'equiped'
    /// object. A NemeanRig and the quality looks go on the root.
    private static void BuildRig(Transform root, Material[] mats, bool closed)
    {
        // Iterating from the end keeps indices valid, since DestroyImmediate removes each child at
        // once.
        for (int i = root.childCount - 1; i >= 0; i--) Object.DestroyImmediate(root.GetChild(i).gameObject);
        // The base rig's Animator is removed with its bones.
        Animator anim = root.GetComponent<Animator>();
        if (anim) Object.DestroyImmediate(anim);
        List<Renderer> rs = new List<Renderer>();
        // hand_ and head_ are siblings under the root rather than nested, so each one's transform
        // is set on its own.
        foreach (string side in new[] { "R", "L" })
        {
            Transform h = new GameObject("hand_" + side) { layer = 12 }.transform;
            h.SetParent(root, false);
            // Every rig starts with the level-1 sleeve and head meshes.
            Piece(h, "sleeve", Sleeves[0], mats, rs);
            Transform head = new GameObject("head_" + side) { layer = 12 }.transform;
            head.SetParent(root, false);
            Piece(head, "model", Heads[0], mats, rs);
        }
        if (!closed)
        {
            GameObject smash = new GameObject("equiped");
            smash.transform.SetParent(root, false);
            smash.SetActive(false);
        }
        // m_sheathed tells the rig whether it is the back copy (true) or the hand copy (false).
        root.gameObject.AddComponent<NemeanRig>().m_sheathed = closed;
        // All renderers from both sides register under one look key, so they change together.
        QualityLooks.Attach(root, LookKey, rs.ToArray());
    }

    /// <summary>
    /// The new object takes its parent's layer. Its renderer is added to rs so the caller can hand
    /// it to QualityLooks.
    /// </summary>
    private static GameObject Piece(Transform parent, string name, Mesh mesh, Material[] mats, List<Renderer> rs)
    {
        GameObject go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        // sharedMaterials assigns the given array's materials without making per-renderer copies.
        mr.sharedMaterials = mats;
        rs.Add(mr);
        return go;
    }

    /// <summary>
    /// Null item or missing shared data gives false. Otherwise either the drop prefab name or the
    /// shared token name must match.
    /// </summary>
    public static bool IsOurs(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null) return false;
        return (item.m_dropPrefab && item.m_dropPrefab.name == Prefab) || item.m_shared.m_name == Token;
    }
}
