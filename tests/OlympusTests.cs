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

        [Fact]
        public void Probe()
        {
            Player p = Play.Start();
            var blade = Play.Give("OLY_BladeOfOlympus", 1);
            _out.WriteLine($"blade {blade} equipped {p.GetCurrentWeapon()?.m_shared.m_name} type {blade?.m_shared.m_itemType}");
            _out.WriteLine($"pos {p.transform.position} fwd {p.transform.forward}");
            var c = Play.Creature(p.transform.position + p.transform.forward * 1.5f);
            p.SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false);
            Play.Frames(60);
            _out.WriteLine($"health {c.GetHealth()} atk {blade.m_shared.m_attack.m_attackType} spawn {blade.m_shared.m_attack.m_spawnOnHit} chance {blade.m_shared.m_attack.m_spawnOnHitChance}");
            _out.WriteLine($"dmg {blade.GetDamage()}");
            _out.WriteLine(Play.Log);
        }
    }
}
