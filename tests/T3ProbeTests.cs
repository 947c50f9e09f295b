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
            var p = Play.Start(); System.IO.File.WriteAllText("/tmp/t3/log.txt", Play.Log);
            foreach (var name in new[]{"OLY_HuldraPick","OLY_GuardianShield","OLY_Draupnir","OLY_NemeanCestus"})
            {
                var it = Play.Give(name, 3);
                var s = it.m_shared;
                o.WriteLine($"{name}: type {s.m_itemType} anim '{s.m_attack?.m_attackAnimation}' type {s.m_attack?.m_attackType} sec '{s.m_secondaryAttack?.m_attackAnimation}' {s.m_secondaryAttack?.m_attackType} dmg {it.GetDamage()} block {it.GetBaseBlockPower()} se {s.m_equipStatusEffect?.name} fwd {p.transform.forward}");
            }
        }
    }
}
