using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Runtime;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Weapons
{
    /// <summary>
    /// Mjolnir: Thor's hammer, cloned from MaceNeedle, the Bog Witch's needle mace. Lightning swings that
    /// push hard, a Shockwave on the secondary attack, and a throw.
    /// </summary>
    internal static class Mjolnir
    {
        public const string Prefab = "OLY_Mjolnir";
        public const string Token = "$item_oly_mjolnir";
        public const string Section = "Mjolnir";
        public const string LookKey = "mjol";

        private const string BasePrefab = "MaceNeedle";
        private const string Obj = "mjolnir.obj";
        private const string MeshChildPath = "attach/default";

        /// <summary>
        /// The model is rotated onto its side, so the whole hammer (head to handle) lies on its Z axis.
        /// </summary>
        internal static readonly Quaternion MeshInHand =
            Quaternion.Euler(0f, 0f, 90f) * Quaternion.Euler(90f, 0f, 0f);

        /// <summary>The hammer's built-in size; ModelScale is applied on top.</summary>
        private const float BaseScale = 1.3f;

        // Direct hit: blunt plus lightning. The swings also push harder than a plain mace (storm knockback).
        private static ConfigEntry<float> _blunt;
        private static ConfigEntry<float> _bluntPerLevel;
        private static ConfigEntry<float> _lightning;
        private static ConfigEntry<float> _lightningPerLevel;
        private static ConfigEntry<bool> _clearSnow;
        /// <summary>How much harder than Porcupine the swings push what they hit.</summary>
        private static ConfigEntry<float> _swingKnockback;

        internal static Unlock StrongerShockwave;
        internal static Unlock PullToHammer;
        internal static Unlock BiggerShockwave;


        internal static ConfigEntry<Vector3> ModelOffset;
        internal static ConfigEntry<Vector3> ModelEuler;
        /// <summary>Where the sheathed hammer hangs. (0,0,0) is the underside of its head at the belt line.</summary>
        internal static ConfigEntry<Vector3> HipOffset;
        internal static ConfigEntry<Vector3> HipEuler;
        internal static ConfigEntry<float> ModelScale;

        private static bool s_vanillaPose;
        private static Vector3 s_vanillaPos;
        private static Vector3 s_vanillaScale;
        private static Quaternion s_vanillaRot;
        private static Transform s_hipPivot;
        private static Vector3 s_hipAnchor;

        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "item_oly_mjolnir", Section },
            { "item_oly_mjolnir_description", "Thor's storm-forged hammer, thrown and called back to your hand." },
        };

        private static readonly Color IronTint;

        internal const string GlowMap = "OLY_MjolV2_Glow";
        internal const float ThorGlowFull = 1.5f;

        internal static GameObject ItemPrefab { get; private set; }
        internal static bool HasModel { get; private set; }
        internal static MjolnirDims ModelDims { get; private set; }
        internal static MjolnirDims HandDims { get; private set; }

        /// <summary>Total size, the baked one on top of the tweakable one.</summary>
        internal static float Size => BaseScale * (ModelScale != null ? ModelScale.Value : 1f);

        internal static readonly UpgradeCosts.Path Costs = new UpgradeCosts.Path
        {
            Prefab = Prefab, Weapon = Section, WeaponId = 3,
            Classic = new[] { new UpgradeCosts.Row("Iron", 20, 6), new UpgradeCosts.Row("FineWood", 8, 0), new UpgradeCosts.Row("Thunderstone", 2, 1), new UpgradeCosts.Row("DeerHide", 4, 0) },
            Craft = "Iron:20, FineWood:8, Thunderstone:2, DeerHide:4",
            Upgrade2 = new[]
            {
                new UpgradeCosts.Row("Wood", 9f),
                new UpgradeCosts.Row("Iron", 6f),
                new UpgradeCosts.Row("GreydwarfEye", 3f),
                new UpgradeCosts.Row("ElderBark", 4f),
                new UpgradeCosts.Row("Eitr", 2f),
            },
            Upgrade3 = new[]
            {
                new UpgradeCosts.Row("FineWood", 8f),
                new UpgradeCosts.Row("Iron", 8f),
                new UpgradeCosts.Row("BlackMarble", 12f),
                new UpgradeCosts.Row("YggdrasilWood", 5f),
                new UpgradeCosts.Row("SurtlingCore", 4f),
                new UpgradeCosts.Row("Obsidian", 20f),
            },
            Upgrade4 = new[]
            {
                new UpgradeCosts.Row("Wood", 14f),
                new UpgradeCosts.Row("Sap", 25f),
                new UpgradeCosts.Row("Iron", 12f),
                new UpgradeCosts.Row("DvergerArbalest", 2f),
                new UpgradeCosts.Row("TrophySeekerVendor", 1f),
                new UpgradeCosts.Row("TrollHide", 2f),
                new UpgradeCosts.Row("BlackMarble", 14f),
                new UpgradeCosts.Row("TrophyGoblinBrute", 1f),
                new UpgradeCosts.Row("SurtlingCore", 6f),
                new UpgradeCosts.Row("Obsidian", 12f),
                new UpgradeCosts.Row("FoundationTimberPole1m", 10f),
            },
        };

        public static void BindConfig(ConfigFile cfg)
        {

            _blunt = Cfg.Baked(cfg, Section, "Blunt damage", 70f,
                "Base blunt damage (Porcupine: 50 blunt and 45 pierce).", new AcceptableValueRange<float>(0f, 1000f));
            _bluntPerLevel = Cfg.Baked(cfg, Section, "Blunt per upgrade", 6f,
                "Extra blunt damage per item level.", new AcceptableValueRange<float>(0f, 100f));
            _lightning = Cfg.Baked(cfg, Section, "Lightning damage", 20f,
                "Base lightning damage.", new AcceptableValueRange<float>(0f, 1000f));
            _lightningPerLevel = Cfg.Baked(cfg, Section, "Lightning per upgrade", 4f,
                "Extra lightning damage per item level.", new AcceptableValueRange<float>(0f, 100f));
            _clearSnow = Cfg.Baked(cfg, Section, "Swing clears deep snow", true,
                "In the Deep North the swings clear deep snow, as every vanilla weapon does.");
            _swingKnockback = Cfg.Baked(cfg, Section, "Storm knockback (swings)", 1.5f,
                "How much harder than Porcupine the swings push what they hit (the storm in the hammer; " +
                "1 = a plain mace).", new AcceptableValueRange<float>(0f, 5f));
            StormWind.BindConfig(cfg, Section);
            StrongerShockwave = Unlock.Bind(cfg, Section, "Stronger shockwave", 2,
                "Level unlock: the Shockwave staggers harder and pushes a quarter harder (values in " +
                "\"Mjolnir - Shockwave\"; it also hits harder if its \"Stronger shockwave damage multiplier\" " +
                "is set above the normal one). Off, or below its level, the Shockwave is the level 1 Shockwave.");
            PullToHammer = Unlock.Bind(cfg, Section, "Pull to hammer", 3,
                "Level unlock: the throw key pulls you to the thrown hammer. While it still flies it halts in " +
                "mid-air first, so you can throw it into the sky and fly up to it; stuck or lying, you fly to " +
                "where it is. Off, or below its level, the throw key calls the hammer back instead.");
            BiggerShockwave = Unlock.Bind(cfg, Section, "Bigger shockwave", 4,
                "Level unlock: a wider Shockwave that calls down more sky bolts, two per enemy (values in " +
                "\"Mjolnir - Shockwave\").");
            Cfg.Renamed(cfg, StrongerShockwave.On, Section, "Stronger slam", true);
            Cfg.Renamed(cfg, StrongerShockwave.Level, Section, "Stronger slam unlock level", 2);
            Cfg.Renamed(cfg, BiggerShockwave.On, Section, "Bigger slam", true);
            Cfg.Renamed(cfg, BiggerShockwave.Level, Section, "Bigger slam unlock level", 4);


            Cfg.Removed(cfg, Section, "Pickaxe damage", "Pickaxe per upgrade", "Tool tier", "Mining trains Pickaxes",
                "Swings dig the ground");


            Cfg.Removed(cfg, Section, "Mist clearing", "Mist clearing unlock level", "Mist clearing radius",
                "Mist clearing radius at level 4", "Wisp light", "Lightning glow");

            MjolnirShockwave.BindConfig(cfg);

            ModelOffset = Cfg.Advanced(cfg, "Debug: model fit", "Mjolnir offset", Vector3.zero,
                "Model position in the hand (oly_tune mjolnir).");
            ModelEuler = Cfg.Advanced(cfg, "Debug: model fit", "Mjolnir rotation", Vector3.zero,
                "Extra model rotation in degrees.");
            ModelScale = Cfg.Advanced(cfg, "Debug: model fit", "Mjolnir scale", 1f,
                "Extra size multiplier on top of the hammer's built-in size.");
            HipOffset = Cfg.Advanced(cfg, "Debug: model fit", "Mjolnir hip offset", Vector3.zero,
                "Where the sheathed hammer hangs, in metres from the hip slot, " +
                "(0, 0, 0) = the underside of its head at the belt. Changes live.");
            HipEuler = Cfg.Advanced(cfg, "Debug: model fit", "Mjolnir hip rotation", new Vector3(180f, 0f, 0f),
                "How the sheathed hammer hangs at the hip, in degrees: (180, 0, 0) = head up, handle down. " +
                "Changes live.");

            // The hip fit changes live.
            HipOffset.SettingChanged += (_, __) => RefreshHip();
            HipEuler.SettingChanged += (_, __) => RefreshHip();

            foreach (KeyValuePair<string, string> e in MjolnirInfo.English) English[e.Key] = e.Value;
            MjolnirThrown.BindConfig(cfg, English);

            Cfg.SaveIfTidied(cfg);
        }

        /// <summary>No custom key.</summary>
        public static void AddInput() { }

        /// <summary>
        /// The hammer's own look: one .obj, a texture per quality and its named surfaces. Without the model
        /// the base mace's pose is kept.
        /// </summary>
        public static ModelSpec Spec()
        {
            MjolnirDims d = ModelDims;
            var spec = new ModelSpec
            {
                Obj = Obj,
                MeshChild = MeshChildPath,
                MeshRotation = MeshInHand,
                Offset = ModelOffset != null ? ModelOffset.Value : Vector3.zero,
                Euler = ModelEuler != null ? ModelEuler.Value : Vector3.zero,
                Scale = Size,
                TrailBase = d.HeadBottomY,
                TrailTip = d.HeadTopY,
                TrailTint = Color.clear,
                Surfaces = Surfaces(1),
                LookKey = LookKey,
                SurfacesFor = Surfaces,
            };
            // The fallback (no hammer model) keeps Porcupine's recorded pose.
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

        private static Dictionary<string, SurfaceSpec> Surfaces(int q)
        {
            q = Quality.Clamp(q);
            string tex = q >= 2 ? WeaponVisuals.TextureOr("OLY_MjolV2_Q" + q, "OLY_MjolV2_Q1") : "OLY_MjolV2_Q1";
            SurfaceSpec S(float metal, float rough) => new SurfaceSpec
            {
                Texture = tex,
                Metallic = metal,
                Glossiness = Mathf.Clamp(0.9f - rough, 0.05f, 0.9f),
            };
            SurfaceSpec stone = S(0f, 0.95f);
            // Thor's Blessing: the stone glows through the glow map, at its resting level until charged.
            if (WeaponVisuals.HasTexture(GlowMap))
            {
                stone.EmissionTexture = GlowMap;
                stone.Emission = OlyThorGlow.Rest;
            }
            return new Dictionary<string, SurfaceSpec>
            {
                ["OLY_MjolV2_Stone"] = stone,
                ["OLY_MjolV2_Iron"] = S(0.7f, 0.4f),
                ["OLY_MjolV2_Gold"] = S(0.6f, 0.55f),
                ["OLY_MjolV2_Strapgold"] = S(0.6f, 0.55f),
                ["OLY_MjolV2_Knobgold"] = S(0.6f, 0.55f),
                ["OLY_MjolV2_Cagegold"] = S(0.6f, 0.55f),
                ["OLY_MjolV2_Hgold"] = S(0.6f, 0.55f),
                ["OLY_MjolV2_Pomgold"] = S(0.6f, 0.55f),
                ["OLY_MjolV2_Goatgold"] = S(0.6f, 0.55f),
                ["OLY_MjolV2_Neckwood"] = S(0f, 0.65f),
                ["OLY_MjolV2_Wood"] = S(0f, 0.65f),
                ["OLY_MjolV2_Mjolleather"] = S(0f, 0.85f),
            };
        }

        public static void Register()
        {
            var cfg = new ItemConfig
            {
                Name = Token,
                Description = "$item_oly_mjolnir_description",
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 4,
            };
            UpgradeCosts.AddClassicRows(cfg, Costs);
            var item = new CustomItem(Prefab, BasePrefab, cfg);
            if (item.ItemPrefab == null)
            {
                Jotunn.Logger.LogError("could not clone MaceNeedle");
                return;
            }

            // Keep the recipe from being unloaded as an unused asset.
            if (item.Recipe?.Recipe) item.Recipe.Recipe.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            if (!ItemManager.Instance.AddItem(item)) { Jotunn.Logger.LogError("could not register OLY_Mjolnir"); return; }

            ItemPrefab = item.ItemPrefab;
            UpgradeCosts.Apply(item, Costs);
            ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
            SetStats(s);
            StructureGuard.RegisterMelee(IsOurs);
            StructureGuard.RegisterThrown(IsOurs, () => true);

            // The storm's wind effects, before the swing is tuned below.
            Safe("storm wind effects", () => StormWind.Register(MjolnirShockwave.BigScale));

            // The swings get the storm.
            if (s.m_attack != null) s.m_attack = StormSwing(s.m_attack);

            // The Shockwave runs through the area-attack override.
            AreaAttackOverride.Register(Section, IsOurs, MjolnirShockwave.Execute);
            Safe("shockwave effects", MjolnirShockwave.Register);
            // The secondary attack becomes the Shockwave; if that fails there is no secondary attack.
            try
            {
                Attack sw = MjolnirShockwave.CreateAttack(s.m_secondaryAttack);
                if (sw != null) s.m_secondaryAttack = sw;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Mjolnir: Shockwave not available: {e}");
                if (s.m_secondaryAttack != null) s.m_secondaryAttack.m_attackType = Attack.AttackType.None;
            }

            Safe("model", () => SetupVisuals(item.ItemPrefab, s));
            Safe("tooltip", () => MjolnirInfo.Register(s));
            Safe("upgrade tooltip", () => UpgradeCosts.RegisterTooltip(Costs));
            try
            {
                MjolnirThrown.Register(item.ItemPrefab);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Mjolnir: throw not available: {e}");
            }
        }

        /// <summary>
        /// A step that must never take the whole item with it: the item is already registered, so a
        /// failure is logged and the rest of the setup goes on.
        /// </summary>
        private static void Safe(string what, Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Mjolnir: {what} not available: {e}");
            }
        }

        private static void SetStats(ItemDrop.ItemData.SharedData s)
        {
            // Blunt plus lightning; nothing spawns where the terrain is hit.
            s.m_damages = new HitData.DamageTypes { m_blunt = _blunt.Value, m_lightning = _lightning.Value };
            s.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = _bluntPerLevel.Value, m_lightning = _lightningPerLevel.Value };
            s.m_spawnOnHitTerrain = null;

            s.m_hitVariant = -1;
            s.m_maxQuality = 4;
            // No durability loss.
            s.m_useDurability = false;
            s.m_durabilityDrain = 0f;
            s.m_destroyBroken = false;

            // Carried where tools are carried.
            s.m_attachOverride = ItemDrop.ItemData.ItemType.Tool;

            // Lightning hit effects on top of the mace's own.
            s.m_hitEffect = Effects.With(s.m_hitEffect, "fx_lightningweapon_hit", "sfx_weapons_lightning_impact");
        }

        /// <summary>
        /// The primary swing, cloned from the base mace's and tuned for the storm: it hits the terrain,
        /// clears snow, pushes harder and carries the storm's gust.
        /// </summary>
        private static Attack StormSwing(Attack source)
        {
            Attack a = Effects.CloneAttack(source);
            // Only hits on creatures train the skill.
            a.m_skillHitType = DestructibleType.Character;
            // No special hit skill.
            a.m_specialHitSkill = Skills.SkillType.None;
            a.m_specialHitType = DestructibleType.None;
            a.m_hitTerrain = true;
            a.m_pickaxeSpecial = false;
            a.m_snowShovel = _clearSnow.Value;
            // Nothing is spawned on hit.
            a.m_spawnOnHit = null;
            a.m_spawnOnHitChance = 0f;
            // The storm knockback.
            a.m_forceMultiplier = source.m_forceMultiplier * Mathf.Max(0f, _swingKnockback.Value);
            StormWind.AddGust(a);
            return a;
        }

        private static void SetupVisuals(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            Transform attach = prefab.transform.Find("attach");
            Transform meshChild = prefab.transform.Find(MeshChildPath);
            if (!attach || !meshChild)
            {
                Jotunn.Logger.LogWarning("Mjolnir: MaceNeedle has no attach/default; keeping its look as it is");
                return;
            }
            // The needle's light and glow go.
            RemoveChild(attach, "Point light");
            RemoveChild(attach, "UpgraderGlow");

            List<string> matNames = null;
            if (WeaponVisuals.FindAsset("Models", Obj) != null && WeaponVisuals.LoadModel(Obj, out Mesh mesh, out matNames))
            {
                // Measured in the model's own frame; the hand measurement follows below.
                ModelDims = MjolnirModel.Measure(mesh, matNames, Matrix4x4.identity);
                var mc = meshChild.GetComponent<MeshCollider>();
                if (mc) UnityEngine.Object.DestroyImmediate(mc);
                var box = meshChild.GetComponent<BoxCollider>();
                if (!box) box = meshChild.gameObject.AddComponent<BoxCollider>();
                HasModel = WeaponVisuals.Apply(prefab, Spec());
                if (!HasModel) FitBox(box, meshChild);
                Jotunn.Logger.LogDebug($"Mjolnir model: {ModelDims}");
            }
            else
            {
                Jotunn.Logger.LogWarning("mjolnir.obj not found: Mjolnir keeps Porcupine's "
                    + "look (it works the same)");
                s_vanillaPose = true;
                s_vanillaPos = meshChild.localPosition;
                s_vanillaRot = meshChild.localRotation;
                s_vanillaScale = meshChild.localScale;
            }
            MeasureHand(meshChild, HasModel ? matNames : null);
            Jotunn.Logger.LogDebug($"Mjolnir in the hand (m): {HandDims}");

            // Thor's Blessing glow on the held hammer, with sparks around the head.
            try
            {
                var glow = attach.gameObject.AddComponent<OlyThorGlow>();
                glow.m_glowMaterials = new[] { "OLY_MjolV2_Stone" };
                glow.m_full = 1.5f;
                glow.m_sparks = 2;
                glow.m_sparkAt = new Vector3(0f, 0f, HandDims.HeadCentreY);
                glow.m_sparkRadius = 0.16f;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Mjolnir: no Thor glow: {e}");
            }

            // Sheathed at the hip.
            BuildHip(prefab, meshChild);

            // The icon.
            string iconPath = WeaponVisuals.FindAsset("Icons", "icon_mjolnir.png");
            Sprite icon = iconPath != null ? AssetUtils.LoadSpriteFromFile(iconPath) : null;
            if (icon)
            {
                shared.m_icons = new[] { icon };
            }
            else
            {
                Jotunn.Logger.LogWarning("Mjolnir icon not found; keeping Porcupine's");
            }
        }

        private static void RemoveChild(Transform parent, string name)
        {
            Transform t = parent.Find(name);
            if (t) UnityEngine.Object.DestroyImmediate(t.gameObject);
        }

        /// <summary>
        /// Fits the hit box to the mesh bounds (at least 3 cm each way) when the hammer model could not be applied.
        /// </summary>
        private static void FitBox(BoxCollider box, Transform meshChild)
        {
            var mf = meshChild.GetComponent<MeshFilter>();
            if (!box || !mf || !mf.sharedMesh || box.transform != meshChild) return;
            box.center = mf.sharedMesh.bounds.center;
            box.size = Vector3.Max(mf.sharedMesh.bounds.size, Vector3.one * 0.03f);
        }

        // ---- in the hand and at the hip -----

        /// <summary>
        /// Measures the hammer as the hand holds it; where the named parts cannot be measured, the mesh
        /// bounds are used instead.
        /// </summary>
        private static void MeasureHand(Transform meshChild, List<string> names)
        {
            var mf = meshChild.GetComponent<MeshFilter>();
            if (!mf || !mf.sharedMesh) return;
            // The mesh child's own transform, with the hand rotation taken back out.
            var vox = Matrix4x4.Rotate(Quaternion.Inverse(MeshInHand))
                * Matrix4x4.TRS(meshChild.localPosition, meshChild.localRotation, meshChild.localScale);
            MjolnirDims m = MjolnirModel.Measure(mf.sharedMesh, names, vox);
            if (!m.Measured) m = MjolnirModel.FromBounds(mf.sharedMesh.bounds, vox);
            HandDims = m;
        }

        /// <summary>
        /// Builds the sheathed hammer: a copy of the model under a pivot the hip fit moves. With the hammer
        /// model the pivot is the underside of the head; without it the base mace's pose is kept.
        /// </summary>
        private static void BuildHip(GameObject prefab, Transform meshChild)
        {
            Transform old = prefab.transform.Find("attach_back");
            if (old) UnityEngine.Object.DestroyImmediate(old.gameObject);
            var mf = meshChild.GetComponent<MeshFilter>();
            var mr = meshChild.GetComponent<MeshRenderer>();
            if (!mf || !mr) return;
            int layer = meshChild.gameObject.layer;
            var slot = new GameObject("attach_back") { layer = layer };
            slot.SetActive(false); // a prefab template leaves its root inactive; the equipment sets the state
            slot.transform.SetParent(prefab.transform, false);
            slot.transform.SetAsFirstSibling();
            // The pivot is the hip slot the fitter moves; OLY_hip_model is the model posed once beneath it.
            var pivot = new GameObject("OLY_hip") { layer = layer };
            pivot.transform.SetParent(slot.transform, false);
            var model = new GameObject("OLY_hip_model") { layer = layer };
            model.transform.SetParent(pivot.transform, false);
            if (HasModel)
            {
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = MeshInHand;
                model.transform.localScale = Vector3.one * Size;
                s_hipAnchor = new Vector3(0f, 0f, ModelDims.HeadUndersideY * Size);
            }
            else
            {
                model.transform.localPosition = meshChild.localPosition;
                model.transform.localRotation = meshChild.localRotation;
                model.transform.localScale = meshChild.localScale;
                s_hipAnchor = Vector3.zero;
            }
            model.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            var hipRenderer = model.AddComponent<MeshRenderer>();
            hipRenderer.sharedMaterials = mr.sharedMaterials;
            hipRenderer.shadowCastingMode = mr.shadowCastingMode;
            s_hipPivot = pivot.transform;
            ApplyHip();
            // Its own look per quality.
            if (HasModel)
                QualityLooks.Attach(slot.transform, LookKey, new Renderer[] { hipRenderer });

            // Its own glow instance.
            var slotGlow = slot.AddComponent<OlyThorGlow>();
            slotGlow.m_glowMaterials = new[] { "OLY_MjolV2_Stone" };
            slotGlow.m_full = 1.5f;
        }

        /// <summary>Puts the hip pivot where its two config vectors say, from the model pose it is built with.</summary>
        private static void ApplyHip()
        {
            if (!s_hipPivot) return;
            Quaternion r = Quaternion.Euler(HipEuler != null ? HipEuler.Value : new Vector3(180f, 0f, 0f));
            s_hipPivot.localRotation = r;
            s_hipPivot.localPosition = (HipOffset != null ? HipOffset.Value : Vector3.zero) - r * s_hipAnchor;
        }

        /// <summary>After a fitting, forces the local player's back slot to be redrawn so the change shows at once.</summary>
        private static void RefreshHip()
        {
            ApplyHip();
            if (!s_rightBackBound)
            {
                s_rightBackBound = true;
                try
                {
                    s_rightBackHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightBackItemHash");
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("Mjolnir hip refresh not available: " + e.Message);
                }
            }
            VisEquipment vis = Player.m_localPlayer ? Player.m_localPlayer.GetComponent<VisEquipment>() : null;
            if (vis && s_rightBackHash != null) s_rightBackHash(vis) = 0;
        }

        /// <summary>
        /// VisEquipment's private hash of the item drawn on the right back; zeroing it makes the game redraw it.
        /// </summary>
        private static AccessTools.FieldRef<VisEquipment, int> s_rightBackHash;
        private static bool s_rightBackBound;


        /// <summary>
        /// A separate rendered copy of the held hammer's model, posed as in the hand.
        /// </summary>
        internal static GameObject CreateModelCopy(Transform parent, string name, out Renderer[] renderers)
        {
            renderers = null;
            Transform child = ItemPrefab ? ItemPrefab.transform.Find(MeshChildPath) : null;
            var mf = child ? child.GetComponent<MeshFilter>() : null;
            var mr = child ? child.GetComponent<MeshRenderer>() : null;
            if (!mf || !mr) return null;
            int layer = parent ? parent.gameObject.layer : child.gameObject.layer;
            var root = new GameObject(name) { layer = layer };
            if (parent) root.transform.SetParent(parent, false);
            var model = new GameObject(name + "_mesh") { layer = layer };
            model.transform.SetParent(root.transform, false);
            model.transform.localPosition = child.localPosition;
            model.transform.localRotation = child.localRotation;
            model.transform.localScale = child.localScale;
            model.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            var r = model.AddComponent<MeshRenderer>();
            r.sharedMaterials = mr.sharedMaterials;
            renderers = new Renderer[] { r };
            return root;
        }

        public static bool IsOurs(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && ((item.m_dropPrefab && item.m_dropPrefab.name == Prefab) || item.m_shared.m_name == Token);
        }
    }
}
