/*
 * Builds and registers a frost axe item by cloning AxeIron through Jotunn. BindConfig creates the
 * config entries. Register then sets damage, quality and durability, hooks a frost status effect
 * and level unlocks, and swaps the secondary attack for a throw built from SpearFlint's. The throw
 * fires a cloned spear projectile that stays where it lands and carries the axe mesh on a spin
 * child handed to LeviathanThrown. BindConfig must run before Register, because Spec,
 * CreateProjectile and AddFrostLight read entries without null checks. A sheathed copy is built
 * under attach_back, and its pivot and model are kept in static fields so config changes can
 * re-pose it live.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Runtime;
using UnityEngine;
using static OlympianArsenal.Runtime.UpgradeCosts;

namespace OlympianArsenal.Weapons
{
    /// <summary>
    /// Leviathan Axe: a frost axe cloned from AxeIron with its own model and per-quality looks. Hits build up frost, the secondary
    /// attack throws the axe, which lodges where it hits until it is recalled, and a faint blue light and frost mist sit at the head.
    /// On the back it hangs head up, leaning to your left.
    /// </summary>
    internal static class LeviathanAxe
    {
        /// <summary>
        /// Name of the registered item prefab; IsOurs compares a dropped item's prefab name against
        /// it.
        /// </summary>
        public const string Prefab = "OLY_LeviathanAxe";
        /// <summary>
        /// Localization token used as the item name; IsOurs also accepts an item whose shared name
        /// equals it, which covers items without a drop prefab.
        /// </summary>
        public const string Token = "$item_oly_leviathanaxe";
        /// <summary>
        /// Name given to the cloned SpearFlint projectile in CreateProjectile.
        /// </summary>
        public const string ProjectilePrefab = "OLY_LeviathanAxe_projectile";

        /// <summary>
        /// Cloned for the item, and read again later: its first mesh renderer's material is the
        /// base for the thrown model, and its force field feeds the thrown axe's mist repel.
        /// </summary>
        private const string BasePrefab = "AxeIron";
        private const string Obj = "leviathan_axe.obj";
        /// <summary>
        /// A 90 degree turn about the local x axis, used for the held model and as the base of the
        /// back copy's pose in ApplyBack.
        /// </summary>
        private static readonly Quaternion MeshInHand = new Quaternion(0.7071068f, 0f, 0f, 0.7071068f);
        /// <summary>
        /// Multiplied by ModelScale everywhere the model is sized or placed: in Spec, the aura
        /// position, the thrown model and the back copy. With ModelScale 1 the model is 1.35 times
        /// its mesh size.
        /// </summary>
        private const float BaseScale = 1.35f;
        /// <summary>
        /// Added once to the primary attack's range in Register.
        /// </summary>
        private const float ExtraReach = 0.30f;

        /// <summary>
        /// Read only in Register and CreateThrow, so their values are taken when the item and its
        /// throw are built.
        /// </summary>
        private static ConfigEntry<float> _slash, _slashPerLevel, _frost, _frostPerLevel, _chop, _chopPerLevel;
        private static ConfigEntry<float> _throwStamina, _throwSpeed;
        /// <summary>
        /// Of these, this class reads only AutoRecallSeconds, once, to size the lodged projectile's
        /// stay time.
        /// </summary>
        internal static ConfigEntry<float> ReturnSpeed, ReturnDamage, AutoRecallSeconds, AutoRecallDistance, ReturnCurve, RecallSeek;
        internal static ConfigEntry<bool> ReachForAxe, FrostAura;
        internal static ConfigEntry<float> GlowIntensity;
        private static readonly Color FrostLight = new Color(0.55f, 0.82f, 1f);           // Bone Mace blue
        /// <summary>
        /// Point in the model frame where the light and mist sit; AddFrostAura scales it by
        /// BaseScale times ModelScale and adds ModelOffset.
        /// </summary>
        private static readonly Vector3 HeadCentre = new Vector3(0.05f, 0f, 0.493f);
        internal static ConfigEntry<Vector3> ModelOffset, ModelEuler;
        internal static ConfigEntry<float> ModelScale;
        // Sheathed pose: the back slot's per-hand offset/rotation (x right, y up, z forward) and the debug tweaks on top (both local).
        internal static ConfigEntry<Vector3> BackOffset, BackEuler;
        /// <summary>
        /// Combined in BackDesigned with a -90 degree turn about x; the lean is applied second,
        /// about the forward axis.
        /// </summary>
        private const float BackLean = 22f;               // designed: head up, 22 degrees to your left
        /// <summary>
        /// ApplyBack lays this distance along the model's y axis, scales it, and rotates it with
        /// the held pose to find the point to pin at the back slot.
        /// </summary>
        private const float EyeZ = 0.473f;                // head eye (haft entry) in the model frame
        /// <summary>
        /// Unity composes right to left, so the -90 degree turn about x happens first and the -22
        /// degree lean about forward happens second.
        /// </summary>
        private static readonly Quaternion BackDesigned = Quaternion.AngleAxis(-BackLean, Vector3.forward) * Quaternion.AngleAxis(-90f, Vector3.right);
        /// <summary>
        /// Set by BuildBack and read by ApplyBack; they stay null until BuildBack succeeds, so live
        /// config changes before then do nothing to the back pose.
        /// </summary>
        private static Transform s_backPivot, s_backModel;
        /// <summary>
        /// Keys carry no leading "$" here, unlike Token; the "{0}" and "{1}" slots are filled in by
        /// the code that shows these strings.
        /// </summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            ["item_oly_leviathanaxe"] = "Leviathan Axe",
            ["item_oly_leviathanaxe_description"] = "A frost-forged axe that always comes back to your hand.",
            ["oly_levi_unlock_frozenreturn"] = "Frozen return: hits on the way back count twice",
            ["oly_levi_unlock_frostburst"] = "Frost burst: catching the axe sends out a ring of frost",
            ["oly_levi_unlock_instantfreeze"] = "Instant freeze: a thrown hit freezes at once",
            ["oly_levi_unlock_yggdrasil"] = "Yggdrasil chopping: the swing cuts Yggdrasil shoots",
            ["oly_levi_unlock_at"] = "from level {0}",
            ["oly_levi_keys"] = "Throw {0} · recall {1}",
            ["oly_levi_secondary"] = "right click",
            ["oly_levi_now_frozenreturn"] = "Return hits count twice",
            ["oly_levi_now_frostburst"] = "Catch: ring of frost",
            ["oly_levi_now_yggdrasil"] = "Cuts Yggdrasil shoots",
            ["oly_levi_now_instantfreeze"] = "Thrown hits freeze at once",
            ["oly_levi_later_frozenreturn"] = "frozen return",
            ["oly_levi_later_frostburst"] = "frost burst",
            ["oly_levi_later_yggdrasil"] = "Yggdrasil chopping",
            ["oly_levi_later_instantfreeze"] = "instant freeze",
        };
        /// <summary>
        /// One key shared by the held, thrown and sheathed renderers and lights, so
        /// QualityLooks.Refresh(LookKey) reaches all of them.
        /// </summary>
        internal const string LookKey = "levi";
        private static readonly Color SteelTint = new Color(0.85f, 0.9f, 1f);
        /// <summary>
        /// Surfaces divides this value by 1.2, so the default gives a glow factor of 1 and 2.4
        /// doubles every glow.
        /// </summary>
        internal static ConfigEntry<float> RuneGlowLevel;                // brightness of the rune/knot emission (1.2 = the design level)

        /// <summary>
        /// Must run before Spec, Register or any back pose change, because those read ModelOffset,
        /// ModelScale, GlowIntensity and FrostAura directly.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            _slash = Cfg.Baked(cfg, "Leviathan Axe", "Slash damage", 60f, "Base slash damage (Iron Axe: 60).");
            _slashPerLevel = Cfg.Baked(cfg, "Leviathan Axe", "Slash per upgrade", 6f, "Extra slash damage per quality level.");
            _frost = Cfg.Baked(cfg, "Leviathan Axe", "Frost damage", 35f, "Base frost damage (slows enemies).");
            _frostPerLevel = Cfg.Baked(cfg, "Leviathan Axe", "Frost per upgrade", 5f, "Extra frost damage per quality level.");
            _chop = Cfg.Baked(cfg, "Leviathan Axe", "Chop damage", 50f, "Woodcutting damage (Iron Axe: 50). The tool tier is the Iron Axe's; \"Yggdrasil chopping\" raises the swing's to the Black Metal Axe's.");
            _chopPerLevel = Cfg.Baked(cfg, "Leviathan Axe", "Chop per upgrade", 3f, "Extra chop damage per quality level.");
            _throwStamina = Cfg.Baked(cfg, "Leviathan Axe", "Throw stamina", 15f, "Stamina cost of throwing the axe.");
            _throwSpeed = Cfg.Baked(cfg, "Leviathan Axe", "Throw speed", 30f, "Throw speed in m/s.");
            ReturnSpeed = Cfg.Synced(cfg, "Leviathan Axe", "Return speed", 35f, "Speed of the recalled axe in m/s.");
            ReturnDamage = Cfg.Synced(cfg, "Leviathan Axe", "Return damage", 0.6f, "Damage dealt on the way back, as a fraction of a normal hit.", new AcceptableValueRange<float>(0f, 2f));
            AutoRecallSeconds = Cfg.Synced(cfg, "Leviathan Axe", "Auto recall after", 60f, "Seconds after which a lodged axe flies back by itself.");
            AutoRecallDistance = Cfg.Synced(cfg, "Leviathan Axe", "Auto recall distance", 80f, "Metres after which the axe flies back by itself.");
            ReturnCurve = Cfg.Synced(cfg, "Leviathan Axe", "Return curve", 1f, "How the recalled axe swings in: positive comes in from your right, negative from your left, 0 flies straight back.", new AcceptableValueRange<float>(-2f, 2f));
            RecallSeek = Cfg.Synced(cfg, "Leviathan Axe", "Recall seek range", 4f, "On the way back the axe swerves to enemies within this many metres of its path and strikes them, up to its level in hits; 0 = it flies straight back.", new AcceptableValueRange<float>(0f, 10f));
            ReachForAxe = Cfg.Local(cfg, "Leviathan Axe", "Reach for the axe", true, "Hold the arm out towards the returning axe to catch it.");
            RuneGlowLevel = Cfg.Local(cfg, "Leviathan Axe", "Rune glow", 1.2f, "Brightness of the glowing runes and knots on the head and wing; changes live (0 = off).", new AcceptableValueRange<float>(0f, 3f));
            // Live update: each level-1 surface that still has an emission texture is pushed
            // again, then every renderer registered under LookKey is refreshed. At level 1 only
            // the Gem glows, and when rune glow is 0 no surface has an emission texture.
            RuneGlowLevel.SettingChanged += (_, __) =>
            {
                foreach (KeyValuePair<string, SurfaceSpec> kv in Surfaces())
                    if (kv.Value.EmissionTexture != null) WeaponVisuals.UpdateSurface(kv.Key, kv.Value);
                QualityLooks.Refresh(LookKey);
            };
            FrostAura = Cfg.Local(cfg, "Leviathan Axe", "Frost aura", true, "A faint frost mist and falling snowflakes around the axe head (needs a restart).");
            GlowIntensity = Cfg.Local(cfg, "Leviathan Axe", "Frost glow", 0.6f, "Brightness of the faint blue light from the axe head; 0 = off (needs a restart).", new AcceptableValueRange<float>(0f, 3f));
            // The frost and unlock helpers bind their own entries under the same section, before
            // the debug entries below.
            LeviathanFrost.BindConfig(cfg, "Leviathan Axe");
            LeviathanUnlocks.BindConfig(cfg, "Leviathan Axe");
            // Model fit entries are read by Spec, AddFrostAura, CreateProjectile and ApplyBack;
            // only the back copy follows their changes live.
            ModelOffset = Cfg.Advanced(cfg, "Debug: model fit", "Leviathan offset", Vector3.zero, "Model position in the hand (oly_tune leviathan).");
            ModelEuler = Cfg.Advanced(cfg, "Debug: model fit", "Leviathan rotation", Vector3.zero, "Extra model rotation in degrees.");
            ModelScale = Cfg.Advanced(cfg, "Debug: model fit", "Leviathan scale", 1f, "Extra size multiplier on top of the axe's built-in size.");
            // The default here is repeated as the fallback in ApplyBack, for when the entry is
            // null.
            BackOffset = Cfg.Advanced(cfg, "Debug: model fit", "Leviathan back offset", new Vector3(-0.10f, -0.20f, 0f), "Where the sheathed axe sits, in metres from the back slot: x = to your right, y = up, z = forward (into the back). (0, 0, 0) puts the head's eye (where the haft enters the head) right at the slot, which is above your right shoulder blade. Changes live.");
            BackEuler = Cfg.Advanced(cfg, "Debug: model fit", "Leviathan back rotation", Vector3.zero, "Extra turn of the sheathed axe, in degrees: x tilts the head towards (+) or away from (-) your back, y turns the axe about the vertical, z swings the haft back towards vertical (+) or further out to your left (-). (0, 0, 0) = head up, edge out to your right, haft running 22 degrees off vertical down to your left hip. Changes live.");
            // Every back pose and model fit change re-poses the sheathed copy and the local
            // sockets through RefreshBack.
            BackOffset.SettingChanged += (_, __) => RefreshBack();
            BackEuler.SettingChanged += (_, __) => RefreshBack();
            ModelOffset.SettingChanged += (_, __) => RefreshBack();
            ModelEuler.SettingChanged += (_, __) => RefreshBack();
            ModelScale.SettingChanged += (_, __) => RefreshBack();
        }

        /// <summary>
        /// Builds a fresh spec on each call from the current config values, so callers get the
        /// model fit as it stands at that moment.
        /// </summary>
        public static ModelSpec Spec()
        {
            // Surfaces gives the level-1 set, and SurfacesFor hands over the per-level builder so
            // other levels can be built on demand.
            return new ModelSpec
            {
                Obj = Obj,
                MeshChild = null,
                MeshRotation = MeshInHand,
                Offset = ModelOffset.Value,
                Euler = ModelEuler.Value,
                Scale = BaseScale * ModelScale.Value,
                TrailBase = 0.353f,
                TrailTip = 0.633f,
                Surfaces = Surfaces(),
                LookKey = LookKey,
                SurfacesFor = Surfaces,
            };
        }

        private static Color RuneGlow => new Color(RuneGlowLevel?.Value ?? 1.2f, RuneGlowLevel?.Value ?? 1.2f, RuneGlowLevel?.Value ?? 1.2f);

        /// <summary>
        /// Default surface set: the same as quality level 1.
        /// </summary>
        private static Dictionary<string, SurfaceSpec> Surfaces() => Surfaces(1);

        // Per-quality looks: the level's texture sheet and glow mask, with more glowing parts at higher levels.
        private static Dictionary<string, SurfaceSpec> Surfaces(int level)
        {
            // The glow tables below have five entries, so q must land between 0 and 4.
            int q = Quality.Clamp(level);
            (string tex, string glowTex) a = (
                q > 1 ? WeaponVisuals.TextureOr("OLY_LeviV4_Q" + q, "OLY_LeviV4_Q1") : "OLY_LeviV4_Q1",
                q > 1 ? WeaponVisuals.TextureOr("OLY_LeviV4_Glow_Q" + q, "OLY_LeviV4_Glow_Q1") : "OLY_LeviV4_Glow_Q1");
            // Falls back to a factor of 1 when BindConfig has not run yet.
            float runeGlow = RuneGlowLevel != null ? RuneGlowLevel.Value / 1.2f : 1f;
            // Worked example at q = 3 with the default rune glow (factor 1): gemGlow is 1.15 and
            // bandGlow is 1.15. At q = 1, bandGlow is 0 and gemGlow is 0.45.
            float gemGlow = new[] { 0f, 0.45f, 0.8f, 1.15f, 1.6f }[q] * runeGlow;
            float bandGlow = new[] { 0f, 0f, 0.8f, 1.15f, 1.6f }[q] * runeGlow;
            // Every part shares the level's texture pair. Only the Gem glows at every level; the
            // Collar and Langet glow from level 3, and the Wood from level 4.
            return new Dictionary<string, SurfaceSpec>
            {
                ["OLY_LeviV4_Steel"] = SK(0.7f, 0.45f, 0f, ref a), ["OLY_LeviV4_Edge"] = SK(0.55f, 0.28f, 0f, ref a), ["OLY_LeviV4_Blunt"] = SK(0.45f, 0.62f, 0f, ref a),
                ["OLY_LeviV4_Wood"] = SK(0f, 0.65f, q >= 4 ? bandGlow : 0f, ref a),
                ["OLY_LeviV4_Wrap"] = SK(0f, 0.85f, 0f, ref a), ["OLY_LeviV4_Cord"] = SK(0f, 0.9f, 0f, ref a), ["OLY_LeviV4_Fit"] = SK(0.7f, 0.4f, 0f, ref a), ["OLY_LeviV4_Rivet"] = SK(0.9f, 0.3f, 0f, ref a),
                ["OLY_LeviV4_Collar"] = SK(0.7f, 0.4f, q >= 3 ? bandGlow : 0f, ref a),
                ["OLY_LeviV4_Langet"] = SK(0.7f, 0.4f, q >= 3 ? bandGlow : 0f, ref a),
                ["OLY_LeviV4_Gem"] = SK(0f, 0.2f, gemGlow, ref a),
                ["OLY_LeviV4_Gold"] = SK(0.6f, 0.55f, 0f, ref a),
            };
        }

        /// <summary>
        /// Upgrade cost data used three ways: AddClassicRows and Apply use it when building the
        /// recipe, and RegisterTooltip uses it for the tooltip.
        /// </summary>
        internal static readonly Path Costs = new Path
        {
            Prefab = Prefab, Weapon = "Leviathan Axe", WeaponId = 4,
            Classic = new[]
            {
                new Row("Silver", 20, 7), new Row("Iron", 10, 3), new Row("FreezeGland", 6, 2), new Row("DragonTear", 2, 0),
            },
            Craft = "Silver:30, Iron:10, FreezeGland:6, DragonTear:2",
            Level2 = "Silver:7, Iron:3, FreezeGland:2", Level3 = "BlackMetal:14, LinenThread:4, FreezeGland:4", Level4 = "Eitr:10, BlackMetal:10, FreezeGland:6",
            Where2 = "$oly_where_mountains", Where3 = "$oly_where_plains", Where4 = "$oly_where_mistlands",
        };

        /// <summary>
        /// Order matters here. The item must be cloned and added before its shared data is edited,
        /// and AddFrostAura must run before BuildBack, which copies the aura's children.
        /// </summary>
        public static void Register()
        {
            // Crafted at the forge, station level 3 or higher.
            ItemConfig cfg = new ItemConfig() { Name = Token, Description = "$item_oly_leviathanaxe_description", CraftingStation = CraftingStations.Forge, MinStationLevel = 3 };
            AddClassicRows(cfg, Costs);
            CustomItem item = new CustomItem(Prefab, BasePrefab, cfg);
            // Stops when the clone fails, so nothing below touches a null prefab.
            if (item.ItemPrefab == null) { Jotunn.Logger.LogError("could not clone AxeIron"); return; }
            // DontUnloadUnusedAsset keeps Unity's unused-asset sweep from unloading the recipe.
            if (item.Recipe?.Recipe) item.Recipe.Recipe.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            // If the item manager rejects the item, registration stops before stats, throw and
            // visuals are set.
            if (!ItemManager.Instance.AddItem(item)) { Jotunn.Logger.LogError("could not register " + Prefab); return; }
            Apply(item, Costs);

            // Shared data belongs to the prefab, so every copy of the item takes these values.
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_damages.m_slash = _slash.Value;
            shared.m_damages.m_frost = _frost.Value;
            shared.m_damages.m_chop = _chop.Value;
            shared.m_damagesPerLevel.m_slash = _slashPerLevel.Value;
            shared.m_damagesPerLevel.m_frost = _frostPerLevel.Value;
            shared.m_damagesPerLevel.m_chop = _chopPerLevel.Value;
            // Four quality levels, matching the Level2 to Level4 costs and the five-entry glow
            // tables indexed by level.
            shared.m_maxQuality = 4;
            // A broken axe is kept rather than destroyed.
            shared.m_destroyBroken = false;
            shared.m_maxDurability = 200f;
            shared.m_durabilityPerLevel = 50f;
            // The range bump is skipped when the cloned item has no primary attack.
            if (shared.m_attack != null) shared.m_attack.m_attackRange += ExtraReach;

            // Frost build-up on every hit.
            try { LeviathanFrost.Register(); if (LeviathanFrost.BuildUp) { shared.m_attackStatusEffect = LeviathanFrost.BuildUp; shared.m_attackStatusEffectChance = 1f; } }
            catch (System.Exception e) { Jotunn.Logger.LogError("Leviathan freeze not available: " + e); }
            // Failures are logged and do not stop the item from registering.
            try { LeviathanUnlocks.Register(ThrowRegistry.Get("Leviathan")); }
            catch (System.Exception e) { Jotunn.Logger.LogError("Leviathan level unlocks not available: " + e); }

            UpgradeCosts.RegisterTooltip(Costs);

            // The secondary attack throws the axe projectile.
            Attack thrown = CreateThrow(CreateProjectile());
            if (thrown != null) shared.m_secondaryAttack = thrown;

            // The bool from Apply decides whether the back pose is built, since BuildBack needs
            // the held mesh child it sets up.
            bool equipped = WeaponVisuals.Apply(item.ItemPrefab, Spec());
            // Runs before BuildBack so the OLY_FrostAura and OLY_FrostGlow children exist to be
            // copied.
            AddFrostAura(item.ItemPrefab);
            if (equipped) { try { BuildBack(item.ItemPrefab); } catch (System.Exception e) { Jotunn.Logger.LogError("Leviathan sheathed pose not available: " + e); } }

            // The icon is optional: the cloned icons stay unless the file is found and loads.
            string iconFile = WeaponVisuals.FindAsset("Icons", "icon_leviathan_axe.png");
            Sprite icon = iconFile != null ? AssetUtils.LoadSpriteFromFile(iconFile) : null;
            if (icon) shared.m_icons = new[] { icon };
        }

        /// <summary>
        /// Clones SpearFlint's secondary throw and aims it at the axe projectile, so the throw
        /// keeps the spear's animation and timing.
        /// </summary>
        private static Attack CreateThrow(GameObject projectile)
        {
            GameObject spear = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("SpearFlint");
            Attack throwing = spear ? spear.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack : null;
            if (throwing == null || !projectile)
            {
                Jotunn.Logger.LogWarning("SpearFlint throw not found; the Leviathan Axe keeps the Iron Axe's secondary");
                return null;
            }
            Attack a = Effects.CloneAttack(throwing);
            // The thrown axe is not taken out of the inventory.
            a.m_consumeItem = false;
            a.m_attackProjectile = projectile;
            a.m_destroyPreviousProjectile = true;             // one axe out at a time
            // Maximum and minimum velocity are set to the same value, so the throw leaves at the
            // configured speed, 30 m/s by default.
            a.m_projectileVel = a.m_projectileVelMin = _throwSpeed.Value;
            a.m_projectileAccuracy = 1f;
            a.m_projectileAccuracyMin = 0.5f;
            a.m_attackStamina = _throwStamina.Value;
            a.m_startEffect = Effects.With(a.m_startEffect, "sfx_spear_throw");
            return a;
        }

        /// <summary>
        /// Returns null when SpearFlint or its projectile is missing, and also when cloning fails;
        /// CreateThrow then falls back.
        /// </summary>
        private static GameObject CreateProjectile()
        {
            // The SpearFlint throw's projectile, cloned, with the axe model as its visual.
            GameObject spearPrefab = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("SpearFlint");
            GameObject template = spearPrefab ? spearPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack?.m_attackProjectile : null;
            if (!template) { Jotunn.Logger.LogWarning("spear projectile not found; the Leviathan Axe cannot be thrown"); return null; }
            GameObject axe = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(ProjectilePrefab, template);
            if (!axe) return null;

            // No respawned item: the axe stays where it hits until it is recalled.
            Projectile ownP = axe.GetComponent<Projectile>();
            // Together, these settings keep the projectile in the world where it lands instead of
            // dropping an item, and keep it from parenting to bones or rigidbodies.
            ownP.m_respawnItemOnHit = false;
            ownP.m_spawnOnTtl = false;
            ownP.m_stayAfterHitStatic = true;
            ownP.m_stayAfterHitDynamic = true;
            ownP.m_attachToClosestBone = false;
            ownP.m_attachToRigidBody = false;
            ownP.m_ttl = 8f;
            // With the default auto recall of 60 seconds, a lodged axe lasts 90 seconds. The value
            // is read once here, so later changes to AutoRecallSeconds do not change it.
            ownP.m_stayTTL = AutoRecallSeconds.Value + 30f;
            ownP.m_gravity = 2f;
            ownP.m_rayRadius = 0.25f;
            // The projectile's own visual rotation is turned off; the spin child given to
            // LeviathanThrown carries the turning instead.
            ownP.m_rotateVisual = 0f;
            ownP.m_canHitWater = true;

            // The network view is marked not persistent.
            ZNetView sync = axe.GetComponent<ZNetView>();
            if (sync) sync.m_persistent = false;

            // Moves the spear's trail child 0.1 back along the local z axis.
            Transform orb = axe.transform.Find("trail");
            if (orb) orb.localPosition = new Vector3(0f, 0f, -0.1f);

            Mesh axeMesh;
            List<string> slots;
            // Added even without the model, so the thrown behaviour still runs with the spear
            // visuals.
            var script = axe.AddComponent<LeviathanThrown>();
            bool haveModel = WeaponVisuals.LoadModel(Obj, out axeMesh, out slots);
            if (haveModel)
            {
                // The spear mesh is removed and any other mesh renderers are disabled, so only the
                // axe model shows.
                Transform spear = axe.transform.Find("spear");
                if (spear) Object.DestroyImmediate(spear.gameObject);
                foreach (MeshRenderer extra in axe.GetComponentsInChildren<MeshRenderer>(true)) extra.enabled = false;
                // AxeIron's material is the base for the axe's surface materials. If it is
                // missing, the new renderer gets no materials assigned.
                Material steel = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(BasePrefab)?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
                float s = BaseScale * ModelScale.Value;
                // The visuals ride their own spin child.
                GameObject spin = new GameObject("levi_spin");
                spin.transform.SetParent(axe.transform, false);
                GameObject model = new GameObject("levi_model") { layer = axe.layer };
                model.transform.SetParent(spin.transform, false);
                // The offset is scaled with the model: at s = 1.35 the model sits about 0.315
                // below the spin pivot.
                model.transform.localPosition = new Vector3(0f, -0.233f * s, 0f);
                model.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
                model.transform.localScale = Vector3.one * s;
                // At s = 1.35 the bite offset is (0, 0, -0.2025).
                script.m_biteOffset = new Vector3(0f, 0f, -0.15f * s);
                model.AddComponent<MeshFilter>().sharedMesh = axeMesh;
                MeshRenderer mr = model.AddComponent<MeshRenderer>();
                // Materials are built from the level-1 surfaces; the look key and renderer list
                // passed on below let quality looks restyle them.
                if (steel) mr.sharedMaterials = WeaponVisuals.BuildMaterials(steel, slots, Surfaces());
                script.m_lookKey = LookKey;
                script.m_lookRenderers = new Renderer[] { mr };
                script.m_spinVisual = spin.transform;
                // The light is parented to the projectile root, not the spin child, so it does not
                // turn with the model; it is skipped when Frost glow is 0.
                AddFrostLight(axe.transform, Vector3.zero, 3f);
                // Copied from AxeIron only if that prefab has the force field.
                AddMistRepel(Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(BasePrefab), axe.transform, Vector3.zero);
            }
            else
            {
                Jotunn.Logger.LogError("leviathan_axe.obj not found: the thrown Leviathan Axe will look like a spear (broken install?)");
            }
            // Registered only after all changes, so the prefab is complete when added.
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(axe);
            return axe;
        }

        // The frost mist (copied from the silver mace's effects) and the faint blue light at the axe head.
        private static void AddFrostAura(GameObject prefab)
        {
            // The aura and light hang under the held "attach" child; without it nothing is added.
            Transform attach = prefab.transform.Find("attach");
            if (!attach) return;
            // With the default fit (zero offset, scale 1), this puts them at (0.0675, 0, 0.666).
            Vector3 at = ModelOffset.Value + HeadCentre * BaseScale * ModelScale.Value;   // follows the configured model fit
            if (FrostAura.Value)
            {
                // MaceSilver's "attach/effects" child is copied as the mist, and only when Frost
                // aura is on.
                GameObject mist = WeaponVisuals.CopyChild(Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("MaceSilver"), "attach/effects", attach);
                // The fixed name is what BuildBack looks for when copying the mist to the back.
                if (mist) { mist.name = "OLY_FrostAura"; mist.transform.localPosition = at; mist.transform.localScale = Vector3.one * 0.6f; }
            }
            // A 2.2 m point light, registered with QualityLooks as a light only, with no
            // renderers; skipped when Frost glow is 0.
            Light telltale = AddFrostLight(attach, at, 2.2f);
            if (telltale) QualityLooks.Attach(attach, LookKey, null, new[] { telltale });
        }

        // The sheathed pose: a copy of the held model on a pivot under "attach_back", with the head's mist and light copied along.
        private static void BuildBack(GameObject prefab)
        {
            Transform attach = prefab.transform.Find("attach");
            // Finds the held mesh child made by WeaponVisuals.Apply, through the same spec.
            Transform source = WeaponVisuals.MeshChildOf(prefab, Spec());
            MeshFilter mf = source ? source.GetComponent<MeshFilter>() : null;
            MeshRenderer mr = source ? source.GetComponent<MeshRenderer>() : null;
            // Leaves quietly if any held part is missing; the static back fields then stay unset.
            if (!attach || !mf || !mr || !mf.sharedMesh) return;
            Transform old = prefab.transform.Find("attach_back");
            // Any existing attach_back is removed first, so there is one back holder, not a
            // duplicate.
            if (old) Object.DestroyImmediate(old.gameObject);
            int layer = source.gameObject.layer;
            GameObject back = new GameObject("attach_back") { layer = layer };
            // The holder is created inactive and put first among the prefab's children.
            back.SetActive(false);
            back.transform.SetParent(prefab.transform, false);
            back.transform.SetAsFirstSibling();
            GameObject pivot = new GameObject("OLY_back") { layer = layer };
            pivot.transform.SetParent(back.transform, false);
            GameObject model = new GameObject("OLY_back_model") { layer = layer };
            model.transform.SetParent(pivot.transform, false);
            // Shares the held mesh, materials and shadow mode, so the back copy looks like the
            // held axe.
            model.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            MeshRenderer copy = model.AddComponent<MeshRenderer>();
            copy.sharedMaterials = mr.sharedMaterials;
            copy.shadowCastingMode = mr.shadowCastingMode;
            List<Light> look = new List<Light>();
            // Copies the mist and light made by AddFrostAura. Either is skipped when absent, for
            // example with Frost aura off or Frost glow 0.
            foreach (string n in new[] { "OLY_FrostAura", "OLY_FrostGlow" })
            {
                Transform st = attach.Find(n);
                if (st == null) continue;
                GameObject part = Object.Instantiate(st.gameObject, pivot.transform, false);
                part.name = n;
                Light parent = part.GetComponent<Light>();
                if (parent) look.Add(parent);
            }
            // The repel goes to the held light's local position, reused in the pivot's frame, or
            // to the pivot origin when there is no light.
            AddMistRepel(prefab, pivot.transform, attach.Find("OLY_FrostGlow") ? attach.Find("OLY_FrostGlow").localPosition : Vector3.zero);
            // Only the most recently built back copy is tracked for live re-posing.
            s_backPivot = pivot.transform;
            s_backModel = model.transform;
            // Posed before QualityLooks.Attach registers the copy and its lights; a null light
            // list is passed when none were copied.
            ApplyBack();
            QualityLooks.Attach(back.transform, LookKey, new Renderer[] { copy }, look.Count > 0 ? look.ToArray() : null);
        }

        // Poses the back copy: the model gets the in-hand fit, and the pivot puts the head's eye at the back slot.
        private static void ApplyBack()
        {
            // Returns until BuildBack has run and the config is bound.
            if (s_backPivot == null || s_backModel == null || ModelOffset == null || ModelEuler == null || ModelScale == null) return;
            // The same pose the held model gets: MeshInHand first, then the extra rotation from
            // config.
            Quaternion axePose = MeshInHand * Quaternion.Euler(ModelEuler.Value);
            float scale = BaseScale * ModelScale.Value;
            s_backModel.localPosition = ModelOffset.Value;
            s_backModel.localRotation = axePose;
            s_backModel.localScale = Vector3.one * scale;
            // Worked example with no extra rotation and scale 1.35: (0, 0.639, 0) is turned by
            // MeshInHand onto z, so track is (0, 0, 0.639) plus ModelOffset.
            Vector3 track = ModelOffset.Value + axePose * new Vector3(0f, EyeZ * scale, 0f);
            // The fallbacks match the config defaults, for use when the entries are null.
            SheathPose.Pose(s_backPivot, SheathPose.BackOneHandedJoint, BackDesigned, track, BackOffset?.Value ?? new Vector3(-0.10f, -0.20f, 0f), BackEuler?.Value ?? Vector3.zero);
        }

        /// <summary>
        /// Called from every back pose and model fit setting change.
        /// </summary>
        private static void RefreshBack()
        {
            ApplyBack();
            SheathPose.RefreshLocalBack();   // a wielded / thrown axe re-poses its local sockets live
        }

        // Copies the source prefab's particle force field so the mist is pushed around the head.
        private static void AddMistRepel(GameObject source, Transform parent, Vector3 at)
        {
            // Looks for the force field under the source's UpgraderGlow. A missing source, child
            // or component adds nothing.
            Transform stock = source ? source.transform.Find("attach/UpgraderGlow/Particle System Force Field") : null;
            if (!stock || !stock.GetComponent<ParticleSystemForceField>()) return;
            GameObject repel = Object.Instantiate(stock.gameObject, parent, false);
            repel.name = "OLY_MistRepel";
            repel.transform.localPosition = at;
        }

        /// <summary>
        /// Returns null when Frost glow is 0 or below, so callers check the result. Intensity is
        /// read once, which is why a change needs a restart.
        /// </summary>
        private static Light AddFrostLight(Transform parent, Vector3 at, float range)
        {
            if (GlowIntensity.Value <= 0f) return null;
            var go = new GameObject("OLY_FrostGlow");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = FrostLight;
            light.intensity = GlowIntensity.Value;
            light.range = range;
            light.shadows = LightShadows.None;
            return light;
        }

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, shared data must exist, and then either the drop
        /// prefab name or the shared name has to match.
        /// </summary>
        public static bool IsOurs(ItemDrop.ItemData item) =>
            item?.m_shared != null && (item.m_dropPrefab && item.m_dropPrefab.name == Prefab || item.m_shared.m_name == Token);

        /// <summary>
        /// Glossiness is 0.9 minus roughness, clamped to 0.05 to 0.9: Steel (0.45) gets 0.45, and
        /// Cord (0.9) gets 0.05. Emission is white times glow, with the glow texture, only when
        /// glow is above 0; otherwise it is black with no texture.
        /// </summary>
        private static SurfaceSpec SK(float metal, float rough, float glow, ref (string tex, string glowTex) a)
        {
            return new SurfaceSpec { Texture = a.tex, Metallic = metal, Glossiness = Mathf.Clamp(0.9f - rough, 0.05f, 0.9f),
                EmissionTexture = glow > 0f ? a.glowTex : null, Emission = glow > 0f ? Color.white * glow : Color.black };
        }
    }
}
