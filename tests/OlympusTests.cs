using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    /// <summary>Blade of Olympus: its hits, Divine Reckoning, Judgment and Lightning Dash.</summary>
    public class OlympusTests
    {
        [Fact]
        public void HitsDealSlashAndLightningByLevelAndSometimesChain()
        {
            Player p = Ready(3);
            Random.InitState(14);
            Vector3 ahead = p.transform.forward * 1.5f;
            Character foe = Play.Creature(ahead, 10000f);
            Character beside = Play.Creature(ahead + p.transform.right * 3f, 10000f);
            int chained = 0;
            float level3 = Swings(p, foe, ahead, 25, () => chained++, beside);
            // The chain lightning forks to the foe beside on about a fifth of the hits.
            Assert.InRange(chained, 2, 10);
            p.EquipItem(p.GetInventory().AddItem("OLY_BladeOfOlympus", 1, 1, 0, 0L, ""));
            Play.Frames(2);
            float level1 = Swings(p, foe, ahead, 4, () => { }, beside);
            // At full Swords skill: slash 125 + 6 and lightning 35 + 5 per level above 1.
            Assert.Equal((137f + 45f) / (125f + 35f), level3 / level1, 2);
        }

        /// <summary>Swings at the foe (put back in front each time); the least damage a swing dealt.</summary>
        private static float Swings(Player p, Character foe, Vector3 ahead, int n, System.Action onChain, Character beside)
        {
            float least = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                foe.transform.position = ahead;       // the swing's push moves it away
                float was = foe.GetHealth(), besideWas = beside.GetHealth();
                Controls(p, attack: true);
                Play.Frames(70);
                Assert.True(foe.GetHealth() < was, "swing " + i + " hit");
                least = Mathf.Min(least, was - foe.GetHealth());
                if (beside.GetHealth() < besideWas) onChain();
            }
            return least;
        }

        [Fact]
        public void DivineReckoningSlamsWiderWithStormAndWrathThenCoolsDown()
        {
            Player p = Ready(4);
            Character near = Play.Creature(p.transform.forward * 2f, 10000f, stagger: 0.3f);
            Character wide = Play.Creature(p.transform.forward * 2f + p.transform.right * 5f, 20000f, stagger: 0.3f);
            Controls(p, secondary: true);
            Play.Frames(60);
            // Wrath of Olympus (level 4): 6 m instead of 4, and every foe staggers.
            Assert.True(near.GetHealth() < 10000f && wide.GetHealth() < 20000f);
            Assert.True(near.IsStaggering() && wide.IsStaggering());
            // Storm strike (level 3): a sky bolt on the strongest foe hit, on top of the slam.
            Assert.True(20000f - wide.GetHealth() > 10000f - near.GetHealth() + 50f);
            // The cooldown: a second slam at once does nothing.
            float nearWas = near.GetHealth();
            Play.Frames(60);
            Controls(p, secondary: true);
            Play.Frames(60);
            Assert.Equal(nearWas, near.GetHealth());
        }

        [Fact]
        public void JudgmentHeldStrikesTheFoesAndFizzlesWhenLetGo()
        {
            Player p = Ready(2);
            Play.Setting("", "Special 1 key", KeyCode.V);        // its default is the game's secondary attack button
            Character a = Play.Creature(new Vector3(3f, 0f, 0f), 1000f, stagger: 0.3f);
            Character b = Play.Creature(new Vector3(-3f, 0f, 2f), 1000f, stagger: 0.3f);
            Character far = Play.Creature(new Vector3(0f, 0f, -12f), 1000f, stagger: 0.3f);

            Input.Press(KeyCode.V);
            Play.Frames(8);
            Input.Release(KeyCode.V);              // let go before the wind-up ends
            Play.Frames(60);
            Assert.Equal(1000f, a.GetHealth());
            Assert.Equal(1000f, b.GetHealth());

            Play.Frames(60);                       // past the fizzle lockout
            Input.Press(KeyCode.V);
            Play.Frames(40);
            // Level 2 at full skill: 80 + 15 lightning each, with a heavy stagger; none beyond 8 m.
            Assert.Equal(1000f - 95f, a.GetHealth(), 1);
            Assert.Equal(1000f - 95f, b.GetHealth(), 1);
            Assert.True(a.IsStaggering() && b.IsStaggering());
            Assert.Equal(1000f, far.GetHealth());
            Input.Release(KeyCode.V);
        }

        [Fact]
        public void LightningDashRunsThroughFoesAndStopsAtAWall()
        {
            Player p = Ready(4);
            Character foe = Play.Creature(new Vector3(0f, 0f, 3f), 10000f);
            Play.Tap(KeyCode.Mouse4, 120);
            Assert.True(p.transform.position.z > 5f, "dashed past the foe: " + p.transform.position);
            Assert.True(foe.GetHealth() < 10000f);

            Play.Frames(60 * 40);                  // its cooldown
            var wall = new GameObject("wall") { layer = LayerMask.NameToLayer("static_solid") };
            wall.transform.position = p.transform.position + new Vector3(0f, 1.5f, 3f);
            wall.AddComponent<BoxCollider>().size = new Vector3(6f, 3f, 0.5f);
            float wallZ = wall.transform.position.z;
            Play.Tap(KeyCode.Mouse4, 120);
            Assert.True(p.transform.position.z < wallZ, "stopped at the wall: " + p.transform.position);
        }

        // ---- set-up ----

        /// <summary>A fresh game, the blade drawn at the level, Swords at 100 and food for stamina.</summary>
        private static Player Ready(int level)
        {
            Player p = Play.Start();
            for (int i = 0; i < 100; i++) p.RaiseSkill(Skills.SkillType.Swords, 1e6f);
            p.GetFoods().Add(new Player.Food { m_stamina = 400f, m_time = 3000f });
            Play.Give("OLY_BladeOfOlympus", level);
            Play.Frames(60 * 60);                  // stamina up to the food's
            p.transform.position = Vector3.zero;
            return p;
        }

        private static void Controls(Player p, bool attack = false, bool secondary = false)
            => p.SetControls(Vector3.zero, attack, attack, secondary, secondary, false, false, false, false, false, false);
    }
}
