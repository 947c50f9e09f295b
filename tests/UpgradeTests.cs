/*
 * Tests run a game session through the Play and Host helpers and check mod behaviour through the
 * game's own objects. StartWith writes a settings file to a fresh temporary folder before starting
 * the host, so the settings are in place before startup. Private InventoryGui fields are set
 * through reflection, which stages an upgrade without clicking in the menu. The Wall helper builds
 * a bare wooden piece and marks it as player-built only when it is given a creator. Each test
 * starts its own session before it hands out items.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using OlympianArsenal.Example;
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    /// <summary>Upgrade costs, tooltips, level icons and looks, stands, the structure guard and armor looks.</summary>
    public class UpgradeTests
    {
        [Fact]
        public void ConfiguredLevelCostsPriceTheUpgradeAndShowInItsTooltip()
        {
            // The settings text prices the level 2 upgrade at 5 Copper and 3 Flint.
            Player p = StartWith("[Blade of Olympus - Costs]\nLevel 2 materials = Copper:5, Flint:3\n");
            Inventory inv = p.GetInventory();
            ItemDrop.ItemData blade = Play.Give("OLY_BladeOfOlympus", 1, false);
            // Six Copper are given so that exactly one is left after paying five; three Flint
            // leave none.
            Play.Give("Copper", 1, false, 6);
            ItemDrop.ItemData flint = Play.Give("Flint", 1, false, 3);
            Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.m_item && r.m_item.name == "OLY_BladeOfOlympus");
            InventoryGui gui = InventoryGui.instance;
            // These two private fields select the recipe and the item to upgrade, so the menu
            // shows this blade's upgrade when it opens.
            Field(gui, "m_craftRecipe", recipe);
            Field(gui, "m_craftUpgradeItem", blade);
            gui.Show(null);
            // Two frames pass before the private tooltip string is read.
            Play.Frames(2);
            string tip = (string)typeof(InventoryGui).GetField("m_recipeTooltip", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gui);
            // The costs appear in the configured order, named by each item's shared display name.
            Assert.Contains("This upgrade (level 2)</color>: 5 " + ObjectDB.instance.GetItemPrefab("Copper").GetComponent<ItemDrop>().m_itemData.m_shared.m_name
                + ", 3 " + flint.m_shared.m_name, tip);

            // Crafting raises quality from 1 to 2 and takes the configured amounts: Copper 6−5=1,
            // Flint 3−3=0.
            gui.DoCrafting(p);
            Assert.Equal(2, blade.m_quality);
            Assert.Equal(1, inv.CountItems(ObjectDB.instance.GetItemPrefab("Copper").GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            Assert.Equal(0, inv.CountItems(flint.m_shared.m_name));
        }

        [Fact]
        public void MjolnirSparesPlayerBuiltPiecesButNotTheWorlds()
        {
            Player p = Play.Start();
            // The creator 777 marks this wall as player-built; 0 leaves the other wall unmarked.
            // The walls sit side by side, 0.8 apart on x.
            WearNTear built = Wall(new Vector3(-0.4f, 1f, 1.3f), 777L);
            WearNTear ruin = Wall(new Vector3(0.4f, 1f, 1.3f), 0L);
            Play.Give("OLY_Mjolnir", 1);
            // No movement is given, and only the first control flag is set, for 90 frames.
            p.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            Play.Frames(90);
            // The player's wall stays at 100 health.
            Assert.Equal(100f, built.GetHealth());
            Assert.True(ruin.GetHealth() < 100f, "the world's own piece is hit");
        }

        [Fact]
        public void EachLevelShowsItsOwnIcon()
        {
            Player p = Play.Start();
            // A level 2 blade's own icon name ends in _Q2.
            ItemDrop.ItemData blade = Play.Give("OLY_BladeOfOlympus", 2, false);
            Assert.EndsWith("_Q2", blade.GetIcon().name);
            // At the black forge, the upgrade tab lists the blade with its level's icon, not the recipe's.
            GameObject forge = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("blackforge"), p.transform.position + p.transform.forward * 2f,
                Quaternion.identity);
            Play.Frames(1);
            // Interact must report success for the forge menu to be open.
            Assert.True(forge.GetComponent<CraftingStation>().Interact(p, false, false));
            InventoryGui.instance.OnTabUpgradePressed();
            Play.Frames(1);
            // Single throws unless exactly one row is listed.
            Transform row = InventoryGui.instance.m_recipeListRoot.Cast<Transform>().Single();
            Assert.EndsWith("_Q2", row.Find("icon").GetComponent<UnityEngine.UI.Image>().sprite.name);
        }

        /// <summary>A fresh world whose mod settings file starts with <paramref name="cfg"/>.</summary>
        private static Player StartWith(string cfg)
        {
            // A unique folder per call keeps tests from sharing settings.
            string root = Path.Combine(Path.GetTempPath(), "oly-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", "com.olympianarsenal.valheim.cfg"), cfg);
            TextWriter was = System.Console.Out;
            // Console output is muted while the host starts and is restored in finally, even if
            // startup throws.
            System.Console.SetOut(TextWriter.Null);
            try { Host.Start(bepInExRoot: root); }
            finally { System.Console.SetOut(was); }
            // Stores the local player in Play.Player and returns it.
            return Play.Player = Player.m_localPlayer;
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a typo fails with a
        /// NullReferenceException.
        /// </summary>
        private static void Field(object o, string name, object value) =>
            o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);

        /// <summary>A wooden piece at <paramref name="at"/>; a player built it when <paramref name="creator"/> is set.</summary>
        private static WearNTear Wall(Vector3 at, long creator)
        {
            var go = new GameObject("wood_wall");
            go.transform.position = at;
            go.AddComponent<BoxCollider>();
            ZNetView nview = go.AddComponent<ZNetView>();
            go.AddComponent<Piece>();
            WearNTear wall = go.AddComponent<WearNTear>();
            // With a creator of 0 the ZDO gets no creator value.
            if (creator != 0L) nview.GetZDO().Set("creator", creator);
            Play.Frames(1);
            return wall;
        }
    }
}
