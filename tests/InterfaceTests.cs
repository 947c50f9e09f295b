/*
 * The tests drive the settings window opened from the Esc menu, its Keys and Main switches pages,
 * the welcome popup, and the texts Hugin tells on crafting and upgrading Mjolnir. Buttons are
 * pressed through Click, which calls onClick and waits two frames. Label finds a tab by its
 * caption, and Row collects the widgets on the same line as a caption. The mod's internals are
 * read by reflection: Welcomed reads the private static s_shown of
 * OlympianArsenal.Runtime.Welcome, PageFile reads SettingsEntries.File, and Setting takes the
 * plugin's Config through the BepInEx Chainloader by its GUID. CraftAndUpgradeMjolnir is shared by
 * both Hugin tests.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace OlympianArsenal.Tests
{
    /// <summary>The settings window, the Olympian HUD, Hugin and the welcome.</summary>
    public class InterfaceTests
    {
        [Fact]
        public void EscMenuButtonOpensTheWindowWhoseKeysRebind()
        {
            Play.Start();
            Menu.instance.Show();
            Play.Frames(2);
            Click(Menu.instance.m_settingsButton.transform.parent.Find("OlympianKeys"));
            Transform window = GUIManager.CustomGUIFront.transform.Find("OlympianKeys");
            Assert.True(window.gameObject.activeInHierarchy);
            // Each panel child is asked for its first Text, and only those whose parent is a
            // Button count; the first four must be the tabs in order.
            string[] tabs = window.Find("Panel").Cast<Transform>().Select(t => t.GetComponentInChildren<Text>())
                .Where(t => t && t.transform.parent.GetComponent<Button>()).Select(t => t.text).Take(4).ToArray();
            Assert.Equal(new[] { "Main switches", "Keys", "All settings", "Controller" }, tabs);

            Click(Label(window, "Keys"));
            Transform page = window.Find("Panel/KeysPage");
            Assert.True(page.gameObject.activeInHierarchy);
            Transform row = page.GetComponentsInChildren<Text>().First(t => t.text == "Special 1").transform;
            // The "Change" button on the Special 1 row arms rebinding; two frames pass before F7
            // is tapped.
            Click(Row(row).Select(t => t.GetComponentInChildren<Text>()).First(t => t && t.text == "Change").transform.parent);
            Play.Frames(2);
            Play.Tap(KeyCode.F7, 3);
            // The key is read back from the plugin's live Config, and the row must then show "F7".
            Assert.Equal(KeyCode.F7, Setting("Special 1 key").BoxedValue);
            Assert.Contains(Row(row), t => t.GetComponent<Text>() && t.GetComponent<Text>().text == "F7");
        }

        [Fact]
        public void MainSwitchesPageShowsSectionsAndChangesASetting()
        {
            Play.Start();
            Menu.instance.Show();
            Play.Frames(2);
            Click(Menu.instance.m_settingsButton.transform.parent.Find("OlympianKeys"));
            Transform content = GUIManager.CustomGUIFront.transform.Find("OlympianKeys/Panel/MainSwitches/Scroll/Content");
            string[] texts = content.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();
            Assert.Contains("Looks", texts);
            Assert.Contains("Gameplay", texts);
            Transform name = content.GetComponentsInChildren<Text>().First(t => t.text == "Hide key hints").transform;
            // The page edits the file PageFile returns, which may not be the plugin's current
            // Config, so the entry is read from there.
            ConfigEntryBase hints = PageFile().Single(e => e.Key.Key == "Hide key hints").Value;
            Assert.False((bool)hints.BoxedValue);
            // The toggle shows the current state: "Off" for false; one click makes it true and
            // relabels it "On".
            Click(Row(name).First(t => t.GetComponent<Button>() && t.GetComponentInChildren<Text>().text == "Off"));
            Assert.True((bool)hints.BoxedValue);
            Assert.Contains(Row(name), t => t.GetComponent<Button>() && t.GetComponentInChildren<Text>().text == "On");
        }

        [Fact]
        public void WelcomeAsksOnceAfterTheFirstSpawn()
        {
            ConfigEntry<bool> shown = Welcomed();
            if (shown != null) shown.Value = false; // a process loads the mod once: earlier tests may have been welcomed
            Player p = Play.Start();
            // No popup at spawn: it is expected only after 420 frames have passed.
            Assert.False(UnifiedPopup.IsVisible());
            Play.Frames(7 * 60);
            Assert.True(UnifiedPopup.IsVisible());
            Assert.True(Welcomed().Value);
            // The popup is closed and a second spawn is replayed; with s_shown now true, no popup
            // may come back.
            UnifiedPopup.Pop();
            p.OnSpawned(false);
            Play.Frames(7 * 60);
            Assert.False(UnifiedPopup.IsVisible());
        }

        [Fact]
        public void HuginTellsTheFirstCraftAndTheUpgradeOnce()
        {
            Player p = Play.Start();
            var told = CraftAndUpgradeMjolnir(p);
            Assert.Contains("Shockwave", told["Mjolnir"]);
            Assert.Contains("blast of wind", told["Mjolnir: Gale"]);
            // Each flag is passed as the assert message, so a failure names the one that was not
            // set.
            foreach (string flag in new[] { "oly_hugin_due_mjolnir", "oly_hugin_mjolnir", "oly_hugin_due_mjolnir_2", "oly_hugin_mjolnir_2" })
                Assert.True(p.HaveSeenTutorial(flag), flag);
        }

        [Fact]
        public void HuginTellsTheUpgradeWithFirstCraftTextsOff()
        {
            Player p = Play.Start();
            Play.Setting("Hugin", "Hugin on first craft", false);
            var told = CraftAndUpgradeMjolnir(p);
            Assert.False(told.ContainsKey("Mjolnir"));
            // With first-craft texts off, even the "due" flag for the first craft stays unset,
            // while the level 2 text is still told.
            Assert.False(p.HaveSeenTutorial("oly_hugin_due_mjolnir"));
            Assert.Contains("blast of wind", told["Mjolnir: Gale"]);
        }

        /// <summary>Crafts Mjolnir at the crafting screen, upgrades it to level 2 there, and gives the texts the player was told.</summary>
        private static System.Collections.Generic.Dictionary<string, string> CraftAndUpgradeMjolnir(Player p)
        {
            Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.m_item && r.m_item.name == "OLY_Mjolnir");
            // Each requirement is given for level 1 plus level 2, enough for both the craft and
            // the upgrade.
            foreach (Piece.Requirement req in recipe.m_resources)
                Play.Give(req.m_resItem.name, 1, false, req.GetAmount(1) + req.GetAmount(2));
            // Traverse sets the crafting screen's private fields; the recipe goes in before the
            // first DoCrafting, and the upgrade item only after the crafted axe exists, found by
            // its drop prefab name.
            var gui = Traverse.Create(InventoryGui.instance);
            gui.Field("m_craftRecipe").SetValue(recipe);
            InventoryGui.instance.DoCrafting(p);
            gui.Field("m_craftUpgradeItem").SetValue(p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "OLY_Mjolnir"));
            InventoryGui.instance.DoCrafting(p);
            Play.Frames(2);
            // ToDictionary throws if two known texts share a key.
            return p.GetKnownTexts().ToDictionary(t => t.Key, t => t.Value);
        }

        private static void Click(Transform t)
        {
            t.GetComponent<Button>().onClick.Invoke();
            Play.Frames(2);
        }

        private static Transform Label(Transform root, string text) =>
            root.GetComponentsInChildren<Text>().First(t => t.text == text && t.transform.parent.GetComponent<Button>()).transform.parent;

        /// <summary>The widgets laid out on the same row as <paramref name="t"/> (its siblings up to the next blank line).</summary>
        private static Transform[] Row(Transform t)
        {
            // Starting at t, siblings are taken until a Text with an empty string, t itself always
            // included. GetComponentsInChildren includes each sibling, so for children [name, Off,
            // blank, next] the result is name and Off with all their descendants.
            Transform parent = t.parent;
            int i = t.GetSiblingIndex();
            return Enumerable.Range(i, parent.childCount - i).Select(parent.GetChild)
                .TakeWhile(c => c == t || !(c.GetComponent<Text>() && c.GetComponent<Text>().text == ""))
                .SelectMany(c => c.GetComponentsInChildren<Transform>()).ToArray();
        }

        /// <summary>
        /// Passing null to GetValue reads a static field; the result can be null, which the welcome
        /// test checks for.
        /// </summary>
        private static ConfigEntry<bool> Welcomed() => (ConfigEntry<bool>)typeof(OlympianArsenal.Plugin).Assembly
            .GetType("OlympianArsenal.Runtime.Welcome").GetField("s_shown", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>The settings file the page edits (the mod keeps the first one it was loaded with in this process).</summary>
        private static ConfigFile PageFile() => (ConfigFile)typeof(OlympianArsenal.Plugin).Assembly
            .GetType("OlympianArsenal.Runtime.SettingsEntries").GetProperty("File", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private static ConfigEntryBase Setting(string key)
        {
            // Single throws if the key is missing or appears in more than one section.
            ConfigFile cfg = Chainloader.PluginInfos["com.olympianarsenal.valheim"].Instance.Config;
            return cfg.Single(e => e.Key.Key == key).Value;
        }
    }
}
