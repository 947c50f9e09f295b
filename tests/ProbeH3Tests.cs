using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace OlympianArsenal.Tests
{
    public class ProbeH3Tests
    {
        private readonly ITestOutputHelper o;
        public ProbeH3Tests(ITestOutputHelper o) { this.o = o; }
        [Fact]
        public void Probe()
        {
            Player p = Play.Start();
            o.WriteLine(string.Join("\n", Play.Log.Split('\n').Where(l => l.Contains("torm") || l.Contains("Mjolnir") || l.Contains("special"))));
            p.GetFoods().Add(new Player.Food { m_stamina = 400f, m_time = 3000f });
            Play.Give("OLY_Mjolnir", 4);
            Play.Frames(60 * 60);
            p.transform.position = Vector3.zero;
            var foe = Play.Creature(new Vector3(0, 1, 8), 10000f);
            Play.Tap(KeyCode.Mouse4, 30);
            var t = Object.FindObjectsOfType<Transform>().FirstOrDefault(x => x.name.StartsWith("OLY_Mjolnir_projectile"));
            o.WriteLine("thrown: " + (t ? t.position.ToString() : "none") + " st " + p.GetStamina());
            Play.Frames(60 * 6);
            o.WriteLine("foe " + foe.GetHealth() + " at " + foe.transform.position);
        }
    }
}
