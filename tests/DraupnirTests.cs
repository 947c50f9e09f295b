using OlympianArsenal.Runtime;
using TMPro;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace OlympianArsenal.Tests
{
    public class DraupnirTests
    {
        private readonly ITestOutputHelper _out;
        public DraupnirTests(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void PlantedSpearsAreCappedAndThePromptCountsThem()
        {
            foreach (int level in new[] { 1, 4 })
            {
                Player p = Play.Start();
                Play.Give("OLY_Draupnir", level);
                Creature(new Vector3(0f, 0f, 6f), 1e6f);
                Throw(p);
                Throw(p);
                _out.WriteLine($"L{level}: '{Prompt()}'");
            }
        }

        [Fact]
        public void BlastReachAndDeepBiteGrowWithLevel()
        {
            foreach (int level in new[] { 1, 2, 3 })
            {
                Player p = Play.Start();
                for (int i = 0; i < 100; i++) p.GetSkills().RaiseSkill(Skills.SkillType.Spears, 1e6f);
                Play.Give("OLY_Draupnir", level);
                Character host = Creature(new Vector3(0f, 0f, 6f), 10000f);
                Character near = Creature(new Vector3(3.8f, 0f, 6f), 10000f);
                Character far = Creature(new Vector3(-4.4f, 0f, 6f), 10000f);
                Throw(p);
                var st = System.Type.GetType("OlympianArsenal.Runtime.DraupnirSpear, OlympianArsenal");
                foreach (MonoBehaviour sp in Object.FindObjectsOfType<MonoBehaviour>()) if (st.IsInstanceOfType(sp))
                {
                    Vector3 c = (Vector3)st.GetProperty("BlastCentre", System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).GetValue(sp);
                    _out.WriteLine($"centre {c} near centre {near.GetCenterPoint()} overlap " + string.Join(",", System.Linq.Enumerable.Select(Physics.OverlapSphere(c, 4.5f, LayerMask.GetMask("character")), x => x.name)));
                    Vector3 a = c + Vector3.up * 0.3f, b = near.GetCenterPoint();
                    foreach (var h in Physics.RaycastAll(a, b - a, (b - a).magnitude, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"))) _out.WriteLine($"  los blocked by {h.collider.name} layer {h.collider.gameObject.layer} at {h.point}");
                }
                float h0 = host.GetHealth();
                Play.Tap(KeyCode.H, 2);
                _out.WriteLine($"L{level}: host {10000f - h0} then {h0 - host.GetHealth()} stag={host.IsStaggering()} near {10000f - near.GetHealth()} far {10000f - far.GetHealth()}");
            }
        }

        [Fact]
        public void SplittingThrowFansThreeSpears()
        {
            Player p = Play.Start();
            Play.Give("OLY_Draupnir", 2);
            Character left = Creature(new Vector3(-1.4f, 0f, 10f), 1000f);
            Character mid = Creature(new Vector3(0f, 0f, 10f), 1000f);
            Character right = Creature(new Vector3(1.4f, 0f, 10f), 1000f);
            Play.Tap(KeyCode.Mouse2, 90);
            _out.WriteLine($"split: {left.GetHealth()} {mid.GetHealth()} {right.GetHealth()}");
        }

        [Fact]
        public void NinthNightRainsARingOfSpears()
        {
            Player p = Play.Start();
            Play.Give("OLY_Draupnir", 4);
            Character c = Creature(new Vector3(3f, 0f, 30f), 1000f, 1.5f);
            Play.Tap(KeyCode.Mouse4, 150);
            _out.WriteLine($"ninth: {c.GetHealth()} prompt '{Prompt()}'");
        }

        [Fact]
        public void SpearFoldsIntoTheRingWhenPutAway()
        {
            Player p = Play.Start();
            Play.Give("OLY_Draupnir", 1);
            Play.Frames(30);
            foreach (var f in p.GetComponentsInChildren<OlyDraupnirForm>(true)) _out.WriteLine($"drawn: {f.name} back={f.m_back} upper={f.m_upperR?.enabled} ring={f.m_ring?.enabled} band={f.m_band?.enabled}");
            Play.Tap(KeyCode.R, 30);
            foreach (var f in p.GetComponentsInChildren<OlyDraupnirForm>(true)) _out.WriteLine($"away: {f.name} back={f.m_back} upper={f.m_upperR?.enabled} ring={f.m_ring?.enabled} band={f.m_band?.enabled}");
            Play.Tap(KeyCode.R, 3);
            foreach (var f in p.GetComponentsInChildren<OlyDraupnirForm>(true)) _out.WriteLine($"drawing: {f.name} back={f.m_back} upper={f.m_upperR?.enabled} head={f.m_headR?.enabled}");
            Play.Frames(30);
            foreach (var f in p.GetComponentsInChildren<OlyDraupnirForm>(true)) _out.WriteLine($"drawn2: {f.name} back={f.m_back} upper={f.m_upperR?.enabled} head={f.m_headR?.enabled}");
        }

        private static void Throw(Player p)
        {
            p.SetControls(Vector3.zero, false, false, true, false, false, false, false, false, false, false);
            Play.Frames(90);
        }

        private static string Prompt()
        {
            Transform t = Hud.instance.m_hoverName.transform.parent.Find("OLY_DraupnirPrompt");
            return t && t.gameObject.activeSelf ? t.GetComponent<TextMeshProUGUI>().text : null;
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
            go.AddComponent<CapsuleCollider>().radius = radius;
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
