/*
 * Drives the Talon Bow the way input does: Ready starts the mod, raises Bows to full and places a
 * 5000-health troll 10 m ahead whose damage per hit is recorded, and Draw feeds one frame of the
 * attack button held or released. Tests count frames to time the pull, count spawned arrows and
 * compare the recorded hits with damage worked out from the bow's level.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    /// <summary>The Talon Bow's jobs: its shot and draw, Talon Volley and the Spirit Hawk.</summary>
    public class TalonTests
    {
        [Fact]
        public void FullPullHitsByLevelWithSteadyAimAndZoom()
        {
            Player p = Ready(out Character target, out List<float> hits);
            ItemDrop.ItemData bow = Play.Give("OLY_TalonBow", 4);
            ItemDrop.ItemData arrows = Play.Give("ArrowWood", 1, false, 20);
            int frames = 0;
            // Frames are counted until the pull is full, capped at 300 so a pull that never fills
            // ends the loop.
            while (p.GetAttackDrawPercentage() < 1f && frames < 300) { Draw(p, true); frames++; }
            // At 60 frames a second, a 2.5 s pull made 35% quicker takes 1.625 s, allowed 0.05 s
            // either way.
            Assert.InRange(frames / 60f, 2.5f * 0.65f - 0.05f, 2.5f * 0.65f + 0.05f); // Steady aim: 35% quicker
            float stamina = p.GetStamina();
            for (int i = 0; i < 30; i++) Draw(p, true);
            Assert.True(p.GetStamina() >= stamina, "holding a full pull costs no stamina");
            // The field of view must drop below 90% of the camera's set value.
            Assert.True(GameCamera.instance.GetComponent<Camera>().fieldOfView < GameCamera.instance.m_fov * 0.9f, "zoomed in");
            Draw(p, false);
            Play.Frames(40);
            Assert.Single(hits);
            // At level 4 the hit is 58 + 3 × 8 = 82 plus the wood arrow's pierce, exact because
            // the skill roll is 1.
            Assert.Equal(58f + 3 * 8f + arrows.m_shared.m_damages.m_pierce, hits[0], 2);
            // One of the 20 bag arrows is spent.
            Assert.Equal(19, arrows.m_stack);
        }

        [Fact]
        public void TalonVolleyFiresFiveArrowsInATwentyDegreeFan()
        {
            Player p = Ready(out _, out _);
            Play.Setting("Controls", "Special 1 key", KeyCode.Mouse3); // Mouse2 is the game's secondary attack
            Play.Give("OLY_TalonBow", 2);
            Play.Tap(KeyCode.Mouse3, 20);
            var arrows = Object.FindObjectsOfType<Projectile>().Where(a => a.name.StartsWith("OLY_TalonArrow")).ToList();
            Assert.Equal(5, arrows.Count);
            // Each arrow's yaw is its velocity's signed angle from forward around up; sorted, the
            // outer two at -10 and 10 span the 20-degree fan.
            var angles = arrows.Select(a => Vector3.SignedAngle(Vector3.forward, a.GetVelocity(), Vector3.up)).OrderBy(a => a).ToList();
            Assert.Equal(-10f, angles[0], 1);
            Assert.Equal(10f, angles[4], 1);
        }

        [Fact]
        public void FullPullMarksTheTargetForMoreDamageAndShowsItsRune()
        {
            Player p = Ready(out Character target, out List<float> hits);
            Play.Setting("Unlocks", "Passive full-pull mark", true);
            Play.Give("OLY_TalonBow", 3);
            Play.Give("ArrowWood", 1, false, 20);
            for (int shot = 0; shot < 2; shot++)
            {
                // Each shot draws until full, capped at 200 frames, then lets go and waits 40
                // frames.
                for (int i = 0; i < 200 && !(p.GetAttackDrawPercentage() >= 1f); i++) Draw(p, true);
                Draw(p, false);
                Play.Frames(40);
            }
            Assert.Equal(2, hits.Count);
            Assert.True(target.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_OLY_TalonMark")));
            // The first full-pull hit marks the troll, so the second hits 15% harder.
            Assert.Equal(hits[0] * 1.15f, hits[1], 2);
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "OLY_TalonRune");
        }

        [Fact]
        public void SpiritHawkDivesAtTheTarget()
        {
            Player p = Ready(out Character target, out List<float> hits);
            Play.Give("OLY_TalonBow", 4);
            Play.Tap(KeyCode.Mouse4, 30);
            Assert.Contains(Object.FindObjectsOfType<ZNetView>(), v => v.name.StartsWith("OLY_TalonHawk"));
            Play.Frames(60 * 10);
            // The hawk is given ten seconds and must strike between one and three times.
            Assert.InRange(hits.Count, 1, 3);   // up to three strikes
        }

        // The local player at full Bows skill (a shot's skill roll is then exactly 1), facing a
        // troll 10 m ahead whose hits are counted.
        private static Player Ready(out Character target, out List<float> hits)
        {
            Player p = Play.Start();
            // A hundred huge raises bring Bows to its top.
            for (int i = 0; i < 100; i++) p.RaiseSkill(Skills.SkillType.Bows, 1e6f);
            var got = new List<float>();
            var go = new GameObject("Troll") { layer = LayerMask.NameToLayer("character") };
            go.SetActive(false);        // woken with its health set, as a spawned prefab is
            go.transform.position = new Vector3(0f, 0f, 10f);
            var body = go.AddComponent<CapsuleCollider>();
            body.center = Vector3.up * 2f;   // standing on the ground
            body.height = 4f;
            body.radius = 1.2f;
            go.AddComponent<ZNetView>();
            target = go.AddComponent<Character>();
            target.m_name = "Troll";
            target.m_health = 5000f;
            go.SetActive(true);
            // Added after activation; every damage the troll takes is appended to the shared list
            // returned as hits.
            target.m_onDamaged += (dmg, attacker) => got.Add(dmg);
            hits = got;
            return p;
        }

        // One frame of the attack button held (true) or let go (false), as PlayerController sends it.
        private static void Draw(Player p, bool hold)
        {
            // Only the attack argument changes; movement is zero and every other control is off.
            p.SetControls(Vector3.zero, false, hold, false, false, false, false, false, false, false, false);
            Play.Frames(1);
        }

    }
}
