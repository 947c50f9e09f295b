/*
 * Gives our quivers their own equip handling in the game's equip, unequip, toggle and
 * equipped-check paths. Each Harmony prefix tests RunicQuiver.IsOurs and hands every other item
 * back to the game. For quivers it sets m_equipped directly through Wear or TakeOff, and both
 * report the change to QuiverWorn.Changed. Wear clears every other worn quiver first, which keeps
 * it to one at a time. A toggle goes through the player's equip queue when the item has an equip
 * duration and the queue methods exist; those are found by reflection once and cached.
 */
using System;
using HarmonyLib;
using OlympianArsenal.Weapons;

namespace OlympianArsenal.Runtime
{
    /// <summary>One quiver is worn at a time: putting one on takes any other off.</summary>
    internal static class QuiverEquip
    {
        #region ********** wearing and the equip queue ********** -

        /// <summary>
        /// Delegates bound to the player's queue methods; both stay null unless both methods are
        /// found, and Queue then returns false.
        /// </summary>
        private static Action<Player, ItemDrop.ItemData> s_queueEquip;
        private static Action<Player, ItemDrop.ItemData> s_queueUnequip;
        /// <summary>
        /// Set before the lookup so that a failed lookup is never retried.
        /// </summary>
        private static bool s_queueLooked;

        /// <summary>
        /// Worn means flagged equipped and still inside this humanoid's inventory, so a flagged
        /// quiver that has left the bag does not count.
        /// </summary>
        internal static bool IsWorn(Humanoid h, ItemDrop.ItemData item) 
        {
            return item != null && item.m_equipped && RunicQuiver.IsOurs(item) && h && h.GetInventory() != null && h.GetInventory().ContainsItem(item);
        }

        /// <summary>
        /// Returns the first equipped quiver in list order; Wear keeps there from being more than
        /// one.
        /// </summary>
        internal static ItemDrop.ItemData Worn(Humanoid h) 
        {
            Inventory inv = h ? h.GetInventory() : null;
            if(inv == null) return null;
            foreach(ItemDrop.ItemData it in inv.GetAllItems())
                if(it != null && it.m_equipped && RunicQuiver.IsOurs(it)) return it;
            return null;
        }

        /// <summary>
        /// Expects h to have an inventory; EquipPatch checks for one first.
        /// </summary>
        private static void Wear(Humanoid h, ItemDrop.ItemData item) 
        {
            foreach(ItemDrop.ItemData it in h.GetInventory().GetAllItems())
                if(it != item && it != null && it.m_equipped && RunicQuiver.IsOurs(it)) it.m_equipped = false;
            item.m_equipped = true;
            QuiverWorn.Changed();
        }

        private static void TakeOff(ItemDrop.ItemData item) 
        {
            // Returns early when the quiver is already off, so Changed fires only on a real
            // change.
            if(!item.m_equipped) return;
            item.m_equipped = false;
            QuiverWorn.Changed();
        }

        /// <summary>Equips or unequips through the player's equip queue, like other gear with an
        /// equip time; false when the queue isn't there.</summary>
        private static bool Queue(Player p, ItemDrop.ItemData item, bool equip)
        {
            // Looked up once and cached.
            if(!s_queueLooked)
            {
                s_queueLooked = true;
                try
                {
                    System.Reflection.MethodInfo qe = AccessTools.Method(typeof(Player), "QueueEquipAction");
                    System.Reflection.MethodInfo qu = AccessTools.Method(typeof(Player), "QueueUnequipAction");
                    if(qe != null && qu != null)
                    {
                        // Bound with no target, so the player is passed as the first argument and
                        // one delegate serves every player.
                        s_queueEquip = AccessTools.MethodDelegate<Action<Player, ItemDrop.ItemData>>(qe, null, true);
                        s_queueUnequip = AccessTools.MethodDelegate<Action<Player, ItemDrop.ItemData>>(qu, null, true);
                    }
                }
                catch(Exception e)
                {
                    Jotunn.Logger.LogWarning("Runic Quiver: no equip queue, equips at once: " + e.Message);
                }
            }
            Action<Player, ItemDrop.ItemData> queue = equip ? s_queueEquip : s_queueUnequip;
            if(queue == null) return false;
            queue(p, item);
            return true;
        }

        #endregion

        [HarmonyLib.HarmonyPatch(typeof(Player), "ToggleEquipped")]
        private static class TogglePatch
        {
            /// <summary>
            /// Replaces the game's toggle for quivers: __result is always true and the original
            /// never runs. A press during an attack is swallowed. A quiver that isn't in the bag
            /// can't be put on, but one that is worn can still be taken off.
            /// </summary>
            private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if(!RunicQuiver.IsOurs(item)) return true;
                __result = true;
                if(__instance.InAttack()) return false;
                if(!item.m_equipped && !__instance.GetInventory().ContainsItem(item)) return false;
                // With an equip duration the queue takes over; when there is no queue the code
                // falls through and toggles at once.
                if(item.m_shared.m_equipDuration > 0 && QuiverEquip.Queue(__instance, item, !item.m_equipped)) return false;
                if(item.m_equipped) QuiverEquip.TakeOff(item);
                else QuiverEquip.Wear(__instance, item);
                return false;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class EquipPatch
        {
            /// <summary>
            /// Only players wear quivers, and only from their own inventory. Any other case reports
            /// failure without touching the flag.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if(!RunicQuiver.IsOurs(item)) return true;
                if(!(__instance is Player) || __instance.GetInventory() == null || !__instance.GetInventory().ContainsItem(item))
                {
                    __result = false;
                    return false;
                }
                QuiverEquip.Wear(__instance, item);
                __result = true;
                return false;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static class UnequipPatch
        {
            /// <summary>
            /// The game's unequip never runs for a quiver; TakeOff only clears the flag and reports
            /// the change.
            /// </summary>
            private static bool Prefix(ItemDrop.ItemData item)
            {
                if(!RunicQuiver.IsOurs(item)) return true;
                QuiverEquip.TakeOff(item);
                return false;
            }
        }

        // "Un-equip all" takes the quiver off too.
        [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
        private static class UnequipAllPatch
        {
            private static void Postfix(Humanoid __instance)
            {
                ItemDrop.ItemData worn = QuiverEquip.Worn(__instance);
                if(worn != null) QuiverEquip.TakeOff(worn);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
        private static class IsEquipedPatch
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Only turns a false answer into true: a flagged quiver counts as equipped when
                // IsWorn finds it in this humanoid's inventory.
                if(!__result && item != null && item.m_equipped && RunicQuiver.IsOurs(item)) __result = QuiverEquip.IsWorn(__instance, item);
            }
        }
    }
}
