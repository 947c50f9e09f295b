/*
 * Sends arrows to the open quiver at three points: the pickup, the bag's room check and crafting.
 * All three need QuiverAmmo.Active, and pickup also skips a read-only quiver. Each goes through
 * the quiver's Room and Accept with the AllowEmpty flag from config, and what the quiver doesn't
 * take stays on the ground or in the bag for the game to handle as usual.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>Picked-up arrows go into the open quiver first; what doesn't fit is left to the
    /// ordinary pickup. Crafted arrows and the bag's room check count the quiver too.</summary>
    internal static class QuiverPickup
    {
        /// <summary>
        /// False until the config entry has been bound.
        /// </summary>
        private static bool AllowEmpty => QuiverCfg.PickupEmpty != null && QuiverCfg.PickupEmpty.Value;

        [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        private static class PickupPatch
        {
            private static bool Prefix(Humanoid __instance, GameObject go, bool autoPickupDelay, ref bool __result)
            {
                QuiverStore.Box quiver = QuiverAmmo.Active;
                // Only the local player's pickups of a live networked item are taken over;
                // everything else runs the game's pickup.
                if(quiver == null || quiver.ReadOnly || __instance != Player.m_localPlayer || !go) return true;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if(!drop) return true;
                ZNetView nv = drop.GetComponent<ZNetView>();
                if(!nv || !nv.IsValid()) return true;
                // Load is called before m_itemData and its stack are read.
                drop.Load();
                ItemDrop.ItemData item = drop.m_itemData;
                if(!QuiverStore.IsArrow(item) || __instance.IsTeleporting() || !drop.CanPickup(autoPickupDelay)) return true;
                // What the quiver doesn't take is left on the ground for the ordinary pickup.
                if(quiver.Room(item, AllowEmpty) <= 0) return true;
                int moved = quiver.Accept(item, item.m_stack, AllowEmpty);
                if(moved <= 0) return true;
                __instance.ShowPickupMessage(item, moved);
                // Partly taken: the ground stack shrinks to the remainder and the game's pickup
                // handles that. Example: 50 arrows with room for 30 puts 30 in the quiver, and the
                // game picks up the other 20.
                if(item.m_stack > 0)
                {
                    drop.SetStack(item.m_stack);
                    return true;
                }
                // Fully taken: the code removes the world object, plays the pickup effects and
                // reports success itself, skipping the original.
                ZNetScene.instance.Destroy(go);
                __instance.m_pickupEffects.Create(__instance.transform.position, Quaternion.identity, null, 1f, -1, __instance.GetZDOID());
                __result = true;
                return false;
            }
        }

        /// <summary>Arrows the open quiver has room for count as fitting in the bag.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        private static class CanAddPatch
        {
            private static void Postfix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Only turns false into true, and only for arrows going into the local player's
                // own inventory.
                if(__result || QuiverAmmo.Active == null || !Player.m_localPlayer) return;
                if(Player.m_localPlayer.GetInventory() != __instance || !QuiverStore.IsArrow(item)) return;
                if(QuiverAmmo.Active.Room(item, AllowEmpty) > 0) __result = true;
            }
        }

        /// <summary>Arrow recipes come out in the bag and are filed into the open quiver as soon as the
        /// click is done.</summary>
        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        private static class CraftPatch
        {
            private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
            /// <summary>
            /// Name of the arrow being crafted, kept by Prefix for Postfix.
            /// </summary>
            private static string s_name;

            private static void Prefix(InventoryGui __instance, Player player, out int __state)
            {
                // -1 tells Postfix to do nothing: either there is no open quiver or this is not an
                // arrow recipe.
                __state = -1;
                Recipe recipe = CraftRecipe(__instance);
                if(QuiverAmmo.Active == null || !player || recipe == null || !recipe.m_item || !QuiverStore.IsArrow(recipe.m_item.m_itemData)) return;
                s_name = recipe.m_item.m_itemData.m_shared.m_name;
                __state = player.GetInventory().CountItems(s_name);
            }

            private static void Postfix(InventoryGui __instance, Player player, int __state)
            {
                if(__state < 0 || QuiverAmmo.Active == null || !player) return;
                string name = s_name;
                Inventory inv = player.GetInventory();
                // Counting before and after means only the new arrows move. Example: 40 before and
                // 60 after gives made = 20, and the 40 that were already in the bag stay there.
                int made = inv.CountItems(name) - __state;
                if(made <= 0) return;
                List<ItemDrop.ItemData> all = inv.GetAllItems();
                // Walks backwards and stops once made is used up, or as soon as the quiver takes
                // nothing.
                for(int i = all.Count - 1; i >= 0 && made > 0; i--)
                {
                    ItemDrop.ItemData it = all[i];
                    if(it.m_shared.m_name != name || it.m_equipped) continue;
                    // Never offers more than the new count or more than this stack holds.
                    int part = Mathf.Min(made, it.m_stack);
                    int taken = QuiverAmmo.Active.Accept(it, part, AllowEmpty);
                    if(taken <= 0) break;
                    made -= taken;
                    // A stack taken in full is removed; a partly taken one stays and the inventory
                    // is touched to record the new count.
                    if(it.m_stack <= 0)
                        inv.RemoveItem(it);
                    else
                        QuiverStore.Touch(inv);
                }
                // What didn't fit stays in the bag.
            }
        }
    }
}
