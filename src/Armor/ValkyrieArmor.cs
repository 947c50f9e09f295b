using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Runtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OlympianArsenal.Armor
{
    /// <summary>
    /// Valkyrie armor: a bronze breastplate, legguards and a helm, cloned from the Wolf armor and
    /// the Drake helmet, upgraded with cross-biome materials (Plains, Mistlands, Ashlands).
    /// Each upgrade level adds armor (6 by default, vanilla: 2). With all three pieces worn the set
    /// gives the Valkyrie's Blessing: less fall damage, stronger parries, stamina back per clean
    /// parry and faster stamina regeneration, growing with the set's level (its lowest piece's level).
    /// </summary>
    internal static class ValkyrieArmor
    {
        public const string ChestPrefab = "OLY_ValkyrieChest";
        public const string LegsPrefab = "OLY_ValkyrieLegs";
        public const string HelmetPrefab = "OLY_ValkyrieHelmet";
        public const string ChestToken = "$item_oly_valkyriechest";
        public const string LegsToken = "$item_oly_valkyrielegs";
        public const string HelmetToken = "$item_oly_valkyriehelmet";
        public const string SetName = "oly_valkyrie";
        private const string Section = "Valkyrie Armor";
        private const string BonusSection = "Valkyrie Armor - Set bonus";
        private const int SetSize = 3;
        private const int CraftStationLevel = 2;

        private static ConfigEntry<float> _armor, _armorPerLevel;
        private static ConfigEntry<bool> _chestFrost;
        private static ConfigEntry<bool> _grace, _guard, _wind;
        private static ConfigEntry<float> _fallL1, _fallMax, _parryL1, _parryMax,
            _refundAtUnlock, _refundMax, _regenL1, _regenMax;
        internal static Unlock ParryStaminaBack;
        public static bool HoldBonusAtLevel1;
        /// <summary>Default localizations (keys and item texts, weapon style).</summary>
        public static readonly Dictionary<string, string> English = new()
        {
            {"item_oly_valkyriechest", "Valkyrie Breastplate"},
            {"item_oly_valkyriechest_description", "A shieldmaiden's bronze breastplate over wolf-lined leather."},
            {"item_oly_valkyrielegs", "Valkyrie Legguards"},
            {"item_oly_valkyrielegs_description", "Bronze plates over red cloth, light enough to run in."},
            {"item_oly_valkyriehelmet", "Valkyrie Helm"},
            {"item_oly_valkyriehelmet_description", "A crested bronze helm, as the Valkyries wear."},
            {"se_oly_valkyrie",                   "Valkyrie's Blessing"},
            {"se_oly_valkyrie_tooltip",           "Grows with your weakest Valkyrie piece."},
            {"se_oly_valkyrie_grace",             "Fall damage"},
            {"se_oly_valkyrie_guard",             "Parry power"},
            {"se_oly_valkyrie_refund",            "stamina back per parry"},
            {"se_oly_valkyrie_wind",              "Stamina regen"},
            {"se_oly_valkyrie_now",               "You wear level {0} (lowest piece)"},
            {"se_oly_valkyrie_nofx",              "Tower shields cannot parry."},
            {"se_oly_valkyrie_held",              "Held at level 1: the cross-biome upgrade costs are not in use (see the log)."},
            {"se_oly_valkyrie_upgrades",          "Upgrades"},
            {"se_oly_valkyrie_piece_tooltip",     ""}
        };

        /// <summary>
        /// The pieces' crafting rows and level ladders.
        /// </summary>
        internal static readonly UpgradeCosts.Path ChestCosts = new()
        {
            Prefab = ChestPrefab, Weapon = "Valkyrie Breastplate", WeaponId = 5,
            Classic = new[] { new UpgradeCosts.Row("Silver", 20, 5), new UpgradeCosts.Row("Bronze", 5), new UpgradeCosts.Row("WolfPelt", 5, 2), new UpgradeCosts.Row("Feathers", 10, 2) },
            Craft = "Silver:20, Bronze:5, WolfPelt:5, Feathers:10",
            Level2 = "LinenThread:14, BlackMetal:5, LoxPelt:2",
            Level3 = "Carapace:14, Eitr:4, ScaleHide:3",
            Level4 = "FlametalNew:12, CelestialFeather:3, AskHide:3",
            Where2 = "$oly_where_plains", Where3 = "$oly_where_mistlands", Where4 = "$oly_where_ashlands",
        };
        internal static readonly UpgradeCosts.Path LegsCosts = new()
        {
            Prefab = LegsPrefab, Weapon = "Valkyrie Legguards", WeaponId = 6,
            Classic = new[] { new UpgradeCosts.Row("Silver", 20, 5), new UpgradeCosts.Row("WolfPelt", 5, 2), new UpgradeCosts.Row("JuteRed", 4, 1) },
            Craft = "Silver:20, WolfPelt:5, JuteRed:4",
            Level2 = "LinenThread:14, BlackMetal:5, LoxPelt:2",
            Level3 = "Carapace:14, Eitr:4, ScaleHide:3",
            Level4 = "FlametalNew:12, CelestialFeather:3, AskHide:3",
            Where2 = "$oly_where_plains", Where3 = "$oly_where_mistlands", Where4 = "$oly_where_ashlands",
        };
        internal static readonly UpgradeCosts.Path HelmetCosts = new()
        {
            Prefab = HelmetPrefab, Weapon = "Valkyrie Helm", WeaponId = 7,
            Classic = new[] { new UpgradeCosts.Row("Silver", 16, 4), new UpgradeCosts.Row("Bronze", 3), new UpgradeCosts.Row("WolfPelt", 2), new UpgradeCosts.Row("Feathers", 8, 2) },
            Craft = "Silver:16, Bronze:3, WolfPelt:2, Feathers:8",
            Level2 = "LinenThread:10, BlackMetal:4, LoxPelt:2",
            Level3 = "Carapace:11, Eitr:3, ScaleHide:2",
            Level4 = "FlametalNew:10, CelestialFeather:2, AskHide:2",
            Where2 = "$oly_where_plains", Where3 = "$oly_where_mistlands", Where4 = "$oly_where_ashlands",
        };
        private sealed class PieceDef
        {
            public string Name, Prefab, Token, BasePrefab, Item, Obj, Icon, InfoSE, LookKey,
                BodyMaterialFrom, BaseLayer;
            public int WeaponId;
            public UpgradeCosts.Path Costs;
            public float Weight, Movement;
            public bool Frost;
        }

        private static StatusEffect s_setEffect;
        private static bool s_setTried;
        private static readonly Dictionary<string, Sprite> s_icons = new();
        private static readonly float[] MetalByLevel = { 0.2f, 0.3f, 0.4f, 0.5f };
        private static readonly float[] GlossByLevel = { 0.2f, 0.24f, 0.28f, 0.32f };

        /// <summary>Shine control: one glossiness multiplier over the whole armor look.
        /// Local only; a change refreshes the looks live.</summary>
        internal static ConfigEntry<float> Shine;
        internal const float DefaultShine = 0.7f;

        /// <summary>Plate style, one config entry with three choices: the smooth plates that
        /// bend with the body, rigid plates, and rigid plates with the breastplate's two feather
        /// rows in leather. Local only; switching shows at once.</summary>
        internal static ConfigEntry<string> PlateStyle;
        internal const string PlateSmooth = "Smooth (1.0)";
        internal const string PlateRigid = "Rigid";
        internal const string PlateRigidLeather = "Rigid with leather rows";

        private sealed class PlateBuild
        {
            public string Style, File, Tex;
            public PlateBuild LegsFrom; // the legs replacement comes from another build's files
        }

        private static readonly PlateBuild RigidBuild =
            new() { Style = PlateRigid, File = "_rigid", Tex = "Rigid" };
        private static readonly PlateBuild[] PlateBuilds =
        {
            RigidBuild,
            new() { Style = PlateRigidLeather, File = "_rigidleather", Tex = "RigidLeather", LegsFrom = RigidBuild }
        };

        /// <summary>Everything about the armor in the config file: look, stats, and the
        /// Valkyrie's Blessing.</summary>
        public static void BindConfig(ConfigFile cfg)
        {
            Shine = Cfg.Local(cfg, Section, "Armor shine", DefaultShine,
                "How glossy the armor's metal looks in light: 0.7 = the default soft sheen, 0 = matte, 2 = mirror-like (strong sun glints). Only your own view; changes live.",
                new AcceptableValueRange<float>(0f, 2f));
            Cfg.Migrate(Shine, 1f, DefaultShine, "1.0.0"); // the old default
            Shine.SettingChanged += (_, __) =>
            {
                foreach (var c in LookKeys()) QualityLooks.Refresh(c);
            };
            Cfg.Removed(cfg, Section, "Plate style");
            Cfg.Removed(cfg, Section, "Gold look (test)");
            _armor = Cfg.Baked(cfg, Section, "Armor at level 1", 20f,
                "Armor of each Valkyrie piece at level 1 (the Wolf set's 20, so the full set is 60).",
                new AcceptableValueRange<float>(1f, 60f));
            _armorPerLevel = Cfg.Baked(cfg, Section, "Armor per upgrade", 6f,
                "Extra armor of each piece per upgrade level (vanilla armor: 2), so a level 4 piece has 18 more.",
                new AcceptableValueRange<float>(2f, 8f));
            _chestFrost = Cfg.Baked(cfg, Section, "Chest frost resistance", true,
                "The breastplate makes you frost resistant, which also keeps the Mountains' cold and freezing away (as the Wolf armor chest does).");

            _grace = Cfg.Synced(cfg, BonusSection, "Valkyrie grace", true,
                "Set bonus with all three pieces worn: less fall damage, more at every set level (the set's level is its lowest piece's level).");
            _fallL1 = Cfg.Synced(cfg, BonusSection, "Fall damage reduction at level 1", 0.25f,
                "How much less fall damage you take at set level 1 (0.25 = a quarter less).",
                new AcceptableValueRange<float>(0f, 1f));
            _fallMax = Cfg.Synced(cfg, BonusSection, "Fall damage reduction at max level", 0.9f,
                "How much less fall damage you take at set level 4 (0.9: a 20 m fall still costs 10 health; 1 = none at all). Levels 2 and 3 lie in between.",
                new AcceptableValueRange<float>(0f, 1f));
            _guard = Cfg.Synced(cfg, BonusSection, "Shieldmaiden guard", true,
                "Set bonus: your parries hit harder, and from its unlock level (\"Parry stamina back\") a clean parry gives stamina back. Tower shields cannot parry, so they get nothing from it.");
            _parryL1 = Cfg.Synced(cfg, BonusSection, "Parry bonus at level 1", 0.10f,
                "Extra parry power at set level 1 (0.1 = +10%). It multiplies with other parry bonuses.",
                new AcceptableValueRange<float>(0f, 1f));
            _parryMax = Cfg.Synced(cfg, BonusSection, "Parry bonus at max level", 0.40f,
                "Extra parry power at set level 4 (0.4 = +40%). Levels 2 and 3 lie in between.",
                new AcceptableValueRange<float>(0f, 1f));
            ParryStaminaBack = new Unlock
            {
                On = Cfg.Synced(cfg, BonusSection, "Parry stamina back", true,
                    "Set level unlock (the set's level is its lowest piece's level): a clean parry gives stamina back. Off, below its level, or with Shieldmaiden guard off, parries cost what they always do."),
                Level = Cfg.Synced(cfg, BonusSection, "Parry stamina back unlock level", 2,
                    "Set level (your lowest worn Valkyrie piece's level) from which Parry stamina back is unlocked.",
                    new AcceptableValueRange<int>(1, 4))
            };
            _refundAtUnlock = Cfg.Synced(cfg, BonusSection, "Parry stamina back at unlock level", 4f,
                "Stamina given back per clean parry at the unlock level.",
                new AcceptableValueRange<float>(0f, 25f));
            _refundMax = Cfg.Synced(cfg, BonusSection, "Parry stamina back at max level", 10f,
                "Stamina given back per clean parry at set level 4; the levels between lie in between.",
                new AcceptableValueRange<float>(0f, 25f));
            _wind = Cfg.Synced(cfg, BonusSection, "Second wind", true,
                "Set bonus: your stamina comes back faster.");
            _regenL1 = Cfg.Synced(cfg, BonusSection, "Stamina regen bonus at level 1", 0.10f,
                "Faster stamina regeneration at set level 1 (0.1 = +10%).",
                new AcceptableValueRange<float>(0f, 1f));
            _regenMax = Cfg.Synced(cfg, BonusSection, "Stamina regen bonus at max level", 0.20f,
                "Faster stamina regeneration at set level 4 (0.2 = +20%). Levels 2 and 3 lie in between.",
                new AcceptableValueRange<float>(0f, 1f));
        }

        public static bool GraceOn => _grace != null && _grace.Value;
        public static bool GuardOn => _guard != null && _guard.Value;
        public static bool WindOn => _wind != null && _wind.Value;

        /// <summary>Fraction of fall damage removed at the set's level: 25% at set level
        /// 1 to <see cref="_fallMax"/> (90%) at level 4, linear between. 0 when grace is off.</summary>
        public static float FallReduction(int setLevel)
        {
            if (!GraceOn) return 0f;
            return Mathf.Clamp01(Mathf.Lerp(V(_fallL1, 0.25f), V(_fallMax, 0.9f), LevelT(setLevel)));
        }

        /// <summary>Parry power bonus at the set's level: 10% at set
        /// level 1 to <see cref="_parryMax"/> (40%) at level 4, linear between. 0 when guard is off.</summary>
        public static float ParryBonus(int setLevel)
        {
            if (!GuardOn) return 0f;
            return Mathf.Clamp01(Mathf.Lerp(V(_parryL1, 0.1f), V(_parryMax, 0.4f), LevelT(setLevel)));
        }

        /// <summary>Stamina regen bonus at the set's level: 0% while wind is off,
        /// 10% at set level 1 to <see cref="_regenMax"/> (20%) at level 4, linear between.</summary>
        public static float RegenBonus(int setLevel)
        {
            if (!WindOn) return 0f;
            return Mathf.Clamp01(Mathf.Lerp(V(_regenL1, 0.1f), V(_regenMax, 0.2f), LevelT(setLevel)));
        }

        /// <summary>Stamina returned per clean parry at the set's level: 0 while the effect is off or
        /// its unlock level (<see cref="ParryStaminaBack"/>) is not reached, then
        /// <see cref="_refundAtUnlock"/> (4) at the unlock level, <see cref="_refundMax"/> (10) at
        /// set level 4, linear between.</summary>
        public static float ParryRefund(int setLevel)
        {
            if (!GuardOn || ParryStaminaBack == null || !ParryStaminaBack.At(setLevel)) return 0f;
            int from = Quality.Clamp(setLevel), unlock = Quality.Clamp(ParryStaminaBack.Level.Value);
            float t = unlock >= Quality.MaxQuality ? 0f : Mathf.Clamp01((from - unlock) / (float)(Quality.MaxQuality - unlock));
            return Mathf.Clamp(Mathf.Lerp(V(_refundAtUnlock, 4f), V(_refundMax, 10f), t), 0f, 25f);
        }

        private static float LevelT(int level) =>
            Mathf.Clamp01((Quality.Clamp(level) - 1) / (float)(Quality.MaxQuality - 1));

        /// <summary>A bonus entry's value, or its default when the entry is not bound yet.</summary>
        private static float V(ConfigEntry<float> e, float def) => e == null ? def : e.Value;

        /// <summary>The three pieces: BasePrefab's item cloned, with this mod's icon, recipe,
        /// upgrade ladder, stats and model laid over it.</summary>
        private static PieceDef[] Pieces() => new PieceDef[]
        {
            new()
            {
                Name = "Valkyrie Breastplate", Prefab = ChestPrefab, Token = ChestToken,
                BasePrefab = "ArmorWolfChest", Item = "Chest", Obj = "valkyrie_chest.obj",
                Icon = "icon_valkyrie_chest.png", InfoSE = "SE_OLY_ValkyrieChestInfo", LookKey = "ValkyrieChest",
                BodyMaterialFrom = "ArmorLeatherChest", BaseLayer = "OLY_Valkyrie_BaseChest",
                WeaponId = 5, Costs = ChestCosts, Weight = 5f, Movement = -0.02f, Frost = true
            },
            new()
            {
                Name = "Valkyrie Legguards", Prefab = LegsPrefab, Token = LegsToken,
                BasePrefab = "ArmorWolfLegs", Item = "Legs", Obj = "valkyrie_legs.obj",
                Icon = "icon_valkyrie_legs.png", InfoSE = "SE_OLY_ValkyrieLegsInfo", LookKey = "ValkyrieLegs",
                BodyMaterialFrom = "ArmorLeatherLegs", BaseLayer = "OLY_Valkyrie_BaseLegs",
                WeaponId = 6, Costs = LegsCosts, Weight = 5f, Movement = -0.02f
            },
            new()
            {
                Name = "Valkyrie Helm", Prefab = HelmetPrefab, Token = HelmetToken,
                BasePrefab = "HelmetDrake", Item = "Helmet", Obj = "valkyrie_helmet.obj",
                Icon = "icon_valkyrie_helmet.png", InfoSE = "SE_OLY_ValkyrieHelmetInfo", LookKey = "ValkyrieHelmet",
                BodyMaterialFrom = null, BaseLayer = null, WeaponId = 7, Costs = HelmetCosts,
                Weight = 1f, Movement = 0f
            }
        };

        public static void Register()
        {
            foreach (var d in Pieces())
            {
                try { RegisterPiece(d); }
                catch (System.Exception e) { Jotunn.Logger.LogError($"{d.Name} failed to register: {e}"); }
            }
        }

        private static void RegisterPiece(PieceDef d)
        {
            var config = new ItemConfig
            {
                Name = d.Token,
                Description = $"{d.Token}_description",
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = CraftStationLevel,
            };
            // Crafting cost from the level 1 path.
            UpgradeCosts.AddClassicRows(config, d.Costs);
            var item = new CustomItem(d.Prefab, d.BasePrefab, config);
            if (item.ItemPrefab == null) { Jotunn.Logger.LogError($"could not clone {d.BasePrefab}"); return; }
            if (item.Recipe?.Recipe) item.Recipe.Recipe.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            if (!ItemManager.Instance.AddItem(item)) { Jotunn.Logger.LogError($"could not register {d.Prefab}"); return; }
            var shared = item.ItemDrop.m_itemData.m_shared;

            // Each step keeps BasePrefab's value when it fails.
            Safe(d, "costs", () => UpgradeCosts.Apply(item, d.Costs));
            // Cross-biome costs not active: +2 armor per level like vanilla, and the
            // Valkyrie's Blessing stays at set level 1.
            bool held = !d.Costs.Active;
            if (held) Hold(d);

            Safe(d, "stats", () => SetStats(shared, d, held));
            Safe(d, "set bonus", () =>
            {
                var set = SetEffect();
                if (set) shared.m_setStatusEffect = set;
            });
            Safe(d, "upgrade tooltip", () =>
            {
                var info = UnlockTooltips.CreateInfoSE<SE_OLY_UnlockInfo>(d.InfoSE, d.WeaponId, "$se_oly_valkyrie_upgrades");
                info.m_tooltip = "$se_oly_valkyrie_piece_tooltip";
                shared.m_equipStatusEffect = info;
                UpgradeCosts.RegisterTooltip(d.Costs);
            });

            Safe(d, "icon", () =>
            {
                var icon = LoadIcon(d.Icon);
                if (icon) shared.m_icons = new[] { icon };
                else Jotunn.Logger.LogWarning($"{d.Icon} not found: the {d.Name} keeps {d.BasePrefab}'s icon");
            });
            Safe(d, "model", () =>
            {
                if (WeaponVisuals.FindAsset("Models", d.Obj) == null)
                {
                    Jotunn.Logger.LogWarning($"{d.Obj} not found: the {d.Name} keeps {d.BasePrefab}'s look (it works the same)");
                    return;
                }
                string itemName = d.Item;
                var spec = new ArmorVisuals.ArmorModelSpec
                {
                    Obj = d.Obj,
                    Slot = d.Item,
                    LookKey = d.LookKey,
                    SurfacesFor = q => Surfaces(itemName, q),
                    BodyMaterialFrom = d.BodyMaterialFrom,
                    BaseLayerTexture = d.BaseLayer,
                    Styles = PlateStyles(d)
                };
                if (!ArmorVisuals.Apply(item.ItemPrefab, spec))
                {
                    Jotunn.Logger.LogWarning($"{d.Name} keeps {d.BasePrefab}'s look (it works the same)");
                    return;
                }
                if (d.Item == "Helmet")
                {
                    // The helm hides the hair; the beard shows.
                    shared.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Hidden;
                    shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Default;
                }
                // The dropped item's model.
                ArmorDrops.Apply(item.ItemPrefab, helmet: d.Item == "Helmet", lookKey: d.LookKey,
                    obj: "valkyrie_drop_" + d.Item.ToLowerInvariant() + ".obj",
                    surfacesFor: q => Surfaces(itemName, q), who: d.Name);
            });
        }

        // One piece's step failing does not stop the next: the armor still registers, just
        // missing the one asset or effect that could not be made.
        private static void Safe(PieceDef d, string what, System.Action step)
        {
            try { step(); }
            catch (System.Exception e) { Jotunn.Logger.LogError($"{d.Name}: {what} not available: {e}"); }
        }

        /// <summary>Armor, durability and the piece's stats:
        /// Armor: 20 at level 1, +6 per upgrade level (+2 when held), so a level 4 piece has 38.
        /// Durability: 1000 at level 1, +200 per level. The chest adds frost resistance.</summary>
        private static void SetStats(ItemDrop.ItemData.SharedData shared, PieceDef d, bool held)
        {
            shared.m_setStatusEffect = null;
            shared.m_equipStatusEffect = null;
            shared.m_armor = V(_armor, 20f);
            shared.m_armorPerLevel = held ? 2f : V(_armorPerLevel, 6f);
            shared.m_maxDurability = 1000f;
            shared.m_durabilityPerLevel = 200f;
            shared.m_weight = d.Weight;
            shared.m_movementModifier = d.Movement;
            shared.m_maxQuality = Quality.MaxQuality;
            shared.m_setName = SetName;
            shared.m_setSize = SetSize;
            shared.m_damageModifiers = new List<HitData.DamageModPair>();
            if (d.Frost && _chestFrost != null && _chestFrost.Value)
                shared.m_damageModifiers.Add(new HitData.DamageModPair
                {
                    m_type = HitData.DamageType.Frost,
                    m_modifier = HitData.DamageModifier.Resistant // chest: frost resistance
                              // Ice damage (SE_Frost) checks Frost || Ice resistance, and frozen
                              // (SE_Frost2) hard-blocks exactly those two, so this one modifier keeps
                              // the Mountains' cold (slow and freeze) away from the wearer.
                });
        }

        /// <summary>
        /// No upgrade-cost reroute answered (Cross-biome costs switched off, or upgrade
        /// pathing inactive): tell the log what the pieces are, so a bug report can be told
        /// apart from a design question.
        /// </summary>
        private static void Hold(PieceDef d)
        {
            if (!HoldBonusAtLevel1)
                Jotunn.Logger.LogInfo($"Valkyrie armor: the {d.Name}'s upgrades are not the cross-biome ones " +
                    $"(the upgrade-cost patch did not answer, or upgrade pathing inactive): +2 armor per upgrade, " +
                    $"and the Valkyrie's Blessing stays at set level 1");
            HoldBonusAtLevel1 = true;
        }

        /// <summary>The set bonus, made once for all three pieces, built at first use.
        /// Null on failure, and the pieces keep no set bonus.
        /// </summary>
        private static StatusEffect SetEffect()
        {
            if (s_setTried) return s_setEffect;
            s_setTried = true;
            try
            {
                var icon = LoadIcon("icon_valkyrie_chest.png");
                if (!icon) icon = VanillaIcon("ArmorWolfChest");
                var se = SE_OLY_ValkyrieSet.CreateTemplate(icon);
                if (!se)
                {
                    Jotunn.Logger.LogError("Valkyrie armor: the set effect could not be made; the pieces have no set bonus");
                    return null;
                }
                if (!se.m_icon) se.m_icon = icon;
                se.hideFlags |= HideFlags.DontUnloadUnusedAsset; // kept when unused assets are unloaded
                if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false)))
                    Jotunn.Logger.LogWarning($"Valkyrie armor: {se.name} was not added to the game's " +
                        "status effects (the pieces still carry it)");
                s_setEffect = se;
            }
            catch (System.Exception e)
            {
                s_setEffect = null;
                Jotunn.Logger.LogError($"Valkyrie armor: no set bonus (the set effect failed): {e}");
            }
            return s_setEffect;
        }

        /// <summary>An icon from the Icons assets by filename, cached; null when a build lacks the file.</summary>
        private static Sprite LoadIcon(string file)
        {
            if (s_icons.TryGetValue(file, out var icon)) return icon;
            string path = WeaponVisuals.FindAsset("Icons", file);
            icon = path == null ? null : AssetUtils.LoadSpriteFromFile(path);
            s_icons[file] = icon;
            return icon;
        }

        /// <summary>BasePrefab's own icon, for when the mod's icon file is absent</summary>
        private static Sprite VanillaIcon(string prefab)
        {
            var source = PrefabManager.Cache.GetPrefab<ItemDrop>(prefab);
            var icons = source ? source.m_itemData?.m_shared?.m_icons : null;
            return icons is { Length: > 0 } ? icons[0] : null;
        }

        /// <summary>
        /// Metal glossiness, scaled by <see cref="Shine"/> (<see cref="DefaultShine"/> while the
        /// entry is not bound).
        /// </summary>
        private static float Gloss(float g) => Mathf.Clamp01(g * ShineScale());

        /// <summary>The shine multiplier over its full 0..2 range (<see cref="DefaultShine"/> while unbound).</summary>
        private static float ShineScale() => Shine != null ? Mathf.Clamp(Shine.Value, 0f, 2f) : DefaultShine;

        /// <summary>Binds the local plate style entry and selects its style; a change switches
        /// the style live.</summary>
        private static void BindPlateStyle(ConfigFile cfg, string section)
        {
            PlateStyle = Cfg.Local(cfg, section, "Plate style", PlateSmooth,
                "How the Valkyrie armor's metal plates move. Smooth (1.0): the plates bend with your body (the original look). " +
                $"{PlateRigid}: solid metal plates like the game's own armor; the sides show leather when you move. " +
                $"{PlateRigidLeather}: the same, with the breastplate's two feather rows in leather. The helm is the same in all three. " +
                "Only you see your choice (on yourself and on everyone you see wearing it). Changes live; the first switch to a style can pause the game for a moment while it loads.",
                new AcceptableValueList<string>(PlateSmooth, PlateRigid, PlateRigidLeather));
            ArmorStyles.BaseStyle = PlateSmooth;
            ArmorStyles.Select(PlateStyle.Value);
            PlateStyle.SettingChanged += (_, __) => ArmorStyles.Select(PlateStyle.Value);
        }

        /// <summary>Chest and Legs ship the styles; the helm is one mesh, shown in every style.</summary>
        private static bool HasPlateStyles(PieceDef d) => d.Item is "Chest" or "Legs";

        /// <summary>The style's obj: the piece's obj name with the build's file suffix.</summary>
        private static string PlateObj(PieceDef d, PlateBuild b) =>
            Path.GetFileNameWithoutExtension(d.Obj) + b.File + ".obj";

        /// <summary>Legs assets come from the targeted build (own or shared files).</summary>
        private static PlateBuild FilesOf(PieceDef d, PlateBuild b) =>
            d.Item == "Legs" && b.LegsFrom != null ? b.LegsFrom : b;

        /// <summary>The style specs of a Chest or Legs piece, keyed by style; null for the helm
        /// and while the Plate style entry is not bound.</summary>
        private static Dictionary<string, ArmorVisuals.ArmorModelSpec> PlateStyles(PieceDef d)
        {
            if (PlateStyle == null || !HasPlateStyles(d)) return null;
            var styles = new Dictionary<string, ArmorVisuals.ArmorModelSpec>();
            foreach (var b in PlateBuilds)
            {
                var f = FilesOf(d, b);
                string item = d.Item, tex = f.Tex;
                styles[b.Style] = new ArmorVisuals.ArmorModelSpec
                {
                    Obj = PlateObj(d, f),
                    Slot = d.Item,
                    LookKey = d.LookKey + "_" + b.Tex,
                    SurfacesFor = q => Surfaces(item, q, tex),
                    MaterialTag = "_" + b.Tex,
                    RequiredTextures = new[] { "OLY_Valkyrie_" + d.Item + "_" + f.Tex + "_Q1" },
                    RequireWeights = true,
                };
            }
            return styles;
        }

        private static IEnumerable<string> LookKeys()
        {
            yield return "ValkyrieChest";
            yield return "ValkyrieLegs";
            yield return "ValkyrieHelmet";
            foreach (var b in PlateBuilds)
            {
                yield return "ValkyrieChest_" + b.Tex;
                yield return "ValkyrieLegs_" + b.Tex;
            }
        }

        /// <summary>A styled piece's look key by prefab; null for pieces without styles
        /// and while the Plate style entry is not bound.</summary>
        internal static string PlateLookKey(string prefab)
        {
            if (PlateStyle == null) return null;
            foreach (var d in Pieces())
                if (d.Prefab == prefab)
                    return HasPlateStyles(d) ? d.LookKey : null; // the live styles follow the setting
            return null;
        }

        /// <summary>Every style of a piece with its build's file suffix, in config-list order;
        /// empty for pieces without styles.</summary>
        internal static IEnumerable<KeyValuePair<string, string>> IconStyles(string prefab)
        {
            if (PlateLookKey(prefab) == null) yield break;
            foreach (var d in Pieces())
                if (d.Prefab == prefab)
                {
                    foreach (var b in PlateBuilds)
                        yield return new KeyValuePair<string, string>(b.Style, FilesOf(d, b).File);
                    yield break;
                }
        }

        private static Dictionary<string, SurfaceSpec> Surfaces(string item, int q, string style = null)
        {
            q = Quality.Clamp(q);
            string root = string.IsNullOrEmpty(style) ? "OLY_Valkyrie_" + item : "OLY_Valkyrie_" + item + "_" + style;
            string tex = WeaponVisuals.TextureOr($"{root}_Q{q}", root + "_Q1");
            string at = "Valkyrie_" + item + "_";
            return new Dictionary<string, SurfaceSpec>
            {
                // Metal (and the chest's iron) take the sun-gold spec; leather and cloth stay matte.
                [at + "Metal"] = SurfaceSpec.SunGold(tex, ShineScale() / DefaultShine),
                [at + "Iron"]  = item == "Chest"
                    ? SurfaceSpec.SunGold(tex, ShineScale() / DefaultShine)
                    : new SurfaceSpec { Texture = tex, Metallic = 0.45f, Glossiness = Gloss(0.26f) },
                [at + "Leather"] = new SurfaceSpec { Texture = tex, Metallic = 0f, Glossiness = 0.2f },
                [at + "Cloth"]   = new SurfaceSpec { Texture = tex, Metallic = 0f, Glossiness = 0.08f }
            };
        }

        /// <summary>True for the Valkyrie armor pieces, by drop prefab or item name token.</summary>
        public static bool IsOurs(ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            if (shared == null) return false;
            string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : null;
            return prefab == ChestPrefab || prefab == LegsPrefab || prefab == HelmetPrefab
                || shared.m_name == ChestToken || shared.m_name == LegsToken || shared.m_name == HelmetToken;
        }
    }
}
