using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace OlympianArsenal.Tests
{
    public class LeviathanTests
    {
        private readonly ITestOutputHelper _out;
        public LeviathanTests(ITestOutputHelper o) { _out = o; }

        private static Character Foe(Vector3 at, float health)
        {
            var go = new GameObject("Greydwarf");
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<CapsuleCollider>();
            go.AddComponent<Rigidbody>().mass = 100f;
            Character c = go.AddComponent<Character>();
            c.m_name = "Greydwarf";
            c.m_health = health;
            c.m_staggerDamageFactor = 0.3f;
            go.SetActive(true);
            Play.Frames(1);
            return c;
        }

        [Fact]
        public void Probe()
        {
            Player p = Play.Start();
            var axe = Play.Give("OLY_LeviathanAxe");
            _out.WriteLine("equipped " + (p.GetCurrentWeapon() == axe) + " anim='" + axe.m_shared.m_attack.m_attackAnimation + "' type=" + axe.m_shared.m_attack.m_attackType + " sec=" + axe.m_shared.m_secondaryAttack.m_attackType + " proj=" + axe.m_shared.m_secondaryAttack.m_attackProjectile);
            _out.WriteLine("fwd " + p.transform.forward + " dmg slash=" + axe.GetDamage().m_slash + " frost=" + axe.GetDamage().m_frost + " chop=" + axe.GetDamage().m_chop);
            Character c = Foe(new Vector3(0, 0, 1.5f), 1000f);
            for (int i = 0; i < 6; i++)
            {
                p.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
                Play.Frames(60);
                _out.WriteLine($"hit {i}: st={p.GetStamina()} inatk={p.InAttack()} stag={c.m_staggerDamageFactor} hp={c.GetHealth()} pos={c.transform.position} ses=" + string.Join(",", c.GetSEMan().GetStatusEffects().Select(s => s.name)));
            }
        }

        [Fact]
        public void ProbeThrow()
        {
            Player p = Play.Start();
            var axe = Play.Give("OLY_LeviathanAxe");
            Character c = Foe(new Vector3(0, 1f, 6f), 1000f);
            p.SetControls(Vector3.zero, false, false, true, true, false, false, false, false, false, false);
            for (int i = 0; i < 60; i++)
            {
                Play.Frames(1);
                var tw = Object.FindObjectsOfType<OlympianArsenal.Runtime.ThrownWeapon>();
                if (i % 5 == 0) _out.WriteLine($"f{i}: inatk={p.InAttack()} hp={c.GetHealth()} thrown={tw.Length} " + string.Join(",", tw.Select(t => t.GetType().GetProperty("Phase", System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic).GetValue(t) + "@" + t.transform.position)) + " st=" + p.GetStamina());
            }
            Play.Tap(KeyCode.H);
            for (int i = 0; i < 60; i++)
            {
                Play.Frames(1);
                var tw = Object.FindObjectsOfType<OlympianArsenal.Runtime.ThrownWeapon>();
                if (i % 5 == 0) _out.WriteLine($"r{i}: hp={c.GetHealth()} thrown={tw.Length} " + string.Join(",", tw.Select(t => t.GetType().GetProperty("Phase", System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic).GetValue(t) + "@" + t.transform.position)) + " st=" + p.GetStamina());
            }
        }

        [Fact]
        public void ProbeThrow2()
        {
            Player p = Play.Start();
            var axe = Play.Give("OLY_LeviathanAxe");
            var wall = new GameObject("wall");
            wall.transform.position = new Vector3(0, 1f, 10f);
            wall.AddComponent<BoxCollider>().size = new Vector3(4, 4, 0.5f);
            Character c = Foe(new Vector3(2f, 1f, 5f), 1000f);
            p.SetControls(Vector3.zero, false, false, true, true, false, false, false, false, false, false);
            for (int i = 0; i < 80; i++)
            {
                Play.Frames(1);
                var tw = Object.FindObjectsOfType<OlympianArsenal.Runtime.ThrownWeapon>();
                if (i % 10 == 0) _out.WriteLine($"f{i}: inatk={p.InAttack()} hp={c.GetHealth()} thrown={tw.Length} " + string.Join(",", tw.Select(t => t.GetType().GetProperty("Phase", System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic).GetValue(t) + "@" + t.transform.position)) + " st=" + p.GetStamina());
            }
            Play.Tap(KeyCode.H);
            for (int i = 0; i < 60; i++)
            {
                Play.Frames(1);
                var tw = Object.FindObjectsOfType<OlympianArsenal.Runtime.ThrownWeapon>();
                if (i % 5 == 0) _out.WriteLine($"r{i}: hp={c.GetHealth()} thrown={tw.Length} " + string.Join(",", tw.Select(t => t.GetType().GetProperty("Phase", System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic).GetValue(t) + "@" + t.transform.position)) + " st=" + p.GetStamina());
            }
            Object.Destroy(wall); Play.Frames(1);
            p.SetControls(Vector3.zero, false, false, true, true, false, false, false, false, false, false);
            for (int i = 0; i < 400; i++)
            {
                Play.Frames(1);
                var tw = Object.FindObjectsOfType<OlympianArsenal.Runtime.ThrownWeapon>();
                if (i % 20 == 0) _out.WriteLine($"a{i}: hp={c.GetHealth()} thrown={tw.Length} " + string.Join(",", tw.Select(t => t.GetType().GetProperty("Phase", System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic).GetValue(t) + "@" + t.transform.position)) + " st=" + p.GetStamina());
            }
        }
    }
}
