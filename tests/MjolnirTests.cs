using System.Linq;
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    /// <summary>Mjolnir: its hits, Shockwave, throw, recall and pull, Gale and Eye of the Storm.</summary>
    public class MjolnirTests
    {
        [Fact]
        public void HitsDealBluntAndLightningByLevelAndKnockBack()
        {
            Player p = Ready(3);
            Vector3 ahead = p.transform.forward * 1.5f;
            Character foe = Foe(ahead);
            float level3 = Swing(p, foe, ahead);
            Assert.True(foe.transform.position.z > ahead.z + 1f, "knocked back: " + foe.transform.position);
            p.EquipItem(p.GetInventory().AddItem("OLY_Mjolnir", 1, 1, 0, 0L, ""));
            Play.Frames(2);
            float level1 = Swing(p, foe, ahead);
            // At full Clubs skill: blunt 70 + 6 and lightning 20 + 4 per level above 1.
            Assert.Equal((82f + 28f) / (70f + 20f), level3 / level1, 2);
        }

        [Fact]
        public void ShockwaveStaggersWithinItsRadiusCallsBoltsAndCoolsDown()
        {
            Player p = Ready(1);
            Character near = Foe(p.transform.forward * 2f, 1000f, 0.3f);
            Character aside = Foe(p.transform.forward * 2f + p.transform.right * 4.2f, 1000f, 0.3f);
            Controls(p, secondary: true);
            Play.Frames(40);
            // 1.5 x (70 blunt + 20 lightning) at full skill, then a 30 lightning sky bolt on the staggered foe.
            Assert.True(near.IsStaggering());
            Assert.True(1000f - near.GetHealth() > 135f + 30f - 0.5f, "slam and bolt: " + near.GetHealth());
            Assert.Equal(1000f, aside.GetHealth());     // 3.5 m before "Bigger"
            float was = near.GetHealth();
            Play.Frames(30);
            Controls(p, secondary: true);
            Play.Frames(40);
            Assert.Equal(was, near.GetHealth());        // cooling down
        }

        [Fact]
        public void ThrowPullAndRecall()
        {
            Player p = Ready(3);
            ItemDrop.ItemData hammer = p.GetCurrentWeapon();
            Play.Tap(KeyCode.G, 20);
            Transform thrown = Thrown();
            Assert.NotNull(thrown);
            Assert.True(thrown.position.z > 2f, "flying ahead: " + thrown.position);
            Play.Frames(30);
            Play.Tap(KeyCode.G, 120);                   // level 3: pull to the hammer
            Assert.True(p.transform.position.z > 5f, "pulled along: " + p.transform.position);

            Play.Frames(60 * 6);                        // the pull's cooldown
            Play.Tap(KeyCode.G, 30);
            Assert.NotNull(Thrown());
            Play.Tap(KeyCode.H, 60 * 5);
            Assert.Null(Thrown());
            Assert.Same(hammer, p.GetCurrentWeapon());
        }

        [Fact]
        public void GalePushesEveryFoeWithinSixMetres()
        {
            Player p = Ready(2);
            Play.Setting("", "Special 1 key", KeyCode.V);            // its default is the game's secondary attack button
            Character a = Foe(new Vector3(3f, 0f, 0f));
            Character b = Foe(new Vector3(-2f, 0f, -4f));
            Character far = Foe(new Vector3(0f, 0f, 8f));
            Play.Tap(KeyCode.V, 90);
            Assert.True(a.transform.position.magnitude > 6f, "pushed: " + a.transform.position);
            Assert.True(b.transform.position.magnitude > 6f, "pushed: " + b.transform.position);
            Assert.Equal(new Vector3(0f, 0f, 8f), far.transform.position);
            Assert.Equal(10000f, a.GetHealth());        // wind only
        }

        [Fact]
        public void EyeOfTheStormFormsAtTheLyingHammerDragsArcsAndClaps()
        {
            Player p = Ready(4);
            Play.Tap(KeyCode.G, 120);                   // thrown: it flies 30 m and lies
            Vector3 lying = Thrown().position;
            Character foe = Foe(new Vector3(6f, 0f, lying.z), mass: 20f);
            Play.Tap(KeyCode.Mouse4, 30);               // Special 2 while it lies: the eye forms there
            Assert.Equal(lying.z, Thrown().position.z, 2);
            Assert.True(Thrown().position.y > lying.y + 1f, "lifted as the eye: " + Thrown().position);
            Play.Frames(60);
            Assert.True(foe.transform.position.x < 4f, "dragged in: " + foe.transform.position);
            Play.Frames(60 * 5);
            // Arcs of 20 + 5 per level above 1 lightning, then a clap of 1.5 x (88 blunt + 32 lightning).
            Assert.True(10000f - foe.GetHealth() >= 3 * 35f + 180f, "arcs and clap: " + foe.GetHealth());
        }

        [Fact]
        public void StaysDrawnWhileSwimming()
        {
            Player p = Play.Start();
            Play.Give("AxeIron");
            var water = new GameObject("water");
            water.transform.position = new Vector3(0f, 3f, 0f);   // a surface 3 m up: deeper than the swim depth
            water.AddComponent<WaterVolume>();
            Play.Frames(60);
            Assert.True(p.IsSwimming());
            Assert.Null(p.RightItem);                   // the game puts a swimmer's weapon away
            ItemDrop.ItemData hammer = Play.Give("OLY_Mjolnir");
            Play.Frames(60);
            Assert.Same(hammer, p.RightItem);
        }

        // ---- set-up ----

        private static Transform Thrown()
            => Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name.StartsWith("OLY_Mjolnir_projectile"));

        private static float Swing(Player p, Character foe, Vector3 ahead)
        {
            foe.transform.position = ahead;
            float was = foe.GetHealth();
            Controls(p, attack: true);
            Play.Frames(70);
            return was - foe.GetHealth();
        }

        /// <summary>A fresh game, the hammer drawn at the level, Clubs at 100 and food for stamina.</summary>
        private static Player Ready(int level)
        {
            Player p = Play.Start();
            for (int i = 0; i < 100; i++) p.RaiseSkill(Skills.SkillType.Clubs, 1e6f);
            p.GetFoods().Add(new Player.Food { m_stamina = 400f, m_time = 3000f });
            Play.Give("OLY_Mjolnir", level);
            Play.Frames(60 * 60);                  // stamina up to the food's
            p.transform.position = Vector3.zero;
            return p;
        }

        /// <summary>A creature on the character layer with its health set before it wakes, as a prefab has it.</summary>
        private static Character Foe(Vector3 at, float health = 10000f, float stagger = 0f, float mass = 0f)
        {
            var go = new GameObject("Greydwarf") { layer = LayerMask.NameToLayer("character") };
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<CapsuleCollider>().center = Vector3.up;
            if (mass > 0f) go.AddComponent<Rigidbody>().mass = mass;
            Character c = go.AddComponent<Character>();
            c.m_name = "Greydwarf";
            c.m_health = health;
            c.m_staggerDamageFactor = stagger;
            go.SetActive(true);
            Play.Frames(1);
            return c;
        }

        private static void Controls(Player p, bool attack = false, bool secondary = false)
            => p.SetControls(Vector3.zero, attack, attack, secondary, secondary, false, false, false, false, false, false);
    }
}
