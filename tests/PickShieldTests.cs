using System.Linq;
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    public class PickShieldTests
    {
        [Fact]
        public void HuldraPickMinesByLevelAndSensesSilver()
        {
            Player p = Play.Start();
            Master(p, Skills.SkillType.Pickaxes);
            Play.Give("OLY_HuldraPick", 3);

            // A rock that only tier 2 picks mine: the level 3 pick's own tier (the base pick is tier 0).
            var rock = new GameObject("rock1");
            rock.transform.position = new Vector3(0f, 0f, 1.2f);
            ZNetView view = rock.AddComponent<ZNetView>();
            var area = new GameObject("area");
            area.transform.SetParent(rock.transform, false);
            area.AddComponent<BoxCollider>();
            MineRock mine = rock.AddComponent<MineRock>();
            mine.m_health = 100f;
            mine.m_minToolTier = 2;
            Play.Frames(2);

            float stamina = p.GetStamina();
            p.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            Assert.Equal(10f * (1f - 0.33f), stamina - p.GetStamina(), 2);   // level 3: 10 stamina, less a master's third
            Play.Frames(40);
            Assert.Equal(100f - 45f, view.GetZDO().GetFloat("Health0", 100f), 2);   // level 3: 45 pickaxe damage

            // A silver vein 5 m away: the level 3 pick pings it with the Wishbone's near ping.
            var vein = new GameObject("silvervein");
            vein.transform.position = new Vector3(5f, 0f, 0f);
            vein.AddComponent<ZNetView>();
            vein.AddComponent<Beacon>();
            Play.Frames(180);
            Assert.Contains(Object.FindObjectsOfType<GameObject>(), g => g.name.StartsWith("sfx_WishbonePing_near"));
        }

        /// <summary>Raises the skill to 100, so attacks roll full damage.</summary>
        private static void Master(Player p, Skills.SkillType skill)
        {
            for (int i = 0; i < 100; i++) p.GetSkills().RaiseSkill(skill, 1e6f);
        }
    }
}
