/*
 * Feeds the local player's arrow weapons from the worn quiver's box. Tick refreshes the shared
 * Active box every frame and handles switching arrow kinds. The Attack prefixes make HaveAmmo,
 * EquipAmmoItem and FindAmmo answer from Active, and the UseAmmo prefix raises s_inAmmo and clears
 * the humanoid's ammo item for the shot. While s_inAmmo is above zero, the Inventory patches route
 * lookups, contains checks and removals of quiver arrows to the box, and AfterSpend posts the low
 * or empty messages. With no worn quiver, every patch falls through to the game's code.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using OlympianArsenal.Runtime;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>Ammo for ordinary bows from the currently worn Runic Quiver: Attack's HaveAmmo, EquipAmmoItem and FindAmmo see the
    /// quiver's chosen arrows (cycled with the quiver switch key or pad combo), and while Attack.UseAmmo runs, removals of a quiver arrow
    /// from the player's inventory are taken from the quiver's own box. The quiver's contents add to its weight.</summary>
    internal static class QuiverAmmo
    {
        /// <summary>The worn quiver's box; for the HUD.</summary>
        internal static QuiverStore.Box Active;

        /// <summary>Consumption depth: while a quiver's arrow serves one shot, removals from the quiver are consumed and the rest step aside.</summary>
        private static int s_inAmmo;

        /// <summary>The English strings of the quiver messages.</summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            ["oly_quiver_now"] = "Now shooting: $1",
            ["oly_quiver_low"] = "$1: $2 left",
            ["oly_quiver_out"] = "Out of $1",
            ["oly_quiver_out_next"] = "Out of $1, switching to $2",
        };

        /// <summary>Refreshes <see cref="Active"/> from the worn quiver and runs the pad combo or the switch key.</summary>
        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData worn = p ? QuiverEquip.Worn(p) : null;
            // Rebuilt every tick, so taking the quiver off stops all patches from the next frame.
            Active = worn != null ? QuiverStore.Get(worn) : null;
            // Keep the remembered arrow per bow in step with the worn quiver.
            QuiverBowMemory.Tick(p, Active);
            if (Active == null) return;
            // The pad tap is handled first and returns, so one frame never cycles twice; unlike
            // the key, it is not blocked by Busy.
            if (PadCombos.QuiverSwitchTapped())
            {
                // When Cycle returns false there is no message, remembered arrow, sound or HUD
                // fade.
                if (Active.Cycle(1))
                {
                    Say("$oly_quiver_now", Active.Current(announce: false));
                    QuiverBowMemory.Remember(Active);
                    QuiverSounds.Switched();
                    HudFade.ArrowSwitched();
                }
                return;
            }
            // No key bound turns off keyboard switching only; the pad combo still works.
            if (QuiverCfg.SwitchKey == null || QuiverCfg.SwitchKey.Value == KeyCode.None) return;
            if (Busy() || !ZInput.GetKeyDown(QuiverCfg.SwitchKey.Value, false)) return;
            if (Active.Cycle(1))
            {
                Say("$oly_quiver_now", Active.Current(announce: false));
                QuiverBowMemory.Remember(Active);
                QuiverSounds.Switched();
                HudFade.ArrowSwitched();
            }
        }

        /// <summary>A menu, chat, the map or a store is open: the switch key is meant for them.</summary>
        private static bool Busy()
        {
            try
            {
                // An exception from any of these UI checks counts as not busy, so switching stays
                // available.
                return Menu.IsVisible() || TextInput.IsVisible() || Console.IsVisible() || Minimap.IsOpen()
                    || ((bool)Chat.instance && Chat.instance.HasFocus()) || StoreGui.IsVisible();
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The token's $1 is the arrow's localized name and $2 its stack count; for example
        /// oly_quiver_low with 12 left reads "name: 12 left".
        /// </summary>
        internal static void Say(string token, ItemDrop.ItemData arrow)
        {
            Player p = Player.m_localPlayer;
            if (!p || arrow == null) return;
            p.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize(token, Localization.instance.Localize(arrow.m_shared.m_name), arrow.m_stack.ToString()));
        }

        /// <summary>
        /// Compares by reference against the local player's own inventory, so chests and other
        /// characters' inventories are never redirected.
        /// </summary>
        private static bool Mine(object inv) =>
            Active != null && (bool)Player.m_localPlayer && (object)((Humanoid)Player.m_localPlayer).GetInventory() == inv;

        /// <summary>After the shot's arrow is spent from the quiver: at the low-stock mark (warn once, at the value), on empty (name the next loaded kind).</summary>
        private static void AfterSpend(ItemDrop.ItemData item, bool gone)
        {
            // LowAt unset or 0 turns the warning off. Example: with LowAt 10, spending one from 11
            // leaves 10 and warns, while the next shot at 9 does not.
            int low = QuiverCfg.LowAt != null ? QuiverCfg.LowAt.Value : 0;
            bool warn = QuiverCfg.LowMessage == null || QuiverCfg.LowMessage.Value;
            if (!gone && warn && low > 0 && item.m_stack == low) Say("$oly_quiver_low", item);
            if (!gone) return;
            // Read after the spent stack left the box, so it names the kind now current, or is
            // null when none is left.
            ItemDrop.ItemData next = Active?.Current(announce: false);
            // An unset OutMessage setting counts as on.
            if (QuiverCfg.OutMessage != null && !QuiverCfg.OutMessage.Value) return;
            Player p = Player.m_localPlayer;
            if (!p || item?.m_shared == null) return;
            Localization loc = Localization.instance;
            string old = loc.Localize(item.m_shared.m_name);
            p.Message(MessageHud.MessageType.TopLeft,
                next != null ? loc.Localize("$oly_quiver_out_next", old, loc.Localize(next.m_shared.m_name)) : loc.Localize("$oly_quiver_out", old));
        }

        /// <summary>The quiver's current arrow stack when the local player's weapon takes arrows; null otherwise.</summary>
        private static ItemDrop.ItemData StackFor(Humanoid character, ItemDrop.ItemData weapon, bool announce)
        {
            // Only weapons with ammo type $ammo_arrows held by the local player use the quiver;
            // other ammo and other characters get null.
            if (Active == null || character != Player.m_localPlayer || weapon?.m_shared == null || weapon.m_shared.m_ammoType != "$ammo_arrows") return null;
            return Active.Current(announce);
        }

        /// <summary>Looks up an Attack method by name; a missing one logs a warning and its patch is skipped.</summary>
        private static System.Reflection.MethodBase AttackMethod(string name)
        {
            System.Reflection.MethodInfo method = AccessTools.Method(typeof(Attack), name);
            if (method == null) Jotunn.Logger.LogWarning($"Runic Quiver: Attack.{name} not found (game update?): the bow may not see the quiver");
            return method;
        }

        [HarmonyPatch]
        private static class HaveAmmoPatch
        {
            [HarmonyPrepare]
            private static bool Prepare() => AttackMethod("HaveAmmo") != null;
            [HarmonyTargetMethod]
            private static System.Reflection.MethodBase Target() => AttackMethod("HaveAmmo");
            private static bool Prefix(Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
            {
                // A quiver stack makes the weapon count as loaded even with no arrows in the
                // inventory; otherwise the game's check runs.
                if (StackFor(character, weapon, announce: true) == null) return true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch]
        private static class EquipAmmoPatch
        {
            [HarmonyPrepare]
            private static bool Prepare() => AttackMethod("EquipAmmoItem") != null;
            [HarmonyTargetMethod]
            private static System.Reflection.MethodBase Target() => AttackMethod("EquipAmmoItem");
            private static bool Prefix(Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
            {
                // Reports success without equipping anything, so the humanoid's own ammo slot
                // stays as it was.
                if (StackFor(character, weapon, announce: false) == null) return true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch]
        private static class FindAmmoPatch
        {
            [HarmonyPrepare]
            private static bool Prepare() => AttackMethod("FindAmmo") != null;
            [HarmonyTargetMethod]
            private static System.Reflection.MethodBase Target() => AttackMethod("FindAmmo");
            private static bool Prefix(Humanoid character, ItemDrop.ItemData weapon, ref ItemDrop.ItemData __result)
            {
                ItemDrop.ItemData q = StackFor(character, weapon, announce: false);
                if (q == null) return true;
                // The returned stack lives in the quiver's box, not the player's inventory; the
                // Inventory patches handle taking arrows from it.
                __result = q;
                return false;
            }
        }

        [HarmonyPatch]
        private static class UseAmmoPatch
        {
            [HarmonyPrepare]
            private static bool Prepare() => AttackMethod("UseAmmo") != null;
            [HarmonyTargetMethod]
            private static System.Reflection.MethodBase Target() => AttackMethod("UseAmmo");

            /// <summary>While a quiver arrow serves Attack.UseAmmo, the character's own ammo item is set aside and removals of quiver
            /// arrows go to the quiver; the finalizer puts the ammo item back.</summary>
            private static void Prefix(Attack __instance, out Aside __state)
            {
                // The default leaves On false, so the Finalizer does nothing for shots not served
                // by the quiver.
                __state = default;
                Humanoid character = AttackChar(__instance);
                if (StackFor(character, AttackWeapon(__instance), announce: true) == null) return;
                __state = new Aside { On = true, Who = character, Ammo = AmmoField(character) };
                AmmoField(character) = null;
                // Counts UseAmmo calls in progress; the Inventory patches act only while it is
                // above zero.
                s_inAmmo++;
            }

            /// <summary>
            /// Reflective accessors for the private fields that UseAmmo reads and this patch swaps.
            /// </summary>
            private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackChar = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
            private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
            private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> AmmoField = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_ammoItem");

            /// <summary>
            /// A Harmony finalizer runs even when UseAmmo throws, so the depth and the ammo item
            /// are always restored.
            /// </summary>
            private static void Finalizer(Aside __state)
            {
                if (!__state.On) return;
                if (s_inAmmo > 0) s_inAmmo--;
                // Restores only if nothing set a new ammo item during the shot, so a change made
                // inside UseAmmo is kept.
                if ((bool)__state.Who && AmmoField(__state.Who) == null) AmmoField(__state.Who) = __state.Ammo;
            }
        }

        /// <summary>Inventory.GetAmmoItem: while a quiver arrow is being used, the player's arrow lookup hands out the quiver's chosen kind.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAmmoItem))]
        private static class InvAmmoPatch
        {
            private static void Postfix(Inventory __instance, string ammoName, ref ItemDrop.ItemData __result)
            {
                // Only an arrow lookup on the local player's inventory during a quiver shot is
                // replaced; a null Current keeps the game's answer.
                if (s_inAmmo == 0 || Active == null || ammoName != "$ammo_arrows" || !Mine(__instance)) return;
                ItemDrop.ItemData q = Active.Current(announce: false);
                if (q != null) __result = q;
            }
        }

        /// <summary>Humanoid.GetAmmoItem: the local player's ammo is the quiver's current arrow.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAmmoItem))]
        private static class GetAmmoPatch
        {
            private static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result)
            {
                // Applies whenever a quiver is worn, not only during a shot.
                if (Active == null || __instance != Player.m_localPlayer) return;
                ItemDrop.ItemData q = Active.Current(announce: false);
                if (q != null) __result = q;
            }
        }

        /// <summary>While a quiver arrow is being used, the player's inventory reports the quiver's arrows as contained.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.ContainsItem))]
        private static class ContainsPatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Membership is checked by reference in the box's Items, and matching items report
                // as present without looking at the player's own grid.
                if (s_inAmmo == 0 || Active == null || item == null || !Mine(__instance) || !Active.Items.Contains(item)) return true;
                __result = true;
                return false;
            }
        }

        /// <summary>While a quiver arrow is being used, removing some of a quiver arrow from the player's inventory takes it from the quiver's box.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new System.Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        private static class RemoveSomePatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result)
            {
                if (s_inAmmo == 0 || Active == null || item == null || !Mine(__instance) || !Active.Items.Contains(item)) return true;
                // Decided before the removal changes the stack; for example, a stack of 1 with
                // amount 1 is exhausted.
                bool exhausted = amount >= item.m_stack;
                // Removed from the box's inventory; the player's inventory and the game's
                // RemoveItem are left untouched.
                __result = Active.Inv.RemoveItem(item, amount);
                AfterSpend(item, exhausted);
                return false;
            }
        }

        /// <summary>While a quiver arrow is being used, removing a whole quiver arrow stack from the player's inventory takes it from the quiver's box.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new System.Type[] { typeof(ItemDrop.ItemData) })]
        private static class RemoveAllPatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (s_inAmmo == 0 || Active == null || item == null || !Mine(__instance) || !Active.Items.Contains(item)) return true;
                // A whole-stack removal always empties that kind, so the out message path always
                // runs.
                __result = Active.Inv.RemoveItem(item);
                AfterSpend(item, gone: true);
                return false;
            }
        }

        /// <summary>A Runic Quiver also weighs its contents, scaled by the quiver's quality.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
        private static class WeightPatch
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // Ordinary items return after this check, so only quivers pay for the box lookup.
                if (!RunicQuiver.IsOursFast(__instance)) return;
                QuiverStore.Box box = QuiverStore.Get(__instance);
                if (box == null || box.Items.Count == 0) return;
                // Example: contents weighing 10 with WeightAt(quality) 0.5 add 5 to the quiver's
                // own weight.
                __result += box.ContentWeight() * QuiverCfg.WeightAt(__instance.m_quality);
            }
        }

        /// <summary>
        /// Harmony state passed from the UseAmmo Prefix to the Finalizer: On marks a quiver shot,
        /// Who is the shooter and Ammo the ammo item to put back.
        /// </summary>
        private struct Aside
        {
            public bool On;
            public Humanoid Who;
            public ItemDrop.ItemData Ammo;
        }
    }
}
