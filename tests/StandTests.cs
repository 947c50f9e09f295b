using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    /// <summary>Our weapons on the game's stands (posed on an Armor stand, a second one beside it, on a wall stand), and crafting refunds.</summary>
    public class StandTests
    {
        [Fact]
        public void ArmorStandPosesOurWeaponAndTakesASecondOne()
        {
            Player p = Play.Start();
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("ArmorStand"), p.transform.position + p.transform.forward * 2f,
                Quaternion.Euler(0f, 30f, 0f));
            Play.Frames(1);
            ArmorStand stand = go.GetComponent<ArmorStand>();
            Switch weapon = stand.m_slots.First(s => s.m_slot == VisSlot.BackMelee).m_switch;

            Assert.True(weapon.UseItem(p, Play.Give("OLY_LeviathanAxe", 2, false)));
            Play.Frames(2);
            AssertLowest(go.transform, "leviathan_axe", new Vector3(0.052f, 0.061f, 0.47f));   // bit in the front plank foot

            Assert.True(weapon.UseItem(p, Play.Give("OLY_BladeOfOlympus", 3, false)));          // the weapon place is taken: the second
            Play.Frames(2);
            Assert.True(stand.HaveAttachment(32));
            AssertLowest(go.transform, "blade_of_olympus", new Vector3(-0.42f, 0.061f, 0.078f)); // tip in the left plank foot
        }

        [Fact]
        public void CestusOnAnArmorStandFollowsTheDisplaySetting()
        {
            Player p = Play.Start();
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("ArmorStand"), p.transform.position + p.transform.forward * 2f, Quaternion.identity);
            Play.Frames(1);
            Switch weapon = go.GetComponent<ArmorStand>().m_slots.First(s => s.m_slot == VisSlot.BackMelee).m_switch;
            Assert.True(weapon.UseItem(p, Play.Give("OLY_NemeanCestus", 2, false)));
            Play.Frames(2);
            Assert.NotNull(OnStand(go));                                                       // posed on the stand

            Play.Setting("Displays", "Display poses", false, 2);
            Assert.Null(OnStand(go));                                                          // off: as the game shows it
            Play.Setting("Displays", "Display poses", true, 2);
            Assert.NotNull(OnStand(go));
        }

        /// <summary>The stand the stand's Nemean Cestus rig is posed on; null when it is shown as the game shows it.</summary>
        private static Transform OnStand(GameObject stand) =>
            (Transform)AccessTools.Field(typeof(OlympianArsenal.Runtime.NemeanRig), "m_stand").GetValue(stand.GetComponentInChildren<OlympianArsenal.Runtime.NemeanRig>(true));

        [Fact]
        public void WallStandHoldsOurWeaponInItsPose()
        {
            Player p = Play.Start();
            var go = new GameObject("itemstand");
            go.AddComponent<ZNetView>();
            ItemStand stand = go.AddComponent<ItemStand>();
            Play.Frames(1);
            Assert.True(stand.UseItem(p, Play.Give("OLY_BladesOfChaos", 1, false)));
            Play.Frames(1);
            Transform shown = go.transform.GetChild(0);
            Assert.Equal(new Vector3(0f, 0.2f, 0f), shown.localPosition);
            Assert.Equal(Vector3.one * 1.5f, shown.localScale);
        }

        [Fact]
        public void UpgradeRefundBeyondTheChargeIsTakenBack()
        {
            // Another mod that hands back every material of the recipe's levels so far after each crafting.
            var harmony = new Harmony("tests.refund");
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.DoCrafting)),
                postfix: new HarmonyMethod(typeof(StandTests), nameof(HandBackEverything)));
            try
            {
                Player p = Play.Start();
                ItemDrop.ItemData blade = Play.Give("OLY_BladeOfOlympus", 1, false);
                s_recipe = ObjectDB.instance.m_recipes.First(r => r.m_item && r.m_item.name == "OLY_BladeOfOlympus");
                foreach (Piece.Requirement req in s_recipe.m_resources.Where(r => r.GetAmount(2) > 0))
                    p.GetInventory().AddItem(req.m_resItem.name, req.GetAmount(2), 1, 0, 0L, "");
                Field("m_craftRecipe", s_recipe);
                Field("m_craftUpgradeItem", blade);

                int[] before = Counts(p);
                InventoryGui.instance.DoCrafting(p);
                Assert.Equal(2, blade.m_quality);
                Assert.Equal(before, Counts(p));                                                 // the charge may come back, no more
                Assert.StartsWith("Refund taken back: ", MessageHud.instance.m_messages.Last().m_text);
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }

        private static Recipe s_recipe;

        private static void HandBackEverything(Player player)
        {
            foreach (Piece.Requirement req in s_recipe.m_resources)
                player.GetInventory().AddItem(req.m_resItem.name, req.GetAmount(1) + req.GetAmount(2), 1, 0, 0L, "");
        }

        private static int[] Counts(Player p) =>
            s_recipe.m_resources.Select(r => p.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name)).ToArray();

        private static void Field(string name, object value) =>
            typeof(InventoryGui).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(InventoryGui.instance, value);

        /// <summary>The lowest point of the stand's shown <paramref name="mesh"/>, in the stand's own space, is at <paramref name="want"/>.</summary>
        private static void AssertLowest(Transform stand, string mesh, Vector3 want)
        {
            MeshFilter mf = stand.GetComponentsInChildren<MeshFilter>().Single(m => m.sharedMesh && m.sharedMesh.name == mesh);
            Vector3 low = mf.sharedMesh.vertices.Select(v => stand.InverseTransformPoint(mf.transform.TransformPoint(v))).OrderBy(v => v.y).First();
            Assert.True(Vector3.Distance(low, want) < 0.005f, mesh + " lowest point " + low.ToString("F3"));
        }
    }
}
