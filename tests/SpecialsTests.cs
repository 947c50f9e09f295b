/*
 * Checks the second special key on the Leviathan Axe: below level 4 it answers with the unlock
 * level, at level 4 it spends stamina, hurts a creature 3 m ahead and starts a cooldown that
 * refuses an immediate repeat.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    public class SpecialsTests
    {
        [Fact]
        public void Special2KeyStartsTheUnlockedSpecialPaysItsStaminaAndCoolsDown()
        {
            Player p = Play.Start();
            // With this HUD off, cooldowns show as game status effects, which the check on
            // SE_OLY_Cooldown_ reads.
            Play.Setting("Olympian HUD", "Runic attacks and armor ability", false);   // cooldowns as the game's status icons
            ItemDrop.ItemData axe = Play.Give("OLY_LeviathanAxe", 3);
            Play.Tap(KeyCode.Mouse4, 10);
            Assert.Contains("Glacial Rake unlocks at level 4", LastMessage());

            p.UnequipItem(axe);
            Play.Give("OLY_LeviathanAxe", 4);
            Character foe = Play.Creature(new Vector3(0f, 0f, 3f));
            float stamina = p.GetStamina();
            // 120 frames after the tap give the special time to reach the creature.
            Play.Tap(KeyCode.Mouse4, 120);
            Assert.True(stamina - p.GetStamina() > 0f);
            Assert.Contains(p.GetSEMan().GetStatusEffects(), s => s.name.StartsWith("SE_OLY_Cooldown_"));
            Assert.True(foe.GetHealth() < 1000f);

            Play.Tap(KeyCode.Mouse4, 10);
            Assert.Contains("Glacial Rake not ready", LastMessage());
        }

        private static string LastMessage() => MessageHud.instance.m_messages.Last().m_text;
    }
}
