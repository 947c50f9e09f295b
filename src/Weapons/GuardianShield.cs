using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Runtime;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Weapons
{
    // Guardian Shield — the giant guardian's round shield. It folds to a thin bar while you do
    // not block and opens the moment you raise it; its block grows with every upgrade and a
    // parry marks the wielder (SE_OLY_GuardianParry), which flashes its bronze runes. Its level
    // unlocks Folded stride (no movement penalty while folded), Shield bash (a parry strikes back)
    // and a stronger parry at level 4.
    internal static class GuardianShield
    {
        public const string Prefab = "OLY_GuardianShield";
        public const string Token = "$item_oly_guardianshield";
        public const string Section = "Guardian Shield";
        internal const string LookKey = "guardian";
        internal const int WeaponId = 9;
        internal const string PowerSE = "SE_OLY_GuardianShield";

        // The vanilla shields to clone, in order of preference: plain round shields.
        private static readonly string[] BasePrefabs = { "ShieldIronBuckler", "ShieldBronzeBuckler" };

        // The model file, looked up in the mod's Models folder.
        private const string Obj = "guardian_shield.obj";

        // The model lies in its own frame with the face along +Z; these turn it onto the forearm
        // (in the hand slot) and onto the back slot.
        private static readonly Quaternion MeshInHand = Quaternion.Euler(0f, 90f, 0f);
        internal static readonly Quaternion MeshOnBack = Quaternion.Euler(0f, 180f, 0f);

        /// <summary>Where the shield's grip sits from the left hand bone.</summary>
        internal static readonly Vector3 HandOffset = new Vector3(0f, 0f, -0.04f);

        /// <summary>How much larger than its file the open shield is (the folded bar stays).</summary>
        internal const float OpenSize = 1.15f;

        // Scale of the model; multiplied by the 'Guardian scale' setting.
        private const float BaseScale = 1f;

        // The bronze runes' glow: their colour, the base strength and the glow map per level.
        internal static readonly Color GlowColour = new Color(1f, 0.72f, 0.36f, 1f);
        private const float GlowStrength = 1.4f;
        private const string GlowFile = "OLY_Guardian_Bronze_Glow_Q";
        private static readonly Texture2D[] s_glowMaps = new Texture2D[5];
        private static readonly bool[] s_glowLooked = new bool[5];

        // Block armour per item level (index 0 unused), and the rest of the shield's stats.
        private static readonly float[] DefaultBlock = { 0f, 12f, 40f, 65f, 87f };
        private static readonly ConfigEntry<float>[] _block = new ConfigEntry<float>[5];
        private static readonly float[] s_block = (float[])DefaultBlock.Clone();
        private static float s_blockPerLevel = (DefaultBlock[4] - DefaultBlock[1]) / 3f;
        private static ConfigEntry<float> _parry, _parryLevel4, _blockForce, _blockForcePerLevel, _movement;
        private static ConfigEntry<float> _durability, _durabilityPerLevel;

        // The level unlocks and the settings of what they do.
        internal static Unlock Stride;
        internal static Unlock Bash;
        internal static ConfigEntry<float> BashDamage, BashPush;

        // How the shield behaves and looks, client side.
        internal static ConfigEntry<bool> KeepShieldUp, FoldingShield, StayOnForearm, ParryFlash;
        internal static ConfigEntry<float> FoldSpeed, ArmGap, ArmGapArmour;
        internal static ConfigEntry<Vector3> ModelOffset, ModelEuler, BackOffset, BackEuler;
        internal static ConfigEntry<float> ModelScale;

        internal static GameObject ItemPrefab { get; private set; }

        /// <summary>
        /// True when the cross-biome upgrade costs are not active: every power is then off and the
        /// tooltip shows only the parry bonus.
        /// </summary>
        internal static bool Held { get; private set; }

        /// <summary>English texts for the shield's tokens.</summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "item_oly_guardianshield", Section },
            { "item_oly_guardianshield_description", "A giant guardian's round shield. It folds to a bar on your arm and opens the moment you raise it." },
            { "se_oly_guardian", "Powers" },
            { "se_oly_guardparry", "Parry" },
            { "oly_guard_held", "Its powers are held back: they need the cross-biome upgrade costs. Parry bonus {0}x" },
            { "oly_guard_now_stride", "Folded stride: no movement penalty while folded" },
            { "oly_guard_later_stride", "folded stride" },
            { "oly_guard_now_bash", "Shield bash: a parry strikes back for {0}% of the blocked damage" },
            { "oly_guard_later_bash", "shield bash" },
            { "oly_guard_now_parry4", "Guardian's parry: parry bonus {0}" },
            { "oly_guard_later_parry4", "guardian's parry" },
        };

        // Upgrade costs: level 2 from the Swamp, level 3 from the Mountains, level 4 from the Plains.
        internal static readonly UpgradeCosts.Path Costs = new UpgradeCosts.Path
        {
            Prefab = Prefab, Weapon = Section, WeaponId = WeaponId,
            Classic = new[]
            {
                new UpgradeCosts.Row("Bronze", 12, 4), new UpgradeCosts.Row("FineWood", 8, 2),
                new UpgradeCosts.Row("DeerHide", 4, 1), new UpgradeCosts.Row("TrophyTheElder", 1, 0),
            },
            Craft = "Bronze:12, FineWood:8, DeerHide:4, TrophyTheElder:1",
            Level2 = "Iron:10, ElderBark:6, Guck:4",
            Level3 = "Silver:10, WolfPelt:4, FreezeGland:4",
            Level4 = "BlackMetal:12, LinenThread:6, Needle:4",
            Where2 = UpgradeCosts.Swamp, Where3 = UpgradeCosts.Mountains, Where4 = UpgradeCosts.Plains,
        };

        public static void BindConfig(ConfigFile cfg)
        {
            for (int level = 1; level <= 4; level++)
            {
                _block[level] = Cfg.Baked(cfg, Section, "Block at level " + level, DefaultBlock[level],
                    "Block armour at item level " + level + ".", new AcceptableValueRange<float>(0f, 300f));
            }
            _parry = Cfg.Baked(cfg, Section, "Parry bonus", 2f,
                "Parry (timed block) multiplier.", new AcceptableValueRange<float>(1f, 5f));
            _parryLevel4 = Cfg.Baked(cfg, Section, "Parry bonus at level 4", 2.5f,
                "Parry multiplier at item level 4 (Guardian's parry). At or below \"Parry bonus\" it adds nothing.",
                new AcceptableValueRange<float>(1f, 6f));
            _blockForce = Cfg.Baked(cfg, Section, "Block force", 40f,
                "How hard a block pushes the attacker back.", new AcceptableValueRange<float>(0f, 200f));
            _blockForcePerLevel = Cfg.Baked(cfg, Section, "Block force per upgrade", 5f,
                "Extra block force per item level.", new AcceptableValueRange<float>(0f, 50f));
            _movement = Cfg.Baked(cfg, Section, "Movement penalty", -0.05f,
                "Movement speed change while the shield is worn (-0.05 = 5% slower); Folded stride gives it back while folded.",
                new AcceptableValueRange<float>(-0.5f, 0f));
            _durability = Cfg.Baked(cfg, Section, "Durability", 200f,
                "Durability at level 1.", new AcceptableValueRange<float>(10f, 5000f));
            _durabilityPerLevel = Cfg.Baked(cfg, Section, "Durability per upgrade", 50f,
                "Extra durability per item level.", new AcceptableValueRange<float>(0f, 1000f));

            Stride = Unlock.Bind(cfg, Section, "Folded stride", 2,
                "Level unlock: while the shield is folded (you are not blocking) it does not slow you down.");
            Bash = Unlock.Bind(cfg, Section, "Shield bash", 3,
                "Level unlock: a parry strikes the attacker back (within 6 m) with blunt damage and a push. Bosses are not staggered by it.");
            BashDamage = Cfg.Synced(cfg, Section, "Shield bash damage", 0.25f,
                "The bash's blunt damage, as a share of the blocked hit's damage.", new AcceptableValueRange<float>(0f, 2f));
            BashPush = Cfg.Synced(cfg, Section, "Shield bash push", 1f,
                "The bash's push, as a multiple of the shield's block force.", new AcceptableValueRange<float>(0f, 5f));

            KeepShieldUp = Cfg.Local(cfg, Section, "Keep shield up on hide", true,
                "The Hide key puts a one-handed weapon away but keeps the shield up; the next press brings the weapon back.");
            FoldingShield = Cfg.Local(cfg, Section, "Folding shield", true,
                "The shield folds to a bar when you do not block and opens when you do. Off: it stays open. Changes live.");
            FoldSpeed = Cfg.Local(cfg, Section, "Fold speed", 1f,
                "How fast the shield opens and folds (1 = as designed).", new AcceptableValueRange<float>(0.65f, 3f));
            StayOnForearm = Cfg.Local(cfg, Section, "Stay on the forearm", true,
                "Put away, the folded shield stays on your left forearm. Off: let the game decide (on the back).");
            ParryFlash = Cfg.Local(cfg, Section, "Parry flash", true,
                "The bronze runes flash on a parry (only what you see).");

            ModelOffset = Cfg.Advanced(cfg, "Debug: model fit", "Guardian offset", Vector3.zero, "Model position on the arm (oly_tune shield).");
            ModelEuler = Cfg.Advanced(cfg, "Debug: model fit", "Guardian rotation", Vector3.zero, "Extra model rotation in degrees.");
            ModelScale = Cfg.Advanced(cfg, "Debug: model fit", "Guardian scale", 1f, "Extra size multiplier on top of the shield's real size.");
            BackOffset = Cfg.Advanced(cfg, "Debug: model fit", "Guardian back offset", Vector3.zero, "Where the shield sits on the back, in metres from the back slot. Changes live.");
            BackEuler = Cfg.Advanced(cfg, "Debug: model fit", "Guardian back rotation", Vector3.zero, "Extra turn of the shield on the back, in degrees. Changes live.");
            ArmGap = Cfg.Advanced(cfg, "Debug: model fit", "Guardian arm gap", -0.008f, "How far the forearm copy stands off the bare forearm, in metres.");
            ArmGapArmour = Cfg.Advanced(cfg, "Debug: model fit", "Guardian arm gap over armour", 0.016f, "Extra gap while a chest armour is worn, in metres.");
            BackOffset.SettingChanged += (_, __) => ShieldModel.RefreshBack();
            BackEuler.SettingChanged += (_, __) => ShieldModel.RefreshBack();
            ModelOffset.SettingChanged += (_, __) => ShieldModel.RefreshBack();
            ModelEuler.SettingChanged += (_, __) => ShieldModel.RefreshBack();
            ModelScale.SettingChanged += (_, __) => ShieldModel.RefreshBack();
        }

        /// <summary>The parry multiplier below level 4.</summary>
        internal static float ParryBonus => _parry != null ? _parry.Value : 2f;

        /// <summary>The parry multiplier at level 4.</summary>
        internal static float Level4Parry => _parryLevel4 != null ? _parryLevel4.Value : 2.5f;

        /// <summary>What the level 4 parry multiplies the parry bonus by (1 when it adds nothing).</summary>
        internal static float Level4ParryFactor => ParryBonus > 0f ? Mathf.Max(1f, Level4Parry / ParryBonus) : 1f;

        /// <summary>How far the block at <paramref name="quality"/> is from the straight line
        /// between levels 1 and 4 that the item's own stats give.</summary>
        internal static float BlockDelta(int quality)
        {
            int level = Quality.Clamp(quality);
            return s_block[level] - (s_block[1] + s_blockPerLevel * (level - 1));
        }

        /// <summary>The model's size: the base scale times the Guardian scale setting.</summary>
        internal static float Size => BaseScale * (ModelScale != null ? ModelScale.Value : 1f);

        /// <summary>The model's rotation on the forearm, with an extra turn in degrees.</summary>
        internal static Quaternion HandRotation(Vector3 euler) => MeshInHand * Quaternion.Euler(euler);

        private static void Snapshot()
        {
            for (int level = 1; level <= 4; level++)
                s_block[level] = _block[level] != null ? Mathf.Max(0f, _block[level].Value) : DefaultBlock[level];
            s_blockPerLevel = (s_block[4] - s_block[1]) / 3f;
        }

        public static void Register()
        {
            Snapshot();
            var config = new ItemConfig
            {
                Name = Token,
                Description = "$item_oly_guardianshield_description",
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 1,
            };
            UpgradeCosts.AddClassicRows(config, Costs);

            // The clone source: the first vanilla round shield that exists.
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
                Logger.LogError("Guardian Shield: no vanilla round shield to clone (" + string.Join(", ", BasePrefabs) + ")");
                return;
            }
            if (source != BasePrefabs[0]) Logger.LogWarning("Guardian Shield: " + BasePrefabs[0] + " not found; cloning " + source);

            var custom = new CustomItem(Prefab, source, config);
            if (custom.ItemPrefab == null) { Logger.LogError("could not clone " + source); return; }
            if (custom.Recipe?.Recipe) custom.Recipe.Recipe.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            if (!ItemManager.Instance.AddItem(custom)) { Logger.LogError("could not register " + Prefab); return; }
            ItemPrefab = custom.ItemPrefab;

            ItemDrop.ItemData.SharedData shared = custom.ItemDrop.m_itemData.m_shared;
            SetStats(shared);
            Safe("costs", () => UpgradeCosts.Apply(custom, Costs));
            Held = !Costs.Active;
            if (Held) Logger.LogInfo("Guardian Shield: its upgrades are not the cross-biome ones, so its powers stay off");

            Safe("shield effects", () => RegisterPowers(shared));
            Safe("upgrade tooltip", () => UpgradeCosts.RegisterTooltip(Costs));
            Safe("model", () => SetupVisuals(custom.ItemPrefab));
            Safe("icon", () => SetIcon(shared));
        }

        private static void Safe(string what, System.Action step)
        {
            try { step(); }
            catch (System.Exception e) { Logger.LogError("Guardian Shield: " + what + " not available: " + e); }
        }

        /// <summary>Sets the shield's item stats on the cloned shared data.</summary>
        private static void SetStats(ItemDrop.ItemData.SharedData shared)
        {
            // The straight line from level 1 to 4; BlockDelta bends it to the set levels.
            shared.m_blockPower = s_block[1];
            shared.m_blockPowerPerLevel = s_blockPerLevel;
            shared.m_timedBlockBonus = ParryBonus;
            shared.m_deflectionForce = _blockForce != null ? _blockForce.Value : 40f;
            shared.m_deflectionForcePerLevel = _blockForcePerLevel != null ? _blockForcePerLevel.Value : 5f;
            shared.m_movementModifier = _movement != null ? Mathf.Min(0f, _movement.Value) : -0.05f;
            shared.m_maxDurability = _durability != null ? _durability.Value : 200f;
            shared.m_durabilityPerLevel = _durabilityPerLevel != null ? _durabilityPerLevel.Value : 50f;
            shared.m_useDurability = true;
            shared.m_maxQuality = 4;
        }

        // The equip effect (the level 4 parry and the tooltip lines) and the parry marker.
        private static void RegisterPowers(ItemDrop.ItemData.SharedData shared)
        {
            if (shared.m_equipStatusEffect) Logger.LogWarning("Guardian Shield: the base shield had an equip effect (" + shared.m_equipStatusEffect.name + "); replaced");
            shared.m_equipStatusEffect = UnlockTooltips.CreateInfoSE<SE_OLY_GuardianShield>(PowerSE, WeaponId, "$se_oly_guardian");
            UnlockTooltips.Register(WeaponId, ShieldTooltip.Lines);

            // The game adds the shield's perfect-block effect on every parry with it.
            var field = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_perfectBlockStatusEffect");
            if (field == null || field.FieldType != typeof(StatusEffect))
            {
                Logger.LogWarning("ItemData.SharedData.m_perfectBlockStatusEffect not found (game update?): " +
                    "the Guardian Shield's parries neither flash its runes nor bash");
                return;
            }
            field.SetValue(shared, SE_OLY_GuardianParry.Create());
        }

        public static ModelSpec Spec() => new ModelSpec
        {
            Obj = Obj,
            MeshChild = null,
            MeshRotation = MeshInHand,
            Offset = HandOffset + (ModelOffset != null ? ModelOffset.Value : Vector3.zero),
            Euler = ModelEuler != null ? ModelEuler.Value : Vector3.zero,
            Scale = Size,
            GlowLight = Color.clear,
            Surfaces = Surfaces(1),
            LookKey = LookKey,
            SurfacesFor = Surfaces,
        };

        // The model's surfaces at a quality: the bronze runes glow from level 2.
        private static Dictionary<string, SurfaceSpec> Surfaces(int q)
        {
            q = Quality.Clamp(q);
            string glow = q >= 2 && WeaponVisuals.HasTexture(GlowFile + q) ? GlowFile + q : null;
            Color emit = GlowColour * (GlowStrength * QualityLooks.K(q));
            emit.a = 1f;
            return new Dictionary<string, SurfaceSpec>
            {
                ["OLY_GuardianBronze"] = new SurfaceSpec
                {
                    Texture = q >= 2 ? WeaponVisuals.TextureOr("OLY_Guardian_Bronze_Q" + q, "OLY_Guardian_Bronze") : "OLY_Guardian_Bronze",
                    Metallic = 0.8f, Glossiness = 0.45f, MetalColor = new Color(1f, 0.8f, 0.55f),
                    EmissionTexture = glow, Emission = glow != null ? emit : Color.black,
                },
                ["OLY_GuardianIron"] = new SurfaceSpec
                {
                    Texture = q >= 2 ? WeaponVisuals.TextureOr("OLY_Guardian_Iron_Q" + q, "OLY_Guardian_Iron") : "OLY_Guardian_Iron",
                    Metallic = 0.75f, Glossiness = 0.4f, MetalColor = new Color(0.86f, 0.9f, 0.98f),
                },
                ["OLY_GuardianWood"] = new SurfaceSpec { Texture = "OLY_Guardian_Wood", Metallic = 0f, Glossiness = 0.2f },
            };
        }

        /// <summary>The bronze runes' glow map at a level, loaded once on first use, or null.</summary>
        internal static Texture2D GlowMap(int level)
        {
            level = Quality.Clamp(level);
            if (!s_glowLooked[level])
            {
                s_glowLooked[level] = true;
                string name = GlowFile + level;
                s_glowMaps[level] = WeaponVisuals.HasTexture(name) ? WeaponVisuals.GetTexture(name) : null;
            }
            return s_glowMaps[level];
        }

        /// <summary>Replaces the base shield's look with the folding model, keeping the vanilla
        /// look where the model is missing.</summary>
        private static void SetupVisuals(GameObject prefab)
        {
            if (WeaponVisuals.FindAsset("Models", Obj) == null
                || !WeaponVisuals.LoadModel(Obj, out Mesh _, out List<string> materialNames))
            {
                Logger.LogWarning(Obj + " not found: the Guardian Shield keeps the round shield's look (it blocks the same)");
                return;
            }
            if (!WeaponVisuals.Apply(prefab, Spec())) return;
            ShieldModel.Build(prefab, WeaponVisuals.MeshChildOf(prefab, Spec()), materialNames);
        }

        private static void SetIcon(ItemDrop.ItemData.SharedData shared)
        {
            string path = WeaponVisuals.FindAsset("Icons", "icon_guardian_shield.png");
            Sprite icon = path != null ? AssetUtils.LoadSpriteFromFile(path) : null;
            if (icon) shared.m_icons = new[] { icon };
            else Logger.LogWarning("Guardian Shield icon not found; keeping the round shield's");
        }

        /// <summary>Whether the item is ours.</summary>
        public static bool IsOurs(ItemDrop.ItemData item)
            => item?.m_shared != null && ((item.m_dropPrefab && item.m_dropPrefab.name == Prefab) || item.m_shared.m_name == Token);

        /// <summary>Whether the item is ours, from the shared name alone.</summary>
        public static bool IsOursFast(ItemDrop.ItemData item)
            => item?.m_shared != null && item.m_shared.m_name == Token;
    }
}
