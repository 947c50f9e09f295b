using OlympianArsenal.Runtime;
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
            p.SetControls(Vector3.zero, false, false, true, false, false, false, false, false, false, false);
            bool staggered = false;
            for (int i = 0; i < 90; i++)
            {
                Play.Frames(1);
                if (ChargingPunch.Unstoppable) { p.Stagger(Vector3.back); staggered |= p.IsStaggering(); }
            }
            Assert.True(p.transform.position.z > 2f, "dashed: " + p.transform.position);
            Assert.True(boar.GetHealth() < 1000f);
            Assert.False(staggered);
        }

        [Fact]
        public void ChainJabReachesFurtherAndStaggers()
        {
            Player p = Play.Start();
            Play.Give("OLY_NemeanCestus", 1);
            Character boar = DraupnirTests.Creature(new Vector3(0f, 0f, 2.6f), 1000f);
            var hits = new System.Collections.Generic.List<float>();
            for (int i = 0; i < 240 && hits.Count < 3; i++)
            {
                float before = boar.GetHealth();
                p.SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false);
                Play.Frames(1);
                if (boar.GetHealth() < before) hits.Add(before - boar.GetHealth());
            }
            Assert.Single(hits);                // only the chain's last step reaches it
            Assert.True(boar.IsStaggering());
        }

        [Fact]
        public void ChainAnchorPullsThePlayerToTheAimedWall()
        {
            Player p = Play.Start();
            Play.Give("OLY_NemeanCestus", 3);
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
            Setting("Controls", "Special 1 key", KeyCode.V);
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
            Character aside = DraupnirTests.Creature(new Vector3(0f, 0f, -6f), 1000f);
            Play.Tap(KeyCode.Mouse4, 120);
            Assert.True(near.GetHealth() < 1000f);
            Assert.Equal(1000f, aside.GetHealth());
        }

        [Fact]
        public void OlyTunePoseCommandsSetAndPrintThePoses()
        {
            Play.Start();
            Play.Console("devcommands");
            try
            {
                Assert.Contains("hand 0.10 -0.20 0.30 elbow 0.40 -0.50 -0.60", Play.Console("oly_tune nemean pose rest 0.1 -0.2 0.3 0.4 -0.5 -0.6"));
                Assert.Contains("windup 0.40 smashend 1.90", Play.Console("oly_tune nemean pose windup 0.4"));
                Assert.Contains("no timing 'bogus'", Play.Console("oly_tune nemean pose bogus 1"));
            }
            finally
            {
                NemeanPoses.Rest6(new[] { 0.25f, -0.35f, 0.55f, 0.6f, -0.5f, -0.3f });
                NemeanPoses.Take("windup", "0.25");
            }
        }

        // What the settings page does: sets the mod's setting <key> in the section named "NN <section>".
        private static void Setting(string section, string key, object value)
        {
            foreach (BepInEx.PluginInfo plugin in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                if (plugin.Instance)
                    foreach (var entry in plugin.Instance.Config)
                        if (entry.Key.Section.EndsWith(section) && entry.Key.Key == key) entry.Value.BoxedValue = value;
            Play.Frames(2);
        }
    }
}
