// The host's stand-in world: the game's managers, the base-game prefabs that the mod names, and
// the local player, as the game's own start would make them.
using UnityEngine;

namespace OlympianArsenal.Example
{
    public static class World
    {
        // name, item type, skill: the base items that the mod clones, wears or asks for as costs.
        private static readonly (string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill)[] Items =
        {
            ("THSwordKrom", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Swords),
            ("KnifeSkollAndHati", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives),
            ("AxeIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes),
            ("MaceNeedle", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs),
            ("PickaxeIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Pickaxes),
            ("SpearWolfFang", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Spears),
            ("Bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows),
            ("FistFenrirClaw", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Unarmed),
            ("ShieldBronzeBuckler", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking),
            ("BeltStrength", ItemDrop.ItemData.ItemType.Utility, Skills.SkillType.None),
            ("ArmorWolfChest", ItemDrop.ItemData.ItemType.Chest, Skills.SkillType.None),
            ("ArmorWolfLegs", ItemDrop.ItemData.ItemType.Legs, Skills.SkillType.None),
            ("HelmetDrake", ItemDrop.ItemData.ItemType.Helmet, Skills.SkillType.None),
            ("CapeWolf", ItemDrop.ItemData.ItemType.Shoulder, Skills.SkillType.None),
            ("CapeAsh", ItemDrop.ItemData.ItemType.Shoulder, Skills.SkillType.None),
            ("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.Bows),
        };

        // Base prefabs that are no items: effects, projectiles and pieces the mod copies or spawns.
        private static readonly string[] Others =
        {
            "fx_fenring_icenova", "demister_ball", "sfx_staffthunderblood_thunder", "bow_projectile",
            "vfx_Place_digg", "sfx_grapplinghook_pull", "sfx_bow_draw", "red_trail", "digg_v3", "club_trail",
            "GrapplingHookWire", "ArmorStand",
        };

        private static GameObject s_prefabs;

        /// <summary>The game's managers and the base prefabs, under an inactive holder as assets.</summary>
        public static void Build()
        {
            EngineLoop.Reset();
            s_prefabs = new GameObject("_BasePrefabs");
            s_prefabs.SetActive(false);
            var main = new GameObject("_GameMain");
            ObjectDB db = main.AddComponent<ObjectDB>();
            ZNetScene scene = main.AddComponent<ZNetScene>();
            main.AddComponent<ZNet>();
            main.AddComponent<Console>();
            foreach (var (name, type, skill) in Items)
            {
                GameObject item = Prefab(name);
                ItemDrop drop = item.AddComponent<ItemDrop>();
                drop.m_itemData.m_dropPrefab = item;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                shared.m_name = "$item_" + name.ToLowerInvariant();
                shared.m_itemType = type;
                shared.m_skillType = skill;
                shared.m_maxQuality = 4;
                shared.m_maxStackSize = type == ItemDrop.ItemData.ItemType.Ammo ? 100 : 1;
                db.m_items.Add(item);
                scene.m_prefabs.Add(item);
            }
            foreach (string name in Others) scene.m_prefabs.Add(Prefab(name));
            db.UpdateRegisters();
        }

        private static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_prefabs.transform, false);
            return go;
        }

        /// <summary>The local player, standing at <paramref name="at"/>.</summary>
        public static Player SpawnPlayer(Vector3 at)
        {
            var go = new GameObject("Player");
            go.transform.position = at;
            Player player = go.AddComponent<Player>();
            Player.m_localPlayer = player;
            return player;
        }
    }
}
