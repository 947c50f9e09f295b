/*
 * Checks how the arsenal behaves next to other mods whose assemblies sit in othermods/. Each test
 * starts with Start(false), Start(true), or both, to compare behaviour without and with those
 * assemblies loaded. Other loads a named assembly from that folder and returns a type, throwing if
 * the type is absent. The tests then call that mod's static methods, or read its fields through
 * Field. Slots is a static list that outlives a game start, so Start clears it each time. The
 * helpers that build an armor stand, vanity cells or a captured log set up only what the mod code
 * reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace OlympianArsenal.Tests
{
    /// <summary>Jobs beside other mods: each runs from a start without, then with, their stand-ins loaded.</summary>
    public class OtherModsTests
    {
        [Fact]
        public void EpicLootKeyClashIsNotedOnScreen()
        {
            Start(false);
            // The same 600 frames run without the other mods, so the missing note is not down to
            // waiting too little.
            Play.Frames(600);
            Assert.DoesNotContain(MessageHud.instance.m_messages, m => m.m_text.Contains("EpicLoot"));

            Start(true);
            Play.Frames(600);                                    // the note shows ~8 s into the world
            Assert.Contains(MessageHud.instance.m_messages, m => m.m_text.Contains("Olympian Arsenal:") && m.m_text.Contains("EpicLoot"));
        }

        [Fact]
        public void ZenItemStandsKeepsANewStandToVanillasPlaces()
        {
            Start(false);
            Assert.True(Stand().m_slots.Count > 32);             // the second weapon place, past the pads

            Start(true);
            // With the other mod present, only the single BackMelee place that Stand builds is
            // left.
            Assert.Single(Stand().m_slots);
        }

        [Fact]
        public void QuickStackStoreDoesNotTrashALoadedQuiver()
        {
            Player p = Start(true);
            ItemDrop.ItemData quiver = Play.Give("OLY_RunicQuiver");
            Play.Cheat("oly_quiver fill ArrowWood:5");
            Type trash = Type.GetType("QuickStackStore.TrashModule, QuickStackStore");
            // TrashItem is a public static method, reached by name and called with the GUI, the
            // inventory and the quiver.
            trash.GetMethod("TrashItem").Invoke(null, new object[] { InventoryGui.instance, p.GetInventory(), quiver });
            Assert.Contains(quiver, p.GetInventory().GetAllItems());      // the stand-in's trash would take the whole item
        }

        [Fact]
        public void AzuEpiGetsAQuiverSlotShowingTheWornQuiver()
        {
            Start(false);
            // With no other mods, AzuEPI's list holds no added slots, because Start cleared it.
            Assert.Empty(Slots());

            Player p = Start(true);
            ItemDrop.ItemData quiver = Play.Give("OLY_RunicQuiver");
            // Play.Give equips by default, so the slot's GetItem should return this worn quiver.
            object slot = Assert.Single(Slots());
            Assert.Equal("$oly_slot_quiver", Field<string>(slot, "Name"));
            Assert.Same(quiver, Field<Func<Player, ItemDrop.ItemData>>(slot, "GetItem")(p));
            // An unequipped bow must fail the quiver slot's IsValid check.
            Assert.False(Field<Func<ItemDrop.ItemData, bool>>(slot, "IsValid")(Play.Give("Bow", 1, false)));
        }

        [Fact]
        public void AzuVanityListsOneEntryPerLevel()
        {
            Start(false);
            // Without the other mods, CreateCell makes one cell for the hammer.
            Assert.Single(VanityCells(Play.Give("OLY_Mjolnir", 1, false)));

            Start(true);
            UITooltip[] cells = VanityCells(Play.Give("OLY_Mjolnir", 1, false));
            Assert.Equal(new[] { "Level 1", "Level 2", "Level 3", "Level 4" }, Array.ConvertAll(cells, c => c.m_text));
            // Four distinct sprites means each level gets its own icon, not one image repeated.
            Assert.Equal(4, new HashSet<Sprite>(Array.ConvertAll(cells, c => c.GetComponent<Image>().sprite)).Count);
        }

        [Fact]
        public void RecycleNReclaimLeavesALoadedQuiver()
        {
            Player p = Start(true);
            ItemDrop.ItemData loaded = Play.Give("OLY_RunicQuiver");
            Play.Cheat("oly_quiver fill ArrowWood:5");
            // The loaded quiver is taken off, so both quivers sit unequipped and only their
            // contents differ.
            p.UnequipItem(loaded);
            ItemDrop.ItemData empty = Play.Give("OLY_RunicQuiver", equip: false);
            Other("Recycle_N_Reclaim", "Recycle_N_Reclaim.GamePatches.Recycling.Reclaimer")
                .GetMethod("RecycleInventoryForAllRecipes").Invoke(null, new object[] { p.GetInventory() });
            Assert.Contains(loaded, p.GetInventory().GetAllItems());
            Assert.DoesNotContain(empty, p.GetInventory().GetAllItems());   // the rest is recycled as usual
        }

        [Fact]
        public void QuickStackStoreRestockFillsTheWornQuiver()
        {
            Player p = Start(true);
            Play.Give("OLY_RunicQuiver");
            Play.Cheat("oly_quiver fill ArrowWood:5");         // a restock tops up the kinds the quiver holds
            // Worked count: the quiver holds 5, the inventory gets 10 and the chest gets 20. The
            // restock should leave none in the inventory or chest and 5 + 10 + 20 = 35 in the
            // quiver.
            Play.Give("ArrowWood", 1, false, 10);
            Container chest = new GameObject("chest").AddComponent<Container>();
            chest.GetInventory().AddItem("ArrowWood", 20, 1, 0, 0L, "");
            Other("QuickStackStore", "QuickStackStore.RestockModule").GetMethod("DoRestock")
                .Invoke(null, new object[] { p, new List<Container> { chest } });
            // Two frames pass before counting, so the restock has time to settle.
            Play.Frames(2);
            Assert.Equal(0, p.GetInventory().CountItems("$item_arrowwood") + chest.GetInventory().CountItems("$item_arrowwood"));
            Assert.Contains("[0] ArrowWood x35", Play.Console("oly_quiver"));
        }

        [Fact]
        public void ImpactfulSkillsLightweightShieldIsNotGivenBackTwice()
        {
            Lightweight(Start(false));
            // Without the other mods, the folded shield leaves no movement penalty at all.
            Assert.Equal(0f, Play.Player.GetEquipmentMovementModifier());      // Folded stride gives it all back

            ItemDrop.ItemData shield = Lightweight(Start(true));
            Assert.True(shield.m_shared.m_movementModifier < 0f);
            Assert.Equal(0f, Play.Player.GetEquipmentMovementModifier(), 4);   // Lightweight half + Folded stride's half
        }

        [Fact]
        public void BlacksmithsToolsBodyIsLeftToItAndNamed()
        {
            Start(false);
            Play.Give("OLY_ValkyrieChest");
            Assert.Equal("body_OLY_hidden", Body().name);

            Start(true);
            // Only the Give call's console output is captured, so the note is tied to equipping
            // the chest.
            string log = Logged(() => Play.Give("OLY_ValkyrieChest"));
            Assert.EndsWith("_BlacksmithTools", Body().name);
            Assert.Contains("(Blacksmith's Tools hides body parts itself)", log);
        }

        /// <summary>
        /// The mesh on the player's body model; its name shows which mod set it.
        /// </summary>
        private static Mesh Body() => Play.Player.GetComponent<VisEquipment>().m_bodyModel.sharedMesh;

        // A level 3 Guardian Shield forged Lightweight by ImpactfulSkills, folded in the left hand.
        private static ItemDrop.ItemData Lightweight(Player p)
        {
            // The shield is given unequipped so the Lightweight flag is already in its custom data
            // when EquipItem runs. The two frames then let that take effect.
            ItemDrop.ItemData shield = Play.Give("OLY_GuardianShield", 3, equip: false);
            shield.m_customData["SkillsAuthor.ImpactfulSkills.Lightweight"] = "1";
            p.EquipItem(shield);
            Play.Frames(2);
            return shield;
        }

        // The cells Azu's Vanity list makes for the item, as its panel does: one CreateCell per variant.
        private static UITooltip[] VanityCells(ItemDrop.ItemData item)
        {
            // The template carries an Image and a UITooltip because the test reads the sprite and
            // text from each copy.
            var cell = new GameObject("cell");
            cell.AddComponent<Image>();
            cell.AddComponent<UITooltip>();
            var grid = new GameObject("grid").AddComponent<GridLayoutGroup>();
            Other("AzuExtendedPlayerInventory", "AzuEPI.Game.Panels.Vanity.VanityPanelController")
                .GetMethod("CreateCell", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { cell, grid, item, VisSlot.HandRight, 0 });
            // The template is not under the grid, so only the cells CreateCell made are returned,
            // inactive ones included.
            return grid.GetComponentsInChildren<UITooltip>(true);
        }

        // AzuEPI's added slots.
        private static IList Slots() =>
            (IList)Other("AzuExtendedPlayerInventory", "AzuExtendedPlayerInventory.API").GetField("Slots").GetValue(null);

        /// <summary>
        /// Reads a public field by name and casts it. A wrong type fails the cast, and a missing
        /// name fails on the null GetField result.
        /// </summary>
        private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name).GetValue(o);

        // A type of another mod's stand-in (the assembly BepInEx loads from othermods/).
        private static Type Other(string assembly, string type) =>
            Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "othermods", assembly + ".dll")).GetType(type, true);

        // What the game logs while <paramref name="act"/> runs.
        private static string Logged(Action act)
        {
            // Console.Out is swapped for a StringWriter and always restored in finally, so a
            // throwing act does not leave output redirected.
            TextWriter was = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try { act(); }
            finally { System.Console.SetOut(was); }
            return log.ToString();
        }

        // A buildable armor stand, networked, with one back weapon place.
        private static ArmorStand Stand()
        {
            // The object stays inactive while components and fields are set, so Awake sees the
            // view model and the slot list already filled.
            var go = new GameObject("ArmorStand");
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            var pose = new GameObject("pose");
            pose.transform.SetParent(go.transform, false);
            ArmorStand stand = go.AddComponent<ArmorStand>();
            stand.m_visEquipment = pose.AddComponent<VisEquipment>();
            var sw = new GameObject("slot");
            sw.transform.SetParent(go.transform, false);
            sw.AddComponent<BoxCollider>();
            // The single back weapon place, with a Switch on a collider child, for the other mod's
            // code to count.
            stand.m_slots.Add(new ArmorStand.ArmorStandSlot { m_slot = VisSlot.BackMelee, m_switch = sw.AddComponent<Switch>() });
            go.SetActive(true);
            // One frame lets the newly activated stand finish starting up before it is returned.
            Play.Frames(1);
            return stand;
        }

        // A fresh start, with the other mods' stand-ins when asked; AzuEPI's slots are added afresh by a new game.
        private static Player Start(bool withOthers)
        {
            // Without clearing, a second Start in the same test would keep the first start's
            // slots, and Empty or Single would miscount.
            Slots().Clear();
            return Play.Start(withOthers);
        }
    }
}
