/*
 * Checks the worn quiver through the game's own entry points: each test starts the mod afresh with
 * Play.Start, gives a quiver and loads arrows with Fill, which drags a bag stack onto the quiver
 * window. OpenWindow opens that window by showing the inventory and tapping Alt+Q, then reads
 * InventoryGui's private current container by reflection, so the quiver's row can be checked as an
 * ordinary Inventory. Shoot holds the attack input, lets go and waits, and Messages reads the hud
 * texts that several tests check. Frames are stepped between actions because the checks read state
 * the game moves on per frame.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    /// <summary>The Runic Quiver's jobs: its own row, shooting from it, its window, pickup and the Bows buff.</summary>
    public class QuiverTests
    {
        [Fact]
        public void OneWornQuiverKeepsItsArrowsThroughAReloadAndWeighsThem()
        {
            Player p = Play.Start();
            // Giving a second quiver equips it in place of the first, so only one is worn; the
            // Single lookup after the reload depends on exactly one equipped item.
            ItemDrop.ItemData first = Play.Give("OLY_RunicQuiver");
            ItemDrop.ItemData quiver = Play.Give("OLY_RunicQuiver");
            Assert.False(first.m_equipped);
            Assert.True(quiver.m_equipped);
            float empty = quiver.GetWeight();
            Fill(p, 50);
            // Each wood arrow adds 0.1 to the quiver's weight, so 50 arrows add 5.0 over the empty
            // weight, compared to three decimals.
            Assert.Equal(empty + 50 * 0.1f, quiver.GetWeight(), 3);

            // Saving and loading from a copy of the bytes rebuilds every item object; NotSame
            // below proves the worn quiver is a new object that still holds its 50 arrows.
            var pkg = new ZPackage();
            p.GetInventory().Save(pkg);
            p.GetInventory().Load(new ZPackage(pkg.GetArray()));
            Play.Frames(2);
            ItemDrop.ItemData again = p.GetInventory().GetAllItems().Single(i => i.m_equipped);
            Assert.NotSame(quiver, again);
            Assert.Equal(empty + 50 * 0.1f, again.GetWeight(), 3);
            // The arrows stay inside the quiver after the load and none come out into the bag.
            Assert.Equal(0, p.GetInventory().CountItems("$item_arrowwood"));
        }

        [Fact]
        public void BowShootsFromTheQuiverWithLowAndOutMessages()
        {
            Player p = Play.Start();
            Play.Give("OLY_RunicQuiver");
            // The warning threshold is set to 1 with no frames run; with 2 arrows the first shot
            // leaves 1, which meets it and gives the ": 1 left" message.
            Play.Setting("Runic Quiver", "Low-arrow warning at", 1, 0);
            Fill(p, 2);
            Play.Give("Bow");
            Shoot(p);
            Assert.Contains(Messages(), m => m.EndsWith(": 1 left"));
            // The shot arrow came from the quiver, not the bag, which holds none.
            Assert.Equal(0, p.GetInventory().CountItems("$item_arrowwood"));
            Shoot(p);
            Assert.Contains(Messages(), m => m.StartsWith("Out of "));
            // A third shot with the quiver empty must spawn no projectile, so the count before and
            // after is the same.
            int before = Object.FindObjectsOfType<Projectile>().Length;
            Shoot(p);
            Assert.Equal(before, Object.FindObjectsOfType<Projectile>().Length);
        }

        [Fact]
        public void SwitchKeyCyclesTheArrowAndTheBowRemembersIt()
        {
            Player p = Play.Start();
            // A level 2 quiver has two slots: wood in slot 0, and flint placed in slot 1 by Fill's
            // slot argument.
            Play.Give("OLY_RunicQuiver", 2);
            Fill(p, 10);
            Fill(p, 10, "ArrowFlint", 1);
            string wood = Localization.instance.Localize("$item_arrowwood");
            string flint = Localization.instance.Localize("$item_arrowflint");
            ItemDrop.ItemData bow = Play.Give("Bow");
            Play.Tap(KeyCode.Y);
            Assert.Equal("Now shooting: " + flint, Messages().Last());
            Shoot(p);
            // One Y tap moves from wood to flint, so the shot takes from slot 1: 10 flint become
            // 9.
            Assert.Equal(9, OpenWindow().GetItemAt(1, 0).m_stack);
            InventoryGui.instance.Hide();

            // With the bow unequipped, Y switches the choice back to wood; re-equipping the bow
            // must bring back its own remembered flint.
            p.UnequipItem(bow);
            Play.Frames(2);
            Play.Tap(KeyCode.Y);
            Assert.Equal("Now shooting: " + wood, Messages().Last());
            p.EquipItem(bow);
            Play.Frames(2);
            Assert.Equal("Now shooting: " + flint, Messages().Last());   // QuiverBowMemory
        }

        [Fact]
        public void WindowFillsOnlyArrowsAndRightClickPicksAndLocks()
        {
            Player p = Play.Start();
            ItemDrop.ItemData quiver = Play.Give("OLY_RunicQuiver", 2);
            Fill(p, 10);
            Play.Give("ArrowWood", 1, false, 30);
            Play.Give("Bow", 1, false);
            Inventory row = OpenWindow();
            // The level 2 quiver's row is two slots wide.
            Assert.Equal(2, row.GetWidth());
            // StackAll moves the 30 bag arrows onto the 10 already in the quiver: 30 moved, 40 in
            // the row, while the bow stays in the bag.
            Assert.Equal(30, row.StackAll(p.GetInventory()));   // Fill
            Assert.Equal(40, row.CountItems("$item_arrowwood"));
            Assert.Equal(1, p.GetInventory().CountItems("$item_bow"));
            ItemDrop.ItemData bow = p.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_bow");
            Assert.False(row.AddItem(bow));   // only arrows go in

            ItemDrop.ItemData arrows = row.GetItemAt(0, 0);
            RightClick(row, arrows, 0);
            Assert.StartsWith("Now shooting", Messages().Last());
            // Shift is held across a frame before the second right-click so the game sees it
            // pressed; that click stores the lock as the prefab name followed by a comma in the
            // quiver's custom data.
            Input.Press(KeyCode.LeftShift);
            Play.Frames(1);
            RightClick(row, arrows, 0);
            Input.Release(KeyCode.LeftShift);
            Assert.Equal("ArrowWood,", quiver.m_customData["oly_quiver_lock"]);
        }

        [Fact]
        public void PickedUpArrowsGoIntoTheWornQuiver()
        {
            Player p = Play.Start();
            Play.Setting("Olympian HUD", "Olympian HUD", false);   // the count as the game's status icon
            Play.Give("OLY_RunicQuiver");
            Fill(p, 10);
            // A stack of 5 is dropped 1 m ahead; after pickup the bag holds none and the icon
            // counts 10 + 5 = 15.
            var drop = Object.Instantiate(ObjectDB.instance.GetItemPrefab("ArrowWood"), new Vector3(0f, 0f, 1f), Quaternion.identity);
            drop.GetComponent<ItemDrop>().SetStack(5);
            Play.Frames(2);
            Assert.True(p.Pickup(drop, false, false));
            Play.Frames(2);
            Assert.Equal(0, p.GetInventory().CountItems("$item_arrowwood"));
            Assert.Contains(p.GetSEMan().GetStatusEffects(), se => se.GetIconText() == "15");
        }

        [Fact]
        public void WornQuiverRaisesBowsByLevel()
        {
            Player p = Play.Start();
            Play.Setting("Olympian HUD", "Olympian HUD", false);   // the count as the game's status icon
            float bows = p.GetSkillLevel(Skills.SkillType.Bows);
            // A quality 3 quiver raises Bows by 4 over the level read before giving it.
            Play.Give("OLY_RunicQuiver", 3);
            Play.Frames(2);
            Assert.Equal(bows + 4f, p.GetSkillLevel(Skills.SkillType.Bows));
            Fill(p, 12);
            // The icon shows the 12 arrows filled.
            Assert.Contains(p.GetSEMan().GetStatusEffects(), se => se.GetIconText() == "12");
        }

        // Arrows into the worn quiver as a player does: into the bag, then dragged onto a slot of the quiver window.
        private static void Fill(Player p, int arrows, string prefab = "ArrowWood", int slot = 0)
        {
            ItemDrop.ItemData stack = Play.Give(prefab, 1, false, arrows);
            Assert.True(Grid(OpenWindow()).DropItem(p.GetInventory(), stack, arrows, new Vector2i(slot, 0)));
            InventoryGui.instance.Hide();
            Play.Frames(2);
        }

        private static InventoryGrid Grid(Inventory inv)
        {
            // A new grid bound to the given inventory, so DropItem and the private right-click
            // handler act on that inventory.
            var grid = new GameObject("grid").AddComponent<InventoryGrid>();
            grid.UpdateInventory(inv, null, null);
            return grid;
        }

        // The inventory opened, then Alt+Q: the quiver's row shown as the open container's inventory.
        private static Inventory OpenWindow()
        {
            InventoryGui.instance.Show(null);
            Play.Frames(1);
            Input.Press(KeyCode.LeftAlt);
            Play.Tap(KeyCode.Q);
            Input.Release(KeyCode.LeftAlt);
            Play.Frames(1);
            // The open container is private to InventoryGui and is read by reflection; null means
            // Alt+Q opened no window.
            var c = (Container)typeof(InventoryGui).GetField("m_currentContainer", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(InventoryGui.instance);
            Assert.NotNull(c);
            return c.GetInventory();
        }

        // The grid's right-click on a slot of the open container.
        private static void RightClick(Inventory inv, ItemDrop.ItemData item, int x)
        {
            InventoryGrid grid = Grid(inv);
            // Calls InventoryGui's private right-click handler with the grid, the item and its
            // slot on row 0.
            typeof(InventoryGui).GetMethod("OnRightClickItem", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(InventoryGui.instance, new object[] { grid, item, new Vector2i(x, 0) });
            Play.Frames(1);
        }

        private static void Shoot(Player p)
        {
            // The attack input is held for 40 frames to draw, then released, and 40 more frames
            // run before the next check.
            for (int i = 0; i < 40; i++)
            {
                p.SetControls(Vector3.zero, false, true, false, false, false, false, false, false, false, false);
                Play.Frames(1);
            }
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            Play.Frames(40);
        }

        private static string[] Messages() => MessageHud.instance.m_messages.Select(m => m.m_text).ToArray();
    }
}
