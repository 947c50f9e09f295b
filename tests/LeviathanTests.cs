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
    }
}
