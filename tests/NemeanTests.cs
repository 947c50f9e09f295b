/*
 * Tests the Nemean cestus in a new game per test. Each test runs frames, keys and console lines
 * through Play, and reuses the creature, held-input and blow helpers from DraupnirTests. The tests
 * cover level-scaled punches, the answer to a blocked hit, an unstaggerable dash, the chain's
 * reach and pull, the Special 1 and Special 2 moves, and the oly_tune pose commands. Only the last
 * test changes shared state, and its finally block sets that state back.
 */
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    public class NemeanTests
    {
        [Fact]
        public void PunchesDealBluntByLevel()
        {
            Player p = Play.Start();
            // A hundred raises by a huge amount take Unarmed to 100, so the punch rolls full
            // damage and the exact figure below holds.
            for (int i = 0; i < 100; i++) p.GetSkills().RaiseSkill(Skills.SkillType.Unarmed, 1e6f);
            Play.Give("OLY_NemeanCestus", 2);
            Character boar = DraupnirTests.Creature(new Vector3(0f, 0f, 1.2f), 1000f);

            p.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            Play.Frames(40);
            // Level 2: 70 + 12 blunt, shared as the punch met two things (the boar and the ground).
            Assert.Equal(1000f - 82f / Mathf.Sqrt(2f), boar.GetHealth(), 1);
        }

        [Fact]
        public void IronStanceAnswersABlockedHitWithAPunchBack()
        {
            Player p = Play.Start();
            Play.Give("OLY_NemeanCestus", 1);
            Character boar = DraupnirTests.Creature(new Vector3(0f, 0f, 1.5f), 1000f);
            DraupnirTests.Hold(p, true, 30);
            // Health is read after the first hold, so the comparison sees only the blow and its
            // answer. The second hold gives the punch back time to land before the boar is
            // checked.
            float health = p.GetHealth();
            p.Damage(DraupnirTests.Blow(boar, 10f));
            DraupnirTests.Hold(p, true, 30);
            Assert.Equal(health, p.GetHealth());
            Assert.True(boar.GetHealth() < 1000f);
        }
            [Fact]
        public void ChargingPunchDashesIntoAnAreaHitAndUnstoppableHoldsAgainstStagger()
        {
            Player p = Play.Start();
            Play.Give("OLY_NemeanCestus", 3);
            Character boar = DraupnirTests.Creature(new Vector3(0f, 0f, 6f), 1000f);
            // the game's secondary attack key (middle click)
            Play.Tap(KeyCode.Mouse2, 0);
            // This loop fails the test on any frame where a stagger takes hold; tries proves the
            // dash was actually caught moving.
            bool staggered = false;
            int tries = 0;
            for (int i = 0; i < 90; i++)
            {
                Play.Frames(1);
                // Moving forward faster than 5 m/s counts as mid-dash. Each such frame tries a
                // backward stagger, and one success makes the last assertion fail.
                if (p.GetVelocity().z > 5f) { tries++; p.Stagger(-Vector3.forward); staggered |= p.IsStaggering(); }
            }
            Assert.True(p.transform.position.z > 2f, "dashed: " + p.transform.position);
            Assert.True(boar.GetHealth() < 1000f);
            Assert.True(tries > 0 && !staggered, "staggered mid-dash");
        }

        [Fact]
        public void ChainJabReachesFurtherAndStaggers()
        {
            Player p = Play.Start();
            for (int i = 0; i < 100; i++) p.GetSkills().RaiseSkill(Skills.SkillType.Unarmed, 1e6f);
            Play.Give("OLY_NemeanCestus", 1);
            Character boar = DraupnirTests.Creature(new Vector3(0f, 0f, 2.6f), 1000f);
            boar.m_staggerDamageFactor = 0.15f;   // staggers at 150: the jab's 99 (finisher's 140, shared with the ground) x 2
            int hits = 0;
            bool staggered = false;
            // The attack is held for 240 frames, and only frames where the boar loses health count
            // as a hit. The boar at 2.6 m is past the 1.2 m punch distance used in the first test.
            for (int i = 0; i < 240; i++)
            {
                float before = boar.GetHealth();
                p.SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false);
                Play.Frames(1);
                if (boar.GetHealth() < before) { hits++; staggered |= boar.IsStaggering(); }
            }
            Assert.Equal(1, hits);                // out of a punch's reach: only the chain's last step gets there
            Assert.True(staggered);
        }

        [Fact]
        public void ChainAnchorPullsThePlayerToTheAimedWall()
        {
            Player p = Play.Start();
            Play.Give("OLY_NemeanCestus", 3);
            // The wall sits 10 m ahead on the static_solid layer. Being pulled past 6 m means the
            // chain hooked the wall, not a point short of it.
            var wall = new GameObject("wall") { layer = LayerMask.NameToLayer("static_solid") };
            wall.transform.position = new Vector3(0f, 2f, 10f);
            wall.AddComponent<BoxCollider>().size = new Vector3(6f, 4f, 0.5f);
            Play.Tap(KeyCode.G, 120);
            Assert.True(p.transform.position.z > 6f, "pulled: " + p.transform.position);
        }

        [Fact]
        public void LionsReboundBitesAndThrowsThePlayerBack()
        {
            Player p = Play.Start();
            Play.Give("OLY_NemeanCestus", 2);
            Character boar = DraupnirTests.Creature(new Vector3(0f, 0f, 1.5f), 1000f);
            Play.Setting("Controls", "Special 1 key", KeyCode.V, 2);
            Play.Tap(KeyCode.V, 120);
            Assert.True(boar.GetHealth() < 1000f);
            Assert.True(p.transform.position.z < -2f, "thrown back: " + p.transform.position);
        }

        [Fact]
        public void LionSmashBlastsTheFoeAhead()
        {
            Player p = Play.Start();
            Play.Give("OLY_NemeanCestus", 4);
            Character near = DraupnirTests.Creature(new Vector3(0f, 0f, 4f), 1000f);
            // This creature is behind the player, so the smash must hit only what lies ahead.
            Character aside = DraupnirTests.Creature(new Vector3(0f, 0f, -6f), 1000f);
            Play.Tap(KeyCode.Mouse4, 120);
            Assert.True(near.GetHealth() < 1000f);
            Assert.Equal(1000f, aside.GetHealth());
        }

        [Fact]
        public void OlyTunePoseCommandsSetAndPrintThePoses()
        {
            Play.Start();
            // devcommands is run first so that oly_tune is accepted.
            Play.Console("devcommands");
            try
            {
                // Values are echoed to two decimals, which is why 0.1 comes back as 0.10.
                Assert.Contains("hand 0.10 -0.20 0.30 elbow 0.40 -0.50 -0.60", Play.Console("oly_tune nemean pose rest 0.1 -0.2 0.3 0.4 -0.5 -0.6"));
                Assert.Contains("windup 0.40 smashend 1.90", Play.Console("oly_tune nemean pose windup 0.4"));
                Assert.Contains("no timing 'bogus'", Play.Console("oly_tune nemean pose bogus 1"));
            }
            finally
            {
                // These fixed values are written back even when an assertion above throws, so the
                // tuned pose does not carry into other tests.
                Play.Console("oly_tune nemean pose rest 0.25 -0.35 0.55 0.6 -0.5 -0.3");
                Play.Console("oly_tune nemean pose windup 0.25");
            }
        }

    }
}
