using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace OlympianArsenal.Tests
{
    public class ArmorTests
    {
        private readonly ITestOutputHelper _out;
        public ArmorTests(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Probe()
        {
            Player p = Play.Start();
            Play.Give("OLY_ValkyrieChest", 2); Play.Give("OLY_ValkyrieLegs", 4); Play.Give("OLY_ValkyrieHelmet", 3);
            Play.Frames(40);
            float took = -1; p.m_onDamaged += (d, a) => took = d;
            var hit = new HitData(); hit.m_damage.m_blunt = 40f; hit.m_dir = Vector3.forward; p.Damage(hit); Play.Frames(2);
            _out.WriteLine("took " + took + " hp=" + p.GetHealth() + "/" + p.GetMaxHealth());
            p.Heal(1000f); Play.Frames(2);
            _out.WriteLine("ses=" + string.Join(",", p.GetSEMan().GetStatusEffects().Select(s => s.name + ":" + s.GetIconText())));
            float h = p.GetHealth();
            p.transform.position = new Vector3(0, 12f, 0);
            Play.Frames(200);
            _out.WriteLine("fall " + (h - p.GetHealth()) + " y=" + p.transform.position.y);
        }
    }
}
