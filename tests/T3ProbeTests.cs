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
            Play.Give("OLY_HuldraPick", 3);
            foreach (var c in Physics.OverlapSphere(new Vector3(0,1,1), 3f))
                o.WriteLine($"{c.name} parent {c.transform.parent?.name} root {c.transform.root.name} hit {Projectile.FindHitObject(c)?.name} en {c.enabled}");
        }
    }
}
