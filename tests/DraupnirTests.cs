using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    public class DraupnirTests
    {
        [Fact]
        public void PokesByLevelAndBlocksAsItsStatsSay()
        {
            Player p = Play.Start();
            for (int i = 0; i < 100; i++) p.GetSkills().RaiseSkill(Skills.SkillType.Spears, 1e6f);
            Play.Give("OLY_Draupnir", 2);
            Character boar = Creature(new Vector3(0f, 0f, 1.2f), 1000f);

            p.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            Play.Frames(40);
            // Level 2: 95 + 6 pierce, shared as the poke met two things (the boar and the ground).
            Assert.Equal(1000f - 101f / Mathf.Sqrt(2f), boar.GetHealth(), 1);

            // Block 38, parry x2: a held block stops a 38 blow, a fresh raise parries a 76 one.
            Hold(p, true, 30);
            float health = p.GetHealth();
            p.Damage(Blow(boar, 38f));
            Assert.Equal(health, p.GetHealth());
            Hold(p, false, 2);
            Hold(p, true, 2);
            p.Damage(Blow(boar, 76f));
            Assert.Equal(health, p.GetHealth());
            Hold(p, false, 2);
            Hold(p, true, 30);
            p.Damage(Blow(boar, 76f));
            Assert.True(p.GetHealth() < health);
        }

        [Fact]
        public void ThrownSpearPlantsAndTheRecallKeySetsItOff()
        {
            Player p = Play.Start();
            Play.Give("OLY_Draupnir", 2);
            Character struck = Creature(new Vector3(0f, 0f, 6f), 1000f);
            p.SetControls(Vector3.zero, false, false, true, false, false, false, false, false, false, false);
            Play.Frames(60);
            float struckHealth = struck.GetHealth();
            Assert.True(struckHealth < 1000f);   // the thrown copy hit and stuck in it

            // The recall key sets the planted spear off: the blast hits the creature it is stuck in.
            Play.Tap(KeyCode.H, 10);
            Assert.True(struck.GetHealth() < struckHealth);
        }

        /// <summary>A creature with <paramref name="health"/> (set before it wakes).</summary>
        internal static Character Creature(Vector3 at, float health)
        {
            var go = new GameObject("Boar");
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<CapsuleCollider>();
            Character c = go.AddComponent<Character>();
            c.m_name = "Boar";
            c.m_health = health;
            go.SetActive(true);
            Play.Frames(1);
            return c;
        }

        private static void Hold(Player p, bool block, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                p.SetControls(Vector3.zero, false, false, false, false, block, block, false, false, false, false);
                Play.Frames(1);
            }
        }

        /// <summary>A blunt blow from <paramref name="from"/> at the player's front.</summary>
        private static HitData Blow(Character from, float blunt)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            hit.m_dir = new Vector3(0f, 0f, -1f);
            hit.m_blockable = true;
            hit.SetAttacker(from);
            return hit;
        }
    }
}
