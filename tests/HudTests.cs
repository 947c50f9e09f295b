/*
 * Each test starts a game through Play, sets up gear, settings or console cheats, lets frames
 * pass, and then checks HUD pieces for their active state, texts, fill amounts and positions. Part
 * resolves paths under the "OLY_Hud" child of Hud.instance's root, and Text reads the TMP_Text at
 * a path below a piece. A missing path makes Find return null, so a renamed child fails with a
 * NullReferenceException at the lookup rather than at the assert. Click fires a button's handler
 * and waits two frames so the HUD can redraw.
 */
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace OlympianArsenal.Tests
{
    /// <summary>The Olympian HUD's parts, built under the game's HUD root, and the Rage and Thor bars.</summary>
    public class HudTests
    {
        /// <summary>
        /// A level 2 quiver is given and filled with 15 wood arrows by console command. The bow is
        /// given last, and the row is then expected on screen, with the count on its first plate
        /// and as many slots as the level.
        /// </summary>
        [Fact]
        public void WornQuiverWithArrowsShowsItsRowWithTheCount()
        {
            Play.Start();
            Play.Give("OLY_RunicQuiver", 2);
            Play.Cheat("oly_quiver fill ArrowWood:15");
            Play.Give("Bow");

            Transform row = Part("OLY_HudQuiver");
            Assert.True(row.gameObject.activeSelf);
            Assert.Equal("15", Text(row, "Plates/Plate0/Count"));
            Assert.True(row.Find("Slot1").gameObject.activeSelf);          // a level 2 quiver: two slots
            Assert.False(row.Find("Slot2").gameObject.activeSelf);
        }

        [Fact]
        public void LeftBarsFadeWhenIdleAndRightRunesShowKeysAndCooldowns()
        {
            Player p = Play.Start();
            // The test lets 420 frames pass with no input before it checks that the left block has
            // faded.
            Play.Frames(7 * 60);
            Transform left = Part("OLY_HudLeft");
            Assert.Equal(0f, left.GetComponent<CanvasGroup>().alpha);      // idle: faded out

            // Alpha is compared exactly, 0 before the hit and 1 after it, so a fade that stops
            // short of either end fails.
            p.Damage(new HitData { m_damage = { m_blunt = 10f } });
            Play.Frames(2);
            Assert.Equal(1f, left.GetComponent<CanvasGroup>().alpha);      // a hit brings it back at once
            // The number is the health rounded up: 24.3 health shows "25".
            Assert.Equal(Mathf.CeilToInt(p.GetHealth()).ToString(), Text(left, "Num_health"));
            // The fill must lie strictly inside 0.01..0.99, so a bar stuck at full or empty after
            // a 10 blunt hit fails.
            Assert.InRange(Fill(left, "l_bar_health_full"), 0.01f, 0.99f);
            Play.Frames(60);                                               // the hit's stagger wears off

            Play.Give("OLY_LeviathanAxe", 4);
            Transform runes = Part("OLY_HudRight/Crest");
            Assert.True(runes.gameObject.activeInHierarchy);
            Assert.Equal("MMB", Text(runes, "Key0"));                      // the Special 1 and 2 keys
            Assert.Equal("M5", Text(runes, "Key1"));
            // A foe 3 m ahead gives the rune something to hit; KeyCode.Mouse4 is the fifth mouse
            // button, the key labelled "M5" above.
            Play.Creature(new Vector3(0f, 0f, 3f));
            Play.Tap(KeyCode.Mouse4, 60);
            Assert.True(runes.Find("Veil1").gameObject.activeSelf);
            Assert.True(int.Parse(Text(runes, "Text1")) > 0);              // the seconds left on the rune
            // The cooldown is kept on the rune: the player must carry no status effect whose name
            // starts with SE_OLY_Cooldown_.
            Assert.DoesNotContain(p.GetSEMan().GetStatusEffects(), s => s.name.StartsWith("SE_OLY_Cooldown_"));
        }

        [Fact]
        public void CompassShowsPinsTheClockAndTheBossBarAndTheMapGetsItsBorder()
        {
            Play.Start();
            // The pin lies 120 m along z and the text expects "120 m", so the player is taken to
            // stand at the origin.
            Minimap.instance.AddPin(new Vector3(0f, 0f, 120f), Minimap.PinType.Icon0, "Camp", true, false);
            Play.Frames(2);
            Transform compass = Part("OLY_HudCompass");
            Assert.Contains(compass.GetComponentsInChildren<TextMeshProUGUI>(), t => t.text == "Camp  ·  120 m");
            Assert.Equal("Day 1", Text(compass, "Day"));
            // A word, the dot separator, then a 12-hour clock, e.g. "Dawn  ·  6:30 AM"; a 24-hour
            // time such as 18:30 fails.
            Assert.Matches(@"^\w+  ·  \d{1,2}:\d\d [AP]M$", Text(compass, "Time"));
            Assert.Equal(1f, Part("OLY_HudMap/Frame").localScale.x, 3);     // fitted to the 188 px small map

            // A 500-health creature 30 m away, named so the bar title can be checked.
            Character boss = Play.Creature(new Vector3(0f, 0f, 30f), 500f, "Eikthyr");
            typeof(Character).GetField("m_boss", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(boss, true);   // as its prefab has it
            // 100 blunt off 500 leaves 400: the text reads "400 / 500" and the fill 400 / 500 =
            // 0.8, so the test assumes the hit lands unreduced.
            boss.Damage(new HitData { m_damage = { m_blunt = 100f } });
            Play.Frames(2);
            Transform bar = Part("OLY_HudBoss");
            Assert.True(bar.gameObject.activeSelf);
            Assert.Equal("Eikthyr", Text(bar, "Name"));
            Assert.Equal("400 / 500", Text(bar, "Health"));
            Assert.Equal(0.8f, bar.Find("Fill").GetComponent<Image>().fillAmount, 3);
        }

        [Fact]
        public void PlayersPanelOnTheBigMapSavesWhoIsHidden()
        {
            Player p = Play.Start();
            // Two fake players are added by cheat so the panel has rows; the big map must be open
            // before its button is looked up.
            Play.Cheat("oly_hud fakeplayers 2");
            Minimap.instance.m_mode = Minimap.MapMode.Large;
            Play.Frames(2);
            Transform map = Minimap.instance.m_largeRoot.transform;
            Click(map.Find("OLY_CompassPlayersButton"));
            Transform row = map.Find("OLY_CompassPlayers/Row0");
            Assert.True(row.gameObject.activeInHierarchy);
            Assert.Equal("Bjorn", row.GetComponentsInChildren<Text>().First().text);

            Click(row.GetComponentsInChildren<Button>().First().transform);
            // Hiding is saved on the player as name, tab, 1: "Bjorn\t1".
            Assert.Equal("Bjorn\t1", p.m_customData["oly_compass_players"]);
            Assert.Contains(row.GetComponentsInChildren<Text>(), t => t.text == "Hidden");
            // The fake players are set back to none, so later tests in the same process start
            // without them.
            Play.Cheat("oly_hud fakeplayers 0");
        }

        [Fact]
        public void RageAndThorBarsShowTheMeterAboveTheAdrenalineBar()
        {
            Player p = Play.Start();
            // With the HUD's armor ring off, the meter is expected on its own bar beside the
            // adrenaline bar.
            Play.Setting("Olympian HUD", "Runic attacks and armor ability", false);
            Play.Wear(Play.RageSet);
            Play.Cheat("oly_rage fill 40");
            Transform bar = Hud.instance.m_adrenalineBarRoot.parent.Find("OLY_RageBar");
            Assert.True(bar.gameObject.activeSelf);
            Assert.Equal("RAGE 40", Text(bar, "Text"));
            // The fill width comes from the anchor, not Image.fillAmount: rage 40 sets anchorMax.x
            // to 0.4.
            Assert.Equal(0.4f, ((RectTransform)bar.Find("Fill")).anchorMax.x, 3);

            // ToList fixes the equipped items first, so each one is unequipped from a settled
            // list.
            foreach (ItemDrop.ItemData worn in p.GetInventory().GetAllItems().Where(i => i.m_equipped).ToList()) p.UnequipItem(worn);
            Play.Wear(Play.ThorSet);
            Play.Cheat("oly_thor fill 75");
            // Once the rage set is off, its bar must hide even while the Thor set is worn.
            Assert.False(bar.gameObject.activeSelf);
            bar = Hud.instance.m_adrenalineBarRoot.parent.Find("OLY_ThorBar");
            Assert.True(bar.gameObject.activeSelf);
            Assert.Equal("GOD OF THUNDER 75", Text(bar, "Text"));

            Play.Setting("Olympian HUD", "Runic attacks and armor ability", true, 2);
            Assert.False(bar.gameObject.activeSelf);                       // the HUD's armor ring shows it instead
            Assert.Equal("75%", Text(Part("OLY_HudRight/Armor"), "Charge"));
        }

        [Fact]
        public void EatenFoodShowsItsIconAndTimeLeftInTheLeftBlock()
        {
            Player p = Play.Start();
            Transform left = Part("OLY_HudLeft");
            Assert.False(left.Find("Food0").gameObject.activeSelf);        // nothing eaten yet

            // The meat is given unequipped; EatFood returns true when it is eaten.
            Assert.True(p.EatFood(Play.Give("CookedMeat", equip: false)));
            Play.Frames(2);
            Assert.True(left.Find("Food0").gameObject.activeSelf);
            Assert.Equal("CookedMeat", left.Find("Food0").GetComponent<Image>().sprite.name);
            Assert.Equal("20m", Text(left, "FoodTime0"));                  // 1200 s, in whole minutes
            Assert.False(left.Find("Food1").gameObject.activeSelf);

            p.GetFoods()[0].m_time = 42.5f;                                // its last minute: seconds
            Play.Frames(2);
            // 42.5 s left shows "42s", so the seconds are not rounded up.
            Assert.Equal("42s", Text(left, "FoodTime0"));
        }

        [Fact]
        public void QuiverRowWithMoreThanFourSlotsGivesEverySlotItsOwnPlace()
        {
            Play.Start();
            // Slots per level "1, 2, 3, 6": level 4 gets six, more than four.
            Play.Setting("Runic Quiver", "Arrow types per level", "1, 2, 3, 6", 0);
            Play.Give("OLY_RunicQuiver", 4);
            Play.Cheat("oly_quiver fill ArrowWood:15");
            Play.Give("Bow");                                              // no weapon of ours: the row sits on the bare crest

            Transform row = Part("OLY_HudQuiver");
            Assert.True(row.Find("Slot5").gameObject.activeSelf);          // six slots
            // The anchored position of each of Slot0..Slot5 is collected; six distinct values mean
            // no two slots share a place.
            var at = Enumerable.Range(0, 6).Select(i => ((RectTransform)row.Find("Slot" + i)).anchoredPosition).ToList();
            Assert.Equal(6, at.Distinct().Count());                        // none left stacked on another
        }

        /// <summary>
        /// Every HUD piece is looked up below Hud.instance.m_rootObject/OLY_Hud.
        /// </summary>
        private static Transform Part(string path) => Hud.instance.m_rootObject.transform.Find("OLY_Hud/" + path);

        /// <summary>
        /// TMP_Text covers both UI and world TextMeshPro labels.
        /// </summary>
        private static string Text(Transform t, string path) => t.Find(path).GetComponent<TMP_Text>().text;

        /// <summary>
        /// Only direct children are searched, by exact name; First throws when none matches.
        /// </summary>
        private static float Fill(Transform t, string name) =>
            t.Cast<Transform>().Where(c => c.name == name).Select(c => c.GetComponent<Image>().fillAmount).First();

        private static void Click(Transform t)
        {
            // The handler is invoked directly, so the button's interactable state and raycasts are
            // not involved.
            t.GetComponent<Button>().onClick.Invoke();
            Play.Frames(2);
        }

    }
}
