using System.Linq;
using System.Reflection;
using OlympianArsenal.Runtime;
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    public class ControlsTests
    {
        [Fact]
        public void AKeySetFromNoneStartsWorkingAsAButton()
        {
            Play.Start();
            Play.Give("OLY_LeviathanAxe");
            Play.Tap(KeyCode.Y, 60);                          // "Leviathan throw key" is None by default
            Assert.Null(Object.FindObjectOfType<ThrownWeapon>());

            Play.Setting("Controls", "Leviathan throw key", KeyCode.Y);
            Play.Tap(KeyCode.Y, 60);
            Assert.NotNull(Object.FindObjectOfType<ThrownWeapon>());
        }

        [Fact]
        public void ASpecialKeyThatIsAlsoAnotherKeyOfTheModIsRefusedWithANote()
        {
            Player p = Play.Start();
            ForgetTheNotesTold();
            Play.Give("OLY_LeviathanAxe", 4);
            Character foe = Play.Creature(new Vector3(0f, 0f, 3f));
            Play.Setting("Controls", "Special 2 key", KeyCode.B);     // the armor ability key
            Play.Tap(KeyCode.B, 120);
            Assert.Equal("Special 2 is on B, which this mod also uses for \"Armor ability key\": set a free button under Esc > Olympian Arsenal",
                MessageHud.instance.m_messages.Last().m_text);
            Assert.Equal(1000f, foe.GetHealth());
            Assert.DoesNotContain(p.GetSEMan().GetStatusEffects(), s => s.name.StartsWith("SE_OLY_Cooldown_"));
        }

        [Fact]
        public void WithBlockHeldOnThePadItsButtonsStartTheSpecialAndThrowAndRecall()
        {
            Player p = Play.Start();
            ItemDrop.ItemData axe = Play.Give("OLY_LeviathanAxe", 4);
            Character foe = Play.Creature(new Vector3(0f, 0f, 3f));
            Play.Tap(PadSecondary, 120);                      // without Block: not a combo
            Assert.Null(GameObject.Find("OLY_IceSpikeField(Clone)"));
            Input.Press(PadBlock);
            Play.Tap(PadSecondary, 120);                      // Special 2: the Glacial Rake
            Input.Release(PadBlock);
            Play.Frames(2);
            Assert.NotNull(GameObject.Find("OLY_IceSpikeField(Clone)"));
            Assert.True(foe.GetHealth() < 1000f);

            p.UnequipItem(axe);
            Play.Give("OLY_Mjolnir");
            Input.Press(PadBlock);
            Play.Tap(PadThrow, 30);                           // a tap throws, as the throw key does
            Assert.NotNull(Hammer());
            Input.Press(PadThrow);                            // a hold calls it back, as the recall key does
            Play.Frames(30);
            Input.Release(PadThrow);
            Play.Frames(60 * 5);
            Assert.Null(Hammer());
            Input.Release(PadBlock);
        }

        [Fact]
        public void WithBlockHeldOnThePadItsButtonsDetonateStartRageAndThorAndSwitchTheArrow()
        {
            Player p = Play.Start();
            Play.Give("OLY_Draupnir");
            Character host = Play.Creature(new Vector3(0f, 0f, 6f), 10000f);
            p.SetControls(Vector3.zero, false, false, true, false, false, false, false, false, false, false);   // plant a spear
            Play.Frames(90);
            float before = host.GetHealth();
            Combo(PadThrow);                                  // with Draupnir drawn: sets off the planted spear
            Assert.True(host.GetHealth() < before);

            Play.Wear(Play.RageSet);
            Play.Cheat("oly_rage fill 100");
            Combo(PadHide);                                   // the armor ability, as the rage key does
            Assert.True(p.GetSEMan().HaveStatusEffect("SE_OLY_Rage".GetStableHashCode()));
            Play.Wear(Play.ThorSet);
            Play.Cheat("oly_thor fill 100");
            Combo(PadHide);                                   // and the Thor set's
            Assert.True(p.GetSEMan().HaveStatusEffect("SE_OLY_Thor".GetStableHashCode()));

            Play.Give("OLY_RunicQuiver", 2);                 // two slots
            Play.Cheat("oly_quiver fill ArrowWood:10 ArrowFlint:10");
            Play.Give("Bow");
            Combo(PadThrow);                                  // with a bow drawn: the next arrow
            Assert.Equal("Now shooting: " + Localization.instance.Localize("$item_arrowflint"), MessageHud.instance.m_messages.Last().m_text);
        }

        [Fact]
        public void WithBlockHeldThePadsSpecial1HeldStrikesWithJudgmentAndFizzlesWhenLetGo()
        {
            Player p = Play.Start();
            p.GetFoods().Add(new Player.Food { m_stamina = 400f, m_time = 3000f });
            Play.Setting("", "Special 1 key", KeyCode.V);     // its default is the game's secondary attack button
            Play.Give("OLY_BladeOfOlympus", 2);
            Play.Frames(60 * 60);                             // stamina up to the food's
            p.transform.position = Vector3.zero;
            Character foe = Play.Creature(new Vector3(3f, 0f, 0f), 1000f);
            Input.Press(PadBlock);
            Input.Press(PadAttack);
            Play.Frames(8);
            Input.Release(PadAttack);                         // let go before the wind-up ends
            Play.Frames(120);                                 // past the fizzle lockout
            Assert.Equal(1000f, foe.GetHealth());

            Input.Press(PadAttack);                           // Special 1: Judgment, held as its key is
            Play.Frames(40);
            Assert.True(foe.GetHealth() < 1000f);
            Input.Release(PadAttack);
            Input.Release(PadBlock);
        }

        private static void Combo(KeyCode button)
        {
            Input.Press(PadBlock);
            Play.Tap(button, 10);
            Input.Release(PadBlock);
            Play.Frames(2);
        }

        [Fact]
        public void TheDefaultSpecial1KeyIsTheGamesSecondaryAttackAndIsRefusedWithANote()
        {
            Play.Start();
            ForgetTheNotesTold();
            Play.Give("OLY_Draupnir", 2);                      // Splitting Throw on Special 1, middle click by default
            Play.Tap(KeyCode.Mouse2, 90);
            Assert.Equal("Special 1 is on middle click, which the game also uses for Secondary attack: set a free button under Esc > Olympian Arsenal",
                MessageHud.instance.m_messages.Last().m_text);
        }

        // Each slot's note is told once a session: forget an earlier test's.
        private static void ForgetTheNotesTold()
            => System.Array.Clear((bool[])typeof(OlympianArsenal.Plugin).Assembly.GetType("OlympianArsenal.Runtime.SpecialKeys")
                .GetField("s_told", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));

        // The stand-in's pad buttons, as Unity's joystick buttons: LT (Block), RT (Attack), RB (Secondary attack), Back (Sit, the throw), Y (Hide, the armor ability).
        private const KeyCode PadBlock = KeyCode.JoystickButton10, PadAttack = KeyCode.JoystickButton11, PadSecondary = KeyCode.JoystickButton5, PadThrow = KeyCode.JoystickButton6,
            PadHide = KeyCode.JoystickButton3;

        private static Transform Hammer()
            => Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name.StartsWith("OLY_Mjolnir_projectile"));
    }
}
