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
            p.m_onDamaged += (d, a) => took = d;
            p.transform.position = new Vector3(0f, 8f, 0f);
            Play.Frames(200);
            Assert.InRange(took, 24.5f * (1f - 0.25f - 0.65f / 3f), 25f * (1f - 0.25f - 0.65f / 3f));

            // Armor 20 + 6 a level: 26 + 38 + 32 = 96 turn a 40 blow into 40² / (4 × 96).
            p.Heal(100f);
            p.Damage(Blow(null, 40f));
            Play.Frames(2);
            Assert.Equal(40f * 40f / (4f * 96f), took, 3);
        }

        [Fact]
        public void SpartanRageFillsStartsOnTheKeyDrainsAndIsSaved()
        {
            Player p = Play.Start();
            WearRage();
            Play.Give("OLY_LeviathanAxe");
            Play.Creature(new Vector3(0f, 0f, 1.5f));

            Swing(p);
            float bar = Saved(p, "oly_rage_bar");
            Assert.InRange(bar, 1f, 3f);                      // a hit dealt: 1 point, and more for a big share of health
            Play.Tap(KeyCode.B);
            Assert.False(p.GetSEMan().HaveStatusEffect("SE_OLY_Rage".GetStableHashCode()));   // needs half a bar

            Fill("oly_rage");
            Play.Tap(KeyCode.B);
            Assert.True(p.GetSEMan().HaveStatusEffect("SE_OLY_Rage".GetStableHashCode()));
            Play.Frames(60);
            Assert.InRange(Saved(p, "oly_rage_bar"), 80f, 95f);     // a full bar burns 10 s at level 1
        }

        [Fact]
        public void BondOfTheBearCutsAxeStaminaAndFreezesOnAFullBarRage()
        {
            Player p = Play.Start();
            WearRage();
            ItemDrop.ItemData axe = Play.Give("OLY_LeviathanAxe");

            float stamina = p.GetStamina();
            Swing(p);
            Assert.Equal(axe.m_shared.m_attack.m_attackStamina * 0.85f, stamina - p.GetStamina(), 2);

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
            foreach (string n in new[] { "OLY_ThorChest", "OLY_ThorLegs", "OLY_ThorHood", "OLY_ThorCloak" }) Play.Give(n);
            Play.Give("OLY_Mjolnir");
            Character foe = Play.Creature(new Vector3(0f, 0f, 1.5f));

            Swing(p);
            Assert.True(Saved(p, "oly_thor_bar") > 0f);
            p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
            Assert.False(p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));

            Fill("oly_thor");
            Play.Tap(KeyCode.B);
            Assert.True(p.GetSEMan().HaveStatusEffect("SE_OLY_Thor".GetStableHashCode()));
            foe = Play.Creature(new Vector3(0f, 0f, 1.5f));
            Swing(p);
            Assert.True(1000f - foe.GetHealth() > 0f);
        }

        private static void WearRage()
        {
            foreach (string n in new[] { "OLY_RageChest", "OLY_RageLegs", "OLY_RageHelmet", "OLY_RageCloak" }) Play.Give(n);
            Play.Frames(30);
        }

        private static StatusEffect Effect(Player p, string name) =>
            p.GetSEMan().GetStatusEffect(name.GetStableHashCode());

        private static float Saved(Player p, string key) =>
            p.m_customData.TryGetValue(key, out string v) ? float.Parse(v, CultureInfo.InvariantCulture) : 0f;

        /// <summary>Fills the bar through the mod's console command, with cheats on.</summary>
        private static void Fill(string command)
        {
            if (Play.Console(command + " fill 100").Contains("Cheats are not enabled")) { Play.Console("devcommands"); Play.Console(command + " fill 100"); }
            Play.Frames(2);
        }

        private static void Swing(Player p)
        {
            p.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            Play.Frames(60);
        }

        private static HitData Blow(Character from, float blunt)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            hit.m_dir = Vector3.forward;
            hit.SetAttacker(from);
            return hit;
        }
    }
}
