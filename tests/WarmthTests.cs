/*
 * Checks which cold status effects the player carries during a cold, freezing environment as the
 * Blades of Chaos are equipped, put away and then unequipped.
 */
using Xunit;

namespace OlympianArsenal.Tests
{
    public class WarmthTests
    {
        /// <summary>
        /// Status effects are looked up by the stable hash of their name, matching how
        /// HaveStatusEffect is queried below.
        /// </summary>
        private static readonly int Cold = "Cold".GetStableHashCode(), Freezing = "Freezing".GetStableHashCode();

        [Fact]
        public void BladesOfChaosKeepTheirBearerFromColdAndFreezing()
        {
            Player p = Play.Start();
            EnvMan.instance.m_environments.Add(new EnvSetup { m_name = "SnowStorm", m_isCold = true, m_isFreezing = true });
            Play.Frames(5);
            Assert.True(p.GetSEMan().HaveStatusEffect(Freezing));          // without the blades the storm freezes

            ItemDrop.ItemData blades = Play.Give("OLY_BladesOfChaos");
            Play.Frames(5);
            Assert.False(p.GetSEMan().HaveStatusEffect(Freezing));
            Assert.True(p.GetSEMan().HaveStatusEffect("SE_OLY_ChaosWarmth".GetStableHashCode()));

            // Hiding the hand items puts the blades away while they stay equipped; Freezing must
            // still be absent.
            p.HideHandItems(false, true);                                 // on the back: still warm (WhileSheathed)
            Play.Frames(5);
            Assert.False(p.GetSEMan().HaveStatusEffect(Freezing));

            p.ShowHandItems(false, true);
            // Shown again first, then unequipped, so the check below runs without the blades.
            p.UnequipItem(blades);
            EnvMan.instance.m_environments[0].m_isFreezing = false;          // merely cold, without them: Cold
            Play.Frames(5);
            Assert.True(p.GetSEMan().HaveStatusEffect(Cold));
            Assert.False(p.GetSEMan().HaveStatusEffect(Freezing));
        }
    }
}
