using System;
using System.IO;
using System.Reflection;
using OlympianArsenal.Example;
using UnityEngine;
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
            Assert.Single(Stand().m_slots);
        }

        [Fact]
        public void QuickStackStoreDoesNotTrashALoadedQuiver()
        {
            Player p = Start(true);
            if (!Play.Console("devcommands").Contains("True")) Play.Console("devcommands");
            ItemDrop.ItemData quiver = Play.Give("OLY_RunicQuiver");
            Play.Console("oly_quiver fill ArrowWood:5");
            Type trash = Type.GetType("QuickStackStore.TrashModule, QuickStackStore");
            trash.GetMethod("TrashItem").Invoke(null, new object[] { InventoryGui.instance, p.GetInventory(), quiver });
            Assert.Contains(quiver, p.GetInventory().GetAllItems());      // the stand-in's trash would take the whole item
        }

        // A buildable armor stand, networked, with one back weapon place.
        private static ArmorStand Stand()
        {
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
            stand.m_slots.Add(new ArmorStand.ArmorStandSlot { m_slot = VisSlot.BackMelee, m_switch = sw.AddComponent<Switch>() });
            go.SetActive(true);
            Play.Frames(1);
            return stand;
        }

        // A fresh start, with the other mods' stand-ins when asked; the mod's once-made checks of them are forgotten.
        private static Player Start(bool withOthers)
        {
            foreach (var (type, field) in Cached)
            {
                FieldInfo f = typeof(OlympianArsenal.Plugin).Assembly.GetType(type)?.GetField(field, BindingFlags.NonPublic | BindingFlags.Static);
                f?.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            }
            string root = Path.Combine(Path.GetTempPath(), "oly-" + Guid.NewGuid().ToString("N"));
            TextWriter was = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try { Play.Player = Host.Start(null, root, withOthers ? Path.Combine(AppContext.BaseDirectory, "othermods") : null); }
            finally { System.Console.SetOut(was); }
            Play.Log = log.ToString();
            return Play.Player;
        }

        private static readonly (string type, string field)[] Cached =
        {
            ("OlympianArsenal.Runtime.StandSpots", "s_zen"), ("OlympianArsenal.Runtime.ThrowPatches", "s_epicLoot"),
            ("OlympianArsenal.Runtime.ThrowPatches", "s_isMagicBound"), ("OlympianArsenal.Runtime.ThrowPatches", "s_isMagic"),
            ("OlympianArsenal.Runtime.FoldedStride", "s_lookedForMods"), ("OlympianArsenal.Runtime.FoldedStride", "s_impactful"),
        };
    }
}
