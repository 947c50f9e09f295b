using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Weapons
{
    /// <summary>
    /// v2.0.0 - the Ullr's prize: a Volley bow with a second work camp.
    ///
    /// The base is the Crude bow re-bossed: a Forge-3 bow strike-clone (never copy the
    /// game's prefab - every pending effect parents under it, B addendum 13.3) whose shot
    /// is the Talon Arrow (its own class, OLY_TalonArrow: normal draggable pickup, normal
    /// level scaling - not the system sentinel of the first build, so splits don't apply;
    /// one +4 level step above an Ullr which is one level off its base). Its look: a worn
    /// forest bow, smooth in its own turn; the throwable, which wasn't, has its turn now.
    ///
    /// The camp, in order of appearance: whole arrows this bow can fire (1 cheap / 2
    /// premium / 3 exceptional, one aimed shot; made in the workbench, from ore already
    /// alloyed); the two-arrow bundle promised for single-shot arrows, where it always
    /// fired as one; the Volley Shot made real (its whole own kit: the matching premium
    /// clone, the level-3 Jotun trio of dark bronze cross broadheads, the level-4
    /// lightning-bolt trio), with the clones' interactions that were tested dead made live
    /// ourselves (axes split in flight on a cross in the same world frame; pickaxes convert
    /// on hit; torches ignite) and nameplates, durability, rarity and search budget between
    /// the trio's copies; and a summon: the Spirit Hawk, a pet on a half-minute timer,
    /// marking and strafing up to three foes (a targeting refusal, a failed summon and a
    /// through-the-terrain marking were the first live build's lessons).
    /// </summary>
    internal static class TalonBow
    {
        // ---------------------------------------------------- identity and constants

        public const string Prefab = "OLY_TalonBow";
        public const string Token = "$item_oly_talonbow";
        public const string Section = "Talon Bow";
        /// <summary>The v2.1.0 upgrades' config section (System-synced: the server decides; clients bind keys only).</summary>
        public const string UnlockSection = "Talon Bow - Unlocks";
        internal const string BasePrefab = "Bow"; // the Crude Bow
        /// <summary>v1.8.0: this weapon's slot in QualityLooks (Q4 looks as ONE PowerUp rebuild).</summary>
        public const string LookKey = "talon";

        private const string Obj = "talon_bow.obj";

        // =================================================================== v1.7.0 visual state

        internal static GameObject ItemPrefab { get; private set; }
        internal static bool HasModel { get; private set; }

        internal static readonly Quaternion MeshInHand = Quaternion.identity;

        // v1.8.0: the bow's hold is MEASURED from the actual vanilla bow (Valheim_bow_item
        // .fbx, found by probing every fbx in the install; `oly_tune talon` shows it
        // beside the model). The LOG crate's tuning served here since 1.7.0 and the bow
        // floated above the left hand: the astray half. Listen for that diagnosis when
        // touching these numbers.
        internal static readonly Vector3 DefaultOffset = new Vector3(-0.148f, -0.049f, -0.186f);

        // =================================================================== config

        private static ConfigEntry<float> _pierce, _piercePerLevel, _pullStamina, _arrowSpeed, _knockback;
        private static ConfigEntry<int> _toolTier;
        private static ConfigEntry<bool> _quiet;

        internal static ConfigEntry<bool> ZoomAtFullPull;
        internal static ConfigEntry<float> ZoomAmount;

        // v2.2.0 appearance (this computer's; a test build's log says which this is):
        // the talon trail, glow strength and the rune and X marks' size.
        internal static ConfigEntry<float> Glow, TrailL2, TrailL3, TrailL4, RuneSize, MarkXSize;

        // The v2.1.0 upgrades: the System's locks (server decides) and their values:
        // level 2 Swift draw, level 3 Rune mark, level 4 Steady aim.
        internal static Unlock SwiftDraw, RuneMark, SteadyAim;
        internal static ConfigEntry<float> SwiftPercent, MarkSeconds, MarkBonus;
        internal static ConfigEntry<float> SteadyPercent;
        internal static ConfigEntry<float> MarkShotDamage, MarkShotStamina, MarkShotCooldown;
        internal static ConfigEntry<bool> FreeHold, PassiveMark;

        internal static ConfigEntry<Vector3> ModelOffset, ModelEuler;
        internal static ConfigEntry<float> ModelScale;

        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "item_oly_talonbow", Section },
            { "item_oly_talonbow_description", "A forest bow strung with talon cord. Its runes wake as it is upgraded." },
            { "se_oly_talonbow", "Powers" },
            { "oly_talon_now_swift", "Swift draw: a full pull takes {0}% less time" },
            { "oly_talon_later_swift", "swift draw" },
            { "oly_talon_now_steady", "Steady aim: a full pull takes {0}% less time in all, and holding it costs no stamina" },
            { "oly_talon_later_steady", "steady aim" },
            { "oly_talon_marked", "Rune mark: it takes more damage from every player" },
            { "se_oly_talonmark", "Rune mark" },
        };
        internal static readonly UpgradeCosts.Path Costs = new UpgradeCosts.Path
        {
            Prefab = Prefab, Weapon = Section, WeaponId = 15,
            Classic = new[]
            {
                new UpgradeCosts.Row("FineWood", 10, 3), new UpgradeCosts.Row("Silver", 10, 4),
                new UpgradeCosts.Row("Feathers", 10, 4), new UpgradeCosts.Row("DeerHide", 4, 0),
            },
            Craft = "FineWood:10, Silver:10, Feathers:10, DeerHide:4",
            Level2 = "Silver:6, FineWood:4, Feathers:6",
            Level3 = "BlackMetal:10, LinenThread:6, Feathers:8",
            Level4 = "YggdrasilWood:10, Eitr:8, Feathers:10",
            Where2 = "$oly_where_mountains", Where3 = "$oly_where_plains", Where4 = "$oly_where_mistlands",
        };
        private static readonly Color IronTint = new Color(0.86f, 0.9f, 0.98f);
        private static readonly Color BronzeTint = new Color(1f, 0.78f, 0.5f);

        // arrow speed feeds the Spirit Hawk BEFORE the prefab registers (the pull speed
        // bakes into ObjectDB clones at fire time - C.10)
        internal static float ArrowSpeed { get; private set; }
        internal static bool Quiet => _quiet == null || _quiet.Value;

        public static void BindConfig(ConfigFile cfg)
        {
            _pierce = Cfg.Baked(cfg, Section, "Pierce at level 1", 58f,
                "The bow's own pierce damage at level 1 (an arrow adds its own).", new AcceptableValueRange<float>(0f, 1000f));
            _piercePerLevel = Cfg.Baked(cfg, Section, "Pierce per upgrade", 8f,
                "Extra pierce per upgrade (8 = 58, 66, 74, 82).", new AcceptableValueRange<float>(0f, 100f));
            _pullStamina = Cfg.Baked(cfg, Section, "Pull stamina per second", 10f,
                "Stamina a pull costs per second (the game halves it at full pull; less with the Bows skill).",
                new AcceptableValueRange<float>(0f, 50f));
            _arrowSpeed = Cfg.Baked(cfg, Section, "Arrow speed", 60f,
                "Arrow speed at full pull, in metres per second (an arrow may add its own).",
                new AcceptableValueRange<float>(10f, 150f));
            _knockback = Cfg.Baked(cfg, Section, "Knockback", 20f,
                "How hard a hit pushes.", new AcceptableValueRange<float>(0f, 200f));
            _toolTier = Cfg.Baked(cfg, Section, "Tool tier", 4,
                "What an arrow from it can break (0-7, as on vanilla weapons).",
                new AcceptableValueRange<int>(0, 7));
            // v1.3.0: quiet like the Huntsman's bow - the whole attack makes little noise
            // at the start (the winding-up of a shot) and at the hit. The real question of
            // 1.3.0, answered: what wakes creatures outward is ATTACK NOISE (huntsman-bow
            // scale ~4 up vs vanilla bows' 10-15).
            _quiet = Cfg.Baked(cfg, Section, "Quiet shots", true,
                "Quiet like the Huntsman bow: a shot and its hit make little noise (sneak shots wake fewer creatures). " +
                "Off: as loud as other bows.");

            // v1.6.0: the drawn-view zoom - the viewmodel's own Field of View camera only
            // (the world around you, and any CURIOSA, is untouched). On only at a full
            // pull (or drawing to reload), and off the moment the draw ends.
            // v1.7.0: amount 0.85 = a little closer (it read as too close at 0.75); a
            // client key (System never syncs it: this computer's view).
            ZoomAtFullPull = Cfg.Local(cfg, Section, "Zoom at full pull", true,
                "At full pull the view eases in a little, and out again when you let go or cancel. Your own view only.");
            ZoomAmount = Cfg.Local(cfg, Section, "Zoom amount", 0.85f,
                "The field of view at full pull, as a share of your normal one (0.85 = a little closer).",
                new AcceptableValueRange<float>(0.5f, 1f));

            // v2.2.0: the appearance the playtest of 2.1.2 asked for - the talon trail
            // rebuilt as a longer glowing blue line for all its arrows' effects, with
            // the glow strength and lengths as live settings; the triple rune as a
            // quiet small one, and the X brought back, red and large, so every player
            // sees a mark (every player's mark, in multiplayer: Rune mark below).
            Glow = Cfg.Advanced(cfg, Section, "Glow strength", 1.6f,
                "Brightness of the blue runes (0 = no glow). Changes live.", new AcceptableValueRange<float>(0f, 4f));
            TrailL2 = Cfg.Advanced(cfg, Section, "Volley trail length at level 2", 0.5f,
                "Length of a Talon Volley arrow's blue trail, in metres.", new AcceptableValueRange<float>(0f, 3f));
            TrailL3 = Cfg.Advanced(cfg, Section, "Volley trail length at level 3", 0.9f,
                "As above, level 3.", new AcceptableValueRange<float>(0f, 3f));
            TrailL4 = Cfg.Advanced(cfg, Section, "Volley trail length at level 4", 1.4f,
                "As above, level 4.", new AcceptableValueRange<float>(0f, 3f));
            RuneSize = Cfg.Advanced(cfg, Section, "Rune mark size", 1f,
                "Size of the small blue rune on a marked creature's body (1 = as designed, 0 = none).",
                new AcceptableValueRange<float>(0f, 4f));
            MarkXSize = Cfg.Local(cfg, Section, "Mark X size", 1f,
                "Size of the red X above a marked creature (1 = as designed; it never gets smaller than a set share of the screen, so it stays readable far away). Your own view only, changes live.",
                new AcceptableValueRange<float>(0.5f, 3f));
            Glow.SettingChanged += (_, __) =>
            {
                QualityLooks.Refresh(LookKey);
                QualityLooks.Refresh("talonarrow");
                QualityLooks.Refresh("talontrail");
                TalonFx.RefreshGlow();
            };

            // v2.1.0: the three level unlocks - each its Forge table's level (the table's
            // own value is the table's; ours change with the conversions). The Marking
            // shot's cost and cooldown and the hold's reach are live values - a whole
            // PowerUp rebuild each, whoever changes them (System-synced as a unit; boards only).
            SwiftDraw = Unlock.Bind(cfg, UnlockSection, "Swift draw", 2,
                "Level unlock: a full pull takes \"Swift draw percent\" less time.");
            SwiftPercent = Cfg.Synced(cfg, UnlockSection, "Swift draw percent", 20f,
                "How much quicker a full pull is with Swift draw.", new AcceptableValueRange<float>(0f, 80f));
            RuneMark = Unlock.Bind(cfg, UnlockSection, "Rune mark", 3,
                "Level unlock: the Marking shot on the Secondary attack (on Valheim's default keys middle click): a quick conjured blue arrow, no pull and no arrow needed, that marks the creature it hits. A red X floats above a marked creature for every player; while it lasts, every player's hits on it do more damage.");
            MarkSeconds = Cfg.Synced(cfg, UnlockSection, "Rune mark seconds", 12f,
                "How long a mark lasts (a new marking hit starts it again; it never stacks).", new AcceptableValueRange<float>(1f, 60f));
            MarkBonus = Cfg.Synced(cfg, UnlockSection, "Rune mark bonus percent", 15f,
                "Extra damage a marked creature takes from players' hits.", new AcceptableValueRange<float>(0f, 100f));
            MarkShotDamage = Cfg.Synced(cfg, UnlockSection, "Marking shot damage factor", 0.45f,
                "The Marking shot's damage as a multiple of the bow's own pierce (times your skill roll, as any shot; physical).", new AcceptableValueRange<float>(0f, 3f));
            MarkShotStamina = Cfg.Synced(cfg, UnlockSection, "Marking shot stamina", 10f,
                "Stamina per Marking shot (less with the Bows skill, as for any attack).", new AcceptableValueRange<float>(0f, 100f));
            MarkShotCooldown = Cfg.Synced(cfg, UnlockSection, "Marking shot cooldown seconds", 4f,
                "Seconds before the next Marking shot.", new AcceptableValueRange<float>(0f, 60f));
            // The v2.1.0 first build's full-pull line is OFF by default from 2.1.2 on: a
            // mark should be a playstyle, spent like any shot (its own stamina and
            // cooldown above), and the system first had annoyed you. On: the old two-
            // window-plus-XP line returns, live, for every player's hits.
            PassiveMark = Cfg.Synced(cfg, UnlockSection, "Passive full-pull mark", false,
                "The first 1.1.0 test build's mark: a fully pulled hit with a real arrow also marks (fire arrows don't). Off: only the Marking shot marks.");
            SteadyAim = Unlock.Bind(cfg, UnlockSection, "Steady aim", 4,
                "Level unlock: a full pull takes \"Steady aim percent\" less time in all (instead of Swift draw's), and holding at full pull costs no stamina.");
            SteadyPercent = Cfg.Synced(cfg, UnlockSection, "Steady aim percent", 35f,
                "How much quicker a full pull is with Steady aim, in all.", new AcceptableValueRange<float>(0f, 80f));
            FreeHold = Cfg.Synced(cfg, UnlockSection, "Free hold at full pull", true,
                "With Steady aim, holding the bow at full pull costs no stamina.");
            ModelOffset = Cfg.Advanced(cfg, "Debug: model fit", "Talon Bow offset", DefaultOffset,
                "Bow position in the left hand: the measured vanilla bow hold (oly_tune talon).");
            ModelEuler = Cfg.Advanced(cfg, "Debug: model fit", "Talon Bow rotation", Vector3.zero,
                "Extra bow rotation in degrees.");
            ModelScale = Cfg.Advanced(cfg, "Debug: model fit", "Talon Bow scale", 1f,
                "Size multiplier (1 = the real 1.50 m bow).");
        }

        public static void Register()
        {
            ItemConfig cfg = new ItemConfig
            {
                Name = Token,
                Description = "$item_oly_talonbow_description",
                // v2.1.0: Forge row 2 until level 3 (the unlocked improvement below),
                // then the sealed-iron Talon rows - the whole conversion in one place:
                // Costs below, the Upgrade tooltip and the Forge tab read it.
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 3
            };
            UpgradeCosts.AddClassicRows(cfg, Costs);

            CustomItem item = new CustomItem(Prefab, BasePrefab, cfg);
            if (item.ItemPrefab == null)
            {
                Logger.LogError("could not clone Bow");
                return;
            }
            if (item.Recipe?.Recipe) item.Recipe.Recipe.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            if (!ItemManager.Instance.AddItem(item))
            {
                Logger.LogError("could not register " + Prefab);
                return;
            }

            ItemPrefab = item.ItemPrefab;

            UpgradeCosts.Apply(item, Costs); // the Olympian Coals 4 completion, as the others

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            SetStats(shared);

            // v2.1.0: a thrown bow hides the whole piece (a throw sheds the slices -
            // Quality 12.2) until a player recovers it, as the arsenal's throwables do.
            StructureGuard.RegisterThrown(IsOurs, () => StructureGuard.TalonSpares == null || StructureGuard.TalonSpares.Value);
            // Every visual step is best-effort: a mistake here must not disable the
            // weapon (J.1.2 lesson) - and each reports its own line.
            Safe("tooltip", () => TalonInfo.Register(shared));
            Safe("upgrade tooltip", () => UpgradeCosts.RegisterTooltip(Costs));
            Safe("icon", () => SetIcon(shared));
            Safe("model", () => SetupModel(item.ItemPrefab));
            Safe("rune mark", TalonMark.Register);
            Safe("volley arrow", TalonArrow.CreatePrefab);
            Safe("spirit hawk", TalonHawk.CreatePrefab);
        }

        private static void Safe(string what, Action step)
        {
            try { step(); }
            catch (Exception e) { Logger.LogError($"Talon Bow: {what} not available: {e}"); }
        }

        private static void SetStats(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_damages = new HitData.DamageTypes { m_pierce = _pierce.Value };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_pierce = _piercePerLevel.Value };
            shared.m_attackForce = _knockback.Value;
            shared.m_toolTier = _toolTier.Value;
            shared.m_maxQuality = 4;              // Ullr's bow family
            shared.m_attackStatusEffect = null;
            shared.m_useDurability = false;       // v2.1.0: the real bow rule, again - a bow
            shared.m_durabilityDrain = 0f;        // never counts down; the Forge mends it
            shared.m_destroyBroken = false;

            Attack a = shared.m_attack;
            if (a != null)
            {
                a.m_drawDurationMin = 2.5f;       // the Forest bow's charge: full pull at 2.5 s
                a.m_drawStaminaDrain = _pullStamina.Value;
                a.m_projectileVel = _arrowSpeed.Value;
                a.m_projectileAccuracy = 0f;      // played accurately - the Jotun bow's rule applies
                a.m_requiresReload = false;       // always one-shot: the real Valheim rule
                if (_quiet.Value)
                {   // the Huntsman's bow's own numbers (2.4 source): quiet, tangible
                    a.m_attackStartNoise = 4f;
                    a.m_attackHitNoise = 4f;
                }
                else
                {
                    a.m_attackStartNoise = 15f;   // the ordinary charge noise
                    a.m_attackHitNoise = 8f;
                }
            }

            ArrowSpeed = Mathf.Max(10f, _arrowSpeed.Value);
        }

        // ---------------------------------------------------------------- look

        /// <summary>
        /// v2.0.0 per-item art: an attached icon_talon_bow.png wins; otherwise the clone's icon
        /// stands in (the code contract: the item ships before the art - the icon-swapping's own
        /// missing-file path, 15.5.2).
        /// </summary>
        private static void SetIcon(ItemDrop.ItemData.SharedData shared)
        {
            string path = WeaponVisuals.FindAsset("Icons", "icon_talon_bow.png");
            Sprite sprite = path != null ? AssetUtils.LoadSpriteFromFile(path) : null;
            if (sprite)
            {
                shared.m_icons = new[] { sprite };
            }
            else
            {
                Logger.LogInfo("icon_talon_bow.png not found yet: the Talon Bow keeps the Crude bow's icon");
            }
        }

        /// <summary>
        /// The per-player copy: the Crude bow's look (the attach subtree cloned - B.9), plus
        /// talon_bow.obj glued over it when attached (no vanilla source for a slim bow, by
        /// design - the renderer then goes invisible: the crate lesson), the Forge glow off,
        /// and the materials read at 4.5 (the ONE-list fan-out). Bows are not the blade
        /// family: a plain MONSTER-layer feet pickup collider, nothing special.
        /// </summary>
        private static void SetupModel(GameObject prefab)
        {
            Transform attach = prefab.transform.Find("attach");
            if (!attach)
            {
                Logger.LogWarning("Talon Bow: the Crude bow has no 'attach'; keeping its look as it is");
                return;
            }
            Transform glow = attach.Find("UpgraderGlow");
            if (glow) UnityEngine.Object.DestroyImmediate(glow.gameObject);

            if (WeaponVisuals.FindAsset("Models", Obj) != null && WeaponVisuals.LoadModel(Obj, out _, out _))
            {   // the whole slim bow over the Crude one's look
                HasModel = WeaponVisuals.Apply(prefab, Spec());
                return;
            }

            Logger.LogInfo("talon_bow.obj not found yet: the Talon Bow keeps the Crude bow's look (it works the same)");
        }

        /// <summary>The view-model version - the same measured numbers (one rule).</summary>
        public static ModelSpec Spec() => new ModelSpec
        {
            Obj = Obj,
            MeshChild = null,
            MeshRotation = MeshInHand,
            Offset = ModelOffset != null ? ModelOffset.Value : DefaultOffset,
            Euler = ModelEuler != null ? ModelEuler.Value : Vector3.zero,
            Scale = ModelScale != null ? ModelScale.Value : 1f,
            GlowLight = Color.clear, // no clone light left on the bow: the FX system owns the glow color (TalonFx.RefreshGlow); a second light would show the right color for one frame first
            Surfaces = Surfaces(1),          // the FIRST swap has no receipt yet: clone guess, real build on frame 2
            LookKey = LookKey,               // Q1 for the 2.0.0 release: the four-level look is QualityLooks' (returns declared in the invariant)
            SurfacesFor = Surfaces
        };

        /// <summary>
        /// v2.1.0: the four looks (Costs.md addendum 15): a cleared silhouette (shorter arms,
        /// comb-less limbs at 4), darker talon wood, the first blue-glow materials and the hawk
        /// bronze cap at 2, the full arrow-rest comb and the second glow layer at 3, and the k=1.5
        /// signature flare with its softened tip at 4 (15.2 - the quality correction); one shared
        /// glow color (the Artemis Relic's blue, Glow 1.6 x the talon family's k: it rises or
        /// falls with Q and the setting).
        /// </summary>
        private static Dictionary<string, SurfaceSpec> Surfaces(int q)
        {
            q = Quality.Clamp(q);
            Color glow = Color.white * ((Glow != null ? Glow.Value : 1.6f) * QualityLooks.K(q));
            SurfaceSpec S(string tex, float metallic, float gloss, Color metal, string glowMap)
                => new SurfaceSpec { Texture = tex, Metallic = metallic, Glossiness = gloss,
                                     MetalColor = metal,
                                     EmissionTexture = glowMap,
                                     Emission = glowMap != null ? glow : Color.black };
            glow.a = 1f; // emission colors compare as RGBA to the cached sharedMaterial

            return new Dictionary<string, SurfaceSpec>
            {
                ["OLY_TalonWood"]    = S(Tex("OLY_Talon_Wood", q), 0.10f, 0.2f, Color.white, GlowMap("OLY_Talon_Wood", q, 2)),
                ["OLY_TalonBronze"]  = S(Tex("OLY_Talon_Bronze", q), 0.8f, 0.45f, BronzeTint, GlowMap("OLY_Talon_Bronze", q, 4)),
                ["OLY_TalonIron"]    = S(Tex("OLY_Talon_Iron", q), 0.7f, 0.35f, IronTint, null),
                ["OLY_TalonLeather"] = S("OLY_Talon_Leather", 0f, 0.1f, Color.white, null),
                ["OLY_TalonCord"]    = S("OLY_Talon_Cord", 0f, 0.12f, Color.white, null),
                ["OLY_TalonString"]  = S(Tex("OLY_Talon_String", q), 0f, 0.1f, Color.white, GlowMap("OLY_Talon_String", q, 3)),
                ["OLY_TalonStone"]   = S(Tex("OLY_Talon_Stone", q), 0.5f, 0.5f, Color.white, GlowMap("OLY_Talon_Stone", q, 3))
            };
        }

        // v2.1.0 part 2: every talon surface has its own Q-step set (talon_wood's
        // look 1 = plain, 2 = glow 1; bronze was plain until 4 where it glows; the
        // iron, leather and cord and the level-1 arms bronze stay single: a named healthy-bend
        // risk - the bow softens visibly by level 3 either way [part 2 outcomes]).
        private static string Tex(string stem, int q)
            => q >= 2 ? WeaponVisuals.TextureOr(stem + "_Q" + q, stem) : stem;

        // A level's own baked-in emission map IF its pack has one (else the level keeps its
        // own matte albedo, unemitting, and only gains the decal at its step - a missing
        // glow step is a cosmetic place-holder, never an error).
        private static string GlowMap(string stem, int q, int from)
        {
            if (q < from) return null;
            var map = stem + "_Glow_Q" + q;
            return WeaponVisuals.HasTexture(map) ? map : null;
        }

        /// <summary>
        /// The crafted bow's real wood material (v2.0.0: the VFX build needs its shader's
        /// emission property - the metal materials don't have one): the ALPHA base albedo,
        /// since the episode-two rework's Talon materials carry their rune glow in a second
        /// layer of exactly this shader.
        /// </summary>
        internal static Material TemplateMaterial()
        {
            if (!ItemPrefab) return null;
            Transform attach = ItemPrefab.transform.Find("attach");
            MeshRenderer template = attach != null ? attach.GetComponentInChildren<MeshRenderer>(true) : ItemPrefab.GetComponentInChildren<MeshRenderer>(true);
            return template && template.sharedMaterial ? template.sharedMaterial : null;
        }

        public static bool IsOurs(ItemDrop.ItemData item)
            => item?.m_shared != null && ((item.m_dropPrefab && item.m_dropPrefab.name == Prefab) || item.m_shared.m_name == Token);

        // v1.0.1 / v1.3.0: the cheap test - the clone never changes its name (prefab-name check = GetPrefabName
        // allocation per event = the create-fire freeze found in v1.0.0 testing).
        public static bool IsOursFast(ItemDrop.ItemData item) => item?.m_shared != null && item.m_shared.m_name == Token;
    }
}
