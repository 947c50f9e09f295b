using System;
using System.Reflection;
using HarmonyLib;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime;

// Keeps the Guardian Shield in the left hand when the Hide key puts a one-handed weapon away,
// and brings that weapon back on the next Hide press. Every other Hide call behaves as in the base game.
internal static class ShieldFists
{
    // The weapon a Hide press put away with the shield still up. Forgotten as soon as it is no
    // longer the stashed right-hand item.
    private static ItemDrop.ItemData s_putAway;

    private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_hiddenRight;
    private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_hiddenLeft;
    private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_rightItem;
    private static AccessTools.FieldRef<Humanoid, VisEquipment> s_vis;
    private static AccessTools.FieldRef<Humanoid, float> s_useItemTime;
    private static AccessTools.FieldRef<Humanoid, bool> s_hidHandsOnEat;
    private static Action<Humanoid, bool, bool> s_show;
    private static Action<Humanoid, VisEquipment, bool> s_setupVis;
    private static MethodBase s_hide;
    private static MethodBase s_update;
    private static MethodBase s_tomb;

    // True once every game member the patches use has been bound.
    internal static bool Ready { get; private set; }

    private static bool On => GuardianShield.KeepShieldUp == null || GuardianShield.KeepShieldUp.Value;

    // The weapon of a shield-up put-away is always looked after, whether the option is on or not.
    private static bool LookAfter(ItemDrop.ItemData hidden) => On || hidden == s_putAway;

    private static bool InHands(Humanoid h, ItemDrop.ItemData item) => h.RightItem == item || h.LeftItem == item;

    // useDurability distinguishes a broken weapon from one that does not wear at all.
    private static bool Broken(ItemDrop.ItemData item) => item.m_shared.m_useDurability && item.m_durability <= 0;

    private static bool s_bound, s_warned, s_warnedUpdate, s_warnedTomb;

    // Set by ToggleWindow on the frame the Hide input is seen, consumed by HidePatch.
    private static int s_toggleFrame = -1;

    [HarmonyPatch]
    private static class HidePatch
    {
        [HarmonyPrepare]
        private static bool Prepare() => Bind();

        [HarmonyTargetMethod]
        private static MethodBase Target() => s_hide;

        // Runs before Humanoid.HideHandItems for the local player holding our shield.
        // A Hide press with a one-handed weapon out hides the right hand only; a Hide press with
        // the hands empty and a weapon stashed shows that weapon again beside the shield.
        [HarmonyPrefix]
        private static bool Prefix(Humanoid __instance, ref bool onlyRightHand, ref bool animation, ref bool __result, out ItemDrop.ItemData __state)
        {
            __state = null;
            if (__instance != Player.m_localPlayer) return true;
            if (!GuardianShield.IsOursFast(__instance.LeftItem)) return true;
            try
            {
                // A full, animated hide on the frame the Hide input was seen is the player's press.
                bool toggle = !onlyRightHand && animation && s_toggleFrame == Time.frameCount;
                if (toggle) s_toggleFrame = -1;
                ItemDrop.ItemData right = __instance.RightItem;
                ItemDrop.ItemData hidden = s_hiddenRight(__instance);
                if (s_putAway != null && hidden != s_putAway) s_putAway = null;
                // First press: put away the one-handed weapon alone and keep the shield up.
                if (toggle && right != null && right.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
                {
                    onlyRightHand = true;
                    if (__instance.IsBlocking()) animation = false;
                    s_putAway = right;
                    return true;
                }
                if (right != null || hidden == null) return true;
                bool eat = s_useItemTime(__instance) > 0;
                if (toggle && s_hiddenLeft(__instance) == null)
                {
                    // While an item is being used, only the flag that brings the hands back after
                    // eating is toggled.
                    if (eat)
                    {
                        bool one = !s_hidHandsOnEat(__instance) && !Broken(hidden);
                        s_hidHandsOnEat(__instance) = one;
                        s_putAway = one ? null : hidden;
                        __result = false;
                        return false;
                    }
                    // Second press: bring the stashed weapon back next to the shield.
                    s_show(__instance, true, !__instance.IsBlocking());
                    if (__instance.RightItem == hidden)
                    {
                        s_putAway = null;
                        __result = false;
                        return false;
                    }
                    // The weapon did not come back; keep it stashed if it is still in the inventory.
                    Inventory inv = __instance.GetInventory();
                    if (inv == null || !inv.ContainsItem(hidden)) return true;
                    if (s_hiddenRight(__instance) == null) s_hiddenRight(__instance) = hidden;
                    hidden = s_hiddenRight(__instance);
                }
                if (!LookAfter(hidden)) return true;
                // A right-hand-only hide with the hands already empty has nothing left to do.
                if (onlyRightHand)
                {
                    __result = eat && s_hidHandsOnEat(__instance);
                    return false;
                }
                if (eat) s_hidHandsOnEat(__instance) = false;
                // The original clears the stash; the postfix restores it.
                __state = hidden;
                return true;
            }
            catch (System.Exception ex)
            {
                __state = null;
                WarnOnce(ex);
            }
            return true;
        }

        // Puts the stashed weapon back after the original cleared it, so it is not lost, and
        // refreshes the visual equipment.
        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData __state)
        {
            if (__state == null) return;
            try
            {
                Inventory inv = __instance.GetInventory();
                if (s_hiddenRight(__instance) != null || InHands(__instance, __state) ||
                    inv == null || !inv.ContainsItem(__state)) return;
                s_hiddenRight(__instance) = __state;
                VisEquipment vis = s_vis(__instance);
                if (vis) s_setupVis(__instance, vis, false);
            }
            catch (System.Exception ex) { WarnOnce(ex); }
        }
    }

    // Records the frame the Hide key or button is used while our shield is held, so that
    // HidePatch can tell the player's Hide press from other callers of HideHandItems.
    [HarmonyPatch]
    private static class ToggleWindow
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            if (!Bind()) return false;
            if (s_update == null)
                s_update = AccessTools.DeclaredMethod(typeof(Player), "Update", Type.EmptyTypes);
            if (s_update == null && !s_warnedUpdate)
            {
                s_warnedUpdate = true;
                Off("Player.Update not found (game update?)");
            }
            return s_update != null;
        }

        [HarmonyTargetMethod]
        private static MethodBase Target() => s_update;

        [HarmonyPrefix]
        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !On) return;
            if (!GuardianShield.IsOursFast(__instance.LeftItem)) return;
            if (ZInput.GetButtonDown("Hide") || ZInput.GetButtonUp("JoyHide")) s_toggleFrame = Time.frameCount;
        }

        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) s_toggleFrame = -1;
        }
    }

    // Before the tombstone is made, a one-handed weapon put away with the shield up is taken
    // back into the hand.
    [HarmonyPatch]
    private static class DeathPatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            if (!Bind()) return false;
            if (s_tomb == null)
                s_tomb = AccessTools.DeclaredMethod(typeof(Player), "CreateTombStone", Type.EmptyTypes);
            if (s_tomb == null && !s_warnedTomb)
            {
                s_warnedTomb = true;
                Jotunn.Logger.LogWarning("Guardian Shield: Player.CreateTombStone not found (game update?): a weapon put away with the shield up counts as put away when you die, as in the base game");
            }
            return s_tomb != null;
        }

        [HarmonyTargetMethod]
        private static MethodBase Target() => s_tomb;

        [HarmonyPrefix]
        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            if (__instance.RightItem != null || !GuardianShield.IsOursFast(__instance.LeftItem)) return;
            try
            {
                ItemDrop.ItemData hidden = s_hiddenRight(__instance);
                if (hidden == null || hidden.m_equipped || !LookAfter(hidden)) return;
                // Only a one-handed weapon is kept beside the shield.
                if (hidden.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) return;
                Inventory inv = __instance.GetInventory();
                if (inv == null || !inv.ContainsItem(hidden)) return;
                // If EquipItem refuses on a dead player, the weapon is put into the right hand directly.
                if (!__instance.EquipItem(hidden, false) && __instance.IsDead() && __instance.RightItem == null)
                {
                    s_rightItem(__instance) = hidden;
                    hidden.m_equipped = true;
                    s_hiddenRight(__instance) = null;
                }
                s_putAway = null;
            }
            catch (System.Exception ex) { WarnOnce(ex); }
        }
    }

    // Binds the game members once, as field refs and typed delegates instead of a reflection
    // invoke on every call.
    private static bool Bind()
    {
        if (s_bound) return Ready;
        s_bound = true;
        try
        {
            s_hide = AccessTools.Method(typeof(Humanoid), "HideHandItems", new Type[] { typeof(bool), typeof(bool) });
            MethodInfo show = AccessTools.Method(typeof(Humanoid), "ShowHandItems", new Type[] { typeof(bool), typeof(bool) });
            MethodInfo setup = AccessTools.Method(typeof(Humanoid), "SetupVisEquipment", new Type[] { typeof(VisEquipment), typeof(bool) });
            if (s_hide == null || show == null || setup == null)
            {
                Off("Humanoid.HideHandItems, ShowHandItems or SetupVisEquipment not found (game update?)");
                return false;
            }
            s_hiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
            s_hiddenLeft = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
            s_rightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
            s_vis = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
            s_useItemTime = AccessTools.FieldRefAccess<Humanoid, float>("m_useItemTime");
            s_hidHandsOnEat = AccessTools.FieldRefAccess<Humanoid, bool>("m_hidHandsOnEat");
            s_show = AccessTools.MethodDelegate<Action<Humanoid, bool, bool>>(show, null, true);
            s_setupVis = AccessTools.MethodDelegate<Action<Humanoid, VisEquipment, bool>>(setup, null, true);
            Ready = s_hiddenRight != null && s_hiddenLeft != null && s_rightItem != null && s_vis != null
                && s_useItemTime != null && s_hidHandsOnEat != null && s_show != null && s_setupVis != null;
            if (!Ready) Off("a game member could not be bound");
        }
        catch (System.Exception ex) { Ready = false; Off(ex.Message); }
        return Ready;
    }

    private static void Off(string why) =>
        Jotunn.Logger.LogWarning($"Guardian Shield: \"Keep shield up when putting weapon away\" is off ({why}): R puts both hands away as in the base game");

    private static void WarnOnce(System.Exception ex)
    {
        if (s_warned) return;
        s_warned = true;
        Jotunn.Logger.LogWarning($"Guardian Shield: shield-up check failed (this time R works as in the base game): {ex}");
    }
}
