/*
 * Runs the mod's armor sets in the test game and checks what a player would notice: the set bonus
 * icon, damage taken from a fall and a blow, stamina spent, the rage and Thor bars, and tooltip
 * text. Each test starts a player with Play.Start, gives or wears items, advances frames and then
 * reads the result. Results come from status effects, health, or bar values kept as strings in the
 * player's m_customData. The helpers share one rhythm: WearRage gives the set 30 frames to settle,
 * Swing holds the attack input for 60 frames, and Fill raises a bar before a key press tries to
 * start its power.
 */
using System.Globalization;
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    public class ArmorTests
    {
        [Fact]
        public void ValkyrieSetGivesArmorByLevelAndItsBonusAtTheLowestPiece()
        {
            Player p = Play.Start();
            Play.Give("OLY_ValkyrieChest", 2);
            Play.Give("OLY_ValkyrieLegs", 4);
            Play.Give("OLY_ValkyrieHelmet", 3);
            Play.Frames(40);
            Assert.Equal("II", Effect(p, "SE_OLY_ValkyrieSet").GetIconText());   // the lowest piece's level

            // An 8 m fall costs 25 bare; a level 2 set takes 25% + (90% - 25%) / 3 of it away.
            float took = 0f;
            // Each damage event overwrites took, so the asserts below see only the latest hit.
            // After the fall, that hit is the landing.
            p.m_onDamaged += (d, a) => took = d;
            p.transform.position = new Vector3(0f, 8f, 0f);
            Play.Frames(200);
            // 1 - 0.25 - 0.65 / 3 ≈ 0.5333, so a 25 fall leaves about 13.33 taken. The lower end,
            // worked from 24.5, is about 13.07 and allows for a slightly shorter fall.
            Assert.InRange(took, 24.5f * (1f - 0.25f - 0.65f / 3f), 25f * (1f - 0.25f - 0.65f / 3f));

            // Armor 20 + 6 a level: 26 + 38 + 32 = 96 turn a 40 blow into 40² / (4 × 96).
            p.Heal(100f);
            p.Damage(Blow(null, 40f));
            Play.Frames(2);
            // The blow has no attacker. 40 × 40 / 384 ≈ 4.167, and it is compared to three decimal
            // places.
            Assert.Equal(40f * 40f / (4f * 96f), took, 3);
        }

        [Fact]
        public void SpartanRageFillsStartsOnTheKeyDrainsAndIsSaved()
        {
            Player p = Play.Start();
            WearRage();
            Play.Give("OLY_LeviathanAxe");
            // The creature stands 1.5 m ahead, where the swing below is expected to hit it.
            Play.Creature(new Vector3(0f, 0f, 1.5f));

            Swing(p);
            float bar = Saved(p, "oly_rage_bar");
            Assert.InRange(bar, 1f, 3f);                      // a hit dealt: 1 point, and more for a big share of health
            Play.Tap(KeyCode.B);
            // One hit gives 1 to 3 points, far short of half a bar, so B starts nothing yet.
            Assert.False(p.GetSEMan().HaveStatusEffect("SE_OLY_Rage".GetStableHashCode()));   // needs half a bar

            Fill("oly_rage");
            Play.Tap(KeyCode.B);
            Assert.True(p.GetSEMan().HaveStatusEffect("SE_OLY_Rage".GetStableHashCode()));
            Play.Frames(60);
            // The tests count 60 frames as a second (see the 5 * 60 waits in ChaosTests). A full
            // bar of 100 burning over 10 s loses about 10 a second and sits near 90; the range 80
            // to 95 allows for frame timing.
            Assert.InRange(Saved(p, "oly_rage_bar"), 80f, 95f);     // a full bar burns 10 s at level 1
        }

        [Fact]
        public void AParryOfACreaturesHitFillsTheRageBar()
        {
            Player p = Play.Start();
            WearRage();
            Play.Give("ShieldBronzeBuckler");
            Character foe = Play.Creature(new Vector3(0f, 0f, 1.5f));
            DraupnirTests.Hold(p, true, 2);                   // raised just now: a parry
            p.Damage(DraupnirTests.Blow(foe, 10f));
            Play.Frames(2);
            Assert.Equal(4f, Saved(p, "oly_rage_bar"));        // 4 points a parry; the stopped hit takes nothing
        }

        [Fact]
        public void BondOfTheBearCutsAxeStaminaAndFreezesOnAFullBarRage()
        {
            Player p = Play.Start();
            WearRage();
            ItemDrop.ItemData axe = Play.Give("OLY_LeviathanAxe");

            float stamina = p.GetStamina();
            Swing(p);
            // 0.85 times the axe's own attack stamina is a 15% cut. It is compared, to two
            // decimals, with what the swing actually drained.
            Assert.Equal(axe.m_shared.m_attack.m_attackStamina * 0.85f, stamina - p.GetStamina(), 2);

            // At 3 m the creature is inside the roar's 4 m radius.
            Character foe = Play.Creature(new Vector3(0f, 0f, 3f));
            Fill("oly_rage");
            float health = foe.GetHealth();
            Play.Tap(KeyCode.B);
            Assert.Equal(health - 10f, foe.GetHealth(), 2);        // the roar's 10 frost, within 4 m
        }

        [Fact]
        public void PowerOfThorFillsStartsOnTheKeyAndKeepsTheWearerDry()
        {
            Player p = Play.Start();
            Play.Wear(Play.ThorSet);
            Play.Give("OLY_Mjolnir");
            Character foe = Play.Creature(new Vector3(0f, 0f, 1.5f));

            Swing(p);
            Assert.True(Saved(p, "oly_thor_bar") > 0f);
            // A wet environment named Rain is added to the list before the frames run, yet the Wet
            // effect must stay absent.
            EnvMan.instance.m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true });
            Play.Frames(5);
            Assert.False(p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));   // out in the rain, yet dry

            Fill("oly_thor");
            Play.Tap(KeyCode.B);
            Assert.True(p.GetSEMan().HaveStatusEffect("SE_OLY_Thor".GetStableHashCode()));
            // A fresh creature is spawned so its health starts from the 1000 the assert below
            // assumes.
            foe = Play.Creature(new Vector3(0f, 0f, 1.5f));
            Swing(p);
            // Any loss from 1000 passes; the size of the powered hit is not checked.
            Assert.True(1000f - foe.GetHealth() > 0f);
        }

        [Fact]
        public void BondOfTheBearFeedsRageFromAxeCatchesSpearBlastsAndFrozenKills()
        {
            Player p = Play.Start();
            WearRage(2);
            Play.Setting("Spartan Rage", "Max points per hit", 0f);   // only the bond's points fill the bar
            Play.Give("OLY_LeviathanAxe");
            // The wall 10 m ahead and the creature 2 m off the line at 5 m set up the throw and
            // its return that the asserts below measure.
            var wall = new GameObject("wall");
            wall.transform.position = new Vector3(0f, 1f, 10f);
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.5f);
            Character beside = Play.Creature(new Vector3(2f, 0f, 5f), stagger: 0.3f, mass: 100f);
            p.SetControls(Vector3.zero, false, false, true, true, false, false, false, false, false, false);
            Play.Frames(60);
            Play.Tap(KeyCode.H, 60);
            Assert.True(beside.GetHealth() < 1000f);
            Assert.Equal(6f, Saved(p, "oly_rage_bar"));          // the catch after a hit on the way back
            Object.Destroy(wall);

            Play.Give("OLY_Draupnir");
            Play.Creature(new Vector3(0f, 0f, 6f), mass: 100f);
            p.SetControls(Vector3.zero, false, false, true, false, false, false, false, false, false, false);
            Play.Frames(90);
            Play.Tap(KeyCode.H, 10);
            // 6 + 2 × 2 = 10: the bar keeps the 6 from the axe and adds the blast's points.
            Assert.Equal(10f, Saved(p, "oly_rage_bar"));         // 2 for each of the two creatures in the blast

            // A hundred huge raises push the Axes skill as high as it goes, so the swings below
            // hit hard.
            for (int i = 0; i < 100; i++) p.GetSkills().RaiseSkill(Skills.SkillType.Axes, 1e6f);
            Play.Give("OLY_LeviathanAxe", 2);
            // This creature has 400 health, the amount the five swings must take down.
            Character foe = Play.Creature(new Vector3(0f, 0f, 1.5f), 400f, stagger: 5f, mass: 100f);
            for (int i = 0; i < 5; i++) Swing(p);                 // the 4th hit freezes, the 5th kills
            Assert.True(foe.IsDead());
            // The five swings raise the bar from 10 to 18.
            Assert.Equal(18f, Saved(p, "oly_rage_bar"));
        }

        [Fact]
        public void BondOfTheBearSpeedsAndStrengthensRunicAttacksAndAddsASpearInRage()
        {
            Player p = Play.Start();
            WearRage(4);
            Assert.Contains("Bond of the Bear (Leviathan Axe, Draupnir Spear)", Effect(p, "SE_OLY_RageSet").GetTooltipString());
            for (int i = 0; i < 100; i++) p.GetSkills().RaiseSkill(Skills.SkillType.Spears, 1e6f);
            Play.Give("OLY_Draupnir", 2);
            Play.Setting("Controls", "Special 1 key", KeyCode.Mouse3);
            Character foe = Play.Creature(new Vector3(0f, 0f, 10f), mass: 100f);
            Play.Tap(KeyCode.Mouse3, 90);                             // Splitting Throw
            // 1000 − 1.5 × 101 × 1.2 = 818.2, checked to one decimal: 101 per poke, 1.5 pokes per
            // throw, and the bond's 20%.
            Assert.Equal(1000f - 1.5f * 101f * 1.2f, foe.GetHealth(), 1);   // a throw's 1.5 pokes, +20%
            Transform runes = Hud.instance.m_rootObject.transform.Find("OLY_Hud/OLY_HudRight/Armor");
            // 12 s cut by a quarter is 9 s. 8 is also allowed because 90 frames have passed since
            // the throw and the counter may have ticked down.
            Assert.InRange(int.Parse(runes.Find("Text0").GetComponent<TMPro.TMP_Text>().text), 8, 9);   // 12 s cut by a quarter

            Fill("oly_rage");
            Play.Tap(KeyCode.B);
            // Two throws, each followed by 90 frames, leave spears out for the detonate prompt to
            // count.
            for (int i = 0; i < 2; i++)
            {
                p.SetControls(Vector3.zero, false, false, true, false, false, false, false, false, false, false);
                Play.Frames(90);
            }
            Transform prompt = Hud.instance.m_hoverName.transform.parent.Find("OLY_DraupnirPrompt");
            Assert.EndsWith("Detonate x2", prompt.GetComponent<TMPro.TextMeshProUGUI>().text);   // one more spear out
        }

        [Fact]
        public void RageSetTooltipShowsTheLevelLadderWithLaterLevelsGreyed()
        {
            Player p = Play.Start();
            WearRage(2);
            string tip = Effect(p, "SE_OLY_RageSet").GetTooltipString();
            // At set level 2, the first two durations must be orange and levels 3 and 4 grey
            // (#8a8a8a). The entries are joined by " / " and the line ends in a newline.
            Assert.Matches(@"A full bar lasts: (<color=orange>[^<]+</color> / ){2}<color=#8a8a8a>[^<]+</color> / <color=#8a8a8a>[^<]+</color>\n", tip);
        }

        private static void WearRage(int level = 1)
        {
            Play.Wear(Play.RageSet, level);
            // The 30 frames let the worn set's effect be in place before a test reads it.
            Play.Frames(30);
        }

        private static StatusEffect Effect(Player p, string name) =>
            p.GetSEMan().GetStatusEffect(name.GetStableHashCode());

        /// <summary>
        /// A key never written reads as 0. Invariant culture keeps "." as the decimal mark whatever
        /// the machine's locale.
        /// </summary>
        private static float Saved(Player p, string key) =>
            p.m_customData.TryGetValue(key, out string v) ? float.Parse(v, CultureInfo.InvariantCulture) : 0f;

        /// <summary>Fills the bar through the mod's console command, with cheats on.</summary>
        private static void Fill(string command)
        {
            Play.Cheat(command + " fill 100");
            Play.Frames(2);
        }

        private static void Swing(Player p)
        {
            // Only the attack flag is set; 60 frames give the swing time to finish and land.
            p.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            Play.Frames(60);
        }

        private static HitData Blow(Character from, float blunt)
        {
            // The hit carries only blunt damage and points straight ahead. The attacker may be
            // null, as the armor test passes it.
            var hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            hit.m_dir = Vector3.forward;
            hit.SetAttacker(from);
            return hit;
        }
    }
}
