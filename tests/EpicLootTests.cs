/*
 * Checks how the mod behaves next to EpicLoot: each test builds a world with Play.Start(true),
 * then again with Play.Start(false), and compares what EpicLoot's own helpers report for the same
 * items. Items become EpicLoot items only through keys written into m_customData, by Legendary and
 * Lightfoot. EpicLoot's static helpers are reached by reflection through assembly-qualified type
 * names, so Aura, Legendaries and Call depend on the EpicLoot assembly being loadable. One test
 * adds its own Harmony prefix to Humanoid.StartAttack and removes it again in a finally block.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace OlympianArsenal.Tests
{
    /// <summary>EpicLoot beside the mod: each job runs from a start with, then without, its stand-in loaded.</summary>
    public class EpicLootTests
    {
        [Fact]
        public void EnchantedItemsOfOursKeepTheirOwnNamesAndDescriptions()
        {
            Play.Start(true);
            ItemDrop.ItemData hammer = Legendary(Play.Give("OLY_Mjolnir"));
            ItemDrop.ItemData axe = Legendary(Play.Give("AxeIron", equip: false));
            Assert.Equal("Legendary " + hammer.m_shared.m_name, Call<string>("GetDisplayName", hammer));
            Assert.Equal(hammer.m_shared.m_description, Call<string>("GetDescription", hammer));
            Assert.Equal("Sleipnir's Hoof", Call<string>("GetDisplayName", axe));           // not ours: EpicLoot's own
            // With the setting off, even our hammer gets EpicLoot's legendary name.
            Play.Setting("General", "Own names on EpicLoot items", false);
            Assert.Equal("Sleipnir's Hoof", Call<string>("GetDisplayName", hammer));

            Play.Start(false);
            hammer = Legendary(Play.Give("OLY_Mjolnir"));
            Assert.Equal("Sleipnir's Hoof", Call<string>("GetDisplayName", hammer));
        }

        [Fact]
        public void OurLegendariesShowNoAuraAndRollNoUniques()
        {
            Play.Start(true);
            ItemDrop.ItemData hammer = Legendary(Play.Give("OLY_Mjolnir"));
            ItemDrop.ItemData axe = Legendary(Play.Give("AxeIron", equip: false));
            Assert.Null(Aura(hammer));
            Assert.Equal("EpicLoot_Aura_SleipnirsHoof", Aura(axe));
            // For our hammer, the list of available legendaries holds a single entry.
            Assert.Single(Legendaries(hammer));                                // only the generic Legendary
            Assert.Single(Legendaries(hammer, "GetAvailableMythics"));
            Assert.True(Legendaries(axe).Count > 1);

            Play.Start(false);
            hammer = Legendary(Play.Give("OLY_Mjolnir"));
            Assert.Equal("EpicLoot_Aura_SleipnirsHoof", Aura(hammer));
            Assert.True(Legendaries(hammer).Count > 1);
        }

        [Fact]
        public void MagicSecondariesOfOursGoThroughTheOriginalStartAttack()
        {
            // Another StartAttack prefix that takes over a magic weapon's secondary attack, as EpicLoot's Throwable does.
            var harmony = new Harmony("tests.epicloot.throwable");
            // The prefix runs before the game's StartAttack and can skip it entirely.
            harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack)),
                prefix: new HarmonyMethod(typeof(EpicLootTests), nameof(TakeOverMagicSecondary)));
            // The finally block removes the patch under this Harmony id, so the prefix cannot leak
            // into later tests that also start attacks.
            try
            {
                Player p = Play.Start(true);
                Legendary(Play.Give("OLY_Mjolnir", 1));
                p.SetControls(Vector3.zero, false, false, true, true, false, false, false, false, false, false);
                Play.Frames(2);
                Assert.True(p.InAttack());                                              // Shockwave, not taken over

                p = Play.Start(false);
                Legendary(Play.Give("OLY_Mjolnir", 1));
                p.SetControls(Vector3.zero, false, false, true, true, false, false, false, false, false, false);
                Play.Frames(2);
                Assert.False(p.InAttack());
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }

        [Fact]
        public void FoldedStrideGivesNothingOnTopOfEpicLootsSpeedPenaltyRefund()
        {
            Player p = Play.Start(true);
            ItemDrop.ItemData shield = Lightfoot(p);
            // The shield itself still carries a negative movement modifier, so a total of 0 shows
            // the penalty was given back exactly once.
            Assert.True(shield.m_shared.m_movementModifier < 0f);
            Assert.Equal(0f, p.GetEquipmentMovementModifier());                      // EpicLoot's refund alone, not twice

            p = Play.Start(false);
            Lightfoot(p);
            Assert.Equal(0f, p.GetEquipmentMovementModifier());                      // Folded stride (level 2) gives it back
        }

        // A level 3 Guardian Shield with EpicLoot's "Remove speed penalty", folded in the left hand.
        private static ItemDrop.ItemData Lightfoot(Player p)
        {
            ItemDrop.ItemData shield = Play.Give("OLY_GuardianShield", 3, equip: false);
            // Rarity "1" plus the RemoveSpeedPenalty effect key is what marks the shield as a
            // magic item with that effect.
            shield.m_customData["EpicLoot.Rarity"] = "1";
            shield.m_customData["EpicLoot.Effects"] = "RemoveSpeedPenalty";
            p.EquipItem(shield);
            Play.Frames(2);
            return shield;
        }

        /// <summary>
        /// Returning true lets the original StartAttack run; returning false skips it, and __result
        /// false reports that no attack started. Primary attacks and weapons without an
        /// "EpicLoot.Rarity" key pass straight through.
        /// </summary>
        private static bool TakeOverMagicSecondary(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            ItemDrop.ItemData w = __instance.GetCurrentWeapon();
            if (!secondaryAttack || w == null || !w.m_customData.ContainsKey("EpicLoot.Rarity")) return true;
            __result = false;
            return false;
        }

        // EpicLoot's Legendary rarity with its unique legendary Sleipnir's Hoof, as it keeps them in the item's data.
        private static ItemDrop.ItemData Legendary(ItemDrop.ItemData item)
        {
            // Rarity "3" is Legendary, and the LegendaryID names which unique legendary the item
            // is.
            item.m_customData["EpicLoot.Rarity"] = "3";
            item.m_customData["EpicLoot.LegendaryID"] = "SleipnirsHoof";
            return item;
        }

        private static string Aura(ItemDrop.ItemData item)
        {
            Type vis = Type.GetType("EpicLoot.VisEquipment_Patch, EpicLoot");
            // GetEquipFxName is static and is called with the item and null; it gives null when
            // the item shows no aura.
            return (string)vis.GetMethod("GetEquipFxName").Invoke(null, new object[] { item, null });
        }

        private static IList Legendaries(ItemDrop.ItemData item, string method = "GetAvailableLegendaries")
        {
            Type helper = Type.GetType("EpicLoot.LegendarySystem.UniqueLegendaryHelper, EpicLoot");
            // The helper needs the item, the magic item read back through Call's GetMagicItem, and
            // a false flag.
            return (IList)helper.GetMethod(method).Invoke(null, new[] { item, Call<object>("GetMagicItem", item), false });
        }

        /// <summary>
        /// Each method called here is a static extension on the item with that single argument; the
        /// result is cast to T, so a mismatched T throws.
        /// </summary>
        private static T Call<T>(string method, ItemDrop.ItemData item) =>
            (T)Type.GetType("EpicLoot.ItemDataExtensions, EpicLoot").GetMethod(method).Invoke(null, new object[] { item });
    }
}
