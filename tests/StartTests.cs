/*
 * Starts the example host on a BepInEx root and checks what loading writes and registers. Run,
 * also used by Play.Start, sends standard output into a string writer during Host.Start and
 * returns it as the log, putting the old writer back even when startup throws. The assembly
 * attribute turns off parallel tests, since every test replaces the same process-wide game state
 * and console output.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using OlympianArsenal.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OlympianArsenal.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Every item prefab the mod must register, each with a recipe and localized texts.
        /// </summary>
        private static readonly string[] Items =
        {
            "OLY_BladeOfOlympus", "OLY_BladesOfChaos", "OLY_LeviathanAxe", "OLY_Mjolnir", "OLY_HuldraPick",
            "OLY_GuardianShield", "OLY_Draupnir", "OLY_TalonBow", "OLY_NemeanCestus", "OLY_RunicQuiver",
            "OLY_ValkyrieChest", "OLY_ValkyrieLegs", "OLY_ValkyrieHelmet",
            "OLY_RageChest", "OLY_RageLegs", "OLY_RageHelmet", "OLY_RageCloak",
            "OLY_ThorChest", "OLY_ThorLegs", "OLY_ThorHood", "OLY_ThorCloak",
        };

        [Fact]
        public void LoadsAndWritesItsSettings()
        {
            string log = Run(out string root);
            // The log must name the version and the folder it loaded from, with no registration
            // failure.
            Assert.Contains("OlympianArsenal 2.3.1 loaded from " + AppContext.BaseDirectory.TrimEnd('/'), log);
            Assert.DoesNotContain("failed to register", log);
            string file = Path.Combine(root, "config", "com.olympianarsenal.valheim.cfg");
            string cfg = File.ReadAllText(file);
            Assert.Contains("[99 Debug]", cfg);
            Assert.Contains("Trace attacks = false", cfg);

            // A second start reads the file back.
            File.WriteAllText(file, cfg.Replace("Trace attacks = false", "Trace attacks = true"));
            // Reusing the same root makes the second start read the edited file, so the debug
            // trace comes back true.
            Run(out _, root);
            var config = Chainloader.PluginInfos["com.olympianarsenal.valheim"].Instance.Config;
            Assert.True(config.TryGetEntry(new ConfigDefinition("99 Debug", "Trace attacks"), out ConfigEntry<bool> trace));
            Assert.True(trace.Value);
        }

        [Fact]
        public void RegistersEveryItemWithItsRecipe()
        {
            Run(out _);
            foreach (string name in Items)
            {
                Assert.True(ObjectDB.instance.GetItemPrefab(name), name + " is in ObjectDB");
                Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item && r.m_item.name == name);
                ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;
                // Both the name and the description must localize to text with no '$' left in it.
                Assert.DoesNotContain("$", Localization.instance.Localize(shared.m_name) + Localization.instance.Localize(shared.m_description));
            }
        }

        internal static string Run(out string root, string reuse = null, string otherPlugins = null)
        {
            // A unique temporary folder per run unless a root is reused.
            root = reuse ?? Path.Combine(Path.GetTempPath(), "oly-" + Guid.NewGuid().ToString("N"));
            TextWriter was = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try { Host.Start(bepInExRoot: root, otherPlugins: otherPlugins); }
            finally { System.Console.SetOut(was); }
            return log.ToString();
        }
    }
}
