/*
 * Defines a craftable quiver by cloning a belt item, stripping its armour and set effects, and
 * giving it four quality levels, each with its own model loaded from an .obj file. BindConfig must
 * run before Register so that rune glow and fit settings exist when materials are first built.
 * Register walks a fixed order: clone, register, upgrade costs, item stats, then optional steps
 * (equip time, tooltip, icon, skill effect, model), each isolated so one failure doesn't stop the
 * rest. Materials are built once per model and cached in s_mats, and any look setting change bumps
 * LookVersion.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Runtime;
using UnityEngine;
using Cfg = OlympianArsenal.Runtime.Cfg;
using Logger = Jotunn.Logger;
using UpgradeCosts = OlympianArsenal.Runtime.UpgradeCosts;
using WeaponVisuals = OlympianArsenal.Runtime.WeaponVisuals;

namespace OlympianArsenal.Weapons
{
    internal static class RunicQuiver
    {
        /// <summary>
        /// Name of the cloned prefab; IsOurs also matches an item whose drop prefab carries this
        /// name.
        /// </summary>
        public const string Prefab = "OLY_RunicQuiver";
        /// <summary>
        /// Set as the item's m_name, so IsOursFast and IsOurs can recognise the item by its shared
        /// data alone.
        /// </summary>
        public const string Token = "$item_oly_runicquiver";
        public const string Section = "Runic Quiver";
        /// <summary>
        /// The item that Register clones; its icon and model stay in place when the quiver's own
        /// assets are missing.
        /// </summary>
        internal const string BasePrefab = "BeltStrength";
        /// <summary>
        /// Key handed to QualityLooks.Attach for every level mesh.
        /// </summary>
        public const string LookKey = "runicquiver";

        /// <summary>
        /// Auto leaves the choice of spot to the wearer's gear; the other values force one spot.
        /// </summary>
        internal enum Spot { Auto, Back, Hip, LowerBack }
        internal static ConfigEntry<Spot> WearSpot;
        internal static ConfigEntry<bool> ColouredArrows;
        internal static ConfigEntry<float> RuneGlow;
        internal static ConfigEntry<float> SizeBack, SizeHip, SizeLowerBack;
        internal static ConfigEntry<Vector3> OffsetBack, OffsetHip, OffsetLowerBack;
        internal static ConfigEntry<Vector3> EulerBack, EulerHip, EulerLowerBack;
        public static readonly Dictionary<string, string> English = new()
        {
            { Token, "Runic Quiver" },
            { Token + "_description", "A quiver bound over the new gear. It carries up to 100 arrows, worn with the straps of the Megingjord. Rank up and it sits deeper. Only the Talon Bow, the Explosive Bow and the Web Bow draw from it; a wood bow counts no arrow. Kept from a Gorge." },
            { Token + "_upgrade", "Each rank adds 15 arrows (40, 55, 70, 85, 100) and sits it deeper, from the binding: three (fifteen), then the forged quiver (fifty nine). Remade over the new gear; a Gorge's own is what it rests on." },
        };

        /// <summary>
        /// Upgrade cost table, used for the recipe rows, the per-level costs and the upgrade
        /// tooltip.
        /// </summary>
        internal static readonly UpgradeCosts.Path Costs = new()
        {
            Prefab = Prefab, Weapon = Section, WeaponId = 23,
            Classic = new[] { new UpgradeCosts.Row("FineWood", 15, 3), new UpgradeCosts.Row("Iron", 10, 4), new UpgradeCosts.Row("Resin", 10, 0), new UpgradeCosts.Row("Copper", 5, 0) },
            Craft = "FineWood:15, Iron:10, Resin:10, Copper:5",
            Level2 = "IronNails:20, FineWood:3, Iron:4",
            Level3 = "BlackMetal:10, FineWood:6",
            Level4 = "YggdrasilWood:5, BlackMetal:12",
        };

        private const string EquipTimeFrom = "ArmorIronChest";
        /// <summary>
        /// Base material that every quiver material is built from; it stays null until SetupModel
        /// finds one, and LoadPlain fails while it is null.
        /// </summary>
        private static Material s_template;
        /// <summary>
        /// Cached material arrays keyed by model file plus "|lit" for the lit variant, for example
        /// "runic_quiver_q2.obj|lit"; renderers share these arrays, and the cache is cleared when
        /// the rune glow changes.
        /// </summary>
        private static readonly Dictionary<string, Material[]> s_mats = new();

        /// <summary>
        /// Set only after the item has been registered successfully.
        /// </summary>
        internal static GameObject ItemPrefab { get; private set; }
        /// <summary>
        /// True only when SetupModel has replaced the base look with the four level meshes.
        /// </summary>
        internal static bool HasModel { get; private set; }

        /// <summary>
        /// Counter raised by every look setting change, so holders of an older value can tell they
        /// need to refit.
        /// </summary>
        internal static int LookVersion { get; private set; }

        /// <summary>
        /// Fixed emission strength for the ash parts; unlike the rune glow, it is not configurable.
        /// </summary>
        internal const float LavaGlow = 1f;

        /// <summary>
        /// One wear position: the bone to hang from, plus a local offset, rotation and uniform
        /// scale.
        /// </summary>
        internal struct Fit
        {
            public string Bone;
            public Vector3 Pos;
            public Quaternion Rot;
            public float Scale;
            public Fit(string bone, Vector3 pos, Quaternion rot, float scale)
            { Bone = bone; Pos = pos; Rot = rot; Scale = scale; }
        }

        internal static readonly Fit FitBack = new("RightBack", Vector3.zero, Quaternion.identity, 1f);

        internal static readonly Fit FitHip = new("Hips", Vector3.zero, Quaternion.identity, 1f);

        internal static readonly Fit FitLowerBack = new("Back", Vector3.zero, Quaternion.identity, 1f);

        /// <summary>
        /// Baseline values; PickedSize is also the default of the three size settings.
        /// </summary>
        internal const float PickedSize = 1f;
        internal static readonly Vector3 PickedBackOffset = Vector3.zero, PickedBackEuler = Vector3.zero;
        internal static readonly Vector3 PickedHipOffset = Vector3.zero, PickedHipEuler = Vector3.zero;
        internal static readonly Vector3 PickedLowerBackOffset = Vector3.zero, PickedLowerBackEuler = Vector3.zero;

        public static void BindConfig(ConfigFile cfg)
        {
            WearSpot = Cfg.Local(cfg, Section, "Where you wear it", Spot.Auto,
                "Where your Runic Quiver sits on your body. Auto = on the back; on the right hip when you wear a cape (also with a shield); on the lower back when you carry a shield and no cape (the Guardian Shield keeps it on the back). Back, Hip or Lower back always use that spot. Only your own quiver; others see it too.");
            ColouredArrows = Cfg.Local(cfg, Section, "Coloured arrows", true,
                "The arrows in a Runic Quiver get feathers in each arrow type's own colour. Off: every arrow gets the plain grey-white feathers and shaft of a wood arrow. Only what you see, on every quiver. Changes live.");
            // Apply the current value once at start-up, since SettingChanged fires only on later
            // changes.
            QuiverArrows.Tint = ColouredArrows.Value;
            ColouredArrows.SettingChanged += (_, __) =>
            {
                QuiverArrows.Tint = ColouredArrows.Value;
                // Raising Version alongside Tint lets quivers that are already drawn notice the
                // change.
                QuiverArrows.Version++;
            };
            RuneGlow = Cfg.Advanced(cfg, Section, "Rune glow with the Talon Bow", 1.6f,
                "How bright the runes glow while you hold the Talon Bow (0 = never). Changes live.",
                new AcceptableValueRange<float>(0f, 4f));
            SizeBack = Cfg.Advanced(cfg, "Debug: model fit", "Quiver size on the back", PickedSize,
                "Size on the back (1 = the picked size, 60 cm). Changes live.",
                new AcceptableValueRange<float>(0.5f, 1.6f));
            SizeHip = Cfg.Advanced(cfg, "Debug: model fit", "Quiver size on the hip", PickedSize,
                "Size on the right hip (1 = the picked size, 60 cm). Changes live.",
                new AcceptableValueRange<float>(0.5f, 1.6f));
            SizeLowerBack = Cfg.Advanced(cfg, "Debug: model fit", "Quiver size on the lower back", PickedSize,
                "Size on the lower back (1 = the picked size, 60 cm). Changes live.",
                new AcceptableValueRange<float>(0.5f, 1.6f));
            OffsetBack = Cfg.Advanced(cfg, "Debug: model fit", "Quiver offset on the back", Vector3.zero,
                "Metres in the quiver's frame, on top of the picked place.");
            OffsetHip = Cfg.Advanced(cfg, "Debug: model fit", "Quiver offset on the hip", Vector3.zero,
                "Metres in the quiver's frame.");
            OffsetLowerBack = Cfg.Advanced(cfg, "Debug: model fit", "Quiver offset on the lower back", Vector3.zero,
                "Metres in the quiver's frame.");
            EulerBack = Cfg.Advanced(cfg, "Debug: model fit", "Quiver rotation on the back", Vector3.zero,
                "Extra degrees.");
            EulerHip = Cfg.Advanced(cfg, "Debug: model fit", "Quiver rotation on the hip", Vector3.zero,
                "Extra degrees.");
            EulerLowerBack = Cfg.Advanced(cfg, "Debug: model fit", "Quiver rotation on the lower back", Vector3.zero,
                "Extra degrees.");
            // Every change bumps the look version, so a worn quiver refits.
            WearSpot.SettingChanged += Bump;
            RuneGlow.SettingChanged += Bump;
            foreach (var e in new[] { SizeBack, SizeHip, SizeLowerBack }) e.SettingChanged += Bump;
            foreach (var e in new[] { OffsetBack, OffsetHip, OffsetLowerBack,
                EulerBack, EulerHip, EulerLowerBack }) e.SettingChanged += Bump;
            // Glow: the material copies are made once and shared, so a change drops them.
            RuneGlow.SettingChanged += (_, __) => s_mats.Clear();
        }

        /// <summary>
        /// Raises LookVersion and notifies QuiverWorn; used as the handler for every fit and
        /// placement setting.
        /// </summary>
        private static void Bump(object sender, System.EventArgs e) { LookVersion++; QuiverWorn.Changed(); }

        public static void Register()
        {
            var cfg = new ItemConfig
            {
                Name = Token,
                Description = "$item_oly_runicquiver_description",
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 3,
            };
            // Cost rows are added to the config before the item is built from it.
            UpgradeCosts.AddClassicRows(cfg, Costs);

            var item = new CustomItem(Prefab, BasePrefab, cfg);
            // A null prefab means the clone failed, so nothing further is registered.
            if (item.ItemPrefab == null)
            {
                Logger.LogError("could not clone " + BasePrefab);
                return;
            }
            // Keeps Unity from unloading the recipe asset during an unused-asset sweep while
            // nothing references it.
            if (item.Recipe?.Recipe) item.Recipe.Recipe.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            if (!ItemManager.Instance.AddItem(item))
            {
                Logger.LogError("could not register " + Prefab);
                return;
            }
            // ItemPrefab is set only after AddItem succeeds, so a failed registration leaves it
            // null.
            ItemPrefab = item.ItemPrefab;
            UpgradeCosts.Apply(item, Costs);

            // The clone keeps the belt's shared data, so every belt trait that should not carry
            // over is reset here.
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_setName = "";
            shared.m_setSize = 0;
            // Four levels, matching the four level meshes built in SetupModel.
            shared.m_maxQuality = 4;
            shared.m_maxStackSize = 1;
            shared.m_weight = 1.5f;
            shared.m_useDurability = false;
            shared.m_durabilityDrain = 0f;
            shared.m_destroyBroken = false;
            shared.m_teleportable = true;

            // Zeroes armour and the movement modifier so the quiver gives no armour and changes no
            // speed.
            shared.m_armor = 0f;
            shared.m_armorPerLevel = 0f;
            shared.m_movementModifier = 0f;

            // SetIcon runs before the skill effect step, so that step receives the quiver's own
            // icon when one was loaded; otherwise it gets the belt's first icon, or null when
            // there is none.
            Safe("equip time", () => CopyEquipTime(shared));
            Safe("upgrade tooltip", () => UpgradeCosts.RegisterTooltip(Costs));
            Safe("icon", () => SetIcon(shared));
            Safe("Bows skill effect", () => QuiverBuff.Register(
                shared.m_icons != null && shared.m_icons.Length != 0 ? shared.m_icons[0] : null));
            Safe("model", () => SetupModel(item.ItemPrefab));
        }

        /// <summary>
        /// Copies the equip duration from ArmorIronChest; when that prefab or its ItemDrop is
        /// missing, the belt's own duration stays and a warning is logged.
        /// </summary>
        private static void CopyEquipTime(ItemDrop.ItemData.SharedData shared)
        {
            var belt = PrefabManager.Instance.GetPrefab(EquipTimeFrom);
            var beltDrop = belt ? belt.GetComponent<ItemDrop>() : null;
            if (beltDrop == null) { Logger.LogWarning($"Runic Quiver: {EquipTimeFrom} not found, equip time stays {shared.m_equipDuration} s"); return; }
            shared.m_equipDuration = beltDrop.m_itemData.m_shared.m_equipDuration;
            Logger.LogInfo($"Runic Quiver: equip time {shared.m_equipDuration} s (from {EquipTimeFrom})");
        }

        /// <summary>
        /// Runs one optional setup step and logs any exception instead of throwing, so Register
        /// carries on with the next step.
        /// </summary>
        private static void Safe(string what, System.Action step)
        {
            try { step(); }
            catch (System.Exception e) { Logger.LogError($"Runic Quiver: {what} not available: {e}"); }
        }

        /// <summary>
        /// Replaces the icon list only when the PNG is found and loads; otherwise the cloned icons
        /// stay unchanged.
        /// </summary>
        private static void SetIcon(ItemDrop.ItemData.SharedData shared)
        {
            var path = WeaponVisuals.FindAsset("Icons", "icon_runic_quiver.png");
            var icon = path != null ? AssetUtils.LoadSpriteFromFile(path) : null;
            if (icon) shared.m_icons = new[] { icon };          // absent: Megingjord's icon
        }

        /// <summary>
        /// Model file for a level after clamping; for example, q = 2 gives "runic_quiver_q2.obj".
        /// </summary>
        internal static string ObjFor(int q) => "runic_quiver_q" + Quality.Clamp(q) + ".obj";

        /// <summary>
        /// Swaps the belt's visuals for one child per level. The three early exits (no attach node,
        /// no template, no level 1 model) all happen before anything is destroyed, so the item
        /// keeps a complete belt look.
        /// </summary>
        private static void SetupModel(GameObject prefab)
        {
            var attach = prefab.transform.Find("attach");
            if (!attach)
            {
                Logger.LogWarning("Runic Quiver: Megingjord has no 'attach'; keeping its look");
                return;
            }
            var mr = ((Component)attach).GetComponentInChildren<MeshRenderer>(true);
            // The Talon Bow's template material is preferred, and the belt's own material is the
            // fallback.
            s_template = TalonBow.TemplateMaterial() ?? (mr ? mr.sharedMaterial : null);
            if (!s_template)
            {
                Logger.LogWarning("Runic Quiver: no template material; keeping Megingjord's look");
                return;
            }
            if (WeaponVisuals.FindAsset("Models", ObjFor(1)) == null)
            {
                Logger.LogInfo(ObjFor(1) + " not found yet: the Runic Quiver keeps Megingjord's look");
                return;
            }

            // Children are destroyed back to front so that removing one doesn't shift the indices
            // still to be visited.
            for (int i = attach.childCount - 1; i >= 0; i--)
                Object.DestroyImmediate(((Component)attach.GetChild(i)).gameObject);
            var skin = prefab.transform.Find("attach_skin");
            if (skin) Object.DestroyImmediate(((Component)skin).gameObject);

            // The LODGroup is removed along with the old meshes it belonged to.
            var lod = prefab.GetComponent<LODGroup>();
            if (lod) Object.DestroyImmediate(lod);

            Bounds? box = null;
            // Only level 1 starts enabled. A level whose model fails to load is skipped, and if
            // that level is 1, no bounds are captured and the collider is left as it was.
            for (int q = 1; q <= 4; q++)
            {
                var go = new GameObject("RQ_q" + q);
                go.transform.SetParent(attach, false);
                var m = MakeMesh(go.transform, q, false);
                if (!m) continue;
                // Only the level 1 renderer starts enabled; the wider range of levels is handed to
                // QualityLooks.Attach.
                m.enabled = (q == 1);
                QualityLooks.Attach(go.transform, LookKey, new[] { m }, null, null, null, q, q);
                if (q == 1) box = m.GetComponent<MeshFilter>().sharedMesh.bounds;
            }
            // The collider is sized from the level 1 mesh only, so all levels share one pickup
            // box.
            if (box.HasValue) FitCollider(prefab, attach, box.Value);

            // Ground props: arrows lying by it.
            if (!prefab.GetComponent<QuiverGroundArrows>()) prefab.AddComponent<QuiverGroundArrows>();

            HasModel = true;
            Logger.LogInfo("Runic Quiver: model with 4 level meshes");
        }

        // Load a level's model and skin it. Null when there is nothing to render.
        internal static MeshRenderer MakeMesh(Transform parent, int q, bool lit, string obj = null)
        {
            obj = obj ?? ObjFor(q);
            if (!WeaponVisuals.LoadModel(obj, out var mesh, out var names)) return null;
            var m = new GameObject("mesh");
            m.transform.SetParent(parent, false);
            m.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = m.AddComponent<MeshRenderer>();
            mr.sharedMaterials = Materials(obj, names, lit);
            if (lit) QuiverWake.Start(mr, names);
            return mr;
        }

        /// <summary>
        /// Loads a model with unlit materials for callers that draw it themselves. It fails, with
        /// null outputs, when the model can't load or no template exists yet.
        /// </summary>
        internal static bool LoadPlain(string obj, out Mesh mesh, out Material[] mats)
        {
            mats = null;
            if (!s_template || !WeaponVisuals.LoadModel(obj, out mesh, out var names)) { mesh = null; return false; }
            mats = Materials(obj, names, false);
            return true;
        }

        /// <summary>
        /// Builds one material per submesh name from s_template, returning the cached array when
        /// there is one. A missing RuneGlow (config not bound yet) falls back to 1.6, the setting's
        /// default.
        /// </summary>
        private static Material[] Materials(string obj, List<string> names, bool lit)
        {
            var key = obj + (lit ? "|lit" : "");
            if (s_mats.TryGetValue(key, out var m) && m != null) return m;
            var specs = new Dictionary<string, SurfaceSpec>();
            var glow = RuneGlow != null ? RuneGlow.Value : 1.6f;
            // Repeated submesh names share one spec, because a later write to the same key
            // replaces the earlier one.
            foreach (var n in names) specs[n] = Surface(n, lit, glow);
            m = WeaponVisuals.BuildMaterials(s_template, names, specs, lit ? "_lit" : "");
            s_mats[key] = m;
            return m;
        }

        /// <summary>
        /// Prefix match, so any name beginning with these parts counts as a rune.
        /// </summary>
        internal static bool IsRune(string name)
            => name.StartsWith("OLY_RQ_RuneBand") || name.StartsWith("OLY_RQ_RuneStrap");

        /// <summary>
        /// Chooses the look of one submesh. For example, "OLY_RQ_RuneBand" gets metallic 0.6 and
        /// gloss 0.4, and when lit with glow 1.6 and a "_Glow" texture present it gets white
        /// emission at 1.6; unlit, it has no emission.
        /// </summary>
        private static SurfaceSpec Surface(string name, bool lit, float glow)
        {
            // A texture is used only when one exists under the submesh's name; otherwise the spec
            // has none.
            string tex = WeaponVisuals.HasTexture(name) ? name : null;
            // Gold returns early with its own preset, so none of the rules below apply to it.
            if (name == "OLY_RQ_Gold") return SurfaceSpec.SunGold(tex);
            var s = new SurfaceSpec { Texture = tex, Glossiness = 0.15f };
            if (name == "OLY_RQ_BlackMetal" || name == "OLY_RQ_AshIron" || name == "OLY_RQ_AshSpike")
            { s.Metallic = 0.7f; s.Glossiness = 0.4f; }
            else if (name == "OLY_RQ_RuneBand")
            { s.Metallic = 0.6f; s.Glossiness = 0.4f; }
            else if (name == "OLY_RQ_Gem")
            { s.Metallic = 0.1f; s.Glossiness = 0.85f; }
            else if (name == "OLY_RQ_Ice" || name == "OLY_RQ_IceDeep")
            { s.Metallic = 0.1f; s.Glossiness = 0.5f; s.Tint = new Color(0.62f, 0.64f, 0.68f); }
            // The ash parts glow whenever their glow texture exists, whether the renderer is lit
            // or not.
            if ((name == "OLY_RQ_Ash" || name == "OLY_RQ_AshIron" || name == "OLY_RQ_AshSpike")
                && WeaponVisuals.HasTexture(name + "_Glow"))
            { s.EmissionTexture = name + "_Glow"; s.Emission = Color.white * LavaGlow; }
            // Rune glow applies only on lit renderers and only when glow is above 0; a glow of 0
            // turns it off.
            if (lit && glow > 0f && IsRune(name) && WeaponVisuals.HasTexture(name + "_Glow"))
            { s.EmissionTexture = name + "_Glow"; s.Emission = Color.white * glow; }
            return s;
        }

        /// <summary>
        /// Fits the pickup collider to the mesh bounds. It reuses the first BoxCollider anywhere in
        /// the prefab, inactive ones included, and adds one to attach only when there is none.
        /// </summary>
        private static void FitCollider(GameObject prefab, Transform attach, Bounds b)
        {
            var bc = prefab.GetComponentInChildren<BoxCollider>(true);
            if (!bc) bc = ((Component)attach).gameObject.AddComponent<BoxCollider>();
            // Maps points from attach space into the collider's own space, so the box lines up
            // even when the two transforms differ.
            var fix = ((Component)bc).transform.worldToLocalMatrix * attach.localToWorldMatrix;
            bc.center = fix.MultiplyPoint3x4(b.center);
            var s = fix.MultiplyVector(b.size);
            // Absolute values undo sign flips from rotation, and each side is kept at least 0.05
            // m, so a bounds size of (0.2, 0.6, 0.02) becomes (0.2, 0.6, 0.05).
            bc.size = new Vector3(Mathf.Max(0.05f, Mathf.Abs(s.x)), Mathf.Max(0.05f, Mathf.Abs(s.y)), Mathf.Max(0.05f, Mathf.Abs(s.z)));
            ((Collider)bc).enabled = true;
            ((Collider)bc).isTrigger = false;
        }

        /// <summary>
        /// Checks only the shared name; unlike IsOurs, it doesn't look at the drop prefab.
        /// </summary>
        public static bool IsOursFast(ItemDrop.ItemData item) =>
            item?.m_shared != null && item.m_shared.m_name == Token;

        /// <summary>
        /// Returns the clamped quality of the worn quiver, or 0 when there is no player or no
        /// quiver worn.
        /// </summary>
        public static int WornLevel(Player p)
        {
            var w = p ? QuiverEquip.Worn(p) : null;
            return w == null ? 0 : Quality.Clamp(w.m_quality);
        }

        /// <summary>
        /// Matches on either the drop prefab name or the shared name, so an item whose drop prefab
        /// isn't set is still recognised.
        /// </summary>
        public static bool IsOurs(ItemDrop.ItemData item) =>
            item?.m_shared != null && ((item.m_dropPrefab != null && item.m_dropPrefab.name == Prefab)
                                    || item.m_shared.m_name == Token);
    }
}
