/*
 * Builds a heavy sword item by cloning THSwordKrom, giving it configurable slash and lightning
 * damage, a chain-lightning prefab spawned on hits and a secondary slam copied from SledgeIron's
 * attack. BindConfig must run before Register or Spec, because both read the Value of config
 * entries that stay null until it binds them. Register creates and registers the item through
 * Jotunn, then sets its stats. It builds one chain prefab that the primary attack, the slam and
 * OlympusUnlocks all share, and hooks the slam into AreaAttackOverride. It then adds the unlock
 * tooltip and applies the visuals from Spec, whose Surfaces map material names to textures and
 * quality-scaled emission.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Runtime;
using UnityEngine;

namespace OlympianArsenal.Weapons
{
    // Blade of Olympus — the heavy Krom sword with a god's power: a lightning
    // primary attack that sometimes arcs to nearby enemies, and a slow heavy
    // slam (it also drives the Divine Reckoning path).
    internal static class BladeOfOlympus
    {
        /// <summary>
        /// Name of the cloned prefab; IsOurs also compares a drop prefab's name against it.
        /// </summary>
        public const string Prefab = "OLY_BladeOfOlympus";
        /// <summary>
        /// Item name token with its leading "$"; the English table holds the same key without it.
        /// IsOurs also matches on this, so an item whose drop prefab is unset is still recognised.
        /// </summary>
        public const string Token = "$item_oly_bladeofolympus";
        private const string BasePrefab = "THSwordKrom";
        private const string ChainPrefab = "OLY_ChainLightning_Olympus";
        /// <summary>
        /// Shared key, passed both into ModelSpec and to AreaAttackOverride.Register, tying the
        /// model look and the slam override to this weapon.
        /// </summary>
        internal const string LookKey = "Olympus";

        /// <summary>
        /// All of these stay null until BindConfig runs; Register, Spec, CreateChainLightning and
        /// CreateDivineReckoning read their Value directly.
        /// </summary>
        private static ConfigEntry<float> _slash, _slashPerLevel, _lightning, _lightningPerLevel;
        private static ConfigEntry<float> _chainChance, _chainChanceSecondary, _chainDamage, _chainJump;
        private static ConfigEntry<float> _slamDamage, _slamStamina, _slamRadius;
        private static ConfigEntry<float> _glowIntensity;
        internal static ConfigEntry<Vector3> ModelOffset, ModelEuler;
        internal static ConfigEntry<float> ModelScale;

        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            {"item_oly_bladeofolympus", "Blade of Olympus"},
            {"item_oly_bladeofolympus_description", "A god-forged greatsword humming with stolen thunder."},
            {"oly_olympus_power", "Powers"},
            { "oly_olympus_unlock_chain", "Chain lightning forks to one more enemy at every jump" },
            { "oly_olympus_unlock_storm", "Storm strike: Divine Reckoning calls a sky bolt onto the strongest enemy it hits" },
            { "oly_olympus_unlock_wrath", "Wrath of Olympus: a wider Divine Reckoning that staggers every enemy it hits" },
            { "oly_olympus_unlocks_off", "Upgrade powers are switched off" },
            { "oly_olympus_now_chain", "Chain lightning forks wider" },
            { "oly_olympus_now_storm", "Divine Reckoning: sky bolt" },
            { "oly_olympus_now_wrath", "Divine Reckoning: wide, staggers" },
            { "oly_olympus_later_chain", "wider chain lightning" },
            { "oly_olympus_later_storm", "storm strike" },
            { "oly_olympus_later_wrath", "Wrath of Olympus" },
        };

        /// <summary>
        /// Base tint for the glow and edge emission; the glow light in Spec uses the same numbers.
        /// </summary>
        private static readonly Color Lightning = new Color(0.55f, 0.85f, 1f);
        /// <summary>
        /// Indexed by q - 1, so the four entries cover quality 1 to 4, matching m_maxQuality. For
        /// example, at q = 3 the glow surface gets Lightning × 2.5 × K(3).
        /// </summary>
        private static readonly float[] GlowStrength = {0.63f, 0.63f, 2.5f, 2.5f};
        /// <summary>
        /// Only quality 4 has a non-zero edge strength, so the edge surface emits black at quality
        /// 1 to 3.
        /// </summary>
        private static readonly float[] EdgeStrength = {0f, 0f, 0f, 2.5f};
        private const float BladeGlowStrength = 2f;

        /// <summary>
        /// One object feeds three calls: AddClassicRows before the item is built, Apply after
        /// AddItem succeeds, and RegisterTooltip. WeaponId 1 is the same id given to
        /// UnlockTooltips.Register and CreateInfoSE.
        /// </summary>
        internal static readonly UpgradeCosts.Path Costs = new UpgradeCosts.Path
        {
            Prefab = Prefab, Weapon = "Blade of Olympus", WeaponId = 1,
            Classic = new[]
            {
                new UpgradeCosts.Row("BlackMetal", 20, 7), new UpgradeCosts.Row("Eitr", 10, 3),
                new UpgradeCosts.Row("Thunderstone", 4, 1), new UpgradeCosts.Row("Coins", 200, 50),
                new UpgradeCosts.Row("TrophyEikthyr", 1, 0),
            },
            Craft  = "BlackMetal:20, Eitr:10, Thunderstone:4, TrophyEikthyr:1",
            Level2 = "BlackMetal:7, Eitr:3, Thunderstone:1, Coins:100",
            Level3 = "FlametalNew:10, Eitr:6, Thunderstone:2, Coins:200",
            Level4 = "FaderDrop:1, FlametalNew:15, GemstoneBlue:1, Thunderstone:4",
            Where2 = "$oly_where_mistlands", Where3 = "$oly_where_ashlands", Where4 = "$oly_where_fader",
        };

        /// <summary>
        /// Binds every setting for the weapon, plus OlympusUnlocks' own settings, so both exist
        /// before Register runs.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            _slash = Cfg.Baked(cfg, "Blade of Olympus", "Slash damage", 125f,
                "Base slash damage (Krom: 150).");
            _slashPerLevel = Cfg.Baked(cfg, "Blade of Olympus", "Slash per upgrade", 6f,
                "Extra slash damage per quality level.");
            _lightning = Cfg.Baked(cfg, "Blade of Olympus", "Lightning damage", 35f, "Base lightning damage.");
            _lightningPerLevel = Cfg.Baked(cfg, "Blade of Olympus", "Lightning per upgrade", 5f,
                "Extra lightning damage per quality level.");
            _chainChance = Cfg.Baked(cfg, "Blade of Olympus", "Chain lightning chance", 0.20f,
                "Chance per hit for the primary attack to chain lightning to nearby enemies.",
                new AcceptableValueRange<float>(0, 1));
            _chainChanceSecondary = Cfg.Baked(cfg, "Blade of Olympus", "Divine Reckoning chain chance", 1f,
                "Chance per enemy hit by the heavy slam to release chain lightning.",
                new AcceptableValueRange<float>(0, 1));
            _chainDamage = Cfg.Baked(cfg, "Blade of Olympus", "Chain lightning damage", 60f,
                "Lightning damage of each chain jump.");
            _chainJump = Cfg.Baked(cfg, "Blade of Olympus", "Chain jump chance", 1f,
                "Chance for chain lightning to jump on to each nearby enemy (vanilla weapons: 0.3).",
                new AcceptableValueRange<float>(0, 1));
            _slamDamage = Cfg.Baked(cfg, "Blade of Olympus", "Divine Reckoning damage multiplier", 1.5f,
                "Damage of the heavy slam relative to a normal hit.");
            _slamStamina = Cfg.Baked(cfg, "Blade of Olympus", "Divine Reckoning stamina", 35f,
                "Stamina cost of the heavy slam.");
            _slamRadius = Cfg.Baked(cfg, "Blade of Olympus", "Divine Reckoning radius", 4f,
                "Radius (m) of the slam's impact area.");
            // Both Migrate calls follow the entries they act on. Their second number equals the
            // default each entry was just bound with: 125 for slash and 1.5 for the slam.
            Cfg.Migrate(_slash, 155f, 125f, "0.4.0");
            Cfg.Migrate(_slamDamage, 2f, 1.5f, "0.4.0");
            // The glow brightness is read only in Spec, so changing it affects the visuals and not
            // the damage.
            _glowIntensity = Cfg.Local(cfg, "Blade of Olympus", "Glow light intensity", 1.2f,
                "Brightness of the blade's light (0 = off).");
            // Bound here so that OlympusUnlocks.Register, called later from Register, finds its
            // settings ready.
            OlympusUnlocks.BindConfig(cfg);
            // Spec reads these three model-fit entries each time it is called, so a new Spec picks
            // up their current values.
            ModelOffset = Cfg.Advanced(cfg, "Debug: model fit", "Olympus offset", new Vector3(0f, 0f, 0f), "Model position in the hand (use oly_tune in game).");
            ModelEuler = Cfg.Advanced(cfg, "Debug: model fit", "Olympus rotation", Vector3.zero, "Extra model rotation in degrees.");
            ModelScale = Cfg.Advanced(cfg, "Debug: model fit", "Olympus scale", 1.1f, "Model scale.");
        }

        /// <summary>
        /// A fresh spec is built on every call. It uses quality 1 surfaces by default and hands
        /// over Surfaces itself as SurfacesFor, so any other quality level's look can be built on
        /// demand.
        /// </summary>
        public static ModelSpec Spec() => new ModelSpec
        {
            Obj = "blade_of_olympus.obj", MeshChild = "attach/Krom",
            Offset = ModelOffset.Value, Euler = ModelEuler.Value, Scale = ModelScale.Value,
            TrailBase = 0.33f, TrailTip = 1.44f,
            GlowLight = new Color(0.55f, 0.85f, 1f), GlowIntensity = _glowIntensity.Value,
            GlowRange = 3f, GlowAt = 0.89f,
            Surfaces = Surfaces(1),
            LookKey = LookKey,
            SurfacesFor = Surfaces,
        };

        // Surfaces per quality level; higher levels use their own blade
        // textures where present and glow brighter.
        private static Dictionary<string, SurfaceSpec> Surfaces(int q)
        {
            // q - 1 indexes the four-entry strength arrays, so this relies on Clamp keeping q
            // within 1 to 4.
            q = Quality.Clamp(q);
            float gl = QualityLooks.K(q);
            // From quality 2 up, each blade texture first tries a name with the quality suffix,
            // for example "OLY_Olympus_Blade_Q3", and falls back to the base name. Quality 1
            // always uses the base name.
            string blade = q >= 2 ? WeaponVisuals.TextureOr($"OLY_Olympus_Blade_Q{q}", "OLY_Olympus_Blade") : "OLY_Olympus_Blade";
            string bGlow = q >= 2 ? WeaponVisuals.TextureOr($"OLY_Olympus_Blade_Glow_Q{q}", "OLY_Olympus_Blade_Glow") : "OLY_Olympus_Blade_Glow";
            // The second model's fallback is its own Q1 texture rather than an unsuffixed name.
            string oBlade = q >= 2 ? WeaponVisuals.TextureOr($"OLY_Olympus2_Blade_Q{q}", "OLY_Olympus2_Blade_Q1") : "OLY_Olympus2_Blade_Q1";
            string oGlow = q >= 2 ? WeaponVisuals.TextureOr($"OLY_Olympus2_Blade_Glow_Q{q}", "OLY_Olympus2_Blade_Glow_Q1") : "OLY_Olympus2_Blade_Glow_Q1";
            var gold = new Color(1f, 0.82f, 0.45f);
            var silver = new Color(0.92f, 0.95f, 1f);
            // Zero for q 1 to 3, because EdgeStrength is zero there. At q = 4 it equals 2.5 ×
            // K(4).
            float edge = EdgeStrength[q - 1] * gl;
            // Keys are material names. Both blade models (the Oly and Oly2 sets) and the generic
            // OLY_ materials get entries, so whichever model is loaded finds its surfaces. The
            // ring emits only from quality 3 up.
            return new Dictionary<string, SurfaceSpec>
            {
                ["OLY_OlyBlade"] = new SurfaceSpec { Texture = blade, Metallic = 0.8f, Glossiness = 0.5f, MetalColor = UnityEngine.Color.white, EmissionTexture = bGlow, Emission = UnityEngine.Color.white * (BladeGlowStrength * gl) },
                ["OLY_OlySilver"] = new SurfaceSpec { Texture = "OLY_Olympus_Silver", Metallic = 0.85f, Glossiness = 0.6f, MetalColor = silver },
                ["OLY_OlyGold"] = new SurfaceSpec { Texture = "OLY_Olympus_Gold", Metallic = 0.8f, Glossiness = 0.5f, MetalColor = gold },
                ["OLY_OlySteel"] = new SurfaceSpec { Texture = "OLY_Olympus_Steel", Metallic = 0.85f, Glossiness = 0.55f, MetalColor = silver },
                ["OLY_OlyLeather"] = new SurfaceSpec { Texture = "OLY_Olympus_Leather", Metallic = 0f, Glossiness = 0.15f },
                ["OLY_OlyGlow"] = new SurfaceSpec { Texture = "OLY_Olympus_Glow", Emission = Lightning * (GlowStrength[q - 1] * gl) },
                ["OLY_OlyEdge"] = new SurfaceSpec { Texture = WeaponVisuals.TextureOr("OLY_Olympus_Edge", "OLY_Olympus_Silver"), Metallic = 0.85f, Glossiness = 0.6f, MetalColor = silver, Emission = edge > 0f ? Lightning * edge : UnityEngine.Color.black },
                ["OLY_Oly2_Blade"] = new SurfaceSpec { Texture = oBlade, Metallic = 0.8f, Glossiness = 0.5f, EmissionTexture = oGlow, Emission = UnityEngine.Color.white * (BladeGlowStrength * gl) },
                ["OLY_Oly2_Gold"] = new SurfaceSpec { Texture = "OLY_Olympus2_Hilt", Metallic = 0.8f, Glossiness = 0.45f },
                ["OLY_Oly2_Silver"] = new SurfaceSpec { Texture = "OLY_Olympus2_Hilt", Metallic = 0.9f, Glossiness = 0.58f },
                ["OLY_Oly2_Wrap"] = new SurfaceSpec { Texture = "OLY_Olympus2_Hilt", Metallic = 0f, Glossiness = 0.08f },
                ["OLY_Oly2_Ring"] = new SurfaceSpec { Texture = "OLY_Olympus2_Hilt", Metallic = 0f, Glossiness = 0.6f,
                    Emission = q >= 3 ? Lightning * (2.5f * gl) : UnityEngine.Color.black },
                ["OLY_Gold"] = new SurfaceSpec { Texture = "OLY_Olympus_Gold", Metallic = 0.8f, Glossiness = 0.55f, MetalColor = gold },
                ["OLY_Engraved"] = new SurfaceSpec { Texture = WeaponVisuals.TextureOr("OLY_Olympus_Engraved", "OLY_Olympus_Gold"), Metallic = 0.75f, Glossiness = 0.45f, MetalColor = new UnityEngine.Color(1f, 0.8f, 0.42f) },
                ["OLY_Silver"] = new SurfaceSpec { Texture = "OLY_Olympus_Silver", Metallic = 0.85f, Glossiness = 0.65f, MetalColor = silver },
                ["OLY_Glow"] = new SurfaceSpec { Texture = "OLY_Olympus_Glow", Emission = new UnityEngine.Color(0.9f, 1.6f, 2.4f) },
            };
        }

        public static void Register()
        {
            // Crafted at the Black Forge from station level 1; the cost rows are added to this
            // same config next.
            var config = new ItemConfig
            {
                Name = Token,
                Description = "$item_oly_bladeofolympus_description",
                CraftingStation = CraftingStations.BlackForge,
                MinStationLevel = 1,
            };
            // Must come before CustomItem is constructed, since the config is handed to that
            // constructor.
            UpgradeCosts.AddClassicRows(config, Costs);

            var custom = new CustomItem(Prefab, BasePrefab, config);
            // If the clone fails nothing else is registered, so the item simply does not exist.
            if (custom.ItemPrefab == null) { Jotunn.Logger.LogError($"could not clone {BasePrefab}"); return; }
            // Marks the recipe DontUnloadUnusedAsset so Unity's unused-asset unloading does not
            // drop it.
            if (custom.Recipe?.Recipe) custom.Recipe.Recipe.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            // A failed AddItem returns before any stats or visuals are applied.
            if (!ItemManager.Instance.AddItem(custom)) { Jotunn.Logger.LogError($"could not register {Prefab}"); return; }
            UpgradeCosts.Apply(custom, Costs);

            // Every change below is made to the registered prefab's shared item data.
            var shared = custom.ItemDrop.m_itemData.m_shared;
            shared.m_damages.m_slash = _slash.Value;
            shared.m_damages.m_lightning = _lightning.Value;
            shared.m_damagesPerLevel.m_slash = _slashPerLevel.Value;
            shared.m_damagesPerLevel.m_lightning = _lightningPerLevel.Value;
            shared.m_hitVariant = -1;
            // Four quality levels, matching the four entries in GlowStrength and EdgeStrength.
            shared.m_maxQuality = 4;

            // Lightning bite on every hit.
            shared.m_hitEffect = Effects.With(shared.m_hitEffect, "fx_lightningweapon_hit", "sfx_weapons_lightning_impact");

            // Chain lightning on hit.
            var chain = CreateChainLightning();
            // Without a chain prefab the primary attack has no spawn-on-hit. With the default
            // chance of 0.2, about one hit in five spawns chain lightning.
            if (chain) { shared.m_attack.m_spawnOnHit = chain; shared.m_attack.m_spawnOnHitChance = _chainChance.Value; }

            // The three upgrade powers.
            OlympusUnlocks.Register(chain);

            // Heavy slam: the Divine Reckoning, with its own area-attack handling.
            var reckoning = CreateDivineReckoning(chain);
            // Null when SledgeIron was not found. Krom's own secondary attack is then kept and no
            // override is registered.
            if (reckoning != null)
            {
                shared.m_secondaryAttack = reckoning;
                // The override is keyed by LookKey and applies only to items that pass IsOurs;
                // OlympusReckoning.Execute handles the area attack instead.
                AreaAttackOverride.Register(LookKey, IsOurs, OlympusReckoning.Execute);
                // Installed is checked after registering. When it is false the slam still works as
                // a plain cloned attack, and only a warning is logged.
                if (!AreaAttackOverride.Installed)
                    Jotunn.Logger.LogWarning("area-attack override not installed: Divine Reckoning keeps the vanilla area attack (it also hits buildings; no Storm strike or Wrath of Olympus)");
            }
            // One info-only status effect: the slot names the three boss-unlocked powers.
            if (!custom.ItemDrop.m_itemData.m_shared.m_equipStatusEffect)
            {
                // Runs only when the item has no equip status effect yet, so an existing one is
                // never replaced. Id 1 matches Costs.WeaponId.
                UnlockTooltips.Register(1, OlympusUnlocks.TooltipLines);
                custom.ItemDrop.m_itemData.m_shared.m_equipStatusEffect = UnlockTooltips.CreateInfoSE<SE_OLY_UnlockInfo>("SE_OLY_OlympusPower", 1, "$oly_olympus_power");
            }

            // Upgrade cost table in the tooltip.
            UpgradeCosts.RegisterTooltip(Costs);
            // Visuals go on last and use a Spec built from the config values at this moment.
            WeaponVisuals.Apply(custom.ItemPrefab, Spec());

            // A null path skips loading, and a failed load leaves sprite null. Either way Krom's
            // icon stays.
            string icon = WeaponVisuals.FindAsset("Icons", "icon_blade_of_olympus.png");
            var sprite = icon != null ? AssetUtils.LoadSpriteFromFile(icon) : null;
            if (sprite) custom.ItemDrop.m_itemData.m_shared.m_icons = new[] { sprite };
            else Jotunn.Logger.LogWarning("Blade of Olympus icon not found; keeping Krom's");
        }

        // The Divine Reckoning: the iron sledge's slam attack, with more damage,
        // force and stagger, a charge sound, a ground burst and thunder on impact,
        // and the chain lightning on top.
        private static Attack CreateDivineReckoning(GameObject chain)
        {
            // A missing prefab, ItemDrop or attack all lead to src being null through the
            // null-conditional chain below.
            var sledge = PrefabManager.Cache.GetPrefab<GameObject>("SledgeIron");
            var src = sledge ? sledge.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
            if (src == null) { Jotunn.Logger.LogWarning("SledgeIron not found; keeping Krom's heavy attack"); return null; }

            // Works on a clone, so the iron sledge's own attack is left unchanged.
            var atk = Effects.CloneAttack(src);
            atk.m_damageMultiplier = _slamDamage.Value;
            atk.m_attackStamina = _slamStamina.Value;
            // The radius setting goes into the attack's ray width.
            atk.m_attackRayWidth = _slamRadius.Value;
            // Force and stagger are fixed multipliers with no config entry.
            atk.m_forceMultiplier = 2f;
            atk.m_staggerMultiplier = 3f;
            // Effects.With extends the sledge's effect lists rather than replacing them.
            atk.m_startEffect = Effects.With(src.m_startEffect, "sfx_StaffLightning_charge");
            // On impact: the Eikthyr stomp, an electric crack and thunder over the sledge's thud.
            atk.m_triggerEffect = Effects.With(src.m_triggerEffect,
                "fx_eikthyr_stomp", "fx_himminafl_hit", "sfx_staffthunderblood_thunder");
            // The default chance of 1 releases chain lightning from every enemy the slam hits;
            // with no chain prefab the slam just hits.
            if (chain)
            {
                atk.m_spawnOnHit = chain;
                atk.m_spawnOnHitChance = _chainChanceSecondary.Value;
            }
            return atk;
        }

        // The chain lightning the attack summons: a clone of the ChainLightning prefab,
        // tuned for melee and pointed back at itself as chain so the jump keeps going.
        private static GameObject CreateChainLightning()
        {
            // Clone, don't mutate the original prefab.
            var go = PrefabManager.Instance.CreateClonedPrefab(ChainPrefab, "ChainLightning");
            // Returns null on failure. Register and CreateDivineReckoning both check for this
            // before attaching the prefab.
            if (!go) { Jotunn.Logger.LogWarning("ChainLightning not found; Blade of Olympus will hit without chain lightning"); return null; }
            var aoe = go.GetComponent<Aoe>();
            if (aoe)
            {
                // Pointing the chain at its own prefab makes each jump spawn another copy of the
                // same lightning, which can jump again.
                aoe.m_chainObj = go;
                aoe.m_hitVariant = -1;
                aoe.m_damage.m_lightning = _chainDamage.Value;
                // Once spawned, a chain always starts. Whether it spawns at all is decided by the
                // attack's spawn-on-hit chance.
                aoe.m_chainStartChance = 1f;
                // The default of 1 lets every jump continue to each nearby target.
                aoe.m_chainChancePerTarget = _chainJump.Value;
            }
            // Registered with PrefabManager so the clone exists as a prefab the attacks can spawn.
            PrefabManager.Instance.AddPrefab(go);
            return go;
        }

        /// <summary>
        /// Returns false for a null item or null shared data. Otherwise it matches either the drop
        /// prefab's name or the shared name token.
        /// </summary>
        public static bool IsOurs(ItemDrop.ItemData item)
            => item?.m_shared != null && ((item.m_dropPrefab && item.m_dropPrefab.name == Prefab) || item.m_shared.m_name == Token);
    }
}
