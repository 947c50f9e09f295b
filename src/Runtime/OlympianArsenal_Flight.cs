using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using static OlympianArsenal.Weapons.Mjolnir;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The player's own flight: held while flying, released once it ends, and done when the
    /// player is on the ground again (or after a grace period).
    /// </summary>
    public class SE_OLY_ThunderFlight : SE_Stats
    {
        internal const string SEName = "SE_OLY_ThunderFlight";
        internal static readonly int Hash = SEName.GetStableHashCode();

        internal static SE_OLY_ThunderFlight CreateTemplate()
        {
            var se = ScriptableObject.CreateInstance<SE_OLY_ThunderFlight>();
            se.name = SEName;
            se.m_name = "$se_oly_thunderflight";
            se.m_hidden = true;
            se.m_icon = null;
            se.m_ttl = 0f;
            // no fall damage while this rides
            se.m_fallDamageModifier = -1f;
            se.m_maxMaxFallSpeed = 0f;
            se.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return se;
        }

        private const float HardCap = 60f;     // stuck mid-flight is a broken player, not an experiment

        private bool m_released;
        private float m_heldAt;
        private float m_releasedAt;
        private float m_soft = 4f;
        private float m_grace = 10f;

        public override void Setup(Character character)
        {
            base.Setup(character);
            m_released = false;
            m_heldAt = m_time;        // the effect's own clock, not Time.time
        }

        internal void Hold() { m_released = false; m_heldAt = m_time; }

        internal void Release(float soft, float grace)
        {
            if (m_released) return;      // the first ending sets it; don't stretch it
            m_released = true;
            m_releasedAt = m_time;
            m_soft = Mathf.Max(0f, soft);
            m_grace = Mathf.Max(Mathf.Max(0.5f, grace), m_soft);
        }

        public override bool IsDone()
        {
            if (!m_released) return m_time - m_heldAt > HardCap;
            float elapsed = m_time - m_releasedAt;
            if (elapsed > m_grace) return true;                     // safety net for a stuck ground check
            if (elapsed < Mathf.Max(0.25f, m_soft)) return false;   // not landed yet
            return m_character && m_character.IsOnGround();
        }
    }

    /// <summary>
    /// Keeps Mjolnir in hand while swimming.
    ///
    /// For the local player with Mjolnir only: the swim timer reads as dry during the game's own
    /// equipment decisions (UpdateEquipment and EquipItem), and the hands are not stowed inside
    /// UpdateEquipment. No other hand is touched.
    /// </summary>
    [HarmonyPatch]
    internal static class SwimWield
    {
        private const float DryTimer = 1f;

        private static AccessTools.FieldRef<Character, float> s_swimTimer;
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_right;
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_left;
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_hiddenRight;
        private static Action<Humanoid, bool, bool> s_show;    // ShowHandItems(unarmed, message)
        private static bool s_bound, s_ok, s_inUpdate;
        private static bool s_wasSwimming, s_handsWereEmpty;

        private static bool Bind()
        {
            if (s_bound) return s_ok;
            s_bound = true;
            try
            {
                s_swimTimer = AccessTools.FieldRefAccess<Character, float>("m_swimTimer");
                s_right = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
                s_left = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
                s_hiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
                // the overload with the message flag
                s_show = AccessTools.MethodDelegate<Action<Humanoid, bool, bool>>(
                    AccessTools.Method(typeof(Humanoid), "ShowHandItems",
                        new[] { typeof(bool), typeof(bool) }));
                s_ok = true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Mjolnir in water: the game's fields can't be read ({e.Message}); it works as in vanilla in water");
            }
            return s_ok;
        }

        private static bool Swimming(Character c)
            => c && Bind() && s_swimTimer(c) < 0.5f;

        /// <summary>Clears the swim timer while swimming; returns the value to put back, or less than zero when untouched.</summary>
        private static float MakeDry(Character c)
        {
            if (c != Player.m_localPlayer || !Swimming(c)) return -1f;
            float back = s_swimTimer(c);
            s_swimTimer(c) = DryTimer;
            return back;
        }

        private static void Restore(Character c, float was)
        {
            if (was >= 0f && s_ok && c) s_swimTimer(c) = was;
        }

        // UpdateEquipment is where the swim cancel lives. High priority, so a mod's own
        // reaction runs inside the window; restored in the finalizer, which Harmony runs
        // after the original and the other postfixes both.
        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "UpdateEquipment"), HarmonyPriority(Priority.First)]
        private static void Enter(Humanoid __instance, out float __state)
        {
            __state = -1f;
            bool ours = __instance == Player.m_localPlayer && IsOurs(__instance.GetCurrentWeapon());
            s_inUpdate = ours;
            if (ours) __state = MakeDry(__instance);
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Humanoid), "UpdateEquipment"), HarmonyPriority(Priority.Last)]
        private static void Leave(Humanoid __instance, float __state)
        {
            s_inUpdate = false;
            Restore(__instance, __state);
        }

        /// <summary>Inside UpdateEquipment, the hands are not stowed.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "HideHandItems")]
        private static bool KeepMjolnir(Humanoid __instance, ref bool __result)
        {
            if (!s_inUpdate || __instance != Player.m_localPlayer) return true;
            __result = false;
            return false;
        }

        // Equipping goes through EquipItem - the same swim check on a different path. Only for Mjolnir.
        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "EquipItem"), HarmonyPriority(Priority.First)]
        private static void EquipPrefix(Humanoid __instance, ItemDrop.ItemData item, out float __state)
        {
            __state = -1f;
            if (__instance != Player.m_localPlayer || !IsOurs(item)) return;
            s_wasSwimming = Swimming(__instance);
            __state = MakeDry(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), "EquipItem"), HarmonyPriority(Priority.Last)]
        private static void EquipPostfix(bool __result, float __state)
        {
            bool asked = __state >= 0f;    // the prefix saved a swim timer reading
            if (asked && s_wasSwimming) Jotunn.Logger.LogInfo($"Mjolnir equipped while swimming: {(__result ? "yes" : "refused")}");
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Humanoid), "EquipItem"), HarmonyPriority(Priority.Last)]
        private static void EquipFinalizer(Humanoid __instance, float __state) => Restore(__instance, __state);

        // The hide key. While swimming with empty hands and Mjolnir hidden, a press of Hide /
        // JoyHide draws it again. Gated hard: swimming, Mjolnir hidden, empty hands, this frame only.
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "Update")]
        private static void BeforeUpdate(Player __instance)
        {
            s_handsWereEmpty = false;
            if (__instance != Player.m_localPlayer || !Swimming(__instance)) return;
            s_handsWereEmpty = s_right(__instance) == null && s_left(__instance) == null;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        private static void AfterUpdate(Player __instance)
        {
            if (!s_handsWereEmpty || __instance != Player.m_localPlayer) return;
            s_handsWereEmpty = false;
            try
            {
                if (!Swimming(__instance) || !IsOurs(s_hiddenRight(__instance))) return;
                if (s_right(__instance) != null || s_left(__instance) != null || !Controls.CanTakeInput(__instance)) return;
                if ((ZInput.GetButtonDown("Hide") || (!Hud.InRadial() && ZInput.GetButtonUp("JoyHide") && ZInput.GetButtonLastPressedTimer("JoyHide") < 0.33f))
                    && !__instance.InDodge())
                {
                    s_show(__instance, false, true);
                }
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning($"Mjolnir in water: the hide key failed ({e.Message})");
            }
        }
    }
}
