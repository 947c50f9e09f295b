using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
namespace OlympianArsenal.Tests
{
    public class SpecialsTests
    {
        private readonly ITestOutputHelper _out;
        public SpecialsTests(ITestOutputHelper o) { _out = o; }
        object F(string type, string name) { var t = Type.GetType("OlympianArsenal.Runtime." + type + ", OlympianArsenal"); var f = t.GetField(name, BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic); if (f != null) return f.GetValue(null); var pr = t.GetProperty(name, BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic); return pr?.GetValue(null); }
        [Fact]
        public void ProbeBond()
        {
            Player p = Play.Start();
            foreach (string n in new[] { "OLY_RageChest", "OLY_RageLegs", "OLY_RageHelmet", "OLY_RageCloak" }) Play.Give(n);
            Play.Frames(30);
            Play.Give("OLY_LeviathanAxe");
            var go = new GameObject("Greydwarf") { layer = LayerMask.NameToLayer("character") };
            go.SetActive(false); go.transform.position = new Vector3(0,0,3); go.AddComponent<CapsuleCollider>(); var c = go.AddComponent<Character>(); c.m_health = 1000; go.SetActive(true); Play.Frames(1);
            _out.WriteLine(Play.Console("devcommands") + Play.Console("oly_rage fill 100"));
            _out.WriteLine($"wearing={F("RageMeter","Wearing")} lvl={F("RageMeter","SetLevel")} bar={F("RageMeter","Bar")} strike={Type.GetType("OlympianArsenal.Runtime.LeviathanUnlocks, OlympianArsenal").GetMethod("StrikeHash", BindingFlags.Static|BindingFlags.NonPublic).Invoke(null, new object[]{1})}");
            var n2 = Physics.OverlapSphere(p.GetCenterPoint(), 4f, LayerMask.GetMask("character"));
            _out.WriteLine("overlap " + n2.Length + " " + string.Join(",", n2.Select(x => x.name)));
            foreach (var col in UnityEngine.Object.FindObjectsOfType<Collider>()) { var t = col.transform; string path = t.name; while (t.parent) { t = t.parent; path = t.name + "/" + path; } if ((col.transform.position - p.transform.position).magnitude < 3) _out.WriteLine("col " + path + " layer=" + col.gameObject.layer + " " + col.GetType().Name + " en=" + col.enabled + " trig=" + col.isTrigger); }
            var sb = Type.GetType("OlympianArsenal.Runtime.SpartanBond, OlympianArsenal");
            _out.WriteLine("level " + sb.GetMethod("Level").Invoke(null, new object[]{p}) + " weapon " + p.GetCurrentWeapon()?.m_shared.m_name);
            var tg = Type.GetType("OlympianArsenal.Runtime.Targeting, OlympianArsenal");
            var chars = new System.Collections.Generic.List<Character>(); var cols = new System.Collections.Generic.List<Collider>();
            _out.WriteLine("insphere " + tg.GetMethod("InSphere").Invoke(null, new object[]{p, p.GetCenterPoint(), 4f, chars, cols, true, true}) + " nolos " + tg.GetMethod("InSphere").Invoke(null, new object[]{p, p.GetCenterPoint(), 4f, chars, cols, true, false}) + " valid " + tg.GetMethod("IsValidTarget").Invoke(null, new object[]{p, c}));
            foreach (var col in UnityEngine.Object.FindObjectsOfType<Collider>()) { int l = col.gameObject.layer; _out.WriteLine("C " + col.name + " layer " + l + " en " + col.enabled + " bounds " + col.bounds.center + " ext " + col.bounds.extents); }
            _out.WriteLine("from " + p.GetCenterPoint() + " to " + c.GetCenterPoint() + " mask " + LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"));
            Play.Tap(KeyCode.B);
            _out.WriteLine($"active={F("RageMeter","Active")} hp={c.GetHealth()} ses=" + string.Join(",", c.GetSEMan().GetStatusEffects().Select(s => s.name)));
        }
    }
}
