using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using OlympianArsenal.Runtime;
using UnityEngine;

namespace OlympianArsenal.Weapons
{
    /// <summary>
    /// The Huldra Pick, a pickaxe that grows with the player. It is cloned from a
    /// vanilla pickaxe and has four item levels: pick and pierce damage from 18 to 60,
    /// 150 durability growing by 70 per upgrade to 360. Upgrades take materials from
    /// the Black Forest, the Swamp and the Plains. At its unlock level it opens the
    /// Silver sense (<see cref="OlympianArsenal.Runtime.PickSense"/>): while held, it
    /// pings when a silver vein is buried nearby.
    /// </summary>
    internal static class HuldraPick
    {
        public const string Prefab = "OLY_HuldraPick";
        public const string Token = "$item_oly_huldrapick";
        public const string Section = "Huldra Pick";
        public const string LookKey = "huldra";
        internal const int WeaponId = 8;
        internal const string WhereBlackForest = "$oly_where_blackforest";
        internal const string PowerSE = "SE_OLY_HuldraPick";

        // The vanilla pickaxes to clone, in order of preference.
        private static readonly string[] BasePrefabs =
            { "PickaxeIron", "PickaxeBronze", "PickaxeAntler" };

        // The model file, looked up in the mod's Models folder.
        private const string Obj = "huldra_pick.obj";

        // The base pickaxe's mesh child and its rotation in the hand. When the child is
        // missing, s_meshChild is cleared and the first mesh under 'attach' is used.
        private const string MeshChildPath = "attach/pickaxe";
        internal static readonly Quaternion MeshInHand =
            new Quaternion(0.70710677f, 0f, 0f, 0.70710677f);

        // Scale of the new model; multiplied by the 'Huldra scale' setting.
        private const float BaseScale = 1f;

        // Emission strength of the glow maps, scaled by quality.
        internal const float GlowStrength = 1.6f;

        // Tool tier per item level (index 0 unused).
        private static readonly int[] ToolTiers = { 0, 0, 1, 2, 3 };

        // Default pick and pierce damage (each) and stamina per swing, per item level.
        private static readonly float[] DefaultDamage = { 0f, 18f, 30f, 45f, 60f };
        private static readonly float[] DefaultStamina = { 0f, 6f, 8f, 10f, 12f };
        private static readonly ConfigEntry<float>[] _damage = new ConfigEntry<float>[5];
        private static readonly ConfigEntry<float>[] _stamina = new ConfigEntry<float>[5];
        private static ConfigEntry<float> _durability;
        private static ConfigEntry<float> _durabilityPerLevel;
        internal static Unlock Sense;
        internal static ConfigEntry<float> SenseRange;
        internal static ConfigEntry<float> GlowPulse;
        internal static ConfigEntry<Vector3> ModelOffset, ModelEuler;
        internal static ConfigEntry<float> ModelScale;
        private static readonly float[] s_damage = (float[])DefaultDamage.Clone();
        private static readonly float[] s_stamina = (float[])DefaultStamina.Clone();
        private static float s_damagePerLevel = (DefaultDamage[4] - DefaultDamage[1]) / 3f;
        private static float s_staminaRef = DefaultStamina[1];
        internal static GameObject ItemPrefab { get; private set; }
        internal static bool HasModel { get; private set; }

        // True when the cross-biome upgrade costs are not active; the Silver sense then
        // stays off.
        internal static bool SenseHeld { get; private set; }

        // The mesh child to replace, and the base pickaxe's pose when no model is applied.
        private static string s_meshChild = MeshChildPath;
        private static bool s_vanillaPose;
        private static Vector3 s_vanillaPos;
        private static Vector3 s_vanillaScale = Vector3.one;
        private static Quaternion s_vanillaRot = Quaternion.identity;

        // Sub-mesh groups of the model that can carry a glow map.
        internal const int SlotIron = 0;    // pick head and its binding hoop
        internal const int SlotWood = 1;    // haft
        internal const int SlotBronze = 2;  // etched band
        internal const int SlotCount = 3;
        private static readonly string[] SlotGroups = { "OLY_PickIron", "OLY_PickWood", "OLY_PickBronze" };

        // Metal colours: a cooler steel for the head, a warmer gold for the band.
        private static readonly Color IronTint = new Color(0.86f, 0.9f, 0.98f);
        private static readonly Color BronzeTint = new Color(1f, 0.78f, 0.5f);

        // Glow map file prefixes per slot; the quality level is appended.
        private static readonly string[] GlowFiles =
            { "OLY_Pick_Iron_Glow_Q", "OLY_Pick_Haft_Glow_Q", "OLY_Pick_Bronze_Glow_Q" };
        internal static readonly int[] GlowSlots = { -1, -1, -1 };

        // Loaded once, on first use.
        private static readonly Texture2D[,] s_glowMaps = new Texture2D[3, 5];
        private static readonly bool[,] s_glowLooked = new bool[3, 5];

        /// <summary>English texts for the pick's tokens.</summary>
        public static readonly Dictionary<string, string> English =
            new Dictionary<string, string>
            {
                { "item_oly_huldrapick", Section },
                { "item_oly_huldrapick_description", "A dwarf-forged pickaxe that grows with you." },
                { "se_oly_huldra", "Powers" },
                { "oly_huldra_mines", "Mines: {0}" },
                { "oly_huldra_tier0", "stone, copper, tin and muddy scrap piles" },
                { "oly_huldra_tier2", "stone, copper, tin, scrap piles, silver and obsidian" },
                { "oly_huldra_tier3", "every ore up to silver, plus giant remains (black marble, soft tissue) and flametal ore" },
                { "oly_huldra_level", "Level {0}" },
                { "oly_huldra_sense", "Silver sense" },
                { "oly_huldra_sense_on", "pings when silver is buried within {0} m" },
                { "oly_huldra_sense_hint", "finds buried silver" },
                { "oly_huldra_locked", "not yet unlocked" },
                { "oly_huldra_sense_held", "off, it needs the cross-biome upgrade costs" },
            };

        // Upgrade costs: level 2 from the Black Forest, level 3 from the Swamp,
        // level 4 from the Plains.
        internal static readonly UpgradeCosts.Path Costs = MakeCosts();

        public static void BindConfig(ConfigFile cfg)
        {
            for (int level = 1; level <= 4; level++)
            {
                _damage[level] = Cfg.Baked(cfg, Section, "Damage at level " + level, DefaultDamage[level],
                    "Pickaxe and pierce damage at item level " + level + ", as on vanilla picks (each of the two is this much). " +
                    "The approved values are 18, 30, 45 and 60; a maxed vanilla Black metal pickaxe has 64.",
                    new AcceptableValueRange<float>(1, 500));
            }

            _durability = Cfg.Baked(cfg, Section, "Durability at level 1", 150f,
                "How much mining the pick takes at level 1 before it breaks. A broken pick is kept, " + "and repaired at the Workbench.",
                new AcceptableValueRange<float>(10, 2000));
            _durabilityPerLevel = Cfg.Baked(cfg, Section, "Durability per upgrade", 70f,
                "Extra durability per upgrade (70 = 150, 220, 290 and 360).", new AcceptableValueRange<float>(0, 1000));
            for (int level = 1; level <= 4; level++)
            {
                _stamina[level] = Cfg.Baked(cfg, Section, "Stamina per swing at level " + level, DefaultStamina[level],
                    "Stamina one swing costs at item level " + level + ", before your Pickaxes skill lowers it, as for every vanilla pick " +
                    "(vanilla: Antler 6, Bronze 8, Iron 10, Black metal 14).",
                    new AcceptableValueRange<float>(0, 50));
            }

            Sense = Unlock.Bind(cfg, Section, "Silver sense", 3,
                "Level unlock: while the pick is in your hands it pings like a Wishbone when a silver vein is buried " + "nearby, faster as you get closer, and its bronze runes pulse with each ping; after the first hit it keeps " + "pointing to the chunks still in the ground until the vein is mined out. Silver veins only. Off, or below " + "its level, the pick is silent.");
            SenseRange = Cfg.Synced(cfg, Section, "Silver sense range", 50f, "How far away (in metres) the Silver sense hears a silver vein (50 = like the vanilla Wishbone).", new AcceptableValueRange<float>(5, 50));
            GlowPulse = Cfg.Local(cfg, Section, "Silver sense glow pulse", 1f, "How brightly the pick's runes pulse with each Silver sense ping (only you see it). 0 = no pulse.", new AcceptableValueRange<float>(0, 3));

            ModelOffset = Cfg.Advanced(cfg, "Debug: model fit", "Huldra offset", Vector3.zero, "Model position in the hand (oly_tune huldra).");
            ModelEuler = Cfg.Advanced(cfg, "Debug: model fit", "Huldra rotation", Vector3.zero, "Extra model rotation in degrees.");
            ModelScale = Cfg.Advanced(cfg, "Debug: model fit", "Huldra scale", 1f, "Extra size multiplier on top of the pick's real size.");
        }

        /// <summary>Harvesting power at <paramref name="quality"/>, the item's own
        /// tier, not the base pick's.</summary>
        internal static int TierAt(int quality)
        {
            return ToolTiers[Quality.Clamp(quality)];
        }

        /// <summary>Pick and pierce damage at <paramref name="quality"/>.</summary>
        internal static float DamageAt(int quality)
        {
            return s_damage[Quality.Clamp(quality)];
        }

        /// <summary>How far the damage at <paramref name="quality"/> is from a straight
        /// line between levels 1 and 4.</summary>
        internal static float DamageDelta(int quality)
        {
            int level = Quality.Clamp(quality);
            return s_damage[level] - (s_damage[1] + s_damagePerLevel * (level - 1));
        }

        /// <summary>Stamina per swing at <paramref name="quality"/>, before the pick skill.</summary>
        internal static float StaminaAt(int quality)
        {
            return s_stamina[Quality.Clamp(quality)];
        }

        /// <summary>Stamina at <paramref name="quality"/> relative to the base swing
        /// stamina (1 when there is none).</summary>
        internal static float StaminaFactor(int quality)
        {
            return s_staminaRef > 0 ? StaminaAt(quality) / s_staminaRef : 1;
        }

        /// <summary>The model's size: the base scale times the Huldra scale setting.</summary>
        internal static float Size => BaseScale * (ModelScale != null ? ModelScale.Value : 1f);

        private static void Snapshot()
        {
            for (int level = 1; level <= 4; level++)
            {
                s_damage[level] = _damage[level] != null ? Mathf.Max(0, _damage[level].Value) : DefaultDamage[level];
                s_stamina[level] = _stamina[level] != null ? Mathf.Max(0, _stamina[level].Value) : DefaultStamina[level];
            }

            s_damagePerLevel = (s_damage[4] - s_damage[1]) / 3f;
            float maxStamina = 0;
            for (int level = 1; level <= 4; level++) maxStamina = Mathf.Max(maxStamina, s_stamina[level]);
            s_staminaRef = s_stamina[1] > 0 ? s_stamina[1] : maxStamina;
        }

        private static UpgradeCosts.Path MakeCosts()
        {
            // The shared English table may lack the Black Forest name.
            if (!UpgradeCosts.English.ContainsKey("oly_where_blackforest")) UpgradeCosts.English["oly_where_blackforest"] = "Black Forest";

            UpgradeCosts.Path path = new UpgradeCosts.Path();
            path.Prefab = Prefab;
            path.Weapon = Section;
            path.WeaponId = WeaponId;
            path.Classic = new[]
            {
                new UpgradeCosts.Row("Wood", 10), new UpgradeCosts.Row("Flint", 8), new UpgradeCosts.Row("LeatherScraps", 4, 2), new UpgradeCosts.Row("HardAntler", 1),
                new UpgradeCosts.Row("Bronze", 0, 3), new UpgradeCosts.Row("Iron", 0, 5)
            };
            path.Craft = "Wood:10, Flint:8, LeatherScraps:4, HardAntler:1";
            path.Level2 = "Bronze:6, RoundLog:4, LeatherScraps:2";
            path.Level3 = "Iron:10, ElderBark:4, DeerHide:2, Wishbone:1";
            path.Level4 = "BlackMetal:12, LinenThread:4";
            path.Where2 = WhereBlackForest;
            path.Where3 = "$oly_where_swamp";
            path.Where4 = "$oly_where_plains";
            return path;
        }

        public static void Register()
        {
            Snapshot();
            ItemConfig cfg = new ItemConfig
            {
                Name = Token,
                Description = "$item_oly_huldrapick_description",
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1
            };
            UpgradeCosts.AddClassicRows(cfg, Costs);

            // The clone source: the first vanilla pickaxe that exists.
            string source = null;
            foreach (string name in BasePrefabs)
            {
                if (PrefabManager.Cache.GetPrefab<ItemDrop>(name))
                {
                    source = name;
                    break;
                }
            }

            if (source == null)
            {
                Jotunn.Logger.LogError("Huldra Pick: no vanilla pickaxe to clone (" + string.Join(", ", BasePrefabs) + ")");
                return;
            }

            if (source != BasePrefabs[0]) Jotunn.Logger.LogWarning("Huldra Pick: " + BasePrefabs[0] + " not found; cloning " + source);
            CustomItem customItem = new CustomItem(Prefab, source, cfg);
            if (customItem.ItemPrefab == null)
            {
                Jotunn.Logger.LogError("could not clone " + source);
                return;
            }

            // Keep the recipe from being unloaded as an unused asset.
            if (customItem.Recipe?.Recipe) customItem.Recipe.Recipe.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            if (!ItemManager.Instance.AddItem(customItem))
            {
                Jotunn.Logger.LogError("could not register " + Prefab);
                return;
            }

            ItemPrefab = customItem.ItemPrefab;
            ItemDrop.ItemData.SharedData shared = customItem.ItemDrop.m_itemData.m_shared;
            SetStats(shared);

            Safe("costs", () => UpgradeCosts.Apply(customItem, Costs));
            SenseHeld = !Costs.Active;
            if (SenseHeld) Jotunn.Logger.LogInfo("Huldra Pick: its upgrades are not the cross-biome ones (the upgrade-cost patch did not answer, or upgrade pathing inactive), so the level 3 upgrade takes no Wishbone and the Silver sense stays off");

            Safe("pick effect", () => RegisterPower(shared));
            Safe("silver sense pings", PickSense.Register);
            Safe("upgrade tooltip", () => UpgradeCosts.RegisterTooltip(Costs));
            Safe("model", () => SetupVisuals(customItem.ItemPrefab, shared));
        }

        private static void Safe(string what, System.Action step)
        {
            try
            {
                step();
            }
            catch (System.Exception e) // A missing asset or reference loses one thing, never the pick
            {
                Jotunn.Logger.LogError("Huldra Pick: " + what + " not available: " + e);
            }
        }

        /// <summary>Sets the pick's item stats on the cloned shared data.</summary>
        private static void SetStats(ItemDrop.ItemData.SharedData shared)
        {
            // Level-1 tool tier: stone, copper, tin and muddy scrap piles.
            shared.m_toolTier = 0;

            // What kind of item it is, what swing animation it plays, and which skill
            // each swing trains
            Expect(ref shared.m_itemType, ItemDrop.ItemData.ItemType.TwoHandedWeapon, "item type");
            Expect(ref shared.m_animationState, ItemDrop.ItemData.AnimationState.TwoHandedClub, "animation set");
            Expect(ref shared.m_skillType, Skills.SkillType.Pickaxes, "skill");

            // Damage, durability, weight and value.
            shared.m_damages = new HitData.DamageTypes { m_pickaxe = s_damage[1], m_pierce = s_damage[1] };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_pickaxe = s_damagePerLevel, m_pierce = s_damagePerLevel };
            shared.m_maxQuality = 4;
            shared.m_useDurability = true;
            shared.m_maxDurability = _durability != null ? _durability.Value : 150f;
            shared.m_durabilityPerLevel = _durabilityPerLevel != null ? _durabilityPerLevel.Value : 70f;
            shared.m_useDurabilityDrain = 1f;
            shared.m_durabilityDrain = 0f;
            shared.m_destroyBroken = false; // a broken pick is kept for repair
            shared.m_canBeReparied = true;
            shared.m_weight = 2f;
            shared.m_value = 0;
            shared.m_teleportable = true;

            if (!shared.m_spawnOnHitTerrain)
            {
                // The dig effect, taken from the iron pickaxe, or digg_v3 as a fallback.
                ItemDrop ironPick = PrefabManager.Cache.GetPrefab<ItemDrop>("PickaxeIron");
                shared.m_spawnOnHitTerrain = ironPick ? ironPick.m_itemData?.m_shared?.m_spawnOnHitTerrain : null;
                if (!shared.m_spawnOnHitTerrain) shared.m_spawnOnHitTerrain = PrefabManager.Cache.GetPrefab<GameObject>("digg_v3");
                if (!shared.m_spawnOnHitTerrain) Jotunn.Logger.LogWarning("Huldra Pick: no dig effect found (digg_v3): it won't dig the ground");
            }

            // A copy of the base swing with the pick's stamina and hit settings.
            if (shared.m_attack != null)
            {
                Attack attack = Effects.CloneAttack(shared.m_attack);
                attack.m_attackStamina = s_staminaRef;
                attack.m_pickaxeSpecial = true;
                attack.m_hitTerrain = true;
                attack.m_skillHitType = DestructibleType.Default;
                attack.m_specialHitSkill = Skills.SkillType.None;
                attack.m_spawnOnHit = null;
                attack.m_spawnOnHitChance = 0;
                shared.m_attack = attack;
            }
        }

        // Sets a field, warning when the base pickaxe had a different value.
        private static void Expect<T>(ref T field, T value, string what)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value)) Jotunn.Logger.LogWarning("Huldra Pick: the base pickaxe's " + what + " was " + field + "; set to " + value);
            field = value;
        }

        private static void RegisterPower(ItemDrop.ItemData.SharedData shared)
        {
            if (shared.m_equipStatusEffect) Jotunn.Logger.LogWarning("Huldra Pick: the base item had an equip effect (" + shared.m_equipStatusEffect.name + "); replaced");

            SE_OLY_HuldraPick info = UnlockTooltips.CreateInfoSE<SE_OLY_HuldraPick>(PowerSE, WeaponId, "$se_oly_huldra");
            shared.m_equipStatusEffect = info;
            SE_OLY_Power.RegisterHitHook(WeaponId, IsOurs, PickTiers.OnHit);
            UnlockTooltips.Register(WeaponId, PickTooltip.Lines);
        }

        public static ModelSpec Spec()
        {
            ModelSpec spec = new ModelSpec
            {
                Obj = Obj,
                MeshChild = s_meshChild,
                MeshRotation = MeshInHand,
                Offset = ModelOffset != null ? ModelOffset.Value : Vector3.zero,
                Euler = ModelEuler != null ? ModelEuler.Value : Vector3.zero,
                Scale = Size,
                TrailBase = 0.9f,
                TrailTip = 1.07f,
                GlowLight = Color.clear,
                Surfaces = Surfaces(1),
                LookKey = LookKey,
                SurfacesFor = Surfaces
            };
            if (s_vanillaPose)
            {
                spec.MeshRotation = s_vanillaRot;
                spec.Offset += s_vanillaPos;
                spec.Scale = s_vanillaScale.x * (ModelScale != null ? ModelScale.Value : 1f);
                spec.LookKey = null;
                spec.SurfacesFor = null;
            }
            return spec;
        }

        /// <summary>The model's surfaces at a quality: textures, metal colours, and
        /// glow where a glow map exists.</summary>
        private static Dictionary<string, SurfaceSpec> Surfaces(int q)
        {
            q = Quality.Clamp(q);
            Color emit = Color.white * (GlowStrength * QualityLooks.K(q));
            emit.a = 1;
            string iron = q >= 2 ? WeaponVisuals.TextureOr("OLY_Pick_Iron_Q" + q, "OLY_Pick_Iron") : "OLY_Pick_Iron";
            string ironGlow = q >= 2 ? GlowFile(SlotIron, q) : null;
            string woodGlow = q >= 2 ? GlowFile(SlotWood, q) : null;
            string bronzeGlow = q >= 2 ? GlowFile(SlotBronze, q) : null;
            Dictionary<string, SurfaceSpec> s = new Dictionary<string, SurfaceSpec>
            {
                // the pick head and its binding hoop, steel-coloured metal
                ["OLY_PickIron"] = new SurfaceSpec
                {
                    Texture = iron, Metallic = 0.7f, Glossiness = 0.35f, MetalColor = IronTint,
                    EmissionTexture = ironGlow, Emission = ironGlow != null ? emit : Color.black
                },
                // the haft
                ["OLY_PickWood"] = new SurfaceSpec
                {
                    Texture = "OLY_Pick_Haft", Metallic = 0.1f, Glossiness = 0.2f,
                    EmissionTexture = woodGlow, Emission = woodGlow != null ? emit : Color.black
                },
                // the etched bronze band
                ["OLY_PickBronze"] = new SurfaceSpec
                {
                    Texture = "OLY_Pick_Bronze", Metallic = 0.8f, Glossiness = 0.45f, MetalColor = BronzeTint,
                    EmissionTexture = bronzeGlow, Emission = bronzeGlow != null ? emit : Color.black
                },
                ["OLY_PickLeather"] = new SurfaceSpec { Texture = "OLY_Pick_Leather", Metallic = 0f, Glossiness = 0.1f },
                ["OLY_PickCord"] = new SurfaceSpec { Texture = "OLY_Pick_Cord", Metallic = 0f, Glossiness = 0.12f }
            };
            return s;
        }

        /// <summary>The asset-folder file name holding a slot's glow at a
        /// quality, e.g. OLY_Pick_Iron_Glow_Q3; null where the rank has no
        /// glow of its own yet. Bronze's glow arrives from quality 4.</summary>
        private static string GlowFile(int slot, int level)
        {
            level = Quality.Clamp(level);
            if (slot < 0 || slot >= SlotCount || level < 2 || slot == SlotBronze && level < 4) return null;

            string name = GlowFiles[slot] + level;
            if (!WeaponVisuals.HasTexture(name)) return null;

            return name;
        }

        /// <summary>A slot's glow map at a quality, loaded once on first use, or null.</summary>
        internal static Texture2D GlowMap(int slot, int level)
        {
            level = Quality.Clamp(level);
            if (slot < 0 || slot >= SlotCount) return null;

            if (!s_glowLooked[slot, level])
            {
                s_glowLooked[slot, level] = true;
                string name = GlowFile(slot, level);
                s_glowMaps[slot, level] = name != null ? WeaponVisuals.GetTexture(name) : null;
            }

            return s_glowMaps[slot, level];
        }

        /// <summary>Replaces the base pickaxe's look with the pick's model and icon,
        /// keeping the vanilla look where they are missing.</summary>
        private static void SetupVisuals(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            Transform attach = prefab.transform.Find("attach");
            if (!attach)
            {
                Jotunn.Logger.LogWarning("Huldra Pick: the base pickaxe has no 'attach'; keeping its look as it is");
                return;
            }

            RemoveChild(attach, "UpgraderGlow");

            // Without the pickaxe's wrapper, the first mesh under 'attach' is replaced.
            GameObject parent = prefab.transform.Find(MeshChildPath)?.gameObject;
            if (!parent)
            {
                s_meshChild = null;
                Jotunn.Logger.LogWarning("Huldra Pick: no " + MeshChildPath + "; using the first mesh under 'attach'");
            }

            // The model from huldra_pick.obj, if present.
            if (WeaponVisuals.FindAsset("Models", Obj) != null && WeaponVisuals.LoadModel(Obj, out Mesh mesh, out List<string> slotNames))
            {
                RemoveChild(attach, "collider (1)");
                for (int i = 0; i < SlotCount; i++) GlowSlots[i] = slotNames != null ? slotNames.IndexOf(SlotGroups[i]) : -1;
                HasModel = WeaponVisuals.Apply(prefab, Spec());
            }
            else
            {
                Jotunn.Logger.LogWarning("huldra_pick.obj not found: the Huldra Pick keeps the iron pickaxe's look (it works the same)");
            }

            // Without a model, remember the base mesh's pose.
            if (!HasModel)
            {
                Transform mover = WeaponVisuals.MeshChildOf(prefab, new ModelSpec { MeshChild = s_meshChild });
                if (mover)
                {
                    s_vanillaPose = true;
                    s_vanillaPos = mover.localPosition;
                    s_vanillaRot = mover.localRotation;
                    s_vanillaScale = mover.localScale;
                }
            }

            // The icon.
            string iconFile = WeaponVisuals.FindAsset("Icons", "icon_huldra_pick.png");
            Sprite icon = iconFile != null ? Jotunn.Utils.AssetUtils.LoadSpriteFromFile(iconFile) : null;
            if (icon)
            {
                shared.m_icons = new[] { icon };
            }
            else
            {
                Jotunn.Logger.LogWarning("Huldra Pick icon not found; keeping the vanilla pickaxe's");
            }
        }

        private static void RemoveChild(Transform parent, string name)
        {
            Transform child = parent.Find(name);
            if (child) Object.DestroyImmediate(child.gameObject);
        }

        /// <summary>Whether the item is ours.</summary>
        public static bool IsOurs(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && (item.m_dropPrefab && item.m_dropPrefab.name == Prefab || item.m_shared.m_name == Token);
        }

        /// <summary>Whether the item is ours, from the shared name alone.</summary>
        public static bool IsOursFast(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_name == Token;
        }
    }
}
