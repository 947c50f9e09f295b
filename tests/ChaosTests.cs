using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    public class ChaosTests
    {
        [Fact]
        public void HitsDealSlashAndFireByLevelAndTheUnlocksBurnHotterAndBurstEmbers()
        {
            Player p = Play.Start();
            ItemDrop.ItemData blades = Play.Give("OLY_BladesOfChaos", 3);
            HitData.DamageTypes d = blades.GetDamage();
            Assert.Equal((58f, 32f), (d.m_slash, d.m_fire));
            Character foe = Foe(new Vector3(0f, 0f, 1.5f));
            Character beside = Foe(new Vector3(-1.5f, 0f, 0f));
            for (int i = 0; i < 3; i++) Swing(p);
            Assert.True(foe.GetHealth() < 1000f);
            Assert.True(Has(foe, "SE_OLY_ChaosFlame"), "level 2: the longer burn");
            Assert.Equal(1000f, beside.GetHealth());
            Swing(p);
            Assert.True(beside.GetHealth() < 1000f, "level 3: the fourth hit in 3 s bursts embers");
        }

        // A creature as the game's prefabs make them: on the character layer, networked, with a body and a stagger limit.
        private static Character Foe(Vector3 at, float health = 1000f)
        {
            var go = new GameObject("Greydwarf");
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("character");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            CapsuleCollider body = go.AddComponent<CapsuleCollider>();
            body.center = Vector3.up;
            body.height = 2f;
            go.AddComponent<Rigidbody>().mass = 100f;
            Character c = go.AddComponent<Character>();
            c.m_name = "Greydwarf";
            c.m_health = health;
            c.m_staggerDamageFactor = 0.3f;
            go.SetActive(true);
            Play.Frames(1);
            return c;
        }

        private static void Swing(Player p)
        {
            p.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            Play.Frames(45);
        }

        private static bool Has(Character c, string se) =>
            c.GetSEMan().GetStatusEffects().Exists(s => s.name.StartsWith(se));
    }
}
