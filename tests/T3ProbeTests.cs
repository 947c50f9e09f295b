using Xunit;
using Xunit.Abstractions;
using UnityEngine;
namespace OlympianArsenal.Tests
{
    public class T3ProbeTests
    {
        private readonly ITestOutputHelper o;
        public T3ProbeTests(ITestOutputHelper o) { this.o = o; }
        [Fact]
        public void Probe()
        {
            var p = Play.Start();
            Play.Give("OLY_GuardianShield", 3);
            Character wolf = Play.Creature(new Vector3(0f, 0f, 2f));
            wolf.m_onDamaged += (d, a) => o.WriteLine($"wolf dmg {d} by {a?.name} at {Time.frameCount} \n{System.Environment.StackTrace}");
            o.WriteLine($"wolf {wolf.GetHealth()} dead {wolf.IsDead()}");
            for (int i=0;i<3;i++){ p.SetControls(Vector3.zero, false, false, false, false, true, true, false, false, false, false); Play.Frames(1);}
            var hit = new HitData(); hit.m_damage.m_blunt = 20; hit.m_dir = new Vector3(0,0,-1); hit.m_blockable = true; hit.SetAttacker(wolf);
            p.Damage(hit);
            o.WriteLine($"after hit wolf {wolf.GetHealth()} player {p.GetHealth()}");
            Play.Frames(3);
            o.WriteLine($"wolf {wolf.GetHealth()} dead {wolf.IsDead()}");
        }
    }
}
