using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace OlympianArsenal.Tests
{
    public class MjolnirTests
    {
        private readonly ITestOutputHelper _out;
        public MjolnirTests(ITestOutputHelper o) { _out = o; }

        private static Character Foe(Vector3 at, float health = 10000f, float stagger = 0f)
        {
            var go = new GameObject("Greydwarf") { layer = LayerMask.NameToLayer("character") };
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<CapsuleCollider>().center = Vector3.up;
            Character c = go.AddComponent<Character>();
            c.m_name = "Greydwarf";
            c.m_health = health;
            c.m_staggerDamageFactor = stagger;
            go.SetActive(true);
            Play.Frames(1);
            return c;
        }

        private static void Set(string key, object value)
        {
            var cfg = BepInEx.Bootstrap.Chainloader.PluginInfos["com.olympianarsenal.valheim"].Instance.Config;
            foreach (var kv in cfg) if (kv.Key.Key == key) { kv.Value.BoxedValue = value; Play.Frames(1); return; }
            throw new System.Exception("no setting " + key);
        }

        private static void Controls(Player p, bool attack = false, bool secondary = false)
            => p.SetControls(Vector3.zero, attack, attack, secondary, secondary, false, false, false, false, false, false);

        [Fact]
        public void ProbeHit()
        {
            Player p = Play.Start();
            var h = Play.Give("OLY_Mjolnir", 3);
            var c = Foe(p.transform.position + p.transform.forward * 1.5f);
            Vector3 at = c.transform.position;
            Controls(p, attack: true);
            Play.Frames(30);
            _out.WriteLine($"h {c.GetHealth()} moved {c.transform.position - at} dmg b {h.GetDamage().m_blunt} l {h.GetDamage().m_lightning} gust {Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith("OLY_MjolnirGust"))}");
        }

        [Fact]
        public void ProbeShock()
        {
            Player p = Play.Start();
            Play.Give("OLY_Mjolnir", 1);
            var n = Foe(p.transform.position + p.transform.forward * 2f, 10000f, 0.3f);
            var f = Foe(p.transform.position + p.transform.forward * 2f + p.transform.right * 4.2f, 10000f, 0.3f);
            Controls(p, secondary: true);
            Play.Frames(30);
            _out.WriteLine($"n {n.GetHealth()} {n.IsStaggering()} f {f.GetHealth()}");
            Play.Frames(90);
            _out.WriteLine($"n {n.GetHealth()} {n.IsStaggering()} f {f.GetHealth()}");
        }

        [Fact]
        public void ProbeThrow()
        {
            Player p = Play.Start();
            var h = Play.Give("OLY_Mjolnir", 3);
            Play.Tap(KeyCode.G, 30);
            _out.WriteLine($"right {p.RightItem?.m_shared.m_name} inv {p.GetInventory().ContainsItem(h)}");
            var proj = Object.FindObjectsOfType<Transform>().Where(t => t.name.Contains("projectile")).Select(t => t.name + t.position).ToList();
            _out.WriteLine(string.Join(",", proj));
            Play.Frames(60);
            Vector3 before = p.transform.position;
            Play.Tap(KeyCode.G, 120);
            _out.WriteLine($"pull moved {p.transform.position - before}");
            Play.Tap(KeyCode.H, 240);
            _out.WriteLine($"right {p.RightItem?.m_shared.m_name}");
        }

        [Fact]
        public void ProbeGale()
        {
            Player p = Play.Start();
            Play.Give("OLY_Mjolnir", 2);
            Set("Special 1 key", KeyCode.V);
            var a = Foe(p.transform.position + new Vector3(3, 0, 0));
            var b = Foe(p.transform.position + new Vector3(-2, 0, -4));
            Play.Tap(KeyCode.V, 90);
            _out.WriteLine($"a {a.transform.position} b {b.transform.position}");
        }

        [Fact]
        public void ProbeStorm()
        {
            Player p = Play.Start();
            Play.Give("OLY_Mjolnir", 4);
            var a = Foe(p.transform.position + new Vector3(3, 0, 12));
            Play.Tap(KeyCode.G, 60);
            Play.Tap(KeyCode.Mouse4, 60);
            for (int i = 0; i < 10; i++) { Play.Frames(60); _out.WriteLine($"a {a.GetHealth()} {a.transform.position}"); }
        }
    }
}
