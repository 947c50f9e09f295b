/*
 * Registers the four pieces of the Thor set (tunic, legwraps, hood, cloak) as Forge items cloned
 * from base game prefabs, and gives them stats, a shared set effect, upgrade tooltips, icons,
 * custom worn and dropped models, and a charged glow. BindConfig should run before Register,
 * because SetStats and Surfaces read the config entries and V falls back to built-in defaults
 * while they are null. Register makes the two status effects once, then walks the PieceDef list
 * from Pieces and runs RegisterPiece for each. RegisterPiece wraps every later step in Safe, so a
 * failed step only logs. Registration fills SetEffectTemplate, PowerEffect and HoldAtLevel1, which
 * the Power of Thor helpers WornSetLevel and IsOurs read at play time.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using OlympianArsenal.Runtime;
using UnityEngine;

namespace OlympianArsenal.Armor
{
    // The Thunderer's Set - the Thor set. Tunic, leggings, hood and cloak wear together
    // (SE_OLY_ThorSet, Forge). The runes lie dark at rest; Power of Thor lights them.
    internal static class ThorArmor
    {
        /// <summary>
        /// IsOurs compares a world item's drop prefab name against these four names, so they must
        /// stay equal to the names handed to CustomItem in RegisterPiece.
        /// </summary>
        public const string ChestPrefab = "OLY_ThorChest";
        public const string LegsPrefab = "OLY_ThorLegs";
        public const string HoodPrefab = "OLY_ThorHood";
        public const string CloakPrefab = "OLY_ThorCloak";

        /// <summary>
        /// Item names are these tokens, and descriptions are the token plus "_description"; the
        /// English table uses the same keys without the leading "$".
        /// </summary>
        public const string ChestToken = "$item_oly_thorchest";
        public const string LegsToken = "$item_oly_thorlegs";
        public const string HoodToken = "$item_oly_thorhood";
        public const string CloakToken = "$item_oly_thorcloak";

        /// <summary>
        /// SetStats puts this name and SetSize on every piece, cloak included, so the set effect
        /// counts all four pieces.
        /// </summary>
        public const string SetName = "oly_thor";

        internal const string Section = "Thor Armor";
        internal const int SetSize = 4;
        /// <summary>
        /// The recipe needs a level 4 Forge for every piece; the upgrade costs themselves come from
        /// the Path objects below.
        /// </summary>
        private const int CraftStationLevel = 4;

        // The cloak's sheet pair.
        public const string SheetObj = "thor_cloak_sheet.obj";
        public const string SheetCloth = "thor_cloak_sheet.cloth";

        /// <summary>
        /// Each entry stays null until BindConfig runs; V then returns the default written at the
        /// call site.
        /// </summary>
        private static ConfigEntry<float> _armor;
        private static ConfigEntry<float> _armorPerLevel;
        private static ConfigEntry<float> _cloakArmor;
        private static ConfigEntry<float> _cloakArmorPerLevel;
        private static ConfigEntry<float> _cloakGuard;
        private static ConfigEntry<float> _previewGlow;
        private static ConfigEntry<bool> _cloakLightning;

        /// <summary>
        /// Assigned to every piece's m_setStatusEffect in RegisterPiece; it is null when
        /// MakeEffects failed to build it.
        /// </summary>
        internal static SE_OLY_ThorSet SetEffectTemplate;

        // The Power of Thor charge bonus.
        internal static SE_OLY_Thor PowerEffect;

        /// <summary>
        /// Set to true during registration when any piece's cost path is not Active. After that,
        /// WornSetLevel returns 1 for every wearer, and that piece's per-level armor is lowered in
        /// SetStats.
        /// </summary>
        public static bool HoldAtLevel1;

        // The effects are made once per process.
        private static bool s_effectsTried;

        // The English text behind the tokens.
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "item_oly_thorchest", "Thunderer's Tunic" },
            { "item_oly_thorchest_description", "A dark leather tunic, its runes waiting for the storm." },
            { "item_oly_thorlegs", "Thunderer's Legwraps" },
            { "item_oly_thorlegs_description", "A rune-hemmed leather skirt over laced boots." },
            { "item_oly_thorhood", "Thunderer's Hood" },
            { "item_oly_thorhood_description", "A deep leather hood, its face opening bordered with stitched runes." },
            { "item_oly_thorcloak", "Thunderer's Cloak" },
            { "item_oly_thorcloak_description", "A hide cloak with a Mjolnir pendant, the fourth piece of the Thor set. It shrugs off lightning and steadies your guard." },
            { "se_oly_thor_upgrades", "Upgrades" },
            { "se_oly_thor_piece_tooltip", "" },
            { "se_oly_thorcloak_tooltip", "Resists lightning; cheaper block" },
        };

        /// <summary>
        /// One piece's description. RegisterPiece, ApplyModel and DropLook read only these fields.
        /// BodyMaterialFrom and BaseLayer are set only for the tunic and legwraps, and ClothObj and
        /// IsCloak only for the cloak.
        /// </summary>
        private sealed class PieceDef
        {
            public string Name;
            public string Prefab;
            public string Token;
            public string BasePrefab;
            /// <summary>
            /// Builds names throughout the look code: for "Chest" the atlas is "OLY_Thor_Chest_Q3",
            /// the material group is "Thor_Chest_Gold" and so on, and the drop model is
            /// "thor_drop_chest.obj".
            /// </summary>
            public string Item;
            /// <summary>
            /// Chooses the worn attachment and, in DropLook, the child searched for: "Helmet" looks
            /// for "attach", other slots look for "log".
            /// </summary>
            public string Slot;
            public string Obj;
            public string ClothObj;
            public string Icon;
            public string InfoSE;
            public string InfoTooltip;
            public string LookKey;
            public string BodyMaterialFrom;
            public string BaseLayer;
            /// <summary>
            /// Repeats the WeaponId of the matching cost path; CreateInfoSE receives this copy.
            /// </summary>
            public int WeaponId;
            /// <summary>
            /// The same object as the static cost path below; its Active flag decides whether the
            /// piece is held at level 1.
            /// </summary>
            public UpgradeCosts.Path Costs;
            public float Weight;
            public bool IsCloak;
        }

        /// <summary>
        /// Upgrade path for the tunic. Its Classic rows go into the recipe through AddClassicRows,
        /// and the whole path goes to UpgradeCosts.Apply and RegisterTooltip after the item exists.
        /// </summary>
        internal static readonly UpgradeCosts.Path ChestCosts = new UpgradeCosts.Path
        {
            Prefab = ChestPrefab,
            Weapon = "Thunderer's Tunic",
            WeaponId = 18,
            Section = "Thor Tunic",
            Classic = new[]
            {
                new UpgradeCosts.Row("LinenThread", 8, 3),
                new UpgradeCosts.Row("LoxPelt", 3, 1),
                new UpgradeCosts.Row("BlackMetal", 5, 2),
                new UpgradeCosts.Row("Thunderstone", 2, 1),
            },
            Craft = "LinenThread:8, LoxPelt:3, BlackMetal:5, Thunderstone:2, Silver:2",
            Level2 = "LinenThread:4, LoxPelt:1, BlackMetal:3, Thunderstone:1",
            Level3 = "Eitr:6, ScaleHide:3, Carapace:4, Thunderstone:2",
            Level4 = "QueenDrop:1, Eitr:8, ScaleHide:3, Thunderstone:3",
            Where2 = "$oly_where_plains",
            Where3 = "$oly_where_mistlands",
            Where4 = "$oly_where_queen",
        };

        /// <summary>
        /// Upgrade path for the legwraps, built the same way as the tunic's with smaller amounts.
        /// </summary>
        internal static readonly UpgradeCosts.Path LegsCosts = new UpgradeCosts.Path
        {
            Prefab = LegsPrefab,
            Weapon = "Thunderer's Legwraps",
            WeaponId = 19,
            Section = "Thor Legwraps",
            Classic = new[]
            {
                new UpgradeCosts.Row("LinenThread", 7, 2),
                new UpgradeCosts.Row("LoxPelt", 3, 1),
                new UpgradeCosts.Row("BlackMetal", 4, 1),
                new UpgradeCosts.Row("Thunderstone", 1, 1),
            },
            Craft = "LinenThread:7, LoxPelt:3, BlackMetal:4, Thunderstone:1, Silver:1",
            Level2 = "LinenThread:3, LoxPelt:1, BlackMetal:2, Thunderstone:1",
            Level3 = "Eitr:5, ScaleHide:3, Carapace:3, Thunderstone:1",
            Level4 = "Eitr:6, ScaleHide:2, Carapace:4, Thunderstone:2",
            Where2 = "$oly_where_plains",
            Where3 = "$oly_where_mistlands",
            Where4 = "$oly_where_queen",
        };

        /// <summary>
        /// Upgrade path for the hood, with the lowest amounts of the three body pieces.
        /// </summary>
        internal static readonly UpgradeCosts.Path HoodCosts = new UpgradeCosts.Path
        {
            Prefab = HoodPrefab,
            Weapon = "Thunderer's Hood",
            WeaponId = 20,
            Section = "Thor Hood",
            Classic = new[]
            {
                new UpgradeCosts.Row("LinenThread", 5, 2),
                new UpgradeCosts.Row("LoxPelt", 2, 1),
                new UpgradeCosts.Row("BlackMetal", 3, 1),
                new UpgradeCosts.Row("Thunderstone", 1, 1),
            },
            Craft = "LinenThread:5, LoxPelt:2, BlackMetal:3, Thunderstone:1, Silver:1",
            Level2 = "LinenThread:2, LoxPelt:1, BlackMetal:2, Thunderstone:1",
            Level3 = "Eitr:4, ScaleHide:2, Carapace:2, Thunderstone:1",
            Level4 = "Eitr:5, ScaleHide:2, Carapace:3, Thunderstone:2",
            Where2 = "$oly_where_plains",
            Where3 = "$oly_where_mistlands",
            Where4 = "$oly_where_queen",
        };

        /// <summary>
        /// Upgrade path for the cloak; unlike the other three pieces, its craft list has no Silver
        /// and no BlackMetal.
        /// </summary>
        internal static readonly UpgradeCosts.Path CloakCosts = new UpgradeCosts.Path
        {
            Prefab = CloakPrefab,
            Weapon = "Thunderer's Cloak",
            WeaponId = 21,
            Section = "Thor Cloak",
            Classic = new[]
            {
                new UpgradeCosts.Row("WolfPelt", 4, 1),
                new UpgradeCosts.Row("LoxPelt", 3, 1),
                new UpgradeCosts.Row("LinenThread", 6, 2),
                new UpgradeCosts.Row("Thunderstone", 1, 0),
            },
            Craft = "WolfPelt:4, LoxPelt:3, LinenThread:6, Thunderstone:1",
            Level2 = "LoxPelt:2, LinenThread:3",
            Level3 = "ScaleHide:4, Eitr:3",
            Level4 = "ScaleHide:4, Eitr:5, Carapace:2",
            Where2 = "$oly_where_plains",
            Where3 = "$oly_where_mistlands",
            Where4 = "$oly_where_queen",
        };

        /// <summary>
        /// The default metallic value PaintedGold uses when a metal mask texture exists.
        /// </summary>
        private const float StripMetal = 1f;

        /// <summary>
        /// In the code shown, only the preview glow has a change handler; the other values are read
        /// when SetStats runs during registration.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            _armor = Cfg.Baked(cfg, Section, "Armor at level 1", 24f,
                "Armor of the tunic, the legwraps and the hood at level 1 (TEST numbers).",
                new AcceptableValueRange<float>(1f, 60f));
            // Only the per-level value applies while the path is active; a held piece uses a fixed
            // 2 instead.
            _armorPerLevel = Cfg.Baked(cfg, Section, "Armor per upgrade", 5f,
                "Extra armor of each of those pieces per upgrade level.",
                new AcceptableValueRange<float>(2f, 8f));
            _cloakArmor = Cfg.Baked(cfg, Section, "Cloak armor at level 1", 1f,
                "Armor of the Thunderer's Cloak at level 1.",
                new AcceptableValueRange<float>(0f, 20f));
            _cloakArmorPerLevel = Cfg.Baked(cfg, Section, "Cloak armor per upgrade", 3f,
                "Extra armor of the cloak per upgrade level.",
                new AcceptableValueRange<float>(1f, 6f));
            _cloakLightning = Cfg.Baked(cfg, Section, "Cloak lightning resistance", true,
                "The cloak makes you resistant to lightning, with any armor.");
            // SetStats negates this fraction, so 0.10 becomes a block stamina modifier of -0.10.
            _cloakGuard = Cfg.Baked(cfg, Section, "Cloak block stamina cut", 0.10f,
                "How much less stamina blocking costs while you wear the cloak (0.10 = 10% less; 0 = off).",
                new AcceptableValueRange<float>(0f, 0.3f));
            // Surfaces reads this value as an emission brightness: 0 keeps the rest colour, and a
            // value above 0 becomes a grey of that level, so 1.5 gives (1.5, 1.5, 1.5).
            _previewGlow = Cfg.Local(cfg, Section, "Preview charged glow", 0f,
                "TEST: how bright the runes (and the cloak's side strands) glow lightning blue, always (0 = off, as at rest; 1.5 = about a full Power of Thor charge). Changes live. Power of Thor drives the glow of a worn set; this is for looking at it without a charge.",
                new AcceptableValueRange<float>(0f, 4f));
            // Refreshes every look key the pieces use: the worn key, the "_drop" key from
            // BundleLook and, for the cloak, the "_cloth" key. Surfaces rereads the preview value
            // each time it is called.
            _previewGlow.SettingChanged += (_, __) =>
            {
                foreach (var d in Pieces())
                {
                    QualityLooks.Refresh(d.LookKey);
                    QualityLooks.Refresh(d.LookKey + "_drop");
                    if (d.IsCloak) QualityLooks.Refresh(d.LookKey + "_cloth");
                }
            };
        }

        /// <summary>
        /// Lets the stat and look code run before BindConfig: a null entry yields the caller's
        /// default.
        /// </summary>
        private static float V(ConfigEntry<float> e, float def)
        {
            return (e != null) ? e.Value : def;
        }

        /// <summary>
        /// Builds a fresh array on each call, in the order tunic, legwraps, hood, cloak; the cost
        /// paths inside are the shared static objects.
        /// </summary>
        private static PieceDef[] Pieces()
        {
            return new[]
            {
                new PieceDef
                {
                    Name = "Thunderer's Tunic",
                    Prefab = ChestPrefab,
                    Token = ChestToken,
                    BasePrefab = "ArmorWolfChest",
                    Item = "Chest",
                    Slot = "Chest",
                    Obj = "thor_chest.obj",
                    Icon = "icon_thor_chest.png",
                    InfoSE = "SE_OLY_ThorChestInfo",
                    InfoTooltip = "$se_oly_thor_piece_tooltip",
                    LookKey = "ThorChest",
                    BodyMaterialFrom = "ArmorLeatherChest",
                    BaseLayer = "OLY_Thor_BaseChest",
                    WeaponId = 18,
                    Costs = ChestCosts,
                    Weight = 6f,
                },
                new PieceDef
                {
                    Name = "Thunderer's Legwraps",
                    Prefab = LegsPrefab,
                    Token = LegsToken,
                    BasePrefab = "ArmorWolfLegs",
                    Item = "Legs",
                    Slot = "Legs",
                    Obj = "thor_legs.obj",
                    Icon = "icon_thor_legs.png",
                    InfoSE = "SE_OLY_ThorLegsInfo",
                    InfoTooltip = "$se_oly_thor_piece_tooltip",
                    LookKey = "ThorLegs",
                    BodyMaterialFrom = "ArmorLeatherLegs",
                    BaseLayer = "OLY_Thor_BaseLegs",
                    WeaponId = 19,
                    Costs = LegsCosts,
                    Weight = 6f,
                },
                new PieceDef
                {
                    Name = "Thunderer's Hood",
                    Prefab = HoodPrefab,
                    Token = HoodToken,
                    BasePrefab = "HelmetDrake",
                    Item = "Hood",
                    Slot = "Helmet",
                    Obj = "thor_hood.obj",
                    Icon = "icon_thor_hood.png",
                    InfoSE = "SE_OLY_ThorHoodInfo",
                    InfoTooltip = "$se_oly_thor_piece_tooltip",
                    LookKey = "ThorHood",
                    WeaponId = 20,
                    Costs = HoodCosts,
                    Weight = 2f,
                },
                new PieceDef
                {
                    Name = "Thunderer's Cloak",
                    Prefab = CloakPrefab,
                    Token = CloakToken,
                    BasePrefab = "CapeWolf",
                    Item = "Cloak",
                    Slot = "Cape",
                    Obj = "thor_cloak_collar.obj",
                    ClothObj = SheetObj,
                    Icon = "icon_thor_cloak.png",
                    InfoSE = "SE_OLY_ThorCloakInfo",
                    InfoTooltip = "$se_oly_thorcloak_tooltip",
                    LookKey = "ThorCloak",
                    WeaponId = 21,
                    Costs = CloakCosts,
                    Weight = 4f,
                    IsCloak = true,
                },
            };
        }

        /// <summary>
        /// MakeEffects must come first so that SetEffectTemplate exists when each piece's set bonus
        /// step reads it.
        /// </summary>
        public static void Register()
        {
            MakeEffects();

            foreach (PieceDef d in Pieces())
            {
                // Each piece gets its own try, so one piece failing to register leaves the others
                // registered.
                try { RegisterPiece(d); }
                catch (Exception e) { Jotunn.Logger.LogError($"{d.Name} failed to register: {e}"); }
            }
        }

        private static void RegisterPiece(PieceDef d)
        {
            // The description token follows the "<token>_description" convention that the English
            // table matches.
            var config = new ItemConfig
            {
                Name = d.Token,
                Description = d.Token + "_description",
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = CraftStationLevel,
            };
            // The classic rows must be on the config before the CustomItem constructor reads it to
            // build the recipe.
            UpgradeCosts.AddClassicRows(config, d.Costs);

            var item = new CustomItem(d.Prefab, d.BasePrefab, config);
            // A null prefab means the base prefab could not be cloned; the piece is then skipped
            // entirely.
            if (item.ItemPrefab == null)
            {
                Jotunn.Logger.LogError("could not clone " + d.BasePrefab);
                return;
            }
            // Marks the recipe so Unity's unused-asset unloading keeps it; the null-conditional
            // and bool cast skip this when there is no recipe.
            if ((bool)item.Recipe?.Recipe) item.Recipe.Recipe.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            if (!ItemManager.Instance.AddItem(item))
            {
                Jotunn.Logger.LogError("could not register " + d.Prefab);
                return;
            }

            // All the later steps write into this shared data, so a step's changes reach every
            // copy of the item that uses it.
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            Safe(d, "costs", () =>
            {
                UpgradeCosts.Apply(item, d.Costs);
            });

            // A piece whose cost path is inactive is held: this lowers its own per-level armor and
            // sets the global flag.
            bool held = !d.Costs.Active;
            if (held) HoldAtLevel1 = true;

            // SetStats clears the set and equip effects, so it has to run before the set bonus and
            // tooltip steps that assign them again.
            Safe(d, "stats", () => SetStats(shared, d, held));

            Safe(d, "set bonus", () =>
            {
                // When the template is absent, m_setStatusEffect stays null from SetStats and the
                // piece gives no set bonus.
                if (SetEffectTemplate)
                {
                    shared.m_setStatusEffect = SetEffectTemplate;
                }
                else
                {
                    Jotunn.Logger.LogWarning(d.Name + ": no Power of Thor set bonus (its effect failed)");
                }
            });

            Safe(d, "upgrade tooltip", () =>
            {
                // The equip effect becomes the upgrade-info status effect named by InfoSE. Its
                // tooltip is the piece text, and for the cloak that is the resist-lightning line.
                SE_OLY_UnlockInfo info = UnlockTooltips.CreateInfoSE<SE_OLY_UnlockInfo>(d.InfoSE, d.WeaponId, "$se_oly_thor_upgrades");
                info.m_tooltip = d.InfoTooltip;
                shared.m_equipStatusEffect = info;
                UpgradeCosts.RegisterTooltip(d.Costs);
            });

            Safe(d, "icon", () =>
            {
                Sprite sprite = RageArmor.LoadIcon(d.Icon);
                // With no sprite, the icons of the cloned base prefab stay in place.
                if ((bool)sprite)
                {
                    shared.m_icons = new[] { sprite };
                }
                else
                {
                    Jotunn.Logger.LogWarning($"{d.Icon} not found: the {d.Name} keeps {d.BasePrefab}'s icon");
                }
            });

            // Runs last, so a failure in the model step can't stop the stats, bonus or icon.
            Safe(d, "model", () => ApplyModel(item, shared, d));
        }

        /// <summary>
        /// Checks all the assets first, so a partial set of assets never swaps the look; only the
        /// Q3 atlas is required, because Surfaces falls back to it for other levels.
        /// </summary>
        private static void ApplyModel(CustomItem item, ItemDrop.ItemData.SharedData shared, PieceDef d)
        {
            var missing = new List<string>();
            if (WeaponVisuals.FindAsset("Models", d.Obj) == null)
                missing.Add(d.Obj);
            if (!string.IsNullOrEmpty(d.ClothObj)
                && WeaponVisuals.FindAsset("Models", d.ClothObj) == null)
                missing.Add(d.ClothObj);
            if (!WeaponVisuals.HasTexture(Atlas(d.Item, 3)))
                missing.Add(Atlas(d.Item, 3) + ".png");
            if (missing.Count > 0)
            {
                Jotunn.Logger.LogWarning(string.Join(", ", missing.ToArray())
                    + " not found: the " + d.Name + " keeps " + d.BasePrefab + "'s look");
                return;
            }

            // Copied to a local so the SurfacesFor lambda captures only the string, not the whole
            // PieceDef.
            string item_ = d.Item;
            var spec = new ArmorVisuals.ArmorModelSpec
            {
                Obj = d.Obj,
                ClothObj = d.ClothObj,
                Slot = d.Slot,
                LookKey = d.LookKey,
                SurfacesFor = q => Surfaces(item_, q),
                BodyMaterialFrom = d.BodyMaterialFrom,
                BaseLayerTexture = d.BaseLayer,
                OwnBounds = true,
            };
            // If ArmorVisuals.Apply fails, the item keeps the base look, and the hair, drop, glow
            // and cloth steps below are all skipped.
            bool ok = ArmorVisuals.Apply(item.ItemPrefab, spec);
            if (!ok)
            {
                Jotunn.Logger.LogWarning(d.Name + " keeps " + d.BasePrefab + "'s look (it works the same)");
                return;
            }

            // The hood hides the hair but leaves the beard at the default setting.
            if (d.Item == "Hood")
            {
                shared.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Hidden;
                shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Default;
            }

            // Without an attach_skin child, the dropped look, the glow and the cloth are all
            // skipped.
            Transform skin = item.ItemPrefab.transform.Find("attach_skin");

            if ((bool)skin)
            {
                Safe(d, "dropped look", () => DropLook(item.ItemPrefab, skin, d));
            }

            // The charge bonus's own glow.
            if ((bool)skin)
            {
                Safe(d, "charged glow", () =>
                {
                    // The glow drives materials named like the Surfaces keys, such as
                    // "Thor_Legs_Gold". Fur is not in the list, in line with Surfaces giving fur
                    // no emission.
                    OlyThorGlow glow = skin.gameObject.AddComponent<OlyThorGlow>();
                    string group = "Thor_" + d.Item + "_";
                    glow.m_glowMaterials = new[] {
                        group + "Gold", group + "Leather", group + "Cloth", group + "Runes" };
                    // Full brightness 1.5 matches the preview setting's full-charge value; only
                    // the tunic gets sparks.
                    glow.m_full = 1.5f;
                    glow.m_sparks = d.Item == "Chest" ? 1 : 0;
                });
            }

            if (d.IsCloak && (bool)skin)
            {
                // Only the cloak has a cloth sheet, and it needs the skin transform as well.
                Safe(d, "cloth", () => RageCloth.Prepare(item.ItemPrefab, skin,
                    SheetObj, SheetCloth, false));
            }
        }

        /// <summary>
        /// Example: Item "Hood" gives "thor_drop_hood.obj".
        /// </summary>
        private static string DropObj(PieceDef d)
        {
            return "thor_drop_" + d.Item.ToLowerInvariant() + ".obj";
        }

        // The dropped look: the shipped drop model if there is one, else the worn
        // meshes laid down flat with their materials.
        private static void DropLook(GameObject prefab, Transform skin, PieceDef d)
        {
            // Finds the child that renders the dropped item. Helmets look for "attach" and other
            // slots for "log"; if that is absent, the first child not named attach… that holds a
            // MeshRenderer is used.
            Transform target = prefab.transform;
            Transform wornChild = (d.Slot == "Helmet")
                ? target.Find("attach") : target.Find("log");
            if (!wornChild)
                for (int i = 0; i < target.childCount && !wornChild; i++)
                {
                    Transform c = target.GetChild(i);
                    if (!c.name.StartsWith("attach", StringComparison.Ordinal)
                        && c.GetComponentInChildren<MeshRenderer>(true))
                        wornChild = c;
                }
            if (!wornChild)
            {
                Jotunn.Logger.LogWarning(
                    d.Name + ": no dropped model found: it keeps " + d.BasePrefab + "'s");
                return;
            }

            string bundleObj = DropObj(d);
            // A shipped drop model is preferred; if BundleLook returns false, control falls
            // through to laying the worn meshes down.
            if (bundleObj != null && WeaponVisuals.FindAsset("Models", bundleObj) != null)
            {
                if (BundleLook(wornChild, skin, d, bundleObj)) return;
            }
            else
            {
                Jotunn.Logger.LogInfo(d.Name + ": " + bundleObj + " not found: dropped, it lies down as worn");
            }

            // The fallback uses the worn skinned meshes. Unreadable meshes are removed because
            // their vertices are needed for the bounds below.
            var meshes = new List<SkinnedMeshRenderer>(
                skin.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            meshes.RemoveAll(r => r == null || r.sharedMesh == null || !r.sharedMesh.isReadable);
            if (meshes.Count == 0)
            {
                Jotunn.Logger.LogWarning(d.Name + ": no readable worn mesh for the dropped look: it keeps "
                    + d.BasePrefab + "'s");
                return;
            }

            // Lays each piece flat: the hood rolls 90° about Z, the cloak turns +90° about X, and
            // the tunic and legwraps turn -90° about X.
            Quaternion rot = (d.Item == "Hood")
                ? Quaternion.Euler(0f, 0f, 90f)
                : (d.IsCloak ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.Euler(-90f, 0f, 0f));

            // Bounds are taken in the rotated space. min starts at float.MaxValue and max at its
            // negation, so the first vertex sets both.
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            foreach (var rend in meshes)
                foreach (Vector3 v in rend.sharedMesh.vertices)
                {
                    Vector3 p = rot * v;
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            Vector3 center = (min + max) * 0.5f;
            // Centres the parts on X and Z and lifts the lowest point to y = 0. With min.y = -0.4
            // and max.y = 0.6, the offset y is 0.4, and the collider below gets height 1.0 with
            // centre y 0.5.
            Vector3 offset = new Vector3(-center.x, -min.y, -center.z);
            GameObject clone = new GameObject("OLY_drop");
            clone.transform.SetParent(wornChild, false);
            // The clone undoes wornChild's local rotation and scale, so the parts are not turned
            // or stretched by it. A scale of 2 becomes 0.5, and near-zero components stay at 1 so
            // nothing is divided by zero.
            clone.transform.localRotation = Quaternion.Inverse(wornChild.localRotation);
            Vector3 ws = wornChild.localScale;
            clone.transform.localScale = new Vector3(
                Mathf.Abs(ws.x) > 0.000001f ? 1f / ws.x : 1f,
                Mathf.Abs(ws.y) > 0.000001f ? 1f / ws.y : 1f,
                Mathf.Abs(ws.z) > 0.000001f ? 1f / ws.z : 1f);
            // Each part reuses the worn mesh and its materials on a plain MeshRenderer, with the
            // same rotation and offset, so all parts stay aligned.
            foreach (var rend in meshes)
            {
                GameObject part = new GameObject(rend.name);
                part.transform.SetParent(clone.transform, false);
                part.transform.localRotation = rot;
                part.transform.localPosition = offset;
                part.AddComponent<MeshFilter>().sharedMesh = rend.sharedMesh;
                Renderer outMesh = part.AddComponent<MeshRenderer>();
                outMesh.sharedMaterials = rend.sharedMaterials;
                outMesh.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.On;
            }
            // The minimum sizes of 5 cm and 3 cm keep a very thin piece from getting a flat,
            // zero-size box.
            var col = clone.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, (max.y - min.y) * 0.5f, 0f);
            col.size = new Vector3(
                Mathf.Max(0.05f, max.x - min.x),
                Mathf.Max(0.03f, max.y - min.y),
                Mathf.Max(0.05f, max.z - min.z));
            // Turns off every renderer and collider under wornChild except the clone's, so only
            // the new look shows and collides; the count goes to the log.
            int hidden = 0;
            foreach (MeshRenderer mr in wornChild.GetComponentsInChildren<MeshRenderer>(true))
                if (!mr.transform.IsChildOf(clone.transform)) { mr.enabled = false; hidden++; }
            foreach (Collider c in wornChild.GetComponentsInChildren<Collider>(true))
                if (!c.transform.IsChildOf(clone.transform)) c.enabled = false;
            Jotunn.Logger.LogInfo($"{d.Name}: dropped look = {obj_or(meshes.Count)}"
                .Replace("{obj_or}", "")
                .Length >= 0
                ? $"{d.Name}: dropped look = ours lying down ({meshes.Count} part(s), "
                    + $"{col.size.x:0.00} x {col.size.z:0.00} m; {hidden} clone renderer(s) hidden under '"
                    + wornChild.name + "')"
                : string.Empty);
        }

        private static string obj_or(int count)
        {
            return string.Empty;
        }

        // The shipped drop model with the same gold / leather / cloth materials. Legs
        // get one box; the other pieces rest on a low slab with a rounded body along X
        // and a low centre of mass, so they settle flat.
        private static bool BundleLook(Transform target, Transform skin, PieceDef d, string obj)
        {
            // The first worn skinned renderer gives the base material for the drop materials.
            // Without one, false sends the caller to the lying-down fallback.
            var worn = skin.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (!(bool)worn || !(bool)worn.sharedMaterial) return false;

            Mesh raw;
            List<string> readIssues;
            // readIssues from loading the model are passed on to QualityLooks.Build.
            if (!WeaponVisuals.LoadModel(obj, out raw, out readIssues) || !(bool)raw)
                return false;

            // The "_drop" suffix matches the key that the preview glow handler refreshes.
            string lookKey = d.LookKey + "_drop";
            // Build returns one material array per entry, and only the first is used for the
            // bundle renderer.
            Material[] mats = QualityLooks.Build(lookKey, worn.sharedMaterial, readIssues,
                q => Surfaces(d.Item, q))[0];

            GameObject clone = new GameObject("OLY_drop");
            clone.layer = target.gameObject.layer;
            clone.transform.SetParent(target, false);
            // Undoes the target's rotation and scale as in DropLook, with the same near-zero
            // guard.
            clone.transform.localRotation = Quaternion.Inverse(target.localRotation);
            Vector3 ws = target.localScale;
            clone.transform.localScale = new Vector3(
                Mathf.Abs(ws.x) > 0.000001f ? 1f / ws.x : 1f,
                Mathf.Abs(ws.y) > 0.000001f ? 1f / ws.y : 1f,
                Mathf.Abs(ws.z) > 0.000001f ? 1f / ws.z : 1f);
            GameObject part = new GameObject("bundle") { layer = clone.layer };
            part.transform.SetParent(clone.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = raw;
            var mr = part.AddComponent<MeshRenderer>();
            mr.sharedMaterials = mats;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            Bounds b = raw.bounds;
            // The legwraps get one box around the model bounds. The other pieces get a slab, a
            // capsule along X and a lowered centre of mass, so they settle flat.
            if (d.Item == "Legs")
            {
                var col = clone.AddComponent<BoxCollider>();
                col.center = b.center;
                col.size = new Vector3(
                    Mathf.Max(0.05f, b.size.x), Mathf.Max(0.03f, b.size.y), Mathf.Max(0.05f, b.size.z));
            }
            else
            {
                // Example: bounds size (0.6, 0.2, 0.4) with min.y 0. The slab centre y is 0.05 and
                // its size is (0.552, 0.1, 0.4). The capsule radius is 0.1 and its height is 0.6.
                // The centre of mass y is 0.024.
                float height = Mathf.Max(0.03f, b.size.y);
                var slab = clone.AddComponent<BoxCollider>();
                slab.center = new Vector3(b.center.x, b.min.y + height * 0.25f, b.center.z);
                slab.size = new Vector3(
                    Mathf.Max(0.05f, b.size.x) * 0.92f, height * 0.5f, Mathf.Max(0.05f, b.size.z));
                var capsule = clone.AddComponent<CapsuleCollider>();
                capsule.direction = 0; // along X
                capsule.center = b.center;
                capsule.radius = 0.5f * Mathf.Min(height, Mathf.Max(0.05f, b.size.z));
                // The height is at least the diameter, since a capsule cannot be shorter than its
                // two caps.
                capsule.height = Mathf.Max(b.size.x, 2f * capsule.radius);
                clone.AddComponent<DropBalance>().m_localCom =
                    new Vector3(b.center.x, b.min.y + height * 0.12f, b.center.z);
            }

            // Hides the target's old renderers and colliders, leaving only the clone's; the count
            // goes to the log.
            int hidden = 0;
            foreach (MeshRenderer m in target.GetComponentsInChildren<MeshRenderer>(true))
                if (!m.transform.IsChildOf(clone.transform)) { m.enabled = false; hidden++; }
            foreach (Collider c in target.GetComponentsInChildren<Collider>(true))
                if (!c.transform.IsChildOf(clone.transform)) c.enabled = false;
            // Ties the bundle renderer to the "_drop" look key, the key the preview glow handler
            // refreshes.
            QualityLooks.Attach(target, lookKey, new Renderer[] { mr });
            Jotunn.Logger.LogInfo($"{d.Name}: dropped look = {obj} ({raw.vertexCount} verts, "
                + $"{b.size.x:0.00} x {b.size.z:0.00} x {b.size.y:0.00} m; {hidden} clone renderer(s) hidden under '"
                + target.name + "')");
            return true;
        }

        /// <summary>
        /// Runs one registration step and logs any exception with the piece name and step, so the
        /// remaining steps still run.
        /// </summary>
        private static void Safe(PieceDef d, string what, Action step)
        {
            try { step(); }
            catch (Exception e) { Jotunn.Logger.LogError($"{d.Name}: {what} not available: {e}"); }
        }

        /// <summary>
        /// Resets what the clone inherited from its base prefab. Both status effects, all the stat
        /// modifiers and the damage modifiers are cleared, and max quality is fixed at 4.
        /// </summary>
        private static void SetStats(ItemDrop.ItemData.SharedData shared, PieceDef d, bool held)
        {
            shared.m_setStatusEffect = null;
            shared.m_equipStatusEffect = null;
            ClearModifiers(shared);
            shared.m_weight = d.Weight;
            shared.m_maxQuality = 4;
            shared.m_damageModifiers = new List<HitData.DamageModPair>();

            if (d.IsCloak)
            {
                shared.m_setName = SetName;
                shared.m_setSize = SetSize;
                shared.m_armor = V(_cloakArmor, 1f);
                // The cloak's per-level armor drops to a fixed 1 while held, instead of the
                // configured value.
                shared.m_armorPerLevel = held ? 1f : V(_cloakArmorPerLevel, 3f);
                shared.m_maxDurability = 1200f;
                shared.m_durabilityPerLevel = 50f;
                // Clamped again to the configured range, so the stored value is never above 0.3 or
                // below 0, even from the default path.
                shared.m_blockStaminaModifier =
                    -Mathf.Clamp(V(_cloakGuard, 0.10f), 0f, 0.3f);
                // A null entry, before BindConfig runs, counts as on, so the cloak resists
                // lightning by default.
                if (_cloakLightning == null || _cloakLightning.Value)
                {
                    shared.m_damageModifiers.Add(new HitData.DamageModPair
                    {
                        m_type = HitData.DamageType.Lightning,
                        m_modifier = HitData.DamageModifier.Resistant,
                    });
                }
                return;
            }

            shared.m_armor = V(_armor, 24f);
            // Example with the defaults, using the game's base-plus-per-level armor rule: 24 at
            // level 1 and 24 + 3 × 5 = 39 at level 4; a held piece gets 24 + 3 × 2 = 30.
            shared.m_armorPerLevel = held ? 2f : V(_armorPerLevel, 5f);
            shared.m_maxDurability = 1000f;
            shared.m_durabilityPerLevel = 200f;
            shared.m_setName = SetName;
            shared.m_setSize = SetSize;
        }

        /// <summary>
        /// Zeroes the movement, eitr and stamina modifiers, heat resistance and ice flags, so none
        /// of the base item's effects carry over to the Thor pieces.
        /// </summary>
        private static void ClearModifiers(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_eitrRegenModifier = 0f;
            shared.m_movementModifier = 0f;
            shared.m_homeItemsStaminaModifier = 0f;
            shared.m_heatResistanceModifier = 0f;
            shared.m_jumpStaminaModifier = 0f;
            shared.m_attackStaminaModifier = 0f;
            shared.m_blockStaminaModifier = 0f;
            shared.m_dodgeStaminaModifier = 0f;
            shared.m_swimStaminaModifier = 0f;
            shared.m_sneakStaminaModifier = 0f;
            shared.m_runStaminaModifier = 0f;
            shared.m_iceSkates = false;
            shared.m_iceShoes = false;
        }

        // -- the look ------------------------------------------------------------------

        // Our atlas per quality level
        internal static string Atlas(string item, int q)
        {
            // Example: Atlas("Legs", 2) gives "OLY_Thor_Legs_Q2".
            return "OLY_Thor_" + item + "_Q" + q;
        }

        // Gold / Leather / Cloth / Fur, plus the chest's rune bands
        private static Dictionary<string, SurfaceSpec> Surfaces(string item, int q)
        {
            // Builds the material settings for one quality level. The level atlas falls back to
            // the Q3 atlas when its texture does not exist.
            q = Quality.Clamp(q);
            string atlas = WeaponVisuals.TextureOr(Atlas(item, q), Atlas(item, 3));
            string glowTex = "OLY_Thor_" + item + "_Glow";
            float lift = V(_previewGlow, 0f);
            bool hasGlow = WeaponVisuals.HasTexture(glowTex);
            // With no glow texture the emission is black. A preview value above 0 gives a grey of
            // that brightness; otherwise the rest colour is used.
            Color glow = !hasGlow ? Color.black
                : (lift > 0f ? new Color(lift, lift, lift) : OlyThorGlow.Rest);
            string emoTex = hasGlow ? glowTex : null;
            string group = "Thor_" + item + "_";
            var gold = SurfaceSpec.SunGold(atlas);
            gold.Emission = glow;
            gold.EmissionTexture = emoTex;
            // Keys must match the material group names in the model. Fur has no emission, so it
            // never glows.
            var surfaces = new Dictionary<string, SurfaceSpec>
            {
                { group + "Gold", gold },
                { group + "Leather", PaintedGold(new SurfaceSpec
                {
                    Texture = atlas,
                    Metallic = 0f,
                    Glossiness = 0.18f,
                    Emission = glow,
                    EmissionTexture = emoTex,
                }) },
                { group + "Cloth", new SurfaceSpec
                {
                    Texture = atlas, Metallic = 0f, Glossiness = 0.08f,
                    Emission = glow, EmissionTexture = emoTex,
                } },
                { group + "Fur", new SurfaceSpec
                {
                    Texture = atlas, Metallic = 0f, Glossiness = 0.05f,
                } },
            };
            // Level 3 always uses the base runes atlas. Other levels try the "_Q" variant first
            // and fall back to the base name.
            string runesAtlas = q == 3
                ? "OLY_Thor_Chest_Runes"
                : WeaponVisuals.TextureOr("OLY_Thor_Chest_Runes_Q" + q, "OLY_Thor_Chest_Runes");
            // Only the tunic gets a runes surface, and only when the runes atlas texture exists.
            if (item == "Chest" && WeaponVisuals.HasTexture(runesAtlas))
            {
                bool runesGlow = WeaponVisuals.HasTexture("OLY_Thor_Chest_Runes_Glow");
                surfaces[group + "Runes"] = PaintedGold(new SurfaceSpec
                {
                    Texture = runesAtlas,
                    Metallic = 0f,
                    Glossiness = 0.18f,
                    Emission = runesGlow
                        ? (lift > 0f ? new Color(lift, lift, lift) : OlyThorGlow.Rest)
                        : Color.black,
                    EmissionTexture = runesGlow ? "OLY_Thor_Chest_Runes_Glow" : null,
                });
            }
            return surfaces;
        }

        // Painted metal, when the metal mask is shipped.
        private static SurfaceSpec PaintedGold(SurfaceSpec s, float metal = StripMetal)
        {
            // Applies metal only when "<texture>_Metal" exists, setting metallic to StripMetal (1)
            // and gloss 0.45; otherwise the spec comes back unchanged.
            string metalMap = s.Texture + "_Metal";
            if (!WeaponVisuals.HasTexture(metalMap)) return s;
            s.MetalMap = metalMap;
            s.Metallic = metal;
            s.MetalGloss = 0.45f;
            return s;
        }

        // -- the set bonus and Power of Thor -------------------------------------------

        private static void MakeEffects()
        {
            if (s_effectsTried) return;
            s_effectsTried = true;
            Sprite lightningIcon = null;
            try
            {
                // The tunic icon serves both as the set effect's icon and as the fallback icon for
                // Power of Thor.
                lightningIcon = RageArmor.LoadIcon("icon_thor_chest.png");
                SE_OLY_ThorSet template = SE_OLY_ThorSet.CreateTemplate(lightningIcon);
                // If the game refuses the status effect, only a warning is logged, and the
                // template is still used.
                if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(template, fixReference: false)))
                {
                    Jotunn.Logger.LogWarning("Thor armor: " + template.name
                        + " was not added to the game's status effects (the pieces still carry it)");
                }
                SetEffectTemplate = template;
            }
            catch (Exception e)
            {
                // On failure the template is null, and each piece logs that it has no set bonus
                // during its set bonus step.
                SetEffectTemplate = null;
                Jotunn.Logger.LogError($"Thor armor: no Power of Thor set bonus (its effect failed): {e}");
            }

            try
            {
                Sprite bolt = RageArmor.LoadIcon("icon_thor_power.png");
                // Uses the lightning icon when icon_thor_power.png cannot be loaded.
                SE_OLY_Thor power = SE_OLY_Thor.CreateTemplate(bolt ? bolt : lightningIcon);
                if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(power, fixReference: false)))
                {
                    Jotunn.Logger.LogWarning("Thor armor: " + power.name
                        + " was not added to the game's status effects (Power of Thor still works)");
                }
                // PowerEffect is the charge-bonus template; it is set to null below when building
                // it throws.
                PowerEffect = power;
            }
            catch (Exception e)
            {
                PowerEffect = null;
                Jotunn.Logger.LogError($"Thor armor: Power of Thor can't start (its effect failed): {e}");
            }
        }

        // -- helpers for Power of Thor (SE_OLY_Thor) ------------------------------------

        public static bool IsSetPiece(ItemDrop.ItemData item)
        {
            return IsOurs(item);
        }

        // The lowest level among the worn set pieces; 1 when none is worn or levels are held
        public static int WornSetLevel(Humanoid h)
        {
            // A held path or a null wearer gives level 1, and so does a wearer with no inventory.
            if (HoldAtLevel1 || !h) return 1;
            Inventory inv = h.GetInventory();
            if (inv == null) return 1;

            // Takes the lowest quality among the equipped Thor pieces, and the count of pieces
            // worn does not matter. Example: tunic 3, legwraps 2, hood 4 gives 2. With no piece
            // equipped, the int.MaxValue marker turns into 1.
            int worn = int.MaxValue;
            foreach (ItemDrop.ItemData item in inv.GetEquippedItems())
            {
                if (!IsSetPiece(item)) continue;
                worn = Mathf.Min(worn, Quality.Of(item));
            }
            return worn != int.MaxValue ? worn : 1;
        }

        // Our pieces, by the drop prefab they wire and the token they carry (the world
        // item always carries its drop prefab's name; the token does not always survive)
        public static bool IsOurs(ItemDrop.ItemData item)
        {
            // Null items, and items without shared data, are not ours. Otherwise a match on either
            // the drop prefab name or the token is enough.
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            if (shared == null) return false;
            string drop = item.m_dropPrefab ? item.m_dropPrefab.name : null;
            return drop == ChestPrefab || drop == LegsPrefab
                || drop == HoodPrefab || drop == CloakPrefab
                || shared.m_name == ChestToken || shared.m_name == LegsToken
                || shared.m_name == HoodToken || shared.m_name == CloakToken;
        }
    }
}
