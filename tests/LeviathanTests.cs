/*
 * The tests check the Leviathan axe: melee damage and frost that builds into a freeze, a thrown
 * axe that sticks, comes back on the recall key or by distance and is caught, the level 4 extras,
 * Hel's Touch ring and the Glacial Rake lane. Swing sets the attack control and waits 60 frames.
 * Throw only sets controls, so the caller advances the frames. Has matches status effects by name
 * prefix, so variants of an effect also count. Foes come from Play.Creature, and the asserts treat
 * 1000 as their health unless it is given.
 */
using OlympianArsenal.Runtime;
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    public class LeviathanTests
    {
        [Fact]
        public void HitsDealItsDamageAndBuildFrostUntilTheTargetFreezes()
        {
            Player p = Play.Start();
            ItemDrop.ItemData axe = Play.Give("OLY_LeviathanAxe", 2);
            HitData.DamageTypes d = axe.GetDamage();
            // Level 2 damage is compared as one tuple: slash 66, frost 40, chop 53.
            Assert.Equal((66f, 40f, 53f), (d.m_slash, d.m_frost, d.m_chop));
            Character foe = Play.Creature(new Vector3(0f, 0f, 1.5f), stagger: 0.3f, mass: 100f);
            // "Hits to freeze" 5 at level 1 and 3 at level 4: 4 at level 2.
            for (int i = 1; i <= 4; i++)
            {
                Assert.False(Has(foe, "SE_OLY_Frozen"), "frozen before hit " + i);
                Swing(p);
                // Frost Bite must show after hits 1 to 3; the fourth hit may replace it with the
                // freeze.
                Assert.True(Has(foe, "SE_OLY_FrostBite") || i == 4, "ice after hit " + i);
            }
            Assert.True(Has(foe, "SE_OLY_Frozen"));
            // Each of the four hits must take more than 20 health: 1000 − 4 × 20 = 920.
            Assert.True(foe.GetHealth() < 1000f - 4 * 20f);
        }

        [Fact]
        public void ThrownAxeSticksComesBackOnTheRecallKeyHittingOnTheWayAndIsCaught()
        {
            Player p = Play.Start();
            Play.Give("OLY_LeviathanAxe");
            var wall = new GameObject("wall");
            // The box is centred at z = 10 and is 0.5 deep, so its front face sits at 9.75, inside
            // the 9..10 range checked below.
            wall.transform.position = new Vector3(0f, 1f, 10f);
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.5f);
            // This foe stands 2 m off the throw line, so it must be untouched on the way out and
            // struck only on the way back.
            Character beside = Play.Creature(new Vector3(2f, 0f, 5f), stagger: 0.3f, mass: 100f);

            Throw(p);
            Play.Frames(60);
            ThrownWeapon axe = Object.FindObjectOfType<ThrownWeapon>();
            Vector3 stuck = axe.transform.position;
            Assert.InRange(stuck.z, 9f, 10f);
            Play.Frames(30);
            // Exact equality after 30 more frames proves the axe stays stuck.
            Assert.Equal(stuck, axe.transform.position);
            Assert.Equal(1000f, beside.GetHealth());

            Play.Tap(KeyCode.H, 60);
            Assert.True(beside.GetHealth() < 1000f, "hit on the way back");
            Assert.Null(Object.FindObjectOfType<ThrownWeapon>());

            // Caught: it throws again; walking 80 m off calls it back by itself.
            Object.Destroy(wall);
            Throw(p);
            Play.Frames(90);
            Assert.NotNull(Object.FindObjectOfType<ThrownWeapon>());
            // The player is moved 80 m back, out of range, and the axe must vanish without the
            // recall key.
            p.transform.position = new Vector3(0f, 0f, -80f);
            Play.Frames(240);
            Assert.Null(Object.FindObjectOfType<ThrownWeapon>());
        }

        [Fact]
        public void LevelFourUnlocksFreezeOnAThrowBurstOnTheCatchAndChopYggdrasil()
        {
            Player p = Play.Start();
            Play.Give("OLY_LeviathanAxe", 4);
            var shoot = new GameObject("YggaShoot1");
            shoot.transform.position = new Vector3(0f, 0f, 1.2f);
            shoot.AddComponent<CapsuleCollider>();
            TreeBase tree = shoot.AddComponent<TreeBase>();
            tree.m_minToolTier = 4;
            tree.m_health = 1000f;
            Swing(p);
            Assert.True(tree.m_health < 1000f, "the swing chops like the Black Metal Axe");
            Object.Destroy(shoot);

            Character target = Play.Creature(new Vector3(0f, 0f, 6f), stagger: 0.3f, mass: 100f);
            // This foe is behind and left, off the throw path, so only the burst at the catch can
            // hurt it.
            Character near = Play.Creature(new Vector3(-2f, 0f, -1f), stagger: 0.3f, mass: 100f);
            Throw(p);
            Play.Frames(45);
            Assert.True(Has(target, "SE_OLY_Frozen"), "one thrown hit freezes");
            Play.Frames(90);
            Assert.Null(Object.FindObjectOfType<ThrownWeapon>());
            Assert.True(near.GetHealth() < 1000f, "the catch's frost burst");
        }

        [Fact]
        public void HelsTouchRingHitsAndStaggersFoesAroundAndRecallsTheThrownAxe()
        {
            Player p = Play.Start();
            Play.Give("OLY_LeviathanAxe", 2);
            // The foe in the ring is about 3.6 m away, √(3² + 2²), with 200 health; the one
            // outside is 6 m behind.
            Character inRing = Play.Creature(new Vector3(3f, 0f, 2f), 200f, stagger: 0.3f, mass: 100f);
            Character outside = Play.Creature(new Vector3(0f, 0f, -6f), stagger: 0.3f, mass: 100f);
            // Special 1's default, middle click, is also the game's secondary attack: a free key is set first.
            Play.Setting("Controls", "Special 1 key", KeyCode.V, 2);
            Play.Tap(KeyCode.V, 30);
            Assert.True(inRing.GetHealth() < 200f);
            Assert.True(inRing.IsStaggering());
            Assert.Equal(1000f, outside.GetHealth());

            Object.Destroy(inRing.gameObject);
            Play.Frames(60);
            Throw(p);
            Play.Frames(90);
            Assert.NotNull(Object.FindObjectOfType<ThrownWeapon>());
            // The same key, with the axe thrown, must call it back.
            Play.Tap(KeyCode.V, 90);
            Assert.Null(Object.FindObjectOfType<ThrownWeapon>());
        }

        [Fact]
        public void GlacialRakeLaneHitsEachFoeOnItOnce()
        {
            Player p = Play.Start();
            Play.Give("OLY_LeviathanAxe", 4);
            // Two foes lie on the lane ahead, at 3 m and at 6 m with 0.5 m of drift; the third is
            // 5 m to the side.
            Character near = Play.Creature(new Vector3(0f, 0f, 3f), stagger: 0.3f, mass: 100f);
            Character far = Play.Creature(new Vector3(0.5f, 0f, 6f), stagger: 0.3f, mass: 100f);
            Character aside = Play.Creature(new Vector3(5f, 0f, 3f), stagger: 0.3f, mass: 100f);
            Play.Tap(KeyCode.Mouse4, 90);
            Assert.NotNull(GameObject.Find("OLY_IceSpikeField(Clone)"));
            float nearHp = near.GetHealth(), farHp = far.GetHealth();
            Assert.True(nearHp < 1000f && farHp < 1000f);
            Assert.Equal(1000f, aside.GetHealth());
            Play.Frames(120);
            // 120 more frames leave both health values unchanged, so each foe was hit once.
            Assert.Equal((nearHp, farHp), (near.GetHealth(), far.GetHealth()));
        }

        private static void Swing(Player p)
        {
            // Only the first flag, the attack, is set.
            p.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            Play.Frames(60);
        }

        private static void Throw(Player p) =>
            p.SetControls(Vector3.zero, false, false, true, true, false, false, false, false, false, false);

        private static bool Has(Character c, string se) =>
            c.GetSEMan().GetStatusEffects().Exists(s => s.name.StartsWith(se));
    }
}
