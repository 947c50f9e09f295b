using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

using OlympianArsenal.Runtime;

namespace OlympianArsenal.Weapons
{
    /// <summary>
    /// The Nemean Cestus: a pair of lionskin-leather gauntlets with the lion's heads that
    /// leap out of the sleeves on their chains - punch at 2 m, charge them overarm and the
    /// lions shoot forward taking the chains with them. A component-assembled weapon:
    /// Flesh Rippers' handling with its own blunt damage, the model drawn instead.
    /// </summary>
    internal static class NemeanCestus
    {
        public const string Prefab = "OLY_NemeanCestus";
        public const string Token = "$item_oly_nemeancestus";
        private const string BasePrefab = "FistFenrirClaw";
        private const string LookKey = "nemean";
        private const string PowerSE = "SE_OLY_NemeanPower";

        public const string Section = "Nemean Cestus";

        // the lion heads and their sleeves, one per item level (L1-L4)
        internal static readonly Mesh[] Heads = new Mesh[4];
        internal static readonly Mesh[] Sleeves = new Mesh[4];
        internal static Mesh Link;
        // Per-link-mesh materials, built once with the other Nemean meshes and reused by
        // every Link.
        internal static Material[] LinkMats;

        internal static ConfigEntry<float> JabReach;
        internal static ConfigEntry<float> JabStagger;
        internal static ConfigEntry<float> GuardBreakStagger;
        internal static Unlock GuardBreaker, LionsMight;
        internal static ConfigEntry<bool> Chains, Fists, HolsterDrop;
        internal static ConfigEntry<float> LinkScale;
        internal static ConfigEntry<Vector3> OffsetR, OffsetL, EulerR, EulerL, HeadOffset, HeadTilt;
        private static readonly Vector3 FitOffset = new Vector3(-0.010f, 0.100f, -0.020f);
        internal static ConfigEntry<float> ModelScale;

        // blunt damage and its growth per item level: 70 / 82 / 94 / 106
        private static ConfigEntry<float> _blunt, _bluntPerLevel;

        public static void BindConfig(ConfigFile cfg)
        {
            _blunt = Cfg.Baked(cfg, Section, "Blunt damage", 70f,
                "Base blunt damage (Flesh Rippers: 60 slash; Mjolnir: 70 blunt + 20 lightning).",
                new AcceptableValueRange<float>(0f, 1000f));
            _bluntPerLevel = Cfg.Baked(cfg, Section, "Blunt per upgrade", 12f,
                "Extra blunt damage per item level (70 / 82 / 94 / 106).",
                new AcceptableValueRange<float>(0f, 100f));
            Cfg.Migrate(_bluntPerLevel, 6f, 12f, "2.2.1");
            // the jab: the combo's last punch shoots the lion fist out on its chain - a
            // long-range thrust that lights the enemy up hard (the combo finisher's double
            // damage rides on top)
            JabReach = Cfg.Synced(cfg, Section, "Chain jab reach", 2.5f,
                "How far (m) the combo's last punch reaches: the lion fist shoots out on its chain (the other punches: 2 m).",
                new AcceptableValueRange<float>(2f, 10f), false);
            JabStagger = Cfg.Synced(cfg, Section, "Chain jab stagger", 2f,
                "Stagger multiplier of the chain jab (on top of the combo finisher's double damage).",
                new AcceptableValueRange<float>(0f, 10f), false);
            GuardBreaker = Unlock.Bind(cfg, Section, "Guard breaker", 4,
                "Your punches can't be blocked by an enemy that is blocking (players in PvP, creatures with shields), " +
                "and they stagger it harder (\"Guard breaker stagger\").");
            GuardBreakStagger = Cfg.Synced(cfg, Section, "Guard breaker stagger", 2f,
                "Stagger multiplier on a guard-broken hit.", new AcceptableValueRange<float>(1f, 10f), false);
            LionsMight = Unlock.Bind(cfg, Section, "Lions might", 3,
                "Monsters that resist blunt, slash or pierce (Seekers, Lox, Trolls, Morgen ...) take your hits as if they didn't: " +
                "they take what any other monster would, stagger included. Weaknesses still count; immunities, players and buildings are left alone.");

            Chains = Cfg.Local(cfg, Section, "Show chains", true,
                "Draw the chains while a lion fist is out.");
            Fists = Cfg.Local(cfg, Section, "Clenched fists", true,
                "With the Cestus in the hands, the fingers stay curled into a fist (they poked out of the gauntlets in the open-handed idle and walk).");
            HolsterDrop = Cfg.Local(cfg, Section, "Put-away drop", true,
                "Putting the Cestus away drops the lion heads to the ground (they sink into dust); drawing it, they leap back into the fists if they still lie near, else they regrow on the fists from sand.");
            LinkScale = Cfg.Local(cfg, Section, "Chain link size", 1.4f,
                "Size of the chain links (1 = the model's 4 cm links).", new AcceptableValueRange<float>(0.5f, 3f));
            OffsetR = Cfg.Advanced(cfg, Section + " - Debug: model fit", "Right offset", FitOffset,
                "Right gauntlet position from the wrist, in metres: x = towards the back of the hand, y = along the forearm to the fist, " +
                "z = to the thumb side (oly_tune nemeanR). Changes live.");
            EulerR = Cfg.Advanced(cfg, Section + " - Debug: model fit", "Right rotation", Vector3.zero,
                "Right gauntlet extra turn (degrees, same axes). Changes live.");
            OffsetL = Cfg.Advanced(cfg, Section + " - Debug: model fit", "Left offset", FitOffset,
                "Left gauntlet position from the wrist (as the right one).");
            EulerL = Cfg.Advanced(cfg, Section + " - Debug: model fit", "Left rotation", Vector3.zero,
                "Left gauntlet extra turn (degrees).");
            ModelScale = Cfg.Advanced(cfg, Section + " - Debug: model fit", "Scale", 1.25f,
                "Gauntlet scale.", new AcceptableValueRange<float>(0.5f, 2f));
            HeadOffset = Cfg.Advanced(cfg, Section + " - Debug: model fit", "Head offset", Vector3.zero,
                "Both lion heads' extra position from their sleeve, in metres on the same axes (x = towards the back of the hand: negative = under the fist; y = forward). Changes live (oly_tune nemeanhead).");
            HeadTilt = Cfg.Advanced(cfg, Section + " - Debug: model fit", "Head tilt", Vector3.zero,
                "Both lion heads' extra turn round their back (the hinge on the sleeve's ring), degrees on the same axes: z positive = the snout swings down under the fist. Changes live (oly_tune nemeanhead rot).");
        }

        private static Dictionary<string, SurfaceSpec> SurfacesFor(int level)
        {
            int lvl = Quality.Clamp(level);
            // the worn texture exists at every level, falling back to the Q1 one
            var tex = WeaponVisuals.TextureOr($"OLY_Nemean_Q{lvl}", "OLY_Nemean_Q1");
            // from Q3 on a glow map lights the veins
            var glow = lvl >= 3 ? WeaponVisuals.TextureOr($"OLY_Nemean_Q{lvl}_Glow", null) : null;
            var level1 = lvl >= 4 ? 2.2f : 1.2f;
            return new Dictionary<string, SurfaceSpec>
            {
                [Prefab] = new SurfaceSpec
                {
                    Texture = tex, MetalMap = "OLY_Nemean_Metal", Metallic = 1f, Glossiness = 0.3f, MetalGloss = lvl >= 4 ? 0.45f : 0.5f,
                    // the Q4 look is kept dark
                    Tint = lvl >= 4 ? new Color(0.55f, 0.55f, 0.55f, 1f) : Color.white,
                    EmissionTexture = glow,
                    Emission = glow != null ? new Color(level1, level1, level1) : Color.black,
                },
            };
        }

        public static void Register()
        {

            ItemConfig config = new ItemConfig
            {
                Name = Token,
                Description = "$item_oly_nemeancestus_description",
                CraftingStation = CraftingStations.Forge, MinStationLevel = 3,
            };

            UpgradeCosts.AddClassicRows(config, Costs);
            CustomItem customItem = new CustomItem(Prefab, BasePrefab, config);
            if (customItem.ItemPrefab == null) { Logger.LogError("could not clone FistFenrirClaw"); return; }
            // keep the recipe from being unloaded with unused assets
            if (customItem.Recipe?.Recipe) customItem.Recipe.Recipe.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            if (!ItemManager.Instance.AddItem(customItem)) { Logger.LogError("could not register OLY_NemeanCestus"); return; }
            UpgradeCosts.Apply(customItem, Costs);

            var shared = customItem.ItemDrop.m_itemData.m_shared;
            shared.m_damages = new HitData.DamageTypes { m_blunt = _blunt.Value };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = _bluntPerLevel.Value };   // 3 levels: 70/82/94/106
            shared.m_maxQuality = 4;
            shared.m_weight = 2f;
            shared.m_attachOverride = ItemDrop.ItemData.ItemType.Torch;
            if (shared.m_secondaryAttack != null)
            {
                shared.m_secondaryAttack = Effects.CloneAttack(shared.m_secondaryAttack);
                shared.m_secondaryAttack.m_attackAnimation = "";
            }

            BuildVisuals(customItem.ItemPrefab);

            string iconPath = WeaponVisuals.FindAsset("Icons", "icon_nemean_cestus_Q1.png");
            Sprite icon = iconPath != null ? AssetUtils.LoadSpriteFromFile(iconPath) : null;
            if (icon) shared.m_icons = new[] { icon };

            SE_OLY_Power power = UnlockTooltips.CreateInfoSE<SE_OLY_Power>(PowerSE, 22, "$se_oly_nemeanpower");
            shared.m_equipStatusEffect = power;
            SE_OLY_Power.RegisterHitHook(22, IsOurs, OnHit);
            UnlockTooltips.Register(22, TooltipLines);
            UpgradeCosts.RegisterTooltip(Costs);
        }

        private static void TooltipLines(TipLines t)
        {
            t.Unlock(GuardBreaker, TipLines.T("$oly_nemean_now_guardbreak"), "$oly_nemean_later_guardbreak");
            t.Unlock(LionsMight, TipLines.T("$oly_nemean_now_might"), "$oly_nemean_later_might");
        }

        /// <summary>
        /// Guard breaker: the lions bite through any guard. Lion's might: the Cestus strikes
        /// with the lion's strength, so monsters can't clad their tough hides in resistance.
        /// </summary>
        private static void OnHit(SE_OLY_Power se, Player p, ItemDrop.ItemData weapon, Character target, ref HitData hit)
        {
            if (hit == null || !target) return;

            // might first: it undoes the hide's cut once, blocked or not; the bite then skips blocks
            if (LionsMight.At(weapon)) Might(target, hit);

            if (!GuardBreaker.At(weapon)) return;
            hit.m_blockable = false;
            if (target.IsBlocking()) hit.m_staggerMultiplier *= Mathf.Max(1f, GuardBreakStagger.Value);
        }

        // Undo the target's physical resistances on the hit: resistant x2, very resistant x4,
        // slightly resistant x4/3; weaknesses and immunities stay as they are
        private static void Might(Character target, HitData hit)
        {
            // players are exempt; a hit on a weakspot reads that weakspot's modifiers
            if (target.IsPlayer()) return;
            WeakSpot ws = null;
            if (hit.m_hitCollider && target.m_weakSpots != null)
                foreach (WeakSpot w in target.m_weakSpots)
                    if (w && w.m_collider == hit.m_hitCollider) { ws = w; break; }
            HitData.DamageModifiers m = target.GetDamageModifiers(ws);
            float before = hit.m_damage.GetTotalPhysicalDamage();
            hit.m_damage.m_blunt  *= Undo(m.m_blunt);
            hit.m_damage.m_slash  *= Undo(m.m_slash);
            hit.m_damage.m_pierce *= Undo(m.m_pierce);   // the gauntlet's three physical types
            // trace: the physical total before and after the undo
            if (Plugin.TraceAttacks?.Value == true)
                Jotunn.Logger.LogInfo($"Lion's might: {target.name} blunt {m.m_blunt}: physical {before:0.#} -> " +
                                      $"{hit.m_damage.GetTotalPhysicalDamage():0.#} sent");
        }

        private static float Undo(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.Resistant:         return 2f;
                case HitData.DamageModifier.VeryResistant:     return 4f;
                case HitData.DamageModifier.SlightlyResistant: return 4f / 3f;
                default:                                        return 1f;
            }
        }

        private static void BuildVisuals(GameObject prefab)
        {
            Material template = FindTemplate(prefab);
            if (!template) { Logger.LogError("Flesh Rippers material not found; the Nemean Cestus keeps the claws"); return; }

            List<string> skinMats = null;
            for (int i = 1; i <= 4; i++)
            {
                if (!WeaponVisuals.LoadModel($"nemean_head_L{i}.obj", out Mesh head, out List<string> hmats)) return;
                if (!WeaponVisuals.LoadModel($"nemean_sleeve_L{i}.obj", out Mesh sleeve, out _)) return;
                Heads[i - 1] = TwoSided(head); Sleeves[i - 1] = TwoSided(sleeve);
                skinMats ??= hmats;                   // the material names of the first head
            }
            if (WeaponVisuals.LoadModel("nemean_chain_link.obj", out Link, out List<string> linkNames))
                LinkMats = WeaponVisuals.BuildMaterials(template, linkNames, new Dictionary<string, SurfaceSpec>
                {
                    ["OLY_NemeanIron"] = new SurfaceSpec { Texture = "OLY_Nemean_Iron", Metallic = 0.75f, Glossiness = 0.4f, MetalColor = new Color(0.8f, 0.8f, 0.8f) },
                });

            // a back-culling copy of the template: the meshes are made two-sided themselves
            Material renderable = new Material(template) { name = template.name + "_oly_cullback" };
            if (renderable.HasProperty("_Cull")) renderable.SetFloat("_Cull", 2f);
            if (renderable.HasProperty("_TwoSidedNormals")) renderable.SetFloat("_TwoSidedNormals", 0f);
            var q1 = QualityLooks.Build(LookKey, renderable, skinMats, SurfacesFor)[0];

            // equipped in hand: the rig under attach_skin (NemeanRig does the sockets and the chains)
            Transform hands = prefab.transform.Find("attach_skin");
            if (hands) BuildRig(hands, q1, sheathed: false);
            else Logger.LogWarning("Flesh Rippers has no attach_skin; the Nemean Cestus shows no gauntlets in the hands");

            // dropped on the ground: the claws are hidden and a static head and sleeve shown
            Transform attach = prefab.transform.Find("attach");
            if (attach)
            {
                foreach (Renderer r in attach.GetComponentsInChildren<Renderer>(true)) r.enabled = false;   // the claws
                foreach (Collider c in attach.GetComponentsInChildren<Collider>(true)) c.enabled = false;   // the claws' box

                // the static set: one head and one sleeve under their own root
                GameObject plate = new GameObject("OLY_nemean_static") { layer = attach.gameObject.layer };
                plate.transform.SetParent(attach, false);
                plate.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);   // the rig's own in-hand pose
                var staticRenderers = new List<Renderer>();
                GameObject mane = Piece(plate.transform, "head", Heads[0], q1, staticRenderers);
                Piece(plate.transform, "sleeve", Sleeves[0], q1, staticRenderers);
                // a box collider on the head as the dropped item's hit target
                BoxCollider plateHit = mane.AddComponent<BoxCollider>();
                plateHit.center = Heads[0].bounds.center + new Vector3(0f, -0.1f, 0f);
                plateHit.size = new Vector3(0.25f, 0.45f, 0.2f);
                plate.AddComponent<NemeanStatic>();
                // the static set wears the quality look too
                QualityLooks.Attach(attach, LookKey, staticRenderers.ToArray());

                // the authored attach_back is replaced by an inactive sheathed twin of the rig
                Transform back = prefab.transform.Find("attach_back");
                if (back) Object.DestroyImmediate(back.gameObject);
                GameObject backAttach = new GameObject("attach_back") { layer = attach.gameObject.layer };
                backAttach.SetActive(false);
                backAttach.transform.SetParent(prefab.transform, false);
                backAttach.transform.SetAsFirstSibling();
                BuildRig(backAttach.transform, q1, sheathed: true);
            }

        }

        // memoised: every source mesh is made two-sided once
        private static readonly Dictionary<Mesh, Mesh> s_twoSided = new Dictionary<Mesh, Mesh>();
        private static Mesh TwoSided(Mesh mesh)
        {
            if (!s_twoSided.TryGetValue(mesh, out Mesh m) || !m) s_twoSided[mesh] = m = ObjLoader.TwoSided(mesh);
            return m;
        }

        private static Material FindTemplate(GameObject prefab)
        {
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                if (r && r.sharedMaterial && r.sharedMaterial.shader && r.sharedMaterial.shader.name.Contains("Creature")) return r.sharedMaterial;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                if (r && r.sharedMaterial) return r.sharedMaterial;
            return null;
        }

        // Two sides, R and L, each a hand socket with a sleeve and a head socket with the
        // lion model, both under the root. sheathed marks the put-away twin.
        private static void BuildRig(Transform root, Material[] mats, bool sheathed)
        {
            for (int i = root.childCount - 1; i >= 0; i--)
                Object.DestroyImmediate(root.GetChild(i).gameObject);
            Animator anim = root.GetComponent<Animator>();
            if (anim) Object.DestroyImmediate(anim);

            var renderers = new List<Renderer>();     // one held set's renderers - the QualityLooks toggle at draw time
            foreach (string side in new[] { "R", "L" })
            {
                Transform sock = new GameObject("hand_" + side) { layer = 12 }.transform;   // 12 = item
                sock.SetParent(root, false);
                Piece(sock, "sleeve", Sleeves[0], mats, renderers);

                Transform mane = new GameObject("head_" + side) { layer = 12 }.transform;
                mane.SetParent(root, false);
                Piece(mane, "model", Heads[0], mats, renderers);
            }

            if (!sheathed)
            {
                // Flesh Rippers-style parking placeholder
                var placeholder = new GameObject("equiped");
                placeholder.transform.SetParent(root, false);
                placeholder.SetActive(false);
            }

            root.gameObject.AddComponent<NemeanRig>().m_sheathed = sheathed;

            QualityLooks.Attach(root, LookKey, renderers.ToArray());
        }

        private static GameObject Piece(Transform parent, string name, Mesh mesh, Material[] mats, List<Renderer> rs)
        {
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = mats;
            rs.Add(r);
            return go;
        }

        public static bool IsOurs(ItemDrop.ItemData item) =>
            item?.m_shared != null && ((item.m_dropPrefab && item.m_dropPrefab.name == Prefab) || item.m_shared.m_name == Token);

        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            {"item_oly_nemeancestus",             Section},
            {"item_oly_nemeancestus_description", "Lion-headed gauntlets hammered from the hide of the Nemean lion. The lions leap out on their chains to strike from afar. Upgrading them lets the lion grow."},
            {"se_oly_nemeanpower",                "Powers of the Nemean lion"},
            {"oly_nemean_now_guardbreak",         "Guard breaker: blocks can't stop your punches"},
            {"oly_nemean_later_guardbreak",       "guard breaker"},
            {"oly_nemean_now_might",              "Lion's might: hard hides and shells can't soften your blows"},
            {"oly_nemean_later_might",            "lion's might"},
        };

        // upgrades: mountains / plains / mistlands
        internal static readonly UpgradeCosts.Path Costs = new UpgradeCosts.Path
        {
            Prefab = Prefab, Weapon = Section, WeaponId = 22,
            Classic = new[] {
                new UpgradeCosts.Row("Silver", 20, 8), new UpgradeCosts.Row("WolfClaw", 4, 2),
                new UpgradeCosts.Row("Chain", 2, 0), new UpgradeCosts.Row("WolfPelt", 3, 0) },
            Craft  = "Silver:20, WolfClaw:4, Chain:2, WolfPelt:3",
            Level2 = "Silver:8, WolfClaw:4, Obsidian:4, WolfPelt:2",
            Level3 = "BlackMetal:15, WolfClaw:6, LoxPelt:4, Chain:2",
            Level4 = "Eitr:10, BlackMetal:15, Carapace:8, ScaleHide:4, WolfClaw:8",
            Where2 = "$oly_where_mountains", Where3 = "$oly_where_plains", Where4 = "$oly_where_mistlands",
        };
    }
}
