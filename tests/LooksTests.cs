using System.Linq;
using OlympianArsenal.Runtime;
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    /// <summary>Armor looks on the wearer and the ground, the body under the armor, upgrade looks and tall tooltips.</summary>
    public class LooksTests
    {
        [Fact]
        public void WornArmorSharesAndShowsItsLevelHidesTheBodyAndDropsWithItsOwnModel()
        {
            Player p = Play.Start();
            ItemDrop.ItemData chest = Play.Give("OLY_ValkyrieChest", 3);
            Play.Give("OLY_RageLegs");
            // The chest level is written to the player's ZDO under "OLY_ArmorQ_Chest", the
            // networked data other clients read.
            Assert.Equal(3, p.GetComponent<ZNetView>().GetZDO().GetInt("OLY_ArmorQ_Chest"));
            OlyArmorLook worn = p.GetComponentsInChildren<OlyArmorLook>().Single(l => l.m_key == "ValkyrieChest");
            // Every material on the worn chest must carry the level 3 suffix.
            Assert.All(worn.m_renderers.SelectMany(r => r.sharedMaterials), m => Assert.EndsWith("_q3", m.name));

            // The body's chest and foot triangles go under the chest and legs, cut as one; the head stays.
            Mesh Body() => p.GetComponent<VisEquipment>().m_bodyModel.sharedMesh;
            // With chest and legs on, only triangle 3,5,4 is left; without the chest, 0,2,1 comes
            // back ahead of it.
            Assert.Equal(new[] { 3, 5, 4 }, Body().triangles);
            p.UnequipItem(chest);
            Play.Frames(2);
            Assert.Equal(new[] { 0, 2, 1, 3, 5, 4 }, Body().triangles);

            ItemDrop drop = ItemDrop.DropItem(chest, 1, new Vector3(0f, 0f, 2f), Quaternion.identity);
            Play.Frames(2);
            // The dropped item shows its own model on log/OLY_drop/bundle, while the clone's own
            // renderer on "log" stays off.
            Renderer bundle = drop.transform.Find("log/OLY_drop/bundle").GetComponent<Renderer>();
            Assert.True(bundle.enabled);
            Assert.StartsWith("Valkyrie_Chest_", bundle.sharedMaterial.name);
            Assert.False(drop.transform.Find("log").GetComponent<Renderer>().enabled);    // the clone's own model
        }

        [Fact]
        public void UpgradeLooksSwitchMaterialsAndTheQuiverShowsOnlyItsLevelsModel()
        {
            Player p = Play.Start();
            ItemDrop.ItemData first = Play.Give("OLY_Mjolnir", 1);
            Assert.EndsWith("_q1", HandLook(p));
            p.UnequipItem(first);     // the hand empties for a frame: the stand-in re-attaches on a new hash only
            Play.Frames(1);
            Play.Give("OLY_Mjolnir", 4);
            Assert.EndsWith("_q4", HandLook(p));

            // Two stands at different places: each shows only its own level's model, not the
            // other.
            Assert.Equal(new[] { "RQ_q1" }, OnStand(p, 1, new Vector3(-1f, 1f, 2f)));
            Assert.Equal(new[] { "RQ_q4" }, OnStand(p, 4, new Vector3(1f, 1f, 2f)));
        }

        [Fact]
        public void ArmorOnAnArmorStandShowsItsStoredLevel()
        {
            Player p = Play.Start();
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("ArmorStand"), p.transform.position + p.transform.forward * 2f, Quaternion.identity);
            Play.Frames(1);
            ArmorStand stand = go.GetComponent<ArmorStand>();
            // Each Thor piece is given unequipped at level 4 and hung through the slot's switch;
            // UseItem must accept it.
            foreach (var (slot, piece) in new[] { (VisSlot.Chest, "OLY_ThorChest"), (VisSlot.Shoulder, "OLY_ThorCloak") })
                Assert.True(stand.m_slots.First(s => s.m_slot == slot).m_switch.UseItem(p, Play.Give(piece, 4, false)));
            Play.Frames(2);
            foreach (string key in new[] { "ThorChest", "ThorCloak" })
            {
                OlyArmorLook look = go.GetComponentsInChildren<OlyArmorLook>().Single(l => l.m_key == key);
                Assert.All(look.m_renderers.SelectMany(r => r.sharedMaterials), m => Assert.EndsWith("_q4", m.name));
            }
        }

        [Fact]
        public void OurTallTooltipShrinksToTheScreenAndAVanillaOneIsLeftAlone()
        {
            Play.Start();
            // The 3000 px box must shrink to 98% of the screen height, to one decimal place.
            // GetWorldCorners returns bottom-left then top-left, so [1].y − [0].y is the height.
            RectTransform ours = Hover("$item_oly_mjolnir");
            ours.GetWorldCorners(s_corners);
            Assert.Equal(0.98f * Screen.height, s_corners[1].y - s_corners[0].y, 1);
            Assert.True(s_corners[0].y >= 0f && s_corners[1].y <= Screen.height);

            // A vanilla item's tooltip keeps its scale of one.
            RectTransform vanilla = Hover("$item_axe_bronze");
            Assert.Equal(Vector3.one, vanilla.localScale);
        }

        [Fact]
        public void ArmorShineAboveOneMakesTheValkyrieMetalGlossier()
        {
            Player p = Play.Start();
            Play.Give("OLY_ValkyrieChest");
            float Metal() => p.GetComponentsInChildren<OlyArmorLook>().Single(l => l.m_key == "ValkyrieChest").m_renderers
                .SelectMany(r => r.sharedMaterials).First(m => m.name.StartsWith("Valkyrie_Chest_Metal")).GetFloat("_Glossiness");
            Play.Setting("Valkyrie Armor", "Armor shine", 1f, 2);
            float one = Metal();
            Play.Setting("Valkyrie Armor", "Armor shine", 2f, 2);
            Assert.True(Metal() > one, $"shine 2: {Metal()}, shine 1: {one}");   // 0 = matte, 2 = mirror-like
        }

        /// <summary>
        /// The buffer is reused across calls and filled by GetWorldCorners before each read.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];

        /// <summary>The first material of the held item's upgrade look.</summary>
        private static string HandLook(Player p) =>
            p.GetComponent<VisEquipment>().m_rightHand.GetComponentInChildren<OlyQualityLook>().m_renderers[0].sharedMaterial.name;

        /// <summary>Hangs a Runic Quiver of that level on a fresh wall stand; returns its level models that show.</summary>
        private static string[] OnStand(Player p, int level, Vector3 at)
        {
            var go = new GameObject("itemstand");
            go.transform.position = at;
            // The ZNetView is added before ItemStand, and a frame passes, so the stand is set up
            // before the item is hung.
            go.AddComponent<ZNetView>();
            ItemStand stand = go.AddComponent<ItemStand>();
            Play.Frames(1);
            Assert.True(stand.UseItem(p, Play.Give("OLY_RunicQuiver", level, false)));
            Play.Frames(2);
            // Only enabled mesh renderers whose parent is named "RQ_q…" count, so a hidden level
            // model is not returned.
            return go.GetComponentsInChildren<MeshRenderer>().Where(r => r.enabled && r.transform.parent.name.StartsWith("RQ_q"))
                .Select(r => r.transform.parent.name).ToArray();
        }

        /// <summary>Points at an item whose tooltip is 3000 px tall; returns the shown panel's box.</summary>
        private static RectTransform Hover(string topic)
        {
            var panel = new GameObject("InventoryTooltip", typeof(RectTransform));
            // The panel stays inactive as a prefab; its "Bkg" child is 400 × 3000 px, taller than
            // any screen.
            panel.SetActive(false);
            var box = new GameObject("Bkg", typeof(RectTransform));
            box.transform.SetParent(panel.transform, false);
            ((RectTransform)box.transform).sizeDelta = new Vector2(400f, 3000f);
            var slot = new GameObject("slot", typeof(RectTransform));
            UITooltip tip = slot.AddComponent<UITooltip>();
            tip.m_topic = topic;
            tip.m_tooltipPrefab = panel;
            // Any tooltip left over from an earlier call is hidden first, so the one read below is
            // new.
            UITooltip.HideTooltip();
            tip.OnHoverStart(slot);
            Play.Frames(3);
            // The tooltip shown is read from UITooltip's private static m_tooltip; its first child
            // is the copied "Bkg" box.
            GameObject shown = (GameObject)typeof(UITooltip).GetField("m_tooltip", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            return (RectTransform)shown.transform.GetChild(0);
        }
    }
}
