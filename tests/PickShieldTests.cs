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
            // Level 3: 45 pickaxe damage, shared as the swing met two things (the rock and the ground).
            Assert.Equal(100f - 45f / Mathf.Sqrt(2f), view.GetZDO().GetFloat("Health0", 100f), 2);

            // A silver vein 5 m away: the level 3 pick pings it with the Wishbone's near ping.
            var vein = new GameObject("silvervein");
            vein.transform.position = new Vector3(5f, 0f, 0f);
            vein.AddComponent<ZNetView>();
            vein.AddComponent<Beacon>();
            Play.Frames(180);
            Assert.Contains(Object.FindObjectsOfType<GameObject>(), g => g.name.StartsWith("sfx_WishbonePing_near"));
        }

        [Fact]
        public void HuldraPickWornOutIsKept()
        {
            Player p = Play.Start();
            ItemDrop.ItemData pick = Play.Give("OLY_HuldraPick");
            pick.m_durability = 1f;
            var rock = new GameObject("rock1");
            rock.transform.position = new Vector3(0f, 0f, 1.2f);
            rock.AddComponent<ZNetView>();
            var area = new GameObject("area");
            area.transform.SetParent(rock.transform, false);
            area.AddComponent<BoxCollider>();
            rock.AddComponent<MineRock>().m_health = 100f;
            Play.Frames(2);
            p.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            Play.Frames(40);
            Assert.Equal(0f, pick.m_durability);
            Assert.True(p.GetInventory().ContainsItem(pick));   // a broken item that is destroyed when broken would go
        }

        [Fact]
        public void GuardianShieldBlocksParriesBashesStridesAndStaysUp()
        {
            Player p = Play.Start();
            Play.Give("OLY_GuardianShield", 3);
            Character wolf = Play.Creature(new Vector3(0f, 0f, 2f));

            // A held block at level 3 stops 65 (not the straight line's 62): a 64 blow is stopped whole.
            Block(p, true, 30);
            float health = p.GetHealth();
            p.Damage(Blow(wolf, 64f));
            Assert.Equal(health, p.GetHealth());
            Assert.False(p.GetSEMan().HaveStatusEffect("SE_OLY_GuardianParry".GetStableHashCode()));

            // Raised just now, it parries: the parry mark, and Shield bash (level 3) strikes back a quarter, blunt.
            Block(p, false, 2);
            Block(p, true, 2);
            float wolfHealth = wolf.GetHealth();
            p.Damage(Blow(wolf, 12f));
            Play.Frames(3);
            Assert.True(p.GetSEMan().HaveStatusEffect("SE_OLY_GuardianParry".GetStableHashCode()));
            Assert.True(wolf.IsStaggering());
            Assert.Equal(wolfHealth - 12f / 4f * 2f, wolf.GetHealth(), 2);   // doubled on the staggered attacker

            // Folded stride (level 2): no movement penalty while folded, the shield's own while raised.
            Block(p, false, 2);
            Assert.Equal(0f, p.GetEquipmentMovementModifier());
            Block(p, true, 2);
            Assert.Equal(p.LeftItem.m_shared.m_movementModifier, p.GetEquipmentMovementModifier());
            Assert.True(p.LeftItem.m_shared.m_movementModifier < 0f);
            Block(p, false, 2);

            // The Hide key puts the axe away and keeps the shield up.
            ItemDrop.ItemData axe = Play.Give("AxeIron");
            Play.Tap(KeyCode.R);
            Assert.Null(p.RightItem);
            Assert.False(axe.m_equipped);
            Assert.Equal("OLY_GuardianShield", p.LeftItem?.m_dropPrefab.name);
        }

        private static void Block(Player p, bool hold, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                p.SetControls(Vector3.zero, false, false, false, false, hold, hold, false, false, false, false);
                Play.Frames(1);
            }
        }

        /// <summary>A blunt blow from <paramref name="from"/> at the player's front.</summary>
        private static HitData Blow(Character from, float blunt)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            hit.m_dir = new Vector3(0f, 0f, -1f);
            hit.m_point = new Vector3(0f, 1f, 0.5f);
            hit.m_pushForce = 10f;
            hit.m_blockable = true;
            hit.SetAttacker(from);
            return hit;
        }

        /// <summary>Raises the skill to 100, so attacks roll full damage.</summary>
        private static void Master(Player p, Skills.SkillType skill)
        {
            for (int i = 0; i < 100; i++) p.GetSkills().RaiseSkill(skill, 1e6f);
        }
    }
}
