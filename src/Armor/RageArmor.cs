/*
 * Registers the four Black Bear armor pieces (cuirass, greaves, helm, pelt) and gives each one its
 * stats, costs, set bonus, icon and model. Register first builds the shared status effects once,
 * then clones a base prefab for each piece from the PieceDef table. Each clone then goes through a
 * fixed chain of steps, each wrapped in Safe so that one failed detail does not lose the piece.
 * The static flags HoldAtLevel1 and ChestHasChains, and the effect templates, are set during
 * registration and read later through the public and internal members. WornSetLevel and the
 * IsOurs/IsCloak checks let other code find out the set level of whatever is equipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Runtime;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Armor
{
    /// <summary>
    /// Static registry and builder for the Black Bear set; all of its state lives in static fields
    /// that Register fills in once.
    /// </summary>
    internal static class RageArmor
    {
        public const string ChestPrefab = "OLY_RageChest";
        public const string LegsPrefab = "OLY_RageLegs";
        public const string HelmetPrefab = "OLY_RageHelmet";
        public const string CloakPrefab = "OLY_RageCloak";
        public const string ChestToken = "$item_oly_ragechest";
        public const string LegsToken = "$item_oly_ragelegs";
        public const string HelmetToken = "$item_oly_ragehelmet";
        public const string CloakToken = "$item_oly_ragecloak";
        /// <summary>
        /// The shared m_setName that ties the four pieces into one set; SetStats and SetCloakStats
        /// put it on every piece.
        /// </summary>
        public const string SetName = "oly_rage";
        internal const string Section = "Rage Armor";
        /// <summary>
        /// The set needs all four pieces, the pelt included, to count as complete.
        /// </summary>
        internal const int SetSize = 4;
        /// <summary>
        /// The forge level that the crafting recipe of every piece requires.
        /// </summary>
        private const int CraftStationLevel = 3;

        /// <summary>
        /// The bound config entries stay null until BindConfig runs; V and the null checks in the
        /// stat methods then fall back to the built-in defaults.
        /// </summary>
        private static ConfigEntry<float> _armor;
        private static ConfigEntry<float> _armorPerLevel;
        private static ConfigEntry<float> _cloakArmor;
        private static ConfigEntry<float> _cloakArmorPerLevel;
        private static ConfigEntry<float> _cloakStride;
        private static ConfigEntry<bool> _chestFrost;
        private static ConfigEntry<bool> _cloakFrost;

        /// <summary>
        /// Set by Hold as soon as any piece's cost path is inactive. From then on every piece keeps
        /// vanilla-like per-level armor, and WornSetLevel reports 1 for the whole set.
        /// </summary>
        public static bool HoldAtLevel1;
        /// <summary>
        /// Set by ApplyModel from the chest model's "# oly:chains" marker. It stays false if the
        /// chest model step fails or never runs.
        /// </summary>
        internal static bool ChestHasChains;

        /// <summary>
        /// Stable hashes of the chest and legs prefab names, computed once when the class is first
        /// used.
        /// </summary>
        internal static readonly int ChestHash = ChestPrefab.GetStableHashCode();
        internal static readonly int LegsHash = LegsPrefab.GetStableHashCode();

        /// <summary>
        /// Filled by MakeEffects; stays null if building the set effect threw, and RegisterPiece
        /// then logs a warning instead of attaching a set bonus.
        /// </summary>
        internal static SE_OLY_RageSet SetEffectTemplate;

        /// <summary>
        /// The Spartan Rage status effect template; null if MakeEffects failed to build it.
        /// </summary>
        internal static SE_OLY_Rage RageEffect;
        /// <summary>
        /// Guards MakeEffects so the effects are attempted at most once, even if that attempt
        /// failed.
        /// </summary>
        private static bool s_effectsTried;

        // The English words of the pieces.
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "item_oly_ragechest", "Black Bear Cuirass" },
            { "item_oly_ragechest_description", "A black leather harness, its runes burning with rage." },
            { "item_oly_ragelegs", "Black Bear Greaves" },
            { "item_oly_ragelegs_description", "Dark leather with heavy belts and red cloth." },
            { "item_oly_ragehelmet", "Black Bear Helm" },
            { "item_oly_ragehelmet_description", "Red war paint for the head, back and left arm." },
            { "item_oly_ragecloak", "Black Bear Pelt" },
            { "item_oly_ragecloak_description", "A whole black bear pelt that keeps the cold away. The fourth piece of the Black Bear set." },
            { "se_oly_rage_upgrades", "Upgrades" },
            { "se_oly_rage_piece_tooltip", "" },
            { "se_oly_ragecloak_tooltip", "Resists frost; cheaper run, jump" },
        };

        /// <summary>
        /// Upgrade path of the cuirass. Its Craft string repeats the first amount of each Classic
        /// row, and WeaponId 10 is the same id its PieceDef passes to the tooltip step.
        /// </summary>
        internal static readonly UpgradeCosts.Path ChestCosts = new UpgradeCosts.Path
        {
            Prefab = ChestPrefab,
            Weapon = "Black Bear Cuirass",
            WeaponId = 10,
            Classic = new[]
            {
                new UpgradeCosts.Row("BlackMetal", 20, 5),
                new UpgradeCosts.Row("LinenThread", 15, 4),
                new UpgradeCosts.Row("LoxPelt", 4, 1),
                new UpgradeCosts.Row("Needle", 6, 2),
            },
            Craft = "BlackMetal:20, LinenThread:15, LoxPelt:4, Needle:6",
            Level2 = "Carapace:12, ScaleHide:3, Mandible:2",
            Level3 = "FlametalNew:12, AskHide:3, MorgenSinew:2",
            Level4 = "MooseHide:8, Leatherstraps:6, FrostCore:2",
            Where2 = "$oly_where_mistlands",
            Where3 = "$oly_where_ashlands",
            Where4 = "$oly_where_deepnorth",
        };

        /// <summary>
        /// Upgrade path of the greaves, with WeaponId 11. The amounts are smaller than the
        /// cuirass's, but the Level2 to Level4 strings are the same.
        /// </summary>
        internal static readonly UpgradeCosts.Path LegsCosts = new UpgradeCosts.Path
        {
            Prefab = LegsPrefab,
            Weapon = "Black Bear Greaves",
            WeaponId = 11,
            Classic = new[]
            {
                new UpgradeCosts.Row("BlackMetal", 16, 4),
                new UpgradeCosts.Row("LinenThread", 12, 3),
                new UpgradeCosts.Row("LoxPelt", 3, 1),
                new UpgradeCosts.Row("Needle", 4, 1),
            },
            Craft = "BlackMetal:16, LinenThread:12, LoxPelt:3, Needle:4",
            Level2 = "Carapace:12, ScaleHide:3, Mandible:2",
            Level3 = "FlametalNew:12, AskHide:3, MorgenSinew:2",
            Level4 = "MooseHide:8, Leatherstraps:6, FrostCore:2",
            Where2 = "$oly_where_mistlands",
            Where3 = "$oly_where_ashlands",
            Where4 = "$oly_where_deepnorth",
        };

        /// <summary>
        /// Upgrade path of the helm, with WeaponId 12 and the smallest amounts of the three armor
        /// pieces.
        /// </summary>
        internal static readonly UpgradeCosts.Path HelmetCosts = new UpgradeCosts.Path
        {
            Prefab = HelmetPrefab,
            Weapon = "Black Bear Helm",
            WeaponId = 12,
            Classic = new[]
            {
                new UpgradeCosts.Row("BlackMetal", 12, 3),
                new UpgradeCosts.Row("LinenThread", 8, 2),
                new UpgradeCosts.Row("LoxPelt", 2, 1),
                new UpgradeCosts.Row("Needle", 3, 1),
            },
            Craft = "BlackMetal:12, LinenThread:8, LoxPelt:2, Needle:3",
            Level2 = "Carapace:10, ScaleHide:2, Mandible:1",
            Level3 = "FlametalNew:10, AskHide:2, MorgenSinew:1",
            Level4 = "MooseHide:6, Leatherstraps:4, FrostCore:1",
            Where2 = "$oly_where_mistlands",
            Where3 = "$oly_where_ashlands",
            Where4 = "$oly_where_deepnorth",
        };

        /// <summary>
        /// Upgrade path of the pelt. Unlike the other three paths it sets its own Section, and its
        /// materials are furs rather than metal.
        /// </summary>
        internal static readonly UpgradeCosts.Path CloakCosts = new UpgradeCosts.Path
        {
            Prefab = CloakPrefab,
            Weapon = "Black Bear Pelt",
            Section = "Black Bear Cloak",
            WeaponId = 13,
            Classic = new[]
            {
                new UpgradeCosts.Row("LoxPelt", 6, 2),
                new UpgradeCosts.Row("LinenThread", 10, 3),
                new UpgradeCosts.Row("WolfPelt", 4, 1),
                new UpgradeCosts.Row("FreezeGland", 2, 0),
            },
            Craft = "LoxPelt:6, LinenThread:10, WolfPelt:4, FreezeGland:2",
            Level2 = "ScaleHide:5, Eitr:3",
            Level3 = "AskHide:5, MorgenSinew:1",
            Level4 = "MooseHide:5, MooseSinew:2",
            Where2 = "$oly_where_mistlands",
            Where3 = "$oly_where_ashlands",
            Where4 = "$oly_where_deepnorth",
        };

        /// <summary>
        /// Caches LoadIcon results by file name, null included, so a missing icon file is looked up
        /// only once.
        /// </summary>
        private static readonly Dictionary<string, Sprite> s_icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Prepares a helm skin for see-through rendering. Every renderer under it stops casting
        /// shadows, and every material with a _Cutoff gets 0.5. A material on the same shader as
        /// the vanilla wolf chest's first material also gets that material's keywords and render
        /// queue.
        /// </summary>
        private static void CutOut(Transform skin)
        {
            // Looks up the vanilla wolf chest material. If the prefab or renderer is missing,
            // wolfBody is null and only the shadow and cutoff steps run.
            GameObject wolfChest = PrefabManager.Cache.GetPrefab<GameObject>("ArmorWolfChest");
            Renderer wolfRenderer = wolfChest ? wolfChest.GetComponentInChildren<Renderer>(true) : null;
            Material wolfBody = wolfRenderer ? wolfRenderer.sharedMaterial : null;
            foreach (Renderer r in skin.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                foreach (Material m in r.sharedMaterials)
                {
                    // Empty material slots are skipped.
                    if (!m)
                    {
                        continue;
                    }
                    if (m.HasProperty("_Cutoff"))
                    {
                        m.SetFloat("_Cutoff", 0.5f);
                    }
                    // Only a material on the same shader can take the reference's keywords and
                    // queue; other shaders keep their own.
                    if (wolfBody && wolfBody.shader == m.shader)
                    {
                        foreach (string keyword in wolfBody.shaderKeywords)
                        {
                            m.EnableKeyword(keyword);
                        }
                        m.renderQueue = wolfBody.renderQueue;
                    }
                }
            }
        }
        /// <summary>
        /// Returns true only if a "# oly:chains" line (spaces trimmed) is among the first 20 lines
        /// of the model file. An empty path, a missing file or a read error gives false, and a read
        /// error is also logged.
        /// </summary>
        private static bool HasChainsMarker(string objPath)
        {
            if (string.IsNullOrEmpty(objPath))
            {
                return false;
            }
            try
            {
                using (StreamReader stream = new StreamReader(objPath))
                {
                    for (int i = 0; i < 20; i++)
                    {
                        string line = stream.ReadLine();
                        if (line == null)
                        {
                            break;
                        }
                        if (line.Trim() == "# oly:chains")
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Rage chest: could not read " + objPath + ": " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Binds the seven Rage Armor config entries. It must run before Register for the
        /// configured values to reach the stats; otherwise the defaults in SetStats and
        /// SetCloakStats apply.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            _armor = Cfg.Baked(cfg, Section, "Armor at level 1", 28f,
                "Armor of the cuirass, the greaves and the helm at level 1 (so the full set has 84).",
                new AcceptableValueRange<float>(1f, 60f));
            _armorPerLevel = Cfg.Baked(cfg, Section, "Armor per upgrade", 6f,
                "Extra armor of each of those pieces per upgrade level (vanilla armor: 2), so a level 4 piece has 18 more.",
                new AcceptableValueRange<float>(2f, 8f));
            _chestFrost = Cfg.Baked(cfg, Section, "Chest frost resistance", false,
                "The cuirass makes you frost resistant, which also keeps the Mountains' cold and freezing away. Off by default: the cloak gives it.");
            _cloakArmor = Cfg.Baked(cfg, Section, "Cloak armor at level 1", 1f,
                "Armor of the Black Bear Pelt at level 1 (most vanilla capes: 1).",
                new AcceptableValueRange<float>(0f, 20f));
            _cloakArmorPerLevel = Cfg.Baked(cfg, Section, "Cloak armor per upgrade", 3f,
                "Extra armor of the cloak per upgrade level, so level 4 has 9 more.",
                new AcceptableValueRange<float>(1f, 6f));
            _cloakFrost = Cfg.Baked(cfg, Section, "Cloak frost resistance", true,
                "The cloak makes you frost resistant, which keeps cold and freezing away (as the Wolf and Lox capes do).");
            _cloakStride = Cfg.Baked(cfg, Section, "Cloak Winter stride", 0.06f,
                "How much less stamina running and jumping cost while you wear the cloak (0.06 = 6% less; 0 = off).",
                new AcceptableValueRange<float>(0f, 0.2f));
        }

        /// <summary>
        /// Reads a float config value, or returns def while the entry is still unbound.
        /// </summary>
        private static float V(ConfigEntry<float> e, float def) { return e == null ? def : e.Value; }


        /// <summary>
        /// The fixed table of the four pieces. A new array is built on each call, so Register works
        /// on fresh PieceDef objects.
        /// </summary>
        private static PieceDef[] Pieces()
        {
            return new[]
            {
                new PieceDef
                {
                    // The cuirass clones the wolf chest. It takes its body material from the
                    // leather chest and has a base layer, which the helm and pelt do not.
                    Name = "Black Bear Cuirass", Prefab = ChestPrefab, Token = ChestToken,
                    BasePrefab = "ArmorWolfChest", Item = "Chest", Slot = "Chest",
                    Obj = "rage_chest.obj", Icon = "icon_rage_chest.png", InfoSE = "SE_OLY_RageChestInfo",
                    InfoTooltip = "$se_oly_rage_piece_tooltip",
                    LookKey = "RageChest", BodyMaterialFrom = "ArmorLeatherChest", BaseLayer = "OLY_Rage_BaseChest", WeaponId = 10,
                    Costs = ChestCosts, Weight = 8f, Movement = -0.03f,
                },
                new PieceDef
                {
                    Name = "Black Bear Greaves", Prefab = LegsPrefab, Token = LegsToken,
                    BasePrefab = "ArmorWolfLegs", Item = "Legs", Slot = "Legs",
                    Obj = "rage_legs.obj", Icon = "icon_rage_legs.png", InfoSE = "SE_OLY_RageLegsInfo",
                    InfoTooltip = "$se_oly_rage_piece_tooltip",
                    LookKey = "RageLegs", BodyMaterialFrom = "ArmorLeatherLegs", BaseLayer = "OLY_Rage_BaseLegs", WeaponId = 11,
                    Costs = LegsCosts, Weight = 8f, Movement = -0.03f,
                },
                new PieceDef
                {
                    Name = "Black Bear Helm", Prefab = HelmetPrefab, Token = HelmetToken,
                    BasePrefab = "HelmetDrake", Item = "Helmet", Slot = "Helmet",
                    Obj = "rage_helmet.obj", Icon = "icon_rage_helmet.png", InfoSE = "SE_OLY_RageHelmetInfo",
                    InfoTooltip = "$se_oly_rage_piece_tooltip",
                    LookKey = "RageHelmet", WeaponId = 12,
                    Costs = HelmetCosts, Weight = 2f, Movement = 0f,
                },
                new PieceDef
                {
                    Name = "Black Bear Pelt", Prefab = CloakPrefab, Token = CloakToken,
                    BasePrefab = "CapeAsh", Item = "Pelt", Slot = "Cape",
                    Retex = "OLY_Rage_PeltAsh", Obj = "rage_pelt_pin.obj", Icon = "icon_rage_pelt.png",
                    InfoSE = "SE_OLY_RageCloakInfo",
                    InfoTooltip = "$se_oly_ragecloak_tooltip",
                    LookKey = "RagePelt", WeaponId = 13,
                    Costs = CloakCosts, Weight = 4f, Movement = 0f, IsCloak = true,
                },
            };
        }

        /// <summary>
        /// Builds the shared effects first so SetEffectTemplate exists before each piece's "set
        /// bonus" step reads it. Each piece registers inside its own try, so one failure is logged
        /// and the remaining pieces still register.
        /// </summary>
        public static void Register()
        {
            MakeEffects();
            foreach (PieceDef d in Pieces())
            {
                try
                {
                    RegisterPiece(d);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"{d.Name} failed to register: {ex}");
                }
            }
        }

        /// <summary>
        /// Clones the base prefab, adds it to the item manager, then runs its detail steps in
        /// order. The stats step clears m_setStatusEffect and m_equipStatusEffect, so the set-bonus
        /// and tooltip steps must come after it or their values would be wiped.
        /// </summary>
        private static void RegisterPiece(PieceDef d)
        {
            ItemConfig config = new ItemConfig
            {
                Name = d.Token,
                Description = d.Token + "_description",
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = CraftStationLevel,
            };
            // Adds the Classic cost rows to the recipe config before the CustomItem is created
            // from it.
            UpgradeCosts.AddClassicRows(config, d.Costs);

            CustomItem item = new CustomItem(d.Prefab, d.BasePrefab, config);
            // A failed clone stops this piece here; nothing has been added to the item manager
            // yet.
            if (item.ItemPrefab == null)
            {
                Logger.LogError("could not clone " + d.BasePrefab);
                return;
            }

            // Marks the recipe so Unity does not unload it as an unused asset.
            if (item.Recipe?.Recipe)
            {
                item.Recipe.Recipe.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            }
            if (!ItemManager.Instance.AddItem(item))
            {
                Logger.LogError("could not register " + d.Prefab);
                return;
            }

            // Every later step writes into this shared data of the registered clone.
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            Safe(d, "costs", () => UpgradeCosts.Apply(item, d.Costs));
            // held is read only after UpgradeCosts.Apply has run. A piece whose cost path is not
            // Active switches the whole set to the level-1 hold through Hold.
            bool held = !d.Costs.Active;
            if (held)
            {
                Hold(d);
            }
            // Cloak and armor pieces take different stat setters. Both receive held so that the
            // per-level armor drops to its fallback.
            Safe(d, "stats", () => { if (d.IsCloak) SetCloakStats(shared, d, held); else SetStats(shared, d, held); });
            Safe(d, "set bonus", () =>
            {
                if (SetEffectTemplate)
                {
                    shared.m_setStatusEffect = SetEffectTemplate;
                }
                else
                {
                    Logger.LogWarning(d.Name + ": no Spartan Rage set bonus (its effect failed)");
                }
            });
            // Builds the piece's unlock-info effect under its own InfoSE name and WeaponId, gives
            // it the piece's tooltip token, and makes it the equip effect.
            Safe(d, "upgrade tooltip", () => { var info = UnlockTooltips.CreateInfoSE<SE_OLY_UnlockInfo>(d.InfoSE, d.WeaponId, "$se_oly_rage_upgrades"); info.m_tooltip = d.InfoTooltip; shared.m_equipStatusEffect = info; UpgradeCosts.RegisterTooltip(d.Costs); });
            // A missing icon file only leaves the base prefab's icon in place.
            Safe(d, "icon", () =>
            {
                Sprite icon = LoadIcon(d.Icon);
                if (icon)
                {
                    shared.m_icons = new[] { icon };
                }
                else
                {
                    Logger.LogWarning(d.Icon + " not found: the " + d.Name + " keeps " + d.BasePrefab + "'s icon");
                }
            });
            // The model step runs last, so a failure in it leaves a piece that already has working
            // stats, costs and effects.
            Safe(d, "model", () => ApplyModel(item, shared, d));
        }

        // The set bonus template, then the Spartan Rage effect, then the roar's effects; each once.
        private static void MakeEffects()
        {
            // The flag is set before any attempt, so an exception here is not retried on a later
            // Register call.
            if (s_effectsTried)
            {
                return;
            }
            s_effectsTried = true;
            Sprite spartanIcon = null;
            try
            {
                // The set-bonus icon is the cuirass icon file, or else the vanilla wolf chest
                // icon; it may still end up null.
                spartanIcon = LoadIcon("icon_rage_chest.png");
                if (!spartanIcon)
                {
                    spartanIcon = VanillaIcon("ArmorWolfChest");
                }
                SE_OLY_RageSet template = SE_OLY_RageSet.CreateTemplate(spartanIcon);
                // fixReference is false. If AddStatusEffect refuses the template, it is still kept
                // in SetEffectTemplate and placed on the pieces.
                if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(template, fixReference: false)))
                {
                    Logger.LogWarning("Rage armor: " + template.name + " was not added to the game's status effects (the pieces still carry it)");
                }
                SetEffectTemplate = template;
            }
            catch (Exception ex)
            {
                // On failure the template is cleared, so no piece gets a half-built set bonus.
                SetEffectTemplate = null;
                Logger.LogError($"Rage armor: no Spartan Rage set bonus (its effect failed): {ex}");
            }
            // Its own icon if there is one, the cuirass's otherwise.
            try
            {
                Sprite icon = LoadIcon("icon_rage_spartan.png");
                if (!icon)
                {
                    icon = spartanIcon;
                }
                // If neither icon_rage_spartan.png nor the set icon was found, the Spartan Rage
                // template is built with a null icon.
                SE_OLY_Rage template = SE_OLY_Rage.CreateTemplate(icon);
                if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(template, fixReference: false)))
                {
                    Logger.LogWarning("Rage armor: " + template.name + " was not added to the game's status effects (Spartan Rage still works)");
                }
                RageEffect = template;
            }
            catch (Exception ex)
            {
                RageEffect = null;
                Logger.LogError($"Rage armor: Spartan Rage can't start (its effect failed): {ex}");
            }
            try
            {
                // The roar's effects are registered separately, so a failure there does not undo
                // the two templates above.
                RageRoar.RegisterEffects();
            }
            catch (Exception ex)
            {
                Logger.LogError("Rage armor: the roar has no ring (" + ex.Message + ")");
            }
        }

        // An icon out of an existing prefab's shared data.
        private static Sprite VanillaIcon(string prefab)
        {
            ItemDrop drop = PrefabManager.Cache.GetPrefab<ItemDrop>(prefab);
            Sprite[] icons = drop ? drop.m_itemData?.m_shared?.m_icons : null;
            if (icons == null || icons.Length == 0)
            {
                return null;
            }
            return icons[0];
        }

        /// <summary>
        /// Replaces the cloned look of a piece. A piece with Retex keeps the base model with a new
        /// texture plus an optional extra mesh and returns early. Any other piece needs its model,
        /// any cloth model and its atlas texture, and keeps the base look if one is missing.
        /// </summary>
        private static void ApplyModel(CustomItem item, ItemDrop.ItemData.SharedData shared, PieceDef d)
        {
            if (!string.IsNullOrEmpty(d.Retex))
            {
                Retexture(item.ItemPrefab, d);
                // The extra mantle mesh is added only if the model file and the atlas both exist.
                // KeepVanilla keeps the retextured base mesh under it.
                if (!string.IsNullOrEmpty(d.Obj) && WeaponVisuals.FindAsset("Models", d.Obj) != null && WeaponVisuals.HasTexture(Atlas(d.Item)))
                {
                    // own is copied into a local so the surface lambda captures just the item
                    // string.
                    string own = d.Item;
                    Safe(d, "fur mantle", () =>
                        ArmorVisuals.Apply(item.ItemPrefab, new ArmorVisuals.ArmorModelSpec { Obj = d.Obj, Slot = d.Slot, LookKey = d.LookKey, SurfacesFor = q => Surfaces(own), OwnBounds = true, KeepVanilla = true }));
                }
                return;
            }

            // Collects every missing asset so that a single warning names all of them.
            var missing = new List<string>();
            if (WeaponVisuals.FindAsset("Models", d.Obj) == null)
            {
                missing.Add(d.Obj);
            }
            if (!string.IsNullOrEmpty(d.ClothObj) && WeaponVisuals.FindAsset("Models", d.ClothObj) == null)
            {
                missing.Add(d.ClothObj);
            }
            // The atlas name comes from Atlas, for example "OLY_Rage_Legs" for the greaves; the
            // file looked for is that name plus ".png".
            if (!WeaponVisuals.HasTexture(Atlas(d.Item)))
            {
                missing.Add(Atlas(d.Item) + ".png");
            }
            if (missing.Count > 0)
            {
                Logger.LogWarning(string.Join(", ", missing.ToArray()) + " not found: the " + d.Name
                    + " keeps " + d.BasePrefab + "'s look (it works the same)");
                return;
            }

            string itemName = d.Item;
            var spec = new ArmorVisuals.ArmorModelSpec
            {
                Obj = d.Obj, ClothObj = d.ClothObj, Slot = d.Slot, LookKey = d.LookKey, SurfacesFor = q => Surfaces(itemName),
                BodyMaterialFrom = d.BodyMaterialFrom, BaseLayerTexture = d.BaseLayer,
                OwnBounds = true,
            };
            // If ArmorVisuals.Apply fails, the later visual steps are skipped and the piece keeps
            // the base model.
            if (!ArmorVisuals.Apply(item.ItemPrefab, spec))
            {
                Logger.LogWarning(d.Name + " keeps " + d.BasePrefab + "'s look (it works the same)");
                return;
            }
            // The chains marker is read only from the chest model, and only after that model was
            // applied.
            if (d.Item == "Chest")
            {
                // the model's "# oly:chains" marker
                ChestHasChains = HasChainsMarker(WeaponVisuals.FindAsset("Models", d.Obj));
            }
            // The dropped-item model file follows the pattern "rage_drop_" + lower-case item +
            // ".obj", for example rage_drop_helmet.obj; the helm flag is passed separately.
            ArmorDrops.Apply(item.ItemPrefab, d.Item == "Helmet", d.LookKey, "rage_drop_" + d.Item.ToLowerInvariant() + ".obj", q => Surfaces(itemName), d.Name);
            if (d.Item == "Helmet")
            {
                // The helm sets both hair types to Default.
                shared.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Default;
                shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Default;
            }
            // The skinned part added by the model step; the glow, cut-out and cloth steps below
            // all attach to it.
            Transform skin = item.ItemPrefab.transform.Find("attach_skin");
            if (d.Item == "Helmet" && skin)
            {
                // CutOut runs before the tattoo component is added.
                CutOut(skin);
                skin.gameObject.AddComponent<OlyTattooBody>();
            }

            if (!skin)
            {
                Logger.LogWarning(d.Name + ": no attach_skin after the model step: no rune glow / cloth");
                return;
            }

            if (d.IsCloak)
            {
                Safe(d, "cloth", () => RageCloth.Prepare(item.ItemPrefab, skin, d.ClothObj, Path.ChangeExtension(d.ClothObj, ".cloth"), true));
            }
            else
            {
                // Each armor piece gets a rune glow told which item it is on; the chest alone also
                // gets the chain glow.
                Safe(d, "rune glow", () => skin.gameObject.AddComponent<OlyRageGlow>().m_item = d.Item);
                if (d.Item == "Chest")
                {
                    Safe(d, "chain glow", () => skin.gameObject.AddComponent<OlyChainGlow>());
                }
            }
        }

        // The piece's own texture over the prefab's own materials, one replacement per source material.
        private static void Retexture(GameObject prefab, PieceDef d)
        {
            Texture2D texture = WeaponVisuals.GetTexture(d.Retex);
            // Without the texture nothing is changed, so the piece keeps the base look unaltered.
            if (!texture)
            {
                Logger.LogWarning(d.Retex + ".png not found: the " + d.Name + " keeps "
                    + d.BasePrefab + "'s look (it works the same)");
                return;
            }
            texture.filterMode = FilterMode.Bilinear;
            var materials = new Dictionary<Material, Material>();
            int slots = 0;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are left as they are.
                if (r is ParticleSystemRenderer)
                {
                    continue;
                }
                // sharedMaterials gives back an array; edits to it only take effect when it is
                // assigned back below.
                Material[] row = r.sharedMaterials;
                bool touched = false;
                for (int i = 0; i < row.Length; i++)
                {
                    Material source = row[i];
                    // Only materials that already have a main texture get one; the rest of the row
                    // stays as it is.
                    if (!source || !source.HasProperty("_MainTex") || !source.GetTexture("_MainTex"))
                    {
                        continue;
                    }
                    if (!materials.TryGetValue(source, out Material replacement))
                    {
                        // A copy of the source material, so the vanilla prefab's material is not
                        // changed. The name gets "OLY_" plus the item plus the source name.
                        replacement = new Material(source) { name = "OLY_" + d.Item + "_" + source.name };
                        replacement.SetTexture("_MainTex", texture);
                        if (replacement.HasProperty("_BumpMap"))
                        {
                            replacement.SetTexture("_BumpMap", null);
                        }
                        if (replacement.HasProperty("_MetallicGlossMap"))
                        {
                            // A black metallic-gloss map together with the zeroed metal values
                            // below leaves the texture without metal shine.
                            replacement.SetTexture("_MetallicGlossMap", Texture2D.blackTexture);
                        }
                        if (replacement.HasProperty("_Metallic"))
                        {
                            replacement.SetFloat("_Metallic", 0f);
                        }
                        if (replacement.HasProperty("_MetalGloss"))
                        {
                            replacement.SetFloat("_MetalGloss", 0f);
                        }
                        if (replacement.HasProperty("_Glossiness"))
                        {
                            replacement.SetFloat("_Glossiness", 0.05f);
                        }
                        if (replacement.HasProperty("_Cutoff"))
                        {
                            replacement.SetFloat("_Cutoff", 0.5f);
                        }
                        // Keeps the new material from being unloaded while no loaded object uses
                        // it.
                        replacement.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                        materials[source] = replacement;
                    }
                    row[i] = replacement;
                    touched = true;
                    slots++;
                }
                // Rows with nothing replaced are not reassigned.
                if (touched)
                {
                    r.sharedMaterials = row;
                }
            }
            Logger.LogInfo($"{d.Name}: {d.BasePrefab}'s own model with {d.Retex}.png on {slots} material slot(s)");
            // After the texture swap the mesh gets one of two edits: cutting flaps or panels, or
            // the front tuck.
            if (d.NoRightFlaps || d.PanelOnly)
            {
                Safe(d, "right shoulder", () => DropRightFlaps(prefab, d));
                return;
            }
            Safe(d, "front tuck", () => TuckFront(prefab, d));
        }

        /// <summary>
        /// Removes cape triangles by their UV position. In panel-only mode every triangle not
        /// wholly on the panel is removed; otherwise, flap triangles on the +x side are removed.
        /// The result goes on a copy of the mesh, and the removed triangles are recorded for
        /// OlyPeltFlaps.
        /// </summary>
        private static void DropRightFlaps(GameObject prefab, PieceDef d)
        {
            foreach (SkinnedMeshRenderer smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh source = smr.sharedMesh;
                // The mesh must be readable and have exactly one submesh, because the triangle
                // list is rebuilt as a single list.
                if (!source || !source.isReadable || source.subMeshCount != 1)
                {
                    Logger.LogWarning(d.Name + ": the cape's mesh cannot be edited: the right shoulder stays covered");
                    continue;
                }
                Vector3[] vertices = source.vertices;
                Vector2[] uv = source.uv;
                int[] tris = source.triangles;
                var kept = new List<int>(tris.Length);
                var dropped = new HashSet<long>();
                int count = 0;
                // Walks the index buffer three at a time. The i + 2 check leaves out any trailing
                // indices that do not make a full triangle.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i];
                    int b = tris[i + 1];
                    int c = tris[i + 2];
                    // A triangle is on the flap only if all three of its UVs are inside InFlap's
                    // box.
                    bool onFlap = InFlap(uv[a]) && InFlap(uv[b]) && InFlap(uv[c]);
                    // panel only: everything not wholly on the panel goes; otherwise the flap's right side
                    bool drop = d.PanelOnly ? !(InPanel(uv[a]) && InPanel(uv[b]) && InPanel(uv[c]))
                        : onFlap && vertices[a].x + vertices[b].x + vertices[c].x > 0f;
                    // Example: flap vertices with x of 0.02, 0.03 and -0.01 add up to 0.04 > 0, so
                    // the triangle is dropped as right-side.
                    if (drop)
                    {
                        count++;
                        // The dropped triangle is recorded under OlyPeltFlaps.Key of its three
                        // vertex indices.
                        dropped.Add(OlyPeltFlaps.Key(a, b, c));
                        continue;
                    }
                    kept.Add(a);
                    kept.Add(b);
                    kept.Add(c);
                }
                // If no triangle was dropped, the renderer keeps the original mesh and no copy is
                // made.
                if (count == 0)
                {
                    continue;
                }
                Mesh mesh = UnityEngine.Object.Instantiate(source);
                mesh.name = "OLY_" + source.name;
                mesh.triangles = kept.ToArray();
                mesh.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                smr.sharedMesh = mesh;
                // These static fields are overwritten for each edited renderer, so the last edited
                // mesh is the one they describe.
                OlyPeltFlaps.Drop = dropped;
                OlyPeltFlaps.VertexCount = source.vertexCount;
                // The flap component goes on the renderer's parent, or on the renderer itself if
                // it has none, and is added only once.
                var owner = smr.transform.parent ? smr.transform.parent.gameObject : smr.gameObject;
                if (!owner.GetComponent<OlyPeltFlaps>())
                {
                    owner.AddComponent<OlyPeltFlaps>();
                }
                Logger.LogInfo($"{d.Name}: {count} of the vanilla cape's triangles left out ({kept.Count / 3} kept)");
            }
        }

        // Moves the cape's front vertices onto the chest, re-hangs the marked ones from the neck
        // onto the spine, and points the cloth setups at the edited mesh.
        private static void TuckFront(GameObject prefab, PieceDef d)
        {
            // Only readable meshes with exactly 424 vertices are edited; every other skinned mesh
            // is skipped.
            foreach (SkinnedMeshRenderer smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh source = smr.sharedMesh;
                if (!source || !source.isReadable || source.vertexCount != 424)
                {
                    continue;
                }
                Vector3[] vertices = source.vertices;
                // Each row of Moves is one vertex index followed by the x, y and z offsets added
                // to it.
                int moved = OlyPeltTuck.Moves.GetLength(0);
                for (int i = 0; i < moved; i++)
                {
                    // The index is stored in the same float table as the offsets, so it is cast
                    // back to int.
                    int vertex = (int)OlyPeltTuck.Moves[i, 0];
                    vertices[vertex] += new Vector3(
                        OlyPeltTuck.Moves[i, 1], OlyPeltTuck.Moves[i, 2], OlyPeltTuck.Moves[i, 3]);
                }
                Mesh mesh = UnityEngine.Object.Instantiate(source);
                mesh.name = "OLY_" + source.name;
                mesh.vertices = vertices;
                // Re-hangs the NeckHung vertices from the Neck bone to Spine1 on the copy, before
                // the bounds are recomputed and before the copy is assigned.
                int rehung = Rehang(mesh, smr, "Neck", "Spine1", OlyPeltTuck.NeckHung);
                // Bounds are recomputed because moved vertices can lie outside the original
                // bounds.
                mesh.RecalculateBounds();
                mesh.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                smr.sharedMesh = mesh;
                int cloths = 0;
                foreach (MagicaCloth2.MagicaCloth cloth in prefab.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true))
                {
                    MagicaCloth2.ClothSerializeData2 data = cloth.GetSerializeData2();
                    // Pre-built cloth data is switched off for every cloth on the prefab.
                    data.preBuildData.enabled = false;
                    MagicaCloth2.ClothInitSerializeData init = data.initData;
                    if (init != null && init.clothSetupDataList != null)
                    {
                        foreach (MagicaCloth2.RenderSetupSerializeData setup in init.clothSetupDataList)
                        {
                            // Setups that pointed at the original mesh are pointed at the edited
                            // copy, so the cloth does not rebuild from the unedited one.
                            if (setup != null && setup.originalMesh == source)
                            {
                                setup.originalMesh = mesh;
                            }
                        }
                    }
                    // Every cloth found is counted for the log, including those with no setup
                    // pointing at this mesh.
                    cloths++;
                }
                Logger.LogInfo($"{d.Name}: the cape's front laid on the chest ({moved} vertices moved, {rehung} re-hung from the neck); pre-built cloth off on {cloths} cloth(s)");
            }
        }

        // Moves the given vertices' weight on the "from" bone to the "to" bone (merged when the vertex
        // already has weight there), keeping the four weights heaviest first. Returns how many changed.
        private static int Rehang(Mesh mesh, SkinnedMeshRenderer smr, string from, string to, int[] vertices)
        {
            Transform[] bones = smr.bones;
            int fromBone = -1;
            int toBone = -1;
            for (int i = 0; i < bones.Length; i++)
            {
                if (!bones[i])
                {
                    continue;
                }
                if (bones[i].name == from)
                {
                    fromBone = i;
                }
                else if (bones[i].name == to)
                {
                    toBone = i;
                }
            }
            BoneWeight[] weights = mesh.boneWeights;
            // A missing bone, or a weight array that does not match the vertex count, changes
            // nothing and returns 0.
            if (fromBone < 0 || toBone < 0 || weights == null || weights.Length != mesh.vertexCount)
            {
                return 0;
            }
            int count = 0;
            foreach (int vertex in vertices)
            {
                // Out-of-range vertex indices in the list are skipped without error.
                if (vertex < 0 || vertex >= weights.Length)
                {
                    continue;
                }
                BoneWeight bw = weights[vertex];
                int[] index = { bw.boneIndex0, bw.boneIndex1, bw.boneIndex2, bw.boneIndex3 };
                float[] weight = { bw.weight0, bw.weight1, bw.weight2, bw.weight3 };
                int fromSlot = -1;
                int toSlot = -1;
                for (int s = 0; s < 4; s++)
                {
                    // Slots with zero weight are not considered, so a zero-weight slot that
                    // happens to point at a bone is not treated as attached to it.
                    if (weight[s] <= 0f)
                    {
                        continue;
                    }
                    if (index[s] == fromBone)
                    {
                        fromSlot = s;
                    }
                    else if (index[s] == toBone)
                    {
                        toSlot = s;
                    }
                }
                // A vertex without weight on the from bone is left as it is and not counted.
                if (fromSlot < 0)
                {
                    continue;
                }
                // When the vertex already hangs from the to bone, the two weights are added and
                // the freed slot is zeroed and pointed at bone 0. Otherwise the from slot is
                // simply pointed at the to bone with the same weight.
                if (toSlot >= 0)
                {
                    weight[toSlot] += weight[fromSlot];
                    weight[fromSlot] = 0f;
                    index[fromSlot] = 0;
                }
                else
                {
                    index[fromSlot] = toBone;
                }
                // A small exchange sort that puts the heaviest weight first, moving each bone
                // index with its weight.
                for (int p = 0; p < 3; p++)
                {
                    for (int q = p + 1; q < 4; q++)
                    {
                        if (weight[q] > weight[p])
                        {
                            float w = weight[p];
                            weight[p] = weight[q];
                            weight[q] = w;
                            int b = index[p];
                            index[p] = index[q];
                            index[q] = b;
                        }
                    }
                }
                bw.boneIndex0 = index[0];
                bw.boneIndex1 = index[1];
                bw.boneIndex2 = index[2];
                bw.boneIndex3 = index[3];
                bw.weight0 = weight[0];
                bw.weight1 = weight[1];
                bw.weight2 = weight[2];
                bw.weight3 = weight[3];
                weights[vertex] = bw;
                count++;
            }
            // Weights are written back only if some vertex changed.
            if (count > 0)
            {
                mesh.boneWeights = weights;
            }
            return count;
        }

        /// <summary>
        /// The panel area: UV x below 0.31 and y below 0.71.
        /// </summary>
        private static bool InPanel(Vector2 uv)
        {
            return uv.x < 0.31f && uv.y < 0.71f;
        }

        /// <summary>
        /// The flap area: UV x strictly between 0.33 and 0.48 and y strictly between 0.38 and 0.93.
        /// </summary>
        private static bool InFlap(Vector2 uv)
        {
            return uv.x > 0.33f && uv.x < 0.48f
                && uv.y > 0.38f && uv.y < 0.93f;
        }

        // One detail's step failing must not take the rest of the piece down: log the skipped step.
        private static void Safe(PieceDef d, string what, Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                Logger.LogError($"{d.Name}: {what} not available: {ex}");
            }
        }

        /// <summary>
        /// Overwrites the cloned base stats of an armor piece. With defaults, level 1 has 28 armor,
        /// and each upgrade adds 6, or 2 while held; durability starts at 1000 and rises 200 per
        /// level. The chest can also get frost resistance.
        /// </summary>
        private static void SetStats(ItemDrop.ItemData.SharedData shared, PieceDef d, bool held)
        {
            // Both status effects are cleared here; RegisterPiece sets them again in later steps.
            shared.m_setStatusEffect = null;
            shared.m_equipStatusEffect = null;
            shared.m_armor = V(_armor, 28f);
            shared.m_armorPerLevel = held ? 2f : V(_armorPerLevel, 6f);
            shared.m_maxDurability = 1000f;
            shared.m_durabilityPerLevel = 200f;
            shared.m_weight = d.Weight;
            ClearModifiers(shared);
            // Movement is set after ClearModifiers, because clearing zeroes it.
            shared.m_movementModifier = d.Movement;
            shared.m_maxQuality = 4;
            shared.m_setName = SetName;
            shared.m_setSize = SetSize;
            // A new list, so no modifiers from the base prefab are kept.
            shared.m_damageModifiers = new List<HitData.DamageModPair>();
            if (d.Item == "Chest"
                && _chestFrost != null && _chestFrost.Value)
            {
                shared.m_damageModifiers.Add(FrostResistant());
            }
        }

        // The Black Bear Pelt: its own armor, cheaper running and jumping, resistance to frost.
        private static void SetCloakStats(ItemDrop.ItemData.SharedData shared, PieceDef d, bool held)
        {
            // The pelt's stats: 1 armor plus 3 per upgrade by default (1 while held), durability
            // 1200 plus 50 per level, and cheaper running and jumping.
            shared.m_setStatusEffect = null;
            shared.m_equipStatusEffect = null;
            shared.m_setName = SetName;
            shared.m_setSize = SetSize; // the pelt is the set's fourth piece
            shared.m_armor = V(_cloakArmor, 1f);
            shared.m_armorPerLevel = held ? 1f : V(_cloakArmorPerLevel, 3f);
            shared.m_maxDurability = 1200f;
            shared.m_durabilityPerLevel = 50f;
            shared.m_weight = d.Weight;
            shared.m_maxQuality = 4;
            ClearModifiers(shared);
            // The clamp repeats the config range. The default 0.06 becomes run and jump stamina
            // modifiers of -0.06, and 0 turns the bonus off.
            float reduced = Mathf.Clamp(V(_cloakStride, 0.06f), 0f, 0.2f);
            shared.m_runStaminaModifier = -reduced;
            shared.m_jumpStaminaModifier = -reduced;
            shared.m_damageModifiers = new List<HitData.DamageModPair>();
            // Unlike the chest, frost resistance stays on when the entry is unbound, matching the
            // entry's default of true.
            if (_cloakFrost == null || _cloakFrost.Value)
            {
                shared.m_damageModifiers.Add(FrostResistant());
            }
        }

        /// <summary>
        /// Zeroes the stamina, eitr, heat and movement modifiers and the ice flags, so nothing
        /// carries over from the base prefab.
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

        /// <summary>
        /// A new Frost-resistant pair each time, so pieces do not share one object in their lists.
        /// </summary>
        private static HitData.DamageModPair FrostResistant()
        {
            return new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant };
        }

        /// <summary>
        /// Logs the reason only for the first held piece, because the flag is already set for any
        /// piece after it. The flag applies to the whole set, not only the held piece.
        /// </summary>
        private static void Hold(PieceDef d)
        {
            if (!HoldAtLevel1)
            {
                Logger.LogInfo("Rage armor: the " + d.Name + "'s upgrades are not the cross-biome ones "
                    + "(the upgrade-cost patch did not answer, or upgrade " + "pathing inactive): +"
                    + (d.IsCloak ? 1 : 2) + " armor per upgrade, and Spartan Rage stays at set level 1");
            }
            HoldAtLevel1 = true;
        }

        // The icon from the Icons assets, cached; null = the prefab's own.
        internal static Sprite LoadIcon(string file)
        {
            if (s_icons.TryGetValue(file, out Sprite cached))
            {
                return cached;
            }
            string path = WeaponVisuals.FindAsset("Icons", file);
            Sprite sprite = path != null ? AssetUtils.LoadSpriteFromFile(path) : null;
            s_icons[file] = sprite;
            return sprite;
        }

        /// <summary>
        /// The atlas texture name for one item, for example "OLY_Rage_Helmet".
        /// </summary>
        internal static string Atlas(string item)
        {
            return "OLY_Rage_" + item;
        }

        /// <summary>
        /// Maps the model's surface names, such as "Rage_Chest_Metal", to settings that all use the
        /// item's atlas. Metal, chain and gold are made shiny, while leather, cloth and fur have no
        /// metal and little gloss.
        /// </summary>
        private static Dictionary<string, SurfaceSpec> Surfaces(string item)
        {
            string atlas = Atlas(item);
            string prefix = "Rage_" + item + "_";
            return new Dictionary<string, SurfaceSpec>
            {
                { prefix + "Metal", new SurfaceSpec { Texture = atlas, Metallic = 0.45f, Glossiness = 0.26f } },
                { prefix + "Chain", new SurfaceSpec { Texture = atlas, Metallic = 0.45f, Glossiness = 0.26f } },
                { prefix + "Gold", new SurfaceSpec { Texture = atlas, Metallic = 0.5f, Glossiness = 0.3f } },
                { prefix + "Leather", new SurfaceSpec { Texture = atlas, Metallic = 0f, Glossiness = 0.2f } },
                { prefix + "Cloth", new SurfaceSpec { Texture = atlas, Metallic = 0f, Glossiness = 0.08f } },
                { prefix + "Fur", new SurfaceSpec { Texture = atlas, Metallic = 0f, Glossiness = 0.05f } },
            };
        }

        /// <summary>
        /// Recognises a piece either by its drop prefab's name or by its shared name token, so an
        /// item with either one matching still counts. A null item or null shared data gives false.
        /// </summary>
        public static bool IsOurs(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            if (shared == null)
            {
                return false;
            }
            string dropName = item.m_dropPrefab ? item.m_dropPrefab.name : null;
            return dropName == ChestPrefab || dropName == LegsPrefab || dropName == HelmetPrefab || dropName == CloakPrefab
                || shared.m_name == ChestToken || shared.m_name == LegsToken || shared.m_name == HelmetToken || shared.m_name == CloakToken;
        }

        public static bool IsCloak(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            if (shared == null)
            {
                return false;
            }
            // && binds tighter than ||, so this is true when the drop prefab is the pelt or the
            // shared name is the pelt token.
            return item.m_dropPrefab && item.m_dropPrefab.name == CloakPrefab || shared.m_name == CloakToken;
        }

        /// <summary>
        /// Every piece of this class counts as a set piece, the pelt included.
        /// </summary>
        public static bool IsSetPiece(ItemDrop.ItemData item)
        {
            return IsOurs(item);
        }

        // The lowest quality among the equipped set pieces; 1 when held at level 1 or nothing is worn.
        public static int WornSetLevel(Humanoid h)
        {
            // Held or with no humanoid, the level is 1 without looking at the inventory.
            if (HoldAtLevel1 || !h)
            {
                return 1;
            }
            Inventory inv = h.GetInventory();
            if (inv == null)
            {
                return 1;
            }
            // int.MaxValue marks that no piece was found. Example: chest 3, greaves 2, helm 4 and
            // pelt 3 give 2, and no worn piece gives 1.
            int level = int.MaxValue;
            foreach (ItemDrop.ItemData it in inv.GetEquippedItems())
            {
                if (IsSetPiece(it))
                {
                    level = Mathf.Min(level, Quality.Of(it));
                }
            }
            return level == int.MaxValue ? 1 : level;
        }

        /// <summary>
        /// One row of the Pieces table; RegisterPiece and ApplyModel read all of their per-piece
        /// choices from it.
        /// </summary>
        private sealed class PieceDef
        {
            public string Name;
            public string Prefab;
            public string Token;
            public string BasePrefab;
            /// <summary>
            /// The item word used in atlas, material and drop names, and in the Chest/Helmet
            /// checks.
            /// </summary>
            public string Item;
            /// <summary>
            /// The equipment slot given to the model step.
            /// </summary>
            public string Slot;
            public string Obj;             // the Wavefront model (Models)
            /// <summary>
            /// An extra cloth model. When it is set, ApplyModel requires that file as well.
            /// </summary>
            public string ClothObj;
            public string Icon;            // the icon file (Icons)
            public string InfoSE;
            public string InfoTooltip;
            /// <summary>
            /// The look key given to the model and drop steps.
            /// </summary>
            public string LookKey;
            public string BodyMaterialFrom;
            public string BaseLayer;
            public int WeaponId;
            public UpgradeCosts.Path Costs;
            public float Weight;
            public float Movement;
            public bool IsCloak;
            /// <summary>
            /// The texture name for the retexture path; when set, ApplyModel keeps the base model
            /// and skips the full model swap.
            /// </summary>
            public string Retex;
            /// <summary>
            /// Either flag makes Retexture cut triangles through DropRightFlaps instead of running
            /// TuckFront; PanelOnly keeps only the panel.
            /// </summary>
            public bool NoRightFlaps;
            public bool PanelOnly;
        }
    }
}
