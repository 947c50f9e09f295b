using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace OlympianArsenal.Tests
{
    public class OlympusTests
    {
        private readonly ITestOutputHelper _out;
        public OlympusTests(ITestOutputHelper o) { _out = o; }

        private static Character Foe(Vector3 at, float health = 10000f, float stagger = 0f)
        {
            var go = new GameObject("Greydwarf") { layer = LayerMask.NameToLayer("character") };
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<CapsuleCollider>();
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

        [Fact]
        public void Probe()
        {
            Player p = Play.Start();
            var blade = Play.Give("OLY_BladeOfOlympus", 2);
            var c = Foe(p.transform.position + p.transform.forward * 1.5f);
            var far = Foe(p.transform.position + p.transform.forward * 1.5f + p.transform.right * 3f);
            Controls(p, attack: true);
            Play.Frames(60);
            _out.WriteLine($"health {c.GetHealth()} far {far.GetHealth()} spawn {blade.m_shared.m_attack.m_spawnOnHit} chance {blade.m_shared.m_attack.m_spawnOnHitChance}");
            var d = blade.GetDamage();
            _out.WriteLine($"dmg slash {d.m_slash} light {d.m_lightning}");
            int chained = 0;
            for (int i = 0; i < 30; i++)
            {
                float before = far.GetHealth();
                Controls(p, attack: true);
                Play.Frames(60);
                if (far.GetHealth() < before) chained++;
            }
            _out.WriteLine($"chained {chained}/30 health {c.GetHealth()}");
        }

        [Fact]
        public void ProbeReckoning()
        {
            Player p = Play.Start();
            var blade = Play.Give("OLY_BladeOfOlympus", 4);
            var near = Foe(p.transform.position + p.transform.forward * 2f, 10000f, 0.3f);
            var wide = Foe(p.transform.position + p.transform.forward * 2f + p.transform.right * 5f, 20000f, 0.3f);
            Controls(p, secondary: true);
            Play.Frames(60);
            _out.WriteLine($"near {near.GetHealth()} stag {near.IsStaggering()} wide {wide.GetHealth()} stag {wide.IsStaggering()} stamina {p.GetStamina()}");
            Play.Frames(30);
            _out.WriteLine($"near {near.GetHealth()} wide {wide.GetHealth()}");
            float w = wide.GetHealth();
            Controls(p, secondary: true);
            Play.Frames(60);
            _out.WriteLine($"again: wide {wide.GetHealth()} (was {w}) msg {MessageHud.instance}");
        }

        [Fact]
        public void ProbeJudgment()
        {
            Player p = Play.Start();
            Play.Give("OLY_BladeOfOlympus", 2);
            var a = Foe(p.transform.position + new Vector3(3, 0, 0), 10000f, 0.3f);
            var b = Foe(p.transform.position + new Vector3(-3, 0, 2), 10000f, 0.3f);
            Input.Press(KeyCode.Mouse2);
            Play.Frames(120);
            Input.Release(KeyCode.Mouse2);
            Play.Frames(60);
            _out.WriteLine($"a {a.GetHealth()} b {b.GetHealth()} stamina {p.GetStamina()}");
        }

        [Fact]
        public void ProbeDash()
        {
            Player p = Play.Start();
            Play.Give("OLY_BladeOfOlympus", 4);
            var a = Foe(p.transform.position + new Vector3(0, 0, 4), 10000f);
            Vector3 start = p.transform.position;
            Play.Tap(KeyCode.Mouse4, 120);
            _out.WriteLine($"a {a.GetHealth()} moved {p.transform.position - start}");
        }
    }
}
