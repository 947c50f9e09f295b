// The host's stand-in world: the game's managers, the base-game prefabs that the mod names, and
// the local player, as the game's own start would make them.
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Anim = ItemDrop.ItemData.AnimationState;
using Kind = ItemDrop.ItemData.ItemType;
using Skill = Skills.SkillType;

namespace OlympianArsenal.Example
{
    /// <summary>
    /// Keeps everything it makes in static fields, so Build has to run before SpawnPlayer:
    /// SpawnPlayer clones the player prefab that Build stores. A second Build clears the name table
    /// and the asset list and makes fresh managers, prefabs and player prefab, but keeps the body
    /// mesh made the first time.
    /// </summary>
    public static class World
    {
        // Parts are written "path=kinds; path=kinds": each path is made under the object (a path of "."
        // is the object itself) and its last part gets a component per kind letter: m mesh, k skinned
        // mesh, p particles, l light, s sound, x area damage, f force field, d demister, t weapon trail
        // (with base and tip), c camera shake, w cloth (on a skinned mesh).

        // name, type, skill, animation set, attack and secondary ("animation/type/trigger effects"),
        // damage (armor for armor, block power for shields), parts.
        private static readonly (string name, Kind type, Skill skill, Anim anim, string attack, string secondary, float power, string parts)[] Items =
        {
            ("THSwordKrom", Kind.TwoHandedWeapon, Skill.Swords, Anim.Greatsword, "greatsword/Horizontal", "greatsword_secondary/Horizontal", 150, "attach/Krom=m; attach/equiped/trail=t"),
            ("KnifeSkollAndHati", Kind.TwoHandedWeapon, Skill.Knives, Anim.Knives, "dual_knives/Horizontal", "dual_knives_secondary/Horizontal", 50, "attach/skoll=m; attach/hati=m; attach_skin/hati=m"),
            ("AxeIron", Kind.OneHandedWeapon, Skill.Axes, Anim.OneHanded, "swing_axe/Horizontal", "axe_secondary/Horizontal", 50, "attach/axe=m; attach/equiped/trail=t"),
            ("AxeBlackMetal", Kind.OneHandedWeapon, Skill.Axes, Anim.OneHanded, "swing_axe/Horizontal", "axe_secondary/Horizontal", 75, "attach/axe=m"),
            ("MaceNeedle", Kind.OneHandedWeapon, Skill.Clubs, Anim.OneHanded, "swing_mace/Horizontal", "mace_secondary/Horizontal", 85, "attach/default=m; attach/Point light=l; attach/UpgraderGlow=p"),
            ("MaceSilver", Kind.OneHandedWeapon, Skill.Clubs, Anim.OneHanded, "swing_mace/Horizontal", "mace_secondary/Horizontal", 75, "attach/mace=m; attach/effects=p; attach/UpgraderGlow/Particle System Force Field=f"),
            ("SwordDyrnwyn", Kind.OneHandedWeapon, Skill.Swords, Anim.OneHanded, "swing_longsword/Horizontal", "sword_secondary/Horizontal", 110, "attach/sword=m; attach/Burny vfx=p; attach/Point Light=l"),
            ("SwordIronFire", Kind.OneHandedWeapon, Skill.Swords, Anim.OneHanded, "swing_longsword/Horizontal", "sword_secondary/Horizontal", 55, "attach/sword=m; attach/equiped/trail=t"),
            ("SledgeIron", Kind.TwoHandedWeapon, Skill.Clubs, Anim.TwoHandedClub, "swing_sledge/Area/vfx_sledge_iron_hit,sfx_sledge_iron_hit", "", 60, "attach/sledge=m"),
            ("AtgeirIron", Kind.TwoHandedWeapon, Skill.Polearms, Anim.Atgeir, "atgeir_attack/Horizontal", "atgeir_secondary/Area", 55, "attach/atgeir=m; attach/equiped/trail=t"),
            ("PickaxeIron", Kind.TwoHandedWeapon, Skill.Pickaxes, Anim.TwoHandedClub, "swing_pickaxe/Vertical", "", 30, "attach/pickaxe=m"),
            ("SpearFlint", Kind.OneHandedWeapon, Skill.Spears, Anim.OneHanded, "spear_poke/Horizontal", "spear_throw/Projectile", 30, "attach/spear=m"),
            ("SpearWolfFang", Kind.OneHandedWeapon, Skill.Spears, Anim.OneHanded, "spear_poke/Horizontal", "spear_throw/Projectile", 65, "attach/spear=m"),
            ("FistFenrirClaw", Kind.TwoHandedWeapon, Skill.Unarmed, Anim.Unarmed, "unarmed_attack1/Horizontal", "unarmed_kick/Horizontal", 60, "attach/claws=m; attach_skin/claws=k"),
            ("Bow", Kind.Bow, Skill.Bows, Anim.Bow, "bow_fire/Projectile", "", 22, "attach/bow=m"),
            ("Torch", Kind.Torch, Skill.Clubs, Anim.Torch, "swing_torch/Horizontal", "", 4, "attach/torch=m; attach/equiped/FireWarmth=pl"),
            ("ShieldBronzeBuckler", Kind.Shield, Skill.Blocking, Anim.Shield, "", "", 28, "attach/shield=m"),
            ("ShieldIronBuckler", Kind.Shield, Skill.Blocking, Anim.Shield, "", "", 40, "attach/shield=m"),
            ("ArmorWolfChest", Kind.Chest, Skill.None, Anim.OneHanded, "", "", 20, "attach_skin/chest=k; log=m"),
            ("ArmorWolfLegs", Kind.Legs, Skill.None, Anim.OneHanded, "", "", 20, "attach_skin/legs=k; log=m"),
            ("ArmorIronChest", Kind.Chest, Skill.None, Anim.OneHanded, "", "", 20, "attach_skin/chest=k; log=m"),
            ("ArmorLeatherChest", Kind.Chest, Skill.None, Anim.OneHanded, "", "", 2, "attach_skin/chest=k; log=m"),
            ("ArmorLeatherLegs", Kind.Legs, Skill.None, Anim.OneHanded, "", "", 2, "attach_skin/legs=k; log=m"),
            ("HelmetDrake", Kind.Helmet, Skill.None, Anim.OneHanded, "", "", 20, "attach/helmet=m"),
            ("CapeWolf", Kind.Shoulder, Skill.None, Anim.OneHanded, "", "", 1, "attach_skin/cape=kw; log=m"),
            ("CapeAsh", Kind.Shoulder, Skill.None, Anim.OneHanded, "", "", 1, "attach_skin/cape=kw; log=m"),
            ("BeltStrength", Kind.Utility, Skill.None, Anim.OneHanded, "", "", 0, "attach/belt=m"),
            ("Demister", Kind.Utility, Skill.None, Anim.OneHanded, "", "", 0, "attach/wisp=m"),
            ("Wishbone", Kind.Utility, Skill.None, Anim.OneHanded, "", "", 0, "attach/wishbone=m"),
            ("ArrowWood", Kind.Ammo, Skill.Bows, Anim.OneHanded, "", "", 22, "attach/arrow=m"),
            ("ArrowFlint", Kind.Ammo, Skill.Bows, Anim.OneHanded, "", "", 27, "attach/arrow=m"),
            ("CookedMeat", Kind.Consumable, Skill.None, Anim.OneHanded, "", "", 30, "model=m"),
        };

        // Crafting materials the mod's recipes and upgrade costs name.
        private static readonly string[] Materials =
        {
            "AskHide", "BlackMarble", "BlackMetal", "Bronze", "Carapace", "CelestialFeather", "Chain", "Coins",
            "Copper", "DeerHide", "DragonTear", "DvergerArbalest", "Eitr", "ElderBark", "FaderDrop", "Feathers",
            "FineWood", "FlametalNew", "Flint", "FoundationTimberPole1m", "FreezeGland", "FrostCore", "GemstoneBlue",
            "GreydwarfEye", "Guck", "HardAntler", "Iron", "IronNails", "JuteRed", "LeatherScraps", "Leatherstraps",
            "LinenThread", "LoxPelt", "Mandible", "MooseHide", "MooseSinew", "MorgenSinew", "Needle", "Obsidian",
            "QueenDrop", "Resin", "RoundLog", "Sap", "ScaleHide", "Silver", "SurtlingCore", "Thunderstone",
            "TrollHide", "TrophyEikthyr", "TrophyGoblinBrute", "TrophySeekerVendor", "TrophyTheElder", "WolfClaw",
            "WolfPelt", "Wood", "YggdrasilWood",
        };

        // Effects the mod clones, plays or asks for by name. Without parts, an sfx_ one is a sound and any
        // other a burst of particles with a light.
        private static readonly string[] Fx =
        {
            "fx_BonfireFlames_Low", "fx_chainlightning_spread: Lightning=p; Lightning/smoke=p; Light=l", "fx_dynamite_explosion",
            "fx_eikthyr_stomp", "fx_fenring_icenova: ring=p; sfx_1=s; sfx_2=s; Point light=l; .=c",
            "fx_fireskeleton_nova: ring=p; ground_poof=p; Point light=l", "fx_frozenking_chain_ground_impact_1",
            "fx_goblinbrute_groundslam", "fx_himminafl_aoe: .=p; arcs=p; Point light=l", "fx_himminafl_hit: sparks=p; poff_ring=p; Point light=l",
            "fx_iceshard_hit", "fx_Lightning: Sparcs=p; Point light (1)=l; sfx=s", "fx_lightningweapon_hit: .=p; sparks=p; Point light=l",
            "vfx_bjorn_groundslam", "vfx_bow_fire", "vfx_frostarrow_hit", "vfx_HealthUpgrade", "vfx_icecube_destroyed", "vfx_ImpDeath",
            "vfx_Place_digg", "vfx_seekerbrute_groundslam: Hit1=p; Hit1/pebbles=p; Hit2=p; .=c", "vfx_smelter_addore",
            "vfx_sledge_iron_hit: vfx_troll_rock_destroyed=p; waves=p; Point light=l", "vfx_troll_log_hitground", "vfx_WishbonePing",
            "sfx_battleaxe_swing_wosh", "sfx_bear_idle", "sfx_bombdynamite_explosion", "sfx_bones_pick", "sfx_bow_draw", "sfx_club_hit",
            "sfx_drop", "sfx_fenring_alerted", "sfx_fist_metal_blocked", "sfx_frozenking_attackmelee_single_chainback",
            "sfx_frozenking_chainflurry_chain", "sfx_frozenking_chainflurry_fly", "sfx_frozenking_chainflurry_start",
            "sfx_frozenking_charge_chainback", "sfx_frozenking_charge_doublehookup", "sfx_frozenking_frozenspark_whip",
            "sfx_frozenking_frozentwirl_tornado", "sfx_frozenking_frozentwirl_wind", "sfx_frozenking_idle_chained",
            "sfx_frozenking_intro_chainpressure", "sfx_frozenking_punchaoe_chain_end", "sfx_frozenking_punchaoe_chain_start",
            "sfx_frozenking_spikerain_chain", "sfx_goblinbrute_taunt", "sfx_grapplinghook_fire", "sfx_grapplinghook_hit",
            "sfx_grapplinghook_pull", "sfx_grapplinghook_reload", "sfx_ice_destroyed", "sfx_icestaff_start",
            "sfx_imp_fireball_explode: .=sc", "sfx_metal_blocked", "sfx_pickable_pick", "sfx_sledge_iron_hit", "sfx_sledge_swing",
            "sfx_spear_throw", "sfx_staff_lightning_fire", "sfx_StaffLightning_charge", "sfx_StaffLightning_fire",
            "sfx_staffthunderblood_thunder", "sfx_weapons_blood_enable", "sfx_weapons_lightning_enable",
            "sfx_weapons_lightning_impact", "sfx_weapons_nature_enable", "sfx_wolf_alerted", "sfx_WishbonePing_far",
            "sfx_WishbonePing_med", "sfx_WishbonePing_near",
        };

        // The seconds some effects wait before they show (what the mod takes off when it starts them at once).
        private static readonly Dictionary<string, float> Waits = new Dictionary<string, float>
        {
            { "fx_fenring_icenova", 1.2f }, { "vfx_seekerbrute_groundslam", 1.3f },
            { "fx_fireskeleton_nova", 1.5f }, { "sfx_frozenking_chainflurry_fly", 1.5f },
        };

        // Prefabs of other kinds: name, parts; BuildOthers adds what they are beyond their parts.
        private static readonly (string name, string parts)[] Others =
        {
            ("ChainLightning", ".=xpl"),
            ("lightningAOE", ".=c; AOE_ROD=x; AOE_AREA=x; glow=l; poff_ring=p; shockwave=p; shockwave_plane=p; Lighting=pl; Lighting_rod=p"),
            ("bow_projectile", "visual=m; trail=p"), ("SpearFlint_projectile", "visual=m"), ("SpearWolfFang_projectile", "visual=m"),
            ("digg_v3", ""), ("demister_ball", "effects/Particle System Force Field=fd; effects/Point light=l"),
            ("piece_workbench", "model=m"), ("forge", "model=m"), ("blackforge", "model=m"), ("ArmorStand", "model=m; pose/Visual"),
        };

        // The weather's status effects the player gets in the cold and in the rain, with their seconds
        // (0: while the weather lasts; Wet dries off after its time out of the rain).
        private static readonly (string name, float ttl)[] EnvEffects = { ("Cold", 0f), ("Freezing", 0f), ("Wet", 120f) };

        // Plain assets the mod looks up by name: the trail and wire materials.
        private static readonly string[] AssetMaterials = { "red_trail", "club_trail", "GrapplingHookWire" };

        // The player's skeleton (53 bones, as the mod expects) with the attach points the game and the mod
        // look for by name.
        private const string Spine = "Visual/Armature/Hips/Spine/Spine1/Spine2";

        /// <summary>
        /// Each yielded string is a path that Parts builds under the player. Child reuses a joint
        /// that already exists, so paths sharing a prefix such as Spine share those joints, and
        /// only their ends add new branches.
        /// </summary>
        private static IEnumerable<string> Skeleton()
        {
            // The jaw and the helmet attach point both hang off the head.
            yield return Spine + "/Neck/Head/Jaw";
            yield return Spine + "/Neck/Head/Helmet_attach";
            // Six back attach points, each named "<Back...>_attach" directly under Spine2. Joints
            // below matches several of them to VisEquipment fields by these names.
            foreach (string back in new[] { "BackShield", "BackTwohanded", "BackOneHanded", "BackBow", "BackTool", "BackAtgeir" })
                yield return Spine + "/" + back + "_attach";
            foreach (string side in new[] { "Right", "Left" })
            {
                // The arm chain for one side, for example
                // "RightShoulder/RightArm/RightForeArm/RightHand" under Spine2. The left side
                // repeats it with "Left" names.
                string hand = $"{Spine}/{side}Shoulder/{side}Arm/{side}ForeArm/{side}Hand";
                yield return hand + $"/{side}Hand_Attach";
                foreach (string finger in new[] { "Thumb", "Index", "Middle", "Ring", "Pinky" })
                    yield return $"{hand}/{side}Hand{finger}1/{side}Hand{finger}2/{side}Hand{finger}3";
                // The leg chain starts at Hips, not at the spine, so it is a sibling branch of the
                // torso.
                yield return $"Visual/Armature/Hips/{side}UpLeg/{side}Leg/{side}Foot/{side}ToeBase";
            }
            // The only entry with a kind: "k" puts a SkinnedMeshRenderer on Visual/body, which
            // PlayerPrefab then fills with the body mesh and bones.
            yield return "Visual/body=k";
        }

        // Where each joint sits on its parent (x to the right; a Left joint mirrors its Right one), by the
        // name without its side; fingers are "HandFinger".
        private static readonly Dictionary<string, Vector3> Offsets = new Dictionary<string, Vector3>
        {
            { "Hips", new Vector3(0f, 1f, 0f) }, { "Spine", new Vector3(0f, 0.1f, 0f) }, { "Spine1", new Vector3(0f, 0.12f, 0f) },
            { "Spine2", new Vector3(0f, 0.12f, 0f) }, { "Neck", new Vector3(0f, 0.2f, 0f) }, { "Head", new Vector3(0f, 0.1f, 0f) },
            { "Jaw", new Vector3(0f, 0.02f, 0.06f) }, { "Helmet_attach", new Vector3(0f, 0.1f, 0f) },
            { "Shoulder", new Vector3(0.05f, 0.15f, 0f) }, { "Arm", new Vector3(0.12f, 0f, 0f) }, { "ForeArm", new Vector3(0.28f, 0f, 0f) },
            { "Hand", new Vector3(0.25f, 0f, 0f) }, { "Hand_Attach", new Vector3(0.08f, 0f, 0f) }, { "HandFinger", new Vector3(0.03f, 0f, 0f) },
            { "UpLeg", new Vector3(0.1f, -0.05f, 0f) }, { "Leg", new Vector3(0f, -0.45f, 0f) }, { "Foot", new Vector3(0f, -0.42f, 0f) },
            { "ToeBase", new Vector3(0f, -0.05f, 0.12f) },
        };

        // VisEquipment's joints, by field.
        private static readonly (string field, string joint)[] Joints =
        {
            ("m_rightHand", "RightHand_Attach"), ("m_leftHand", "LeftHand_Attach"), ("m_helmet", "Helmet_attach"),
            ("m_backShield", "BackShield_attach"), ("m_backMelee", "BackOneHanded_attach"), ("m_backTwohandedMelee", "BackTwohanded_attach"),
            ("m_backBow", "BackBow_attach"), ("m_backTool", "BackTool_attach"), ("m_backAtgeir", "BackAtgeir_attach"),
        };

        /// <summary>
        /// The inactive holder for every base prefab. Its children stay inactive in the hierarchy,
        /// so their components don't wake until they are cloned out.
        /// </summary>
        private static GameObject s_prefabs;
        /// <summary>
        /// The player prefab, kept inactive until SpawnPlayer clones and activates it.
        /// </summary>
        private static GameObject s_player;
        /// <summary>
        /// Name to base prefab, filled by Prefab. Later steps look names up here, so an entry must
        /// be made before anything names it.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>();
        /// <summary>
        /// Loose assets made here: the trail and wire materials and the font.
        /// </summary>
        private static readonly List<UnityEngine.Object> s_assets = new List<UnityEngine.Object>();
        /// <summary>
        /// The box mesh shared by every "m" and "k" part.
        /// </summary>
        private static Mesh s_mesh;
        private static Mesh s_body;   // the player's body, an asset kept for the whole run as the game's is
        /// <summary>
        /// The one material that every mesh part draws with.
        /// </summary>
        private static Material s_material;
        /// <summary>
        /// The player's skin material. Armor items get copies of it.
        /// </summary>
        private static Material s_skin;
        /// <summary>
        /// The one-second clip that every sound part plays.
        /// </summary>
        private static AudioClip s_clip;
        /// <summary>
        /// One 64x64 texture behind every item icon and map pin sprite.
        /// </summary>
        private static Texture2D s_iconTexture;

        /// <summary>The game's managers, a ground, the base prefabs (under an inactive holder, as assets) and the player prefab.</summary>
        public static void Build()
        {
            // Resets the engine loop first, before this build makes any object.
            EngineLoop.Reset();
            // Clearing these makes a rebuild start from empty tables, so names from an earlier
            // build cannot resolve to its objects.
            s_byName.Clear();
            s_assets.Clear();
            // A box of half size 0.1, so 0.2 on a side. This matches the 0.2 collider that Item
            // gives each item.
            s_mesh = Box(0.1f);
            s_material = new Material(Shader.Find("Custom/Creature")) { name = "item_mat" };
            s_material.SetTexture("_MainTex", new Texture2D(4, 4) { name = "item_tex" });
            s_skin = new Material(Shader.Find("Custom/Player")) { name = "PlayerSkin" };
            // The skin material gets empty chest and legs texture, bump and metal slots. Only its
            // main texture is set.
            foreach (string layer in new[] { "_ChestTex", "_ChestBumpMap", "_ChestMetal", "_LegsTex", "_LegsBumpMap", "_LegsMetal" })
                s_skin.SetTexture(layer, null);
            s_skin.SetTexture("_MainTex", new Texture2D(4, 4) { name = "skin_tex" });
            s_clip = new AudioClip { name = "clip", length = 1f };
            s_iconTexture = new Texture2D(64, 64);
            // Each named material is its own asset on the sprite shader, added to s_assets.
            foreach (string name in AssetMaterials) s_assets.Add(new Material(Shader.Find("Sprites/Default")) { name = name });

            // The game's singleton managers all sit on one object.
            var main = new GameObject("_GameMain");
            ObjectDB db = main.AddComponent<ObjectDB>();
            ZNetScene scene = main.AddComponent<ZNetScene>();
            main.AddComponent<ZNet>();
            main.AddComponent<Console>();
            main.AddComponent<Game>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<EnvMan>();
            var gui = new GameObject("GUI");
            Hud hud = gui.AddComponent<Hud>();
            // Child makes "HoverName" under the GUI object and the text component goes on it.
            hud.m_hoverName = Child(gui.transform, "HoverName").gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            // The HUD's root with the adrenaline bar, the game's body font, the map's roots and its pin icons.
            hud.m_rootObject = Child(gui.transform, "hudroot").gameObject;
            // A 200 by 10 rect for the adrenaline bar under the HUD root.
            hud.m_adrenalineBarRoot = UiNode(hud.m_rootObject.transform, "AdrenalineBar", 200f, 10f);
            var font = ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>();
            font.name = "Valheim-AveriaSerifLibre";
            font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = font.name };
            s_assets.Add(font);
            // The crafting panel's recipe list, its rows added as the panel shows.
            gui.AddComponent<InventoryGui>().m_recipeListRoot = UiNode(gui.transform, "RecipeList", 300f, 600f);
            Minimap map = gui.AddComponent<Minimap>();
            map.m_smallRoot = Child(gui.transform, "small").gameObject;
            // The minimap image sits on a 188 by 187 node under the small map root.
            map.m_mapImageSmall = UiNode(map.m_smallRoot.transform, "map", 188f, 187f).gameObject.AddComponent<UnityEngine.UI.RawImage>();
            map.m_largeRoot = UiNode(gui.transform, "large", 1920f, 1080f).gameObject;
            var pin = Sprite.Create(s_iconTexture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            // One entry per PinType value, all sharing the one pin sprite.
            foreach (Minimap.PinType type in Enum.GetValues(typeof(Minimap.PinType)))
                map.m_icons.Add(new Minimap.SpriteData { m_name = type, m_icon = pin });
            gui.AddComponent<EnemyHud>();
            gui.AddComponent<MessageHud>();
            Menu menu = gui.AddComponent<Menu>();
            menu.m_root = Child(gui.transform, "Menu").gameObject;
            // The menu root starts hidden.
            menu.m_root.SetActive(false);
            menu.m_settingsButton = Button(menu.m_root.transform, "Settings");
            menu.m_logoutButton = Button(menu.m_root.transform, "Logout");
            gui.AddComponent<Chat>();
            gui.AddComponent<UnifiedPopup>();
            // A 1000 by 1 by 1000 box centred half a unit down, so its top face lies at y = 0.
            // Host spawns the player there, at Vector3.zero.
            var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
            ground.AddComponent<BoxCollider>().size = new Vector3(1000f, 1f, 1000f);
            ground.GetComponent<BoxCollider>().center = Vector3.down * 0.5f;
            ground.AddComponent<Heightmap>();

            // The holder is deactivated before any prefab goes under it. Otherwise a timed
            // destruction set to trigger on awake would destroy the prefab itself.
            s_prefabs = new GameObject("_BasePrefabs");
            s_prefabs.SetActive(false);
            // Effects come first: MakeAttack and List look them up by name for items and status
            // effects, and a missing name would throw in the dictionary lookup.
            foreach (string line in Fx) Effect(line);
            // The other prefabs come before the items: arrows, projectile attacks and PickaxeIron
            // look up bow_projectile, "<item>_projectile" and digg_v3.
            foreach (var (name, parts) in Others) Prefab(name, parts);
            BuildOthers();
            // The game's Tutorial and the raven it sends, a plain object with the Raven.
            var raven = new GameObject("Raven");
            // Parented under the inactive holder like the other base prefabs. It is not in the
            // name table, so the ZNetScene loop below leaves it out.
            raven.transform.SetParent(s_prefabs.transform, false);
            raven.AddComponent<Raven>();
            gui.AddComponent<Tutorial>().m_ravenPrefab = raven;
            // Each row goes through Item, which reads its power as damage, armor, block power or
            // food according to its type.
            foreach (var row in Items) db.m_items.Add(Item(row.name, row.type, row.skill, row.anim, row.attack, row.secondary, row.power, row.parts));
            // A spear is carried across the back, on the two-handed spot.
            s_byName["SpearWolfFang"].GetComponent<ItemDrop>().m_itemData.m_shared.m_attachOverride = Kind.TwoHandedWeapon;
            // Materials get the Material type: quality 1, stacks of 50, no durability, and no
            // damage, since Skill.None breaks out of the default case.
            foreach (string name in Materials) db.m_items.Add(Item(name, Kind.Material, Skill.None, Anim.OneHanded, "", "", 0, "model=m"));
            // Give needs the Demister item to exist already, so this comes after the item rows.
            Give<SE_Demister>(db, "Demister", se => se.m_ballPrefab = s_byName["demister_ball"]);
            // Each ping level pairs the same visual with its own sound.
            Give<SE_Finder>(db, "Wishbone", se =>
            {
                se.m_pingEffectNear = List("vfx_WishbonePing", "sfx_WishbonePing_near");
                se.m_pingEffectMed = List("vfx_WishbonePing", "sfx_WishbonePing_med");
                se.m_pingEffectFar = List("vfx_WishbonePing", "sfx_WishbonePing_far");
            });
            // Each weather effect gets a "$se_" name in lower case, for example "Freezing" becomes
            // "$se_freezing". A ttl of 0 is kept as listed.
            foreach (var (name, ttl) in EnvEffects)
            {
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = name;
                se.m_name = "$se_" + name.ToLowerInvariant();
                se.m_ttl = ttl;
                db.m_StatusEffects.Add(se);
            }
            // Fire on a character: the stock burn, 5 s of ticks a second apart.
            var burning = ScriptableObject.CreateInstance<SE_Burning>();
            burning.name = "Burning";
            burning.m_name = "$se_burning";
            burning.m_ttl = 5f;
            db.m_StatusEffects.Add(burning);
            // Registers every named prefab with the scene: effects, others, items and materials.
            // The player prefab is added separately below.
            foreach (GameObject prefab in s_byName.Values) scene.m_prefabs.Add(prefab);
            // Builds ObjectDB's lookups from the item and status effect lists filled above, so it
            // must follow all of those additions.
            db.UpdateRegisters();

            // Built last, after the item table, because PlayerPrefab calls Item for the unarmed
            // weapon.
            s_player = PlayerPrefab();
            scene.m_prefabs.Add(s_player);
        }

        /// <summary>The local player, standing at <paramref name="at"/>, and the camera behind it.</summary>
        public static Player SpawnPlayer(Vector3 at)
        {
            // The clone copies the prefab's inactive state, so it is woken explicitly on the next
            // line.
            GameObject go = UnityEngine.Object.Instantiate(s_player, at, Quaternion.identity);
            go.SetActive(true);
            Player player = go.GetComponent<Player>();
            // The local player is set before OnSpawned runs.
            Player.m_localPlayer = player;
            player.OnSpawned();
            // The camera is placed 2.5 up and 4 back from the spawn point, for example (0, 2.5,
            // -4) for a spawn at the origin.
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.transform.position = at + new Vector3(0f, 2.5f, -4f);
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
            return player;
        }

        // ---- prefabs ----

        private static GameObject Prefab(string name, string parts)
        {
            // Parented to the inactive holder so the prefab never runs as a live object.
            var go = new GameObject(name);
            go.transform.SetParent(s_prefabs.transform, false);
            // Every base prefab gets a ZNetView, whatever its parts.
            go.AddComponent<ZNetView>();
            Parts(go, parts);
            // The indexer replaces any earlier prefab of the same name rather than throwing.
            s_byName[name] = go;
            return go;
        }

        private static void Effect(string line)
        {
            // Splits only at the first colon. "fx_Lightning: Sparcs=p; ..." gives the name
            // "fx_Lightning" and the rest as parts; a bare name gives one element.
            string[] np = line.Split(new[] { ':' }, 2);
            string name = np[0].Trim();
            // Default parts: "sfx_drop" becomes a sound on the object itself (".=s"), and
            // "vfx_bow_fire" becomes a child particle burst and a child light.
            string parts = np.Length > 1 ? np[1] : name.StartsWith("sfx_") ? ".=s" : "particles=p; Point light=l";
            // A name without a listed wait leaves it at 0.
            Waits.TryGetValue(name, out float wait);
            // The prefab is made without parts and its parts are added here, because Prefab's
            // Parts call takes no wait.
            GameObject go = Prefab(name, "");
            Parts(go, parts, wait);
            var timer = go.AddComponent<TimedDestruction>();
            // The effect lives 3 seconds past its wait, for example 4.5 s for fx_fireskeleton_nova
            // with its 1.5 s wait.
            timer.m_timeout = 3f + wait;
            timer.m_triggerOnAwake = true;
        }

        // What the other prefabs are beyond their parts.
        private static void BuildOthers()
        {
            // The Aoe here came from the "x" in ChainLightning's parts ".=xpl".
            Aoe chain = s_byName["ChainLightning"].GetComponent<Aoe>();
            chain.m_damage.m_lightning = 30f;
            // The chain object is this prefab itself, so each hop spawns another ChainLightning.
            chain.m_chainObj = chain.gameObject;
            chain.m_chainChancePerTarget = 0.5f;
            s_byName["ChainLightning"].AddComponent<TimedDestruction>().m_triggerOnAwake = true;
            // This one gets a 4-second timeout, without the trigger on awake set just above for
            // ChainLightning.
            s_byName["lightningAOE"].AddComponent<TimedDestruction>().m_timeout = 4f;
            foreach (string name in new[] { "bow_projectile", "SpearFlint_projectile", "SpearWolfFang_projectile" })
            {
                GameObject go = s_byName[name];
                go.AddComponent<ZSyncTransform>();
                Projectile p = go.AddComponent<Projectile>();
                // "visual" exists because each projectile's parts begin with "visual=m".
                p.m_visual = go.transform.Find("visual").gameObject;
                p.m_gravity = 5f;
                p.m_ttl = 10f;
                // Thrown spears turn back into items where they land, but arrows do not.
                p.m_respawnItemOnHit = name != "bow_projectile";
                p.m_stayAfterHitStatic = p.m_stayAfterHitDynamic = true;
            }
            s_byName["digg_v3"].AddComponent<TerrainOp>();
            // The imp's death smoke is lit by the scene: its particles use the lit particles shader.
            var smoke = new Material(Shader.Find("Lux Lit Particles/ Bumped")) { name = "smoke_mat" };
            smoke.SetFloat("_LightNormalFactor", 1f);
            // vfx_ImpDeath has no listed parts, so its particles are on the default "particles"
            // child. This replaces the unlit material that Add gave them; true includes inactive
            // children.
            s_byName["vfx_ImpDeath"].GetComponentInChildren<ParticleSystemRenderer>(true).sharedMaterial = smoke;
            // A workbench, forge and black forge each get a Piece and a CraftingStation with the
            // same title.
            foreach (var (name, title) in new[] { ("piece_workbench", "$piece_workbench"), ("forge", "$piece_forge"), ("blackforge", "$piece_blackforge") })
            {
                s_byName[name].AddComponent<Piece>().m_name = title;
                s_byName[name].AddComponent<CraftingStation>().m_name = title;
            }
            GameObject stand = s_byName["ArmorStand"];
            stand.AddComponent<Piece>().m_name = "$piece_armorstand";
            // "pose" exists from the stand's "pose/Visual" part, which made the path without any
            // components.
            VisEquipment vis = stand.transform.Find("pose").gameObject.AddComponent<VisEquipment>();
            vis.m_isArmorStand = true;
            ArmorStand armorStand = stand.AddComponent<ArmorStand>();
            armorStand.m_visEquipment = vis;
            // One slot per VisSlot value, each with a Switch on its own "slot_<value>" child.
            foreach (VisSlot slot in Enum.GetValues(typeof(VisSlot)))
                armorStand.m_slots.Add(new ArmorStand.ArmorStandSlot { m_slot = slot, m_switch = Child(stand.transform, "slot_" + slot).gameObject.AddComponent<Switch>() });
        }

        private static GameObject Item(string name, Kind type, Skill skill, Anim anim, string attack, string secondary, float power, string parts)
        {
            // Prefab builds the parts while the root still has its default layer, so the child
            // objects take that layer rather than the item layer set next.
            GameObject go = Prefab(name, parts);
            go.layer = LayerMask.NameToLayer("item");
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
            ItemDrop drop = go.AddComponent<ItemDrop>();
            // An item drops as its own prefab.
            drop.m_itemData.m_dropPrefab = go;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // For example "THSwordKrom" becomes "$item_thswordkrom" and
            // "$item_thswordkrom_description".
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_description = shared.m_name + "_description";
            shared.m_itemType = type;
            shared.m_skillType = skill;
            shared.m_animationState = anim;
            var icon = Sprite.Create(s_iconTexture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            icon.name = name;
            shared.m_icons = new[] { icon };
            // Gear is everything but materials, ammo, utility items and food. A bow or shield is
            // gear; arrows, a belt or meat are not.
            bool gear = type != Kind.Material && type != Kind.Ammo && type != Kind.Utility && type != Kind.Consumable;
            shared.m_maxQuality = gear ? 4 : 1;
            // Materials stack to 50 and ammo to 100. Anything else is single.
            shared.m_maxStackSize = type == Kind.Material ? 50 : type == Kind.Ammo ? 100 : 1;
            // Chest, legs and two-handed weapons weigh 5, ammo 0.1, and all else 1.
            shared.m_weight = type == Kind.Chest || type == Kind.Legs || type == Kind.TwoHandedWeapon ? 5f : type == Kind.Ammo ? 0.1f : 1f;
            shared.m_useDurability = gear;
            shared.m_maxDurability = 200f;
            shared.m_attack = MakeAttack(attack, name);
            shared.m_secondaryAttack = MakeAttack(secondary, name);
            // The power column is read by type: block power for shields, armor for wearables,
            // pierce for bows and arrows, food for consumables, and otherwise weapon damage.
            switch (type)
            {
                case Kind.Shield:
                    shared.m_blockPower = power;
                    shared.m_blockPowerPerLevel = 6f;
                    shared.m_deflectionForce = 30f;
                    break;
                case Kind.Chest: case Kind.Legs: case Kind.Helmet: case Kind.Shoulder:
                    shared.m_armor = power;
                    shared.m_armorPerLevel = 2f;
                    // Each armor piece gets its own copy of the skin material, named after the
                    // item.
                    shared.m_armorMaterial = new Material(s_skin) { name = name + "_mat" };
                    shared.m_equipDuration = 1.5f;
                    break;
                case Kind.Bow:
                    shared.m_ammoType = "$ammo_arrows";
                    shared.m_damages.m_pierce = power;
                    break;
                case Kind.Ammo:
                    shared.m_ammoType = "$ammo_arrows";
                    shared.m_damages.m_pierce = power;
                    // Arrows fire bow_projectile, which must already be in the name table.
                    shared.m_attack.m_attackProjectile = s_byName["bow_projectile"];
                    break;
                case Kind.Consumable:
                    shared.m_food = power;
                    shared.m_foodStamina = power / 2f;
                    shared.m_foodBurnTime = 1200f;
                    break;
                default:
                    // Utility items and materials have Skill.None and get no damage. The torch,
                    // with Skill.Clubs, does get blunt damage.
                    if (skill == Skill.None) break;
                    shared.m_damages = Damage(skill, power);
                    // Upgrades add 6 of the same damage kinds per level.
                    shared.m_damagesPerLevel = Damage(skill, 6f);
                    shared.m_blockPower = 10f;
                    // AxeBlackMetal gives tier 4. AxeIron, SwordIronFire, SledgeIron, AtgeirIron
                    // and PickaxeIron give 2. Others, including SpearFlint and the unarmed weapon,
                    // give 0.
                    shared.m_toolTier = name.Contains("BlackMetal") ? 4 : name.Contains("Iron") ? 2 : 0; // by the metal it is made of
                    break;
            }
            if (name == "PickaxeIron") shared.m_spawnOnHitTerrain = s_byName["digg_v3"];
            return go;
        }

        /// <summary>
        /// Maps a skill to damage kinds. For example, Axes with 50 gives 50 slash and 50 chop, and
        /// Pickaxes with 30 gives 30 pierce and 30 pickaxe.
        /// </summary>
        private static HitData.DamageTypes Damage(Skill skill, float amount)
        {
            var d = new HitData.DamageTypes();
            switch (skill)
            {
                case Skill.Swords: case Skill.Knives: d.m_slash = amount; break;
                case Skill.Axes: d.m_slash = amount; d.m_chop = amount; break;
                case Skill.Clubs: case Skill.Unarmed: d.m_blunt = amount; break;
                case Skill.Pickaxes: d.m_pierce = amount; d.m_pickaxe = amount; break;
                // Polearms, spears, bows and any other skill deal pierce.
                default: d.m_pierce = amount; break;
            }
            return d;
        }

        // "animation/type/trigger effects": the item's attack; a spear's projectile is "<item>_projectile".
        private static Attack MakeAttack(string spec, string item)
        {
            // An empty spec returns a default Attack, as for shields, armor and items without a
            // secondary.
            var a = new Attack();
            if (string.IsNullOrEmpty(spec)) return a;
            // For example "swing_sledge/Area/vfx_sledge_iron_hit,sfx_sledge_iron_hit" gives the
            // animation swing_sledge, the type Area and two trigger effects.
            string[] s = spec.Split('/');
            a.m_attackAnimation = s[0];
            // The middle part must be an exact AttackType name, or Enum.Parse throws.
            a.m_attackType = (Attack.AttackType)Enum.Parse(typeof(Attack.AttackType), s[1]);
            // Area attacks cost 30 stamina and all others 15.
            a.m_attackStamina = a.m_attackType == Attack.AttackType.Area ? 30f : 15f;
            a.m_attackRange = 1.8f;
            // Trigger effect names go through List, so each must already be built.
            if (s.Length > 2) a.m_triggerEffect = List(s[2].Split(','));
            if (a.m_attackType == Attack.AttackType.Horizontal) a.m_attackChainLevels = 3;
            if (a.m_attackType == Attack.AttackType.Area) a.m_attackRayWidth = 2.5f;
            // Only projectile attacks go past this point.
            if (a.m_attackType != Attack.AttackType.Projectile) return a;
            // A missing "<item>_projectile" leaves the projectile null. For "Bow", no
            // "Bow_projectile" exists, so it draws instead of throwing.
            s_byName.TryGetValue(item + "_projectile", out a.m_attackProjectile);
            a.m_projectileVel = 30f;
            // Without its own projectile the attack is a bow draw, with at least 1 s of draw and
            // the bow draw sound. SpearFlint finds its projectile, so it throws at once.
            a.m_bowDraw = a.m_attackProjectile == null;
            a.m_drawDurationMin = a.m_bowDraw ? 1f : 0f;
            if (a.m_bowDraw) a.m_startEffect = List("sfx_bow_draw");
            return a;
        }

        private static EffectList List(params string[] names)
        {
            var data = new List<EffectList.EffectData>();
            // Each name must already be in the table: the dictionary indexer throws on a missing
            // name.
            foreach (string name in names) data.Add(new EffectList.EffectData { m_prefab = s_byName[name] });
            return new EffectList { m_effectPrefabs = data.ToArray() };
        }

        // The item's equip status effect, in ObjectDB.
        private static void Give<T>(ObjectDB db, string item, Action<T> setup) where T : StatusEffect
        {
            // The asset is named after the type, for example "SE_Demister", and shown as
            // "$se_demister".
            T se = ScriptableObject.CreateInstance<T>();
            se.name = typeof(T).Name;
            se.m_name = "$se_" + item.ToLowerInvariant();
            setup(se);
            db.m_StatusEffects.Add(se);
            // The item must already be in the name table, so Give runs after the item rows.
            s_byName[item].GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect = se;
        }

        // The player prefab: body, skeleton, equipment joints, inventory and skills.
        private static GameObject PlayerPrefab()
        {
            // The layer is set before the skeleton is built, so every joint Child makes copies the
            // character layer.
            var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
            // Deactivated first, so none of the components added below wake on the prefab itself.
            go.SetActive(false);
            go.AddComponent<ZNetView>().m_persistent = true;
            var body = go.AddComponent<Rigidbody>();
            body.mass = 50f;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.4f;
            capsule.height = 1.85f;
            // The centre at half of the 1.85 height puts the capsule's bottom at the object's
            // origin, on the ground's top face.
            capsule.center = new Vector3(0f, 0.925f, 0f);
            go.AddComponent<ZSyncAnimation>();
            go.AddComponent<Skills>();
            // Every skeleton path becomes one ";"-separated part. Only "Visual/body=k" adds a
            // component.
            Parts(go, string.Join(";", Skeleton()));
            // This visits Armature itself too. Its name matches no offset, so it stays at zero.
            foreach (Transform joint in go.transform.Find("Visual/Armature").GetComponentsInChildren<Transform>(true))
            {
                bool left = joint.name.StartsWith("Left");
                // Drops the side from the name, for example "LeftForeArm" becomes "ForeArm", which
                // gives (0.28, 0, 0) and then (-0.28, 0, 0) once mirrored.
                string key = left ? joint.name.Substring(4) : joint.name.StartsWith("Right") ? joint.name.Substring(5) : joint.name;
                // Finger joints such as "RightHandIndex2" end in a digit and share "HandFinger".
                // "RightHand_Attach" ends in a letter and keeps its own key.
                if (key.StartsWith("Hand") && char.IsDigit(key[key.Length - 1])) key = "HandFinger";
                if (key.StartsWith("Back")) key = "Back";
                // All six back attach points sit 0.15 behind Spine2. A name without an offset
                // stays at zero.
                Vector3 at = key == "Back" ? new Vector3(0f, 0f, -0.15f) : Offsets.TryGetValue(key, out Vector3 o) ? o : Vector3.zero;
                joint.localPosition = left ? new Vector3(-at.x, at.y, at.z) : at;
            }
            Transform visual = go.transform.Find("Visual");
            visual.gameObject.AddComponent<Animator>();
            visual.gameObject.AddComponent<CharacterAnimEvent>();
            VisEquipment vis = go.AddComponent<VisEquipment>();
            vis.m_isPlayer = true;
            // The renderer made by the "k" on "Visual/body".
            vis.m_bodyModel = visual.Find("body").GetComponent<SkinnedMeshRenderer>();
            vis.m_bodyModel.sharedMaterial = s_skin;
            // Bones are every armature joint except Armature and the attach points. The test
            // ignores case, so "RightHand_Attach" is left out as well.
            vis.m_bodyModel.bones = Array.FindAll(go.transform.Find("Visual/Armature").GetComponentsInChildren<Transform>(true),
                t => t.name != "Armature" && !t.name.EndsWith("_attach", StringComparison.OrdinalIgnoreCase));
            // In depth-first order, with Armature left out, the first bone is Hips.
            vis.m_bodyModel.rootBone = vis.m_bodyModel.bones[0];
            // Built only the first time, from this skeleton's rest pose. Later builds reuse it
            // because Build does not reset s_body.
            vis.m_bodyModel.sharedMesh = s_body ??= BodyMesh(vis.m_bodyModel.bones, go.transform);
            // Both player models use the same body mesh and skin.
            vis.m_models = new[]
            {
                new VisEquipment.PlayerModel { m_mesh = s_body, m_baseMaterial = s_skin },
                new VisEquipment.PlayerModel { m_mesh = s_body, m_baseMaterial = s_skin },
            };
            // Harmony's Traverse sets each VisEquipment field by name to the joint that FindChild
            // finds under the player.
            foreach (var (field, joint) in Joints) Traverse.Create(vis).Field(field).SetValue(Utils.FindChild(go.transform, joint));
            Player player = go.AddComponent<Player>();
            player.m_name = "Player";
            // The unarmed weapon is built like a base item: it hangs under the inactive holder and
            // deals 4 blunt.
            player.m_unarmedWeapon = Item("PlayerUnarmed", Kind.OneHandedWeapon, Skill.Unarmed, Anim.Unarmed, "unarmed_attack1/Horizontal", "", 4, "").GetComponent<ItemDrop>();
            // Removed from the name table after Item added it, so it is the player's own item and
            // not a named base prefab.
            s_byName.Remove("PlayerUnarmed");
            return go;
        }

        // An Esc menu entry: a button with its label.
        private static UnityEngine.UI.Button Button(Transform menu, string label)
        {
            // Makes "buttons/<label>" under the menu root, with a "Text" child holding the label.
            Transform button = Child(menu, "buttons/" + label);
            Child(button, "Text").gameObject.AddComponent<TMPro.TextMeshProUGUI>().text = label;
            return button.gameObject.AddComponent<UnityEngine.UI.Button>();
        }

        // A UI node of the given size.
        private static RectTransform UiNode(Transform parent, string name, float width, float height)
        {
            // The object is created with a RectTransform, so the cast holds.
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(width, height);
            return rt;
        }

        // ---- parts ----

        private static void Parts(GameObject root, string spec, float wait = 0f)
        {
            // Each ";" part is "path=kinds". A part without "=", such as "pose/Visual", only makes
            // the path.
            foreach (string part in spec.Split(';'))
            {
                string[] pk = part.Split('=');
                string path = pk[0].Trim();
                // An empty spec or an empty part adds nothing.
                if (path.Length == 0) continue;
                Transform t = path == "." ? root.transform : Child(root.transform, path);
                // Kinds are added in order, so in "kw" the skinned mesh exists before the cloth
                // looks for it.
                foreach (char kind in pk.Length > 1 ? pk[1].Trim() : "") Add(t.gameObject, kind, wait);
            }
        }

        private static Transform Child(Transform t, string path)
        {
            foreach (string name in path.Split('/'))
            {
                // Looks for a direct child of that name first, so the same path made twice gives
                // one object.
                Transform c = t.Find(name);
                if (!c)
                {
                    // A new joint takes its parent's layer as it is at that moment.
                    c = new GameObject(name) { layer = t.gameObject.layer }.transform;
                    c.SetParent(t, false);
                }
                t = c;
            }
            return t;
        }

        private static void Add(GameObject go, char kind, float wait)
        {
            // A letter without a case adds nothing.
            switch (kind)
            {
                case 'm':
                    go.AddComponent<MeshFilter>().sharedMesh = s_mesh;
                    go.AddComponent<MeshRenderer>().sharedMaterial = s_material;
                    break;
                case 'k':
                    var skin = go.AddComponent<SkinnedMeshRenderer>();
                    skin.sharedMesh = s_mesh;
                    skin.sharedMaterial = s_material;
                    break;
                case 'p':
                    var ps = go.AddComponent<ParticleSystem>();
                    ParticleSystem.MainModule main = ps.main;
                    // Each particle part is one burst of 12 at the start of a one-second run that
                    // doesn't loop, delayed by the effect's wait.
                    main.loop = false;
                    main.duration = 1f;
                    main.startDelay = wait;
                    ParticleSystem.EmissionModule emission = ps.emission;
                    emission.rateOverTime = 0f;
                    emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 12f, 1, 0.01f) });
                    ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
                    // The renderer is added only when it isn't already on the object.
                    if (!renderer) renderer = go.AddComponent<ParticleSystemRenderer>();
                    // Every particle part gets its own material, named after its object.
                    renderer.sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = go.name + "_mat" };
                    break;
                case 'l':
                    go.AddComponent<Light>().range = 6f;
                    go.AddComponent<LightFlicker>();
                    break;
                case 's':
                    go.AddComponent<AudioSource>().clip = s_clip;
                    var sfx = go.AddComponent<ZSFX>();
                    sfx.m_audioClips = new[] { s_clip };
                    // Equal minimum and maximum delay make the sound wait exactly the effect's
                    // wait.
                    sfx.m_minDelay = sfx.m_maxDelay = wait;
                    break;
                case 'x': go.AddComponent<Aoe>(); break;
                case 'f': go.AddComponent<ParticleSystemForceField>(); break;
                case 'd': go.AddComponent<Demister>(); break;
                case 't':
                    go.AddComponent<MeleeWeaponTrail>();
                    // The trail's base sits at the object and its tip 0.8 above.
                    Child(go.transform, "base");
                    Child(go.transform, "tip").localPosition = Vector3.up * 0.8f;
                    break;
                case 'c': go.AddComponent<CamShaker>().m_delay = wait; break;
                case 'w':
                    // Mesh cloth that takes its source from the skinned mesh on the same object,
                    // which a "k" before the "w" has to have put there.
                    var cloth = go.AddComponent<MagicaCloth2.MagicaCloth>().SerializeData;
                    cloth.clothType = MagicaCloth2.ClothProcess.ClothType.MeshCloth;
                    cloth.sourceRenderers = new List<Renderer> { go.GetComponent<SkinnedMeshRenderer>() };
                    break;
            }
        }

        // The body: a triangle on the chest, one on the head and one on the left foot, each skinned
        // wholly to its bone in the skeleton's rest pose.
        private static Mesh BodyMesh(Transform[] bones, Transform root)
        {
            var verts = new List<Vector3>();
            var weights = new List<BoneWeight>();
            // Three bones with three corners each give 9 vertices, each weighted wholly to one
            // bone.
            foreach (var (bone, at) in new[] { ("Spine1", new Vector3(0f, 1.3f, 0.1f)), ("Head", new Vector3(0f, 1.7f, 0.1f)),
                ("LeftFoot", new Vector3(-0.1f, 0.08f, 0.05f)) })
                foreach (Vector3 corner in new[] { new Vector3(-0.04f, 0f, 0f), new Vector3(0.04f, 0f, 0f), new Vector3(0f, 0.04f, 0f) })
                {
                    verts.Add(at + corner);
                    // Bones are matched by name, so Spine1, Head and LeftFoot must be in the list
                    // passed in.
                    weights.Add(new BoneWeight { boneIndex0 = Array.FindIndex(bones, t => t.name == bone), weight0 = 1f });
                }
            var mesh = new Mesh { name = "body", vertices = verts.ToArray(), boneWeights = weights.ToArray(),
                bindposes = Array.ConvertAll(bones, t => t.worldToLocalMatrix * root.localToWorldMatrix) };
            // Each triangle's corners are listed as 0, 2, 1, so it faces the other way from the
            // corner order above.
            mesh.triangles = new[] { 0, 2, 1, 3, 5, 4, 6, 8, 7 };
            mesh.RecalculateBounds();
            return mesh;
        }

        // A small closed box mesh, the stand-in model of every base item.
        private static Mesh Box(float half)
        {
            var v = new Vector3[8];
            // Bits 1, 2 and 4 of i pick x, y and z. For example i = 5 is binary 101, which gives
            // (+half, -half, +half).
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -half : half, (i & 2) == 0 ? -half : half, (i & 4) == 0 ? -half : half);
            var mesh = new Mesh { name = "box", vertices = v };
            // 12 triangles, two per face of the box.
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds();
            // Normals are computed from the triangles just set, so these lines come after them.
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
