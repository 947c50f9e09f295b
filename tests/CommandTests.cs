/*
 * Drives the mod's console commands through Play.Console and compares the text they print. It
 * covers oly_dump, oly_tune, oly_fx, oly_rage, oly_thor, oly_stand, oly_hugin, oly_hud and
 * oly_quiver, each with tests for its working path and for bad or missing input. Every test goes
 * through Start, which makes sure cheat commands are on first. Most checks match a fixed prefix or
 * fragment of the output, so changing the wording breaks them. Some also check the state a command
 * changed: health, screen width, stand attachments or spawned objects.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    /// <summary>The mod's console commands, typed into the game's console after devcommands.</summary>
    public class CommandTests
    {
        private static Player Start()
        {
            Player p = Play.Start();
            // Terminal.m_cheat is static, so its value carries over between tests. If an earlier
            // test left it on, the first devcommands turns it off and prints False, and the second
            // turns it back on.
            if (!Play.Console("devcommands").Contains("True")) Play.Console("devcommands");
            return p;
        }

        [Fact]
        public void DumpWritesAFilePerPrefab()
        {
            Start();
            string said = Play.Console("oly_dump OLY_Mjolnir");
            // The dump is written under BepInEx's root path, in olympus-dumps, as one file named
            // after the prefab.
            string file = Path.Combine(Paths.BepInExRootPath, "olympus-dumps", "OLY_Mjolnir.txt");
            Assert.Contains("oly_dump: OLY_Mjolnir -> " + file, said);
            // Besides the prefab's own file, the command also reports files for _env and
            // _equipped.
            Assert.Contains("oly_dump: _env -> ", said);
            Assert.Contains("oly_dump: _equipped -> ", said);
            Assert.Contains("SharedData", File.ReadAllText(file));
        }

        [Fact]
        public void DumpNamesAPrefabItCannotFind()
        {
            Start();
            Assert.Contains("oly_dump: prefab not found: nosuch", Play.Console("oly_dump nosuch"));
        }

        [Fact]
        public void TuneMovesModelsAndSettings()
        {
            Start();
            Assert.Contains("mjolnir: pos=(1.00, 2.00, 3.00)", Play.Console("oly_tune mjolnir pos 1 2 3"));
            // Scale is added to the position set just before; the rotation, never given, stays at
            // zero.
            Assert.Contains("mjolnir: pos=(1.00, 2.00, 3.00) rot=(0.00, 0.00, 0.00) scale=2", Play.Console("oly_tune mjolnir scale 2"));
            Assert.Contains("shield fold: 0.5", Play.Console("oly_tune shield fold 0.5"));
            Assert.Contains("spread=40", Play.Console("oly_tune chaosback spread 40"));
            Assert.Contains("scale=1.5", Play.Console("oly_tune nemean scale 1.5"));
        }

        [Fact]
        public void TuneWithMissingNumbersOrAnUnknownWordShowsItsHelp()
        {
            Start();
            // The settings are read before the bad calls and compared after them, so a rejected
            // command must change nothing.
            string was = Play.Console("oly_tune mjolnir show");
            // Only one of the three numbers that pos needs is given.
            Assert.StartsWith("oly_tune [olympus", Play.Console("oly_tune mjolnir pos 1"));
            Assert.StartsWith("oly_tune [olympus", Play.Console("oly_tune nemean bogus"));
            Assert.StartsWith("oly_tune [olympus", Play.Console("oly_tune chaosback bogus"));
            Assert.Equal(was, Play.Console("oly_tune mjolnir show"));
        }

        [Fact]
        public void FxSpawnsEffectsAtTheCrosshair()
        {
            Player p = Start();
            Assert.Contains("oly_fx: OLY_EmberBurst x3 at", Play.Console("oly_fx OLY_EmberBurst 3"));
            // Exactly three OLY_EmberBurst objects should stand within 2 m of the point 4 m ahead
            // of the player.
            Assert.Equal(3, Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Count(t => t.name.StartsWith("OLY_EmberBurst") && Vector3.Distance(t.position, p.transform.position + p.transform.forward * 4f) < 2f));
            Assert.Contains("effects of ours:", Play.Console("oly_fx list"));
            Assert.Contains("oly_fx: playing", Play.Console("oly_fx all"));
            // After "all", stop has something to end; with nothing playing, it says so instead.
            Assert.Equal("oly_fx: stopped", Play.Console("oly_fx stop"));
            Assert.StartsWith("oly_fx: Mjolnir landing flash and thud x2 at", Play.Console("oly_fx landing 2"));
            Assert.Contains("oly_fx: Eye of the Storm (arc) at the crosshair", Play.Console("oly_fx eye arc"));
            Assert.Contains("oly_fx: sky bolt (style A) x1", Play.Console("oly_fx bolt A"));
            Assert.Contains("oly_fx: Shockwave look 2 ShockRing", Play.Console("oly_fx shockwave 2"));
            Assert.Contains("oly_fx: Draupnir blast look '1'", Play.Console("oly_fx draupnir"));
            Assert.Contains("oly_fx: OLY_DashArc", Play.Console("oly_fx dash"));
            Assert.Contains("oly_fx pickping: a near ping", Play.Console("oly_fx pickping"));
            Assert.Contains("oly_fx guardparry: hold the Guardian Shield", Play.Console("oly_fx guardparry"));
            Play.Give("OLY_Mjolnir");
            Assert.Contains("oly_fx look: showing level 3", Play.Console("oly_fx look 3"));
        }

        [Fact]
        public void FxRefusesWhatItDoesNotKnow()
        {
            Start();
            Assert.StartsWith("oly_fx <effect> [count]", Play.Console("oly_fx"));
            Assert.StartsWith("oly_fx: prefab not found: nosuch", Play.Console("oly_fx nosuch"));
            Assert.Equal("oly_fx bolt [A|B|ground] [count]", Play.Console("oly_fx bolt Q"));
            Assert.StartsWith("oly_fx shockwave [1|2|3]", Play.Console("oly_fx shockwave 9"));
            Assert.StartsWith("oly_fx eye [rings|arc|clap|sound]", Play.Console("oly_fx eye zz"));
            Assert.Equal("oly_fx: nothing playing", Play.Console("oly_fx stop"));
        }

        [Fact]
        public void RageFillsStartsStopsAndRoars()
        {
            Player p = Start();
            Play.Wear(Play.RageSet);
            Assert.Contains("bar 100 / 100, wearing the set True", Play.Console("oly_rage fill 100"));
            Assert.Contains("Rage ON (level 1)", Play.Console("oly_rage start"));
            Assert.Contains("Rage off", Play.Console("oly_rage stop"));
            Assert.Contains("bar 0 / 100", Play.Console("oly_rage empty"));
            Assert.Contains("bar 100 / 100", Play.Console("oly_rage fill abc"));   // an unreadable number: the default 100
            Play.Console("oly_rage empty");
            // The creature 2 m ahead must be staggered by a roar even though the bar was just
            // emptied.
            Character c = Play.Creature(p.transform.position + p.transform.forward * 2f);
            Play.Console("oly_rage roar");
            Assert.True(c.IsStaggering());
        }

        [Fact]
        public void RageWillNotStartWithoutTheSet()
        {
            Start();
            Play.Console("oly_rage fill 100");
            string said = Play.Console("oly_rage start");
            Assert.Contains("oly_rage: can't start", said);
            Assert.Contains("Rage off", said);
            // An unknown word falls back to the bar report.
            Assert.StartsWith("oly_rage: bar 100 / 100", Play.Console("oly_rage bogus"));
        }

        [Fact]
        public void ThorFillsStartsStopsAndBlasts()
        {
            Player p = Start();
            Play.Wear(Play.ThorSet);
            Assert.Contains("bar 100 / 100, wearing the set True (on True)", Play.Console("oly_thor fill 100"));
            Assert.Contains("Power of Thor ON (level 1)", Play.Console("oly_thor start"));
            Assert.Contains("Power of Thor off", Play.Console("oly_thor stop"));
            Play.Console("oly_thor empty");
            Assert.Contains("bar 100 / 100", Play.Console("oly_thor fill abc"));   // an unreadable number: the default 100
            Play.Give("OLY_Mjolnir");
            Character c = Play.Creature(p.transform.position + p.transform.forward * 2f);
            Play.Console("oly_thor blast");
            Assert.True(c.GetHealth() < 1000f);
            Assert.StartsWith("oly_thor cloud: sphere shading 12,", Play.Console("oly_thor cloud 12"));   // the soft cloud's smoke material
        }

        [Fact]
        public void ThorWillNotStartWithoutTheSet()
        {
            Start();
            Play.Console("oly_thor fill 100");
            string said = Play.Console("oly_thor start");
            Assert.Contains("oly_thor: can't start", said);
            Assert.Contains("Power of Thor off", said);
            Assert.StartsWith("oly_thor: bar 100 / 100", Play.Console("oly_thor bogus"));
        }

        [Fact]
        public void StandShowsTunesPutsAndClears()
        {
            Player p = Start();
            Assert.Contains("oly_stand olympus (OLY_BladeOfOlympus):", Play.Console("oly_stand olympus show"));
            Assert.Contains("oly_stand olympus Vertical:", Play.Console("oly_stand olympus v scale 2"));
            Assert.Contains("scale 2", Play.Console("oly_stand olympus v scale 2"));
            // Distance 2 and height 1 give the position (0, 1, 2), with yaw 180.
            Assert.Contains("oly_stand place OLY_Mjolnir at (0.00, 1.00, 2.00) yaw 180", Play.Console("oly_stand place OLY_Mjolnir 2 1"));

            var go = new GameObject("itemstand");
            go.transform.position = p.transform.position + p.transform.forward * 2f;
            go.AddComponent<ZNetView>();
            ItemStand stand = go.AddComponent<ItemStand>();
            // A frame passes so the new stand is in play before the command searches within 6 m.
            Play.Frames(1);
            // The stand was placed 2 m ahead, which the command reports as (0, 0, 2).
            Assert.Equal("oly_stand put olympus level 2 on itemstand at (0.00, 0.00, 2.00)", Play.Console("oly_stand put olympus 2"));
            Assert.True(stand.HaveAttachment());
            Assert.Equal("oly_stand clear: itemstand", Play.Console("oly_stand clear"));
            Assert.False(stand.HaveAttachment());
        }

        [Fact]
        public void StandReportsWhatIsWrongOrMissing()
        {
            Start();
            Assert.StartsWith("oly_stand: oly_stand <olympus|", Play.Console("oly_stand nosuch show"));
            Assert.StartsWith("oly_stand: oly_stand <olympus|", Play.Console("oly_stand olympus v bogus"));
            // With the scale value missing, the exception's own message is printed after the
            // command's name.
            Assert.Equal("oly_stand: Index was outside the bounds of the array.", Play.Console("oly_stand olympus v scale"));
            Assert.Equal("oly_stand: put <item> [level]", Play.Console("oly_stand put nope"));
            Assert.Equal("oly_stand: no prefab nope", Play.Console("oly_stand place nope 2 1"));
            // With no stand nearby, put and clear each name the 6 m range they searched.
            Assert.Equal("oly_stand: no empty item stand within 6 m", Play.Console("oly_stand put olympus"));
            Assert.Equal("oly_stand: no filled item stand within 6 m", Play.Console("oly_stand clear"));
        }

        [Fact]
        public void HuginCraftsShowsAndResets()
        {
            Player p = Start();
            // Takes the first recipe that makes OLY_Mjolnir and puts each requirement's level 1
            // amount in the bag, so the craft can be paid for.
            Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.m_item && r.m_item.name == "OLY_Mjolnir");
            foreach (Piece.Requirement req in recipe.m_resources)
                p.GetInventory().AddItem(req.m_resItem.name, req.GetAmount(1), 1, 0, 0L, "");
            // Crafting sets the due key oly_hugin_due_mjolnir and reports Hugin and tutorials both
            // on.
            Assert.Equal("oly_hugin: crafted OLY_Mjolnir (bag now has 1)\noly_hugin: oly_hugin_due_mjolnir; Hugin on, tutorials on",
                Play.Console("oly_hugin craft OLY_Mjolnir"));
            Assert.Equal("oly_hugin: forgot 2 keys", Play.Console("oly_hugin reset")); // due, and read once the raven told it
            Assert.Equal("oly_hugin: no keys; Hugin on, tutorials on", Play.Console("oly_hugin"));
            Assert.Equal("oly_hugin: queued mjolnir", Play.Console("oly_hugin show mjolnir"));
        }

        [Fact]
        public void HuginCannotCraftWhatHasNoRecipe()
        {
            Start();
            Assert.Equal("oly_hugin: no inventory or no recipe for Nope", Play.Console("oly_hugin craft Nope"));
            // With no materials, the command still answers "crafted", but the bag holds 0 and no
            // key is set.
            Assert.Equal("oly_hugin: crafted OLY_Mjolnir (bag now has 0)\noly_hugin: no keys; Hugin on, tutorials on",
                Play.Console("oly_hugin craft OLY_Mjolnir"));
            Assert.Equal("oly_hugin: no keys; Hugin on, tutorials on", Play.Console("oly_hugin show"));
        }

        [Fact]
        public void HudSetsSwitchesAndPutsInputsInHand()
        {
            Player p = Start();
            Assert.Equal("oly_hud: Compass = false", Play.Console("oly_hud set compass false"));
            // hurt 50 halves 25 health to 12.5, which the report shows as 13.
            Assert.Equal("oly_hud: health 13 / 25", Play.Console("oly_hud hurt 50"));
            Assert.Equal(12.5f, p.GetHealth(), 2);
            Assert.StartsWith("oly_hud: stamina 20,", Play.Console("oly_hud tired 20"));
            Assert.Equal("oly_hud: lacking eitr", Play.Console("oly_hud lack eitr"));
            Assert.StartsWith("oly_hud: screen 800 x 600", Play.Console("oly_hud screen 800 600"));
            // The screen switch changes Screen.width itself, not just the report.
            Assert.Equal(800, Screen.width);
            Assert.Equal("oly_hud: gui scale 1.2", Play.Console("oly_hud guiscale 1.2"));
            Assert.Equal("oly_hud: gamepad labels on", Play.Console("oly_hud padlabels 1"));
            // Asking for 50 made-up players gives 20.
            Assert.Equal("oly_hud: 20 made-up players in the compass players menu", Play.Console("oly_hud fakeplayers 50"));
            Assert.Equal("oly_hud: pin font 14", Play.Console("oly_hud pinfont 14"));
            Assert.Equal("oly_hud: labels mode 2", Play.Console("oly_hud labels 2"));
            Assert.Equal("oly_hud: pin 'Home' at 90 deg, 20 m", Play.Console("oly_hud pin Home 90 20 home"));
            // Clearing counts only the one pin made above.
            Assert.Equal("oly_hud: removed 1 test pins", Play.Console("oly_hud pins clear"));
            Assert.Equal("oly_hud ui: nothing at that point", Play.Console("oly_hud ui 100 100"));
            // The debug switches last the whole run, as in the game: put them back.
            foreach (string back in new[] { "screen reset", "guiscale reset", "padlabels 0", "fakeplayers 0", "pinfont 2" })
                Play.Console("oly_hud " + back);
        }

        [Fact]
        public void HudRefusesUnknownSwitchesAndWords()
        {
            Start();
            Assert.Equal("oly_hud: no such switch: nosuch", Play.Console("oly_hud set nosuch 1"));
            Assert.Equal("oly_hud: the guardian power is not running", Play.Console("oly_hud gpleft 5"));
            Assert.StartsWith("oly_hud ui <x> <y>", Play.Console("oly_hud"));
            Assert.StartsWith("oly_hud ui <x> <y>", Play.Console("oly_hud ui a b"));
        }

        [Fact]
        public void QuiverFillsLocksShowsAndOpens()
        {
            Player p = Start();
            Play.Give("OLY_RunicQuiver");
            Assert.StartsWith("oly_quiver: filled", Play.Console("oly_quiver fill ArrowWood:5"));
            Assert.Equal("oly_quiver: slot 0 locked to ArrowWood", Play.Console("oly_quiver lock 0 ArrowWood"));
            string status = Play.Console("oly_quiver");
            Assert.Contains("worn level 1, 1 slots", status);
            // Slot 0 holds the five ArrowWood and is locked to the same item.
            Assert.Contains("[0] ArrowWood x5 lock ArrowWood", status);
            Assert.Contains("ammo item ArrowWood x5", status);
            // Asking for 100 arrows shows 64.
            Assert.StartsWith("oly_quiver: a full quiver shows 64 arrows, the game's own feathers", Play.Console("oly_quiver arrows 100 plain"));
            // The inventory window is opened first, so "open" then reports it open.
            InventoryGui.instance.Show(null);
            Play.Frames(2);
            Assert.Equal("oly_quiver: window open", Play.Console("oly_quiver open"));
        }

        [Fact]
        public void QuiverNeedsOneWornAndARealSlot()
        {
            Start();
            Assert.Equal("oly_quiver: none worn", Play.Console("oly_quiver"));
            Assert.Equal("oly_quiver: no quiver worn (or read-only)", Play.Console("oly_quiver fill ArrowWood"));
            Play.Give("OLY_RunicQuiver");
            // Even with a quiver worn, slot 1 does not exist: level 1 has one slot, numbered 0.
            Assert.Equal("oly_quiver: no quiver worn, or no such slot", Play.Console("oly_quiver lock 1 ArrowWood"));
            // Wood is refused as not an arrow, yet the command still goes on to its filled report.
            Assert.StartsWith("oly_quiver: Wood is not an arrow\noly_quiver: filled", Play.Console("oly_quiver fill Wood"));
        }
    }
}
