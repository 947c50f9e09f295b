/*
 * Checks the mod's Blades of Chaos at several levels: base damage, the burn and ember unlocks, the
 * Plume of Prometheus area, the chain grab, and the spin. Each test starts a player, gives the
 * blades at a level, and places creatures at set spots. It then drives input through SetControls
 * or key taps and counts frames at 60 to a second, as the waits here are written. Hits are judged
 * by health falling from 1000, by status effects that Has finds by name prefix, and by the attack
 * range that Spin reads from the player's current attack.
 */
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    public class ChaosTests
    {
        [Fact]
        public void HitsDealSlashAndFireByLevelAndTheUnlocksBurnHotterAndBurstEmbers()
        {
            Player p = Play.Start();
            ItemDrop.ItemData blades = Play.Give("OLY_BladesOfChaos", 3);
            HitData.DamageTypes d = blades.GetDamage();
            Assert.Equal((58f, 32f), (d.m_slash, d.m_fire));
            Character foe = Play.Creature(new Vector3(0f, 0f, 1.5f), stagger: 0.3f, mass: 100f);
            // This creature stands 1.5 m to the side of the swings, so only the ember burst should
            // reach it.
            Character beside = Play.Creature(new Vector3(-1.5f, 0f, 0f), stagger: 0.3f, mass: 100f);
            for (int i = 0; i < 3; i++) Swing(p);
            Assert.True(foe.GetHealth() < 1000f);
            Assert.True(Has(foe, "SE_OLY_ChaosFlame"), "level 2: the longer burn");
            // After three swings it is still untouched, so the burst has not come yet.
            Assert.Equal(1000f, beside.GetHealth());
            // Four Swings of 45 frames span 180 frames, the 3 s over which the fourth hit is
            // counted.
            Swing(p);
            Play.Frames(60);                                                 // the embers' fire burns a second later
            Assert.True(beside.GetHealth() < 1000f, "level 3: the fourth hit in 3 s bursts embers");

            // The level 2 burn lasts 8 s, not the stock 5, taking its fire off health, and then ends.
            Assert.Equal(8f, foe.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning).m_ttl);
            float health = foe.GetHealth();
            // Five seconds into the 8 s burn, the effect is still on and still taking health.
            Play.Frames(5 * 60);
            Assert.True(foe.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning));
            Assert.True(foe.GetHealth() < health);
            // Three more seconds reach 8 s, and by then the burn is gone.
            Play.Frames(3 * 60);
            Assert.False(foe.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning));

            // A fresh burn deals all its fire before it ends: eight equal ticks in its 8 s.
            var ticks = new System.Collections.Generic.List<float>();
            // Only damage with no attacker is kept, which leaves out the blades' own hit and
            // counts just the burn's ticks.
            foe.m_onDamaged += (dmg, by) => { if (!by) ticks.Add(dmg); };
            Swing(p);
            // Nine seconds cover the whole 8 s burn plus a margin.
            Play.Frames(9 * 60);
            Assert.False(foe.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning));
            Assert.Equal(8, ticks.Count);
            // Eight ticks equal to three decimals means one tick a second, with the fire split
            // evenly.
            Assert.All(ticks, t => Assert.Equal(ticks[0], t, 3));
        }

        [Fact]
        public void PlumeOfPrometheusBurnsFoesInTheRingAheadButNoStructure()
        {
            Play.Start();
            Play.Give("OLY_BladesOfChaos", 2);
            // One creature stands 1 m to the side and 3 m ahead, inside the ring; the other is 6 m
            // behind, outside it.
            Character inRing = Play.Creature(new Vector3(1f, 0f, 3f), stagger: 0.3f, mass: 100f);
            Character outside = Play.Creature(new Vector3(0f, 0f, -6f), stagger: 0.3f, mass: 100f);
            var wall = new GameObject("woodwall");
            // The piece layer and the WearNTear component make the box a building piece, whose
            // health must still read 100 afterwards.
            wall.layer = LayerMask.NameToLayer("piece");
            wall.transform.position = new Vector3(-2f, 1f, 1f);
            wall.AddComponent<BoxCollider>();
            WearNTear wnt = wall.AddComponent<WearNTear>();
            Play.Setting("Controls", "Special 1 key", KeyCode.V, 2);
            Play.Tap(KeyCode.V, 60);
            Assert.True(inRing.GetHealth() < 1000f);
            Assert.Equal(1000f, outside.GetHealth());
            Assert.Equal(100f, wnt.GetHealth());
        }

        [Fact]
        public void ChainGrabYanksAndStaggersASmallFoeAndABigOnePullsThePlayer()
        {
            Player p = Play.Start();
            Play.Give("OLY_BladesOfChaos", 4);
            Character small = Play.Creature(new Vector3(0f, 0f, 7f), stagger: 0.3f, mass: 20f);
            Play.Tap(KeyCode.Mouse4, 30);
            Assert.True(small.GetHealth() < 1000f);
            Assert.True(small.IsStaggering());
            Play.Frames(30);
            // The creature started 7 m out and must end under 5 m.
            Assert.True(small.transform.position.z < 5f, "yanked towards the player");
            Object.Destroy(small.gameObject);

            Play.Frames(6 * 60);
            // This creature has mass 200, ten times the first one.
            Play.Creature(new Vector3(0f, 0f, 8f), stagger: 0.3f, mass: 200f);
            Play.Tap(KeyCode.Mouse4, 90);
            // The player has to move past 3 m towards the heavy creature at 8 m.
            Assert.True(p.transform.position.z > 3f, "pulled to the big one");
        }

        [Fact]
        public void SpinCosts30StaminaReaches3MOr45WithCycloneAndWaitsItsCooldown()
        {
            Player p = Play.Start();
            ItemDrop.ItemData blades = Play.Give("OLY_BladesOfChaos", 3);
            Character near = Play.Creature(new Vector3(0f, 0f, 2.5f), stagger: 0.3f, mass: 100f);
            float stamina = p.GetStamina();
            // A level 3 spin reaches 3 m, so the creature at 2.5 m is inside it.
            Assert.Equal(3f, Spin(p));
            // The spin costs 30 stamina, give or take 1.
            Assert.Equal(stamina - 30f, p.GetStamina(), 1f);
            Assert.True(near.GetHealth() < 1000f);
            bool hitAgain = false;
            near.m_onDamaged += (dmg, by) => hitAgain |= by == p;          // the burn's ticks have no attacker
            // A spin tried again at once starts no attack, so Spin returns null and the player
            // deals no new hit.
            Assert.Null(Spin(p));
            Assert.False(hitAgain);

            // The same item is raised to level 4, and a 3 s wait is expected to clear the
            // cooldown. The new reach is 4.5 m, half as far again as 3.
            blades.m_quality = 4;
            Play.Frames(3 * 60);
            Assert.Equal(4.5f, Spin(p));
        }

        private static void Swing(Player p)
        {
            p.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            Play.Frames(45);
        }

        // The spin's reach as the started attack has it (null: no attack started).
        private static float? Spin(Player p)
        {
            p.SetControls(Vector3.zero, false, false, true, false, false, false, false, false, false, false);
            Play.Frames(2);
            // Two frames in, the attack has started. Harmony's Traverse reads the player's private
            // m_currentAttack and its m_attackRange, giving null if no attack began.
            float? range = HarmonyLib.Traverse.Create(p).Field<Attack>("m_currentAttack").Value?.m_attackRange;
            // 58 more frames complete the second before the next input.
            Play.Frames(58);
            return range;
        }

        /// <summary>
        /// A prefix match lets an effect whose name has more text after the given name still count.
        /// </summary>
        private static bool Has(Character c, string se) =>
            c.GetSEMan().GetStatusEffects().Exists(s => s.name.StartsWith(se));
    }
}
