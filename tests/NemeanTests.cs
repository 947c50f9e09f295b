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
    }
}
