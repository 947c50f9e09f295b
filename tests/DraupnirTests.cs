using System.Linq;
using OlympianArsenal.Runtime;
using TMPro;
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    public class DraupnirTests
    {
        [Fact]
        public void PlantedSpearsAreCappedAndThePromptCountsThem()
        {
            // Below level 4 a new throw makes the planted spear fade; at 4 (Several spears) both stay.
            foreach ((int level, string shown) in new[] { (1, ""), (4, " x2") })
            {
                Player p = Play.Start();
                Play.Give("OLY_Draupnir", level);
                Creature(new Vector3(0f, 0f, 6f), 1e6f);
                Throw(p);
                Throw(p);
                Assert.Equal("[<color=yellow><b>H</b></color>] Detonate" + shown, Prompt());
            }
        }

        [Fact]
        public void BlastReachAndDeepBiteGrowWithLevel()
        {
            foreach (int level in new[] { 1, 3 })
            {
                Player p = Play.Start();
                for (int i = 0; i < 100; i++) p.GetSkills().RaiseSkill(Skills.SkillType.Spears, 1e6f);
                Play.Give("OLY_Draupnir", level);
                Character host = Creature(new Vector3(0f, 0f, 6f), 10000f);
                Character near = Creature(new Vector3(3.8f, 0f, 6f), 10000f);
                Character far = Creature(new Vector3(-4.4f, 0f, 6f), 10000f);
                Throw(p);
                float before = host.GetHealth();
                Play.Tap(KeyCode.H, 2);
                // A blast is 1.2 pokes (95 + 6 a level pierce); Deep bite (3) makes the host's 1.5 times that and staggers it.
                float blast = 1.2f * (95f + 6f * (level - 1));
                Assert.Equal(10000f - blast, near.GetHealth(), 1);
                Assert.Equal(level >= 3 ? 1.5f * blast : blast, before - host.GetHealth(), 1);
                Assert.Equal(level >= 3, host.IsStaggering());
                // Wider blast (2): 4.5 m instead of 3.5 m reaches the creature 4.4 m away.
                Assert.Equal(level >= 2 ? 10000f - blast : 10000f, far.GetHealth(), 1);
            }
        }

        [Fact]
        public void SplittingThrowFansThreeSpears()
        {
            Play.Start();
            Play.Give("OLY_Draupnir", 2);
            Play.Setting("Controls", "Special 1 key", KeyCode.Mouse3);   // Mouse2 is the game's secondary attack
            Character left = Creature(new Vector3(-1.4f, 0f, 10f), 1000f);
            Character mid = Creature(new Vector3(0f, 0f, 10f), 1000f);
            Character right = Creature(new Vector3(1.4f, 0f, 10f), 1000f);
            Play.Tap(KeyCode.Mouse3, 90);
            Assert.True(left.GetHealth() < 1000f && mid.GetHealth() < 1000f && right.GetHealth() < 1000f);
        }

        [Fact]
        public void NinthNightRainsARingOfSpears()
        {
            Play.Start();
            Play.Give("OLY_Draupnir", 4);
            // 30 m ahead (its greatest reach) the aim meets nothing: the ring falls around the ground there.
            Character c = Creature(new Vector3(3f, 0f, 30f), 1000f, 1.5f);
            Play.Tap(KeyCode.Mouse4, 150);
            Assert.True(c.GetHealth() < 1000f);
            Assert.Equal("[<color=yellow><b>H</b></color>] Detonate x8", Prompt());
        }

        [Fact]
        public void SheathedSpearFoldsIntoTheRingAndDrawnFormsFromIt()
        {
            Player p = Play.Start();
            Play.Give("OLY_Draupnir", 1);
            Play.Tap(KeyCode.R, 1);    // put away: the copy on the back starts whole and folds into the ring
            OlyDraupnirForm back = p.GetComponentInChildren<OlyDraupnirForm>();
            Assert.True(back.m_back && back.m_headR.enabled && back.m_upperR.enabled);
            Play.Frames(30);
            Assert.True(!back.m_ring.enabled && !back.m_headR.enabled && !back.m_upperR.enabled);

            Play.Tap(KeyCode.R, 3);    // drawn again: the head grows last
            OlyDraupnirForm form = p.GetComponentInChildren<OlyDraupnirForm>();
            Assert.True(form.m_upperR.enabled && !form.m_headR.enabled);
            Play.Frames(30);
            Assert.True(form.m_headR.enabled);
        }

        [Fact]
        public void SpearInTheHandReformsAfterAThrowAsItsSettingSays()
        {
            foreach (bool on in new[] { true, false })
            {
                Player p = Play.Start();
                Play.Give("OLY_Draupnir", 1);
                Play.Setting("Draupnir Spear - Look", "Re-form after a throw", on, 30);
                OlyDraupnirForm form = p.GetComponentInChildren<OlyDraupnirForm>();
                p.SetControls(Vector3.zero, false, false, true, false, false, false, false, false, false, false);
                bool reformed = false;
                for (int i = 0; i < 40; i++)
                {
                    Play.Frames(1);
                    reformed |= !form.m_headR.enabled;
                }
                Assert.Equal(on, reformed);
            }
        }

        private static void Throw(Player p)
        {
            p.SetControls(Vector3.zero, false, false, true, false, false, false, false, false, false, false);
            Play.Frames(90);
        }

        /// <summary>The detonate prompt's text, or "" while it is hidden.</summary>
        private static string Prompt()
        {
            Transform t = Hud.instance.m_hoverName.transform.parent.Find("OLY_DraupnirPrompt");
            return t && t.gameObject.activeSelf ? t.GetComponent<TextMeshProUGUI>().text : "";
        }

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

        /// <summary>A creature with <paramref name="health"/> (set before it wakes), on the game's creature layer.</summary>
        internal static Character Creature(Vector3 at, float health, float radius = 0.5f)
        {
            var go = new GameObject("Boar") { layer = LayerMask.NameToLayer("character") };
            go.SetActive(false);
            go.transform.position = at;
            var body = go.AddComponent<CapsuleCollider>();
            body.radius = radius;
            body.center = Vector3.up * body.height * 0.5f;   // standing on the ground, as the game's creatures do
            go.AddComponent<Rigidbody>().mass = 100f;
            Character c = go.AddComponent<Character>();
            c.m_name = "Boar";
            c.m_health = health;
            go.SetActive(true);
            Play.Frames(1);
            return c;
        }

        internal static void Hold(Player p, bool block, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                p.SetControls(Vector3.zero, false, false, false, false, block, block, false, false, false, false);
                Play.Frames(1);
            }
        }

        /// <summary>A blunt blow from <paramref name="from"/> at the player's front.</summary>
        internal static HitData Blow(Character from, float blunt)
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
