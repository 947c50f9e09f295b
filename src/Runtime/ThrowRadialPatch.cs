/*
 * A prefix on the radial-input handler resets the OpenRadial button when a throw key goes down for
 * the equipped throwable, so the vanilla radial check does not see that press. Prepare skips the
 * whole patch, with a warning, when the method is missing.
 */
using System;
using HarmonyLib;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>Keeps a throw key press from also opening the radial menu.</summary>
[HarmonyPatch]
internal static class ThrowRadialPatch
{
    private static bool Prepare()
    {
        // Harmony calls Prepare before patching, and a false result skips this class.
        if (AccessTools.Method(typeof(Player), "HandleRadialInput") != null) return true;
        Jotunn.Logger.LogWarning("Player.HandleRadialInput not found: Mjolnir's throw key will also open the radial menu");
        return false;
    }

    // Runs before vanilla's radial test and resets its button when a throw key claims the press.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.HandleRadialInput))]
    private static void Player_HandleRadialInput(Player __instance)
    {
        // Any exception is logged at debug level, and the radial menu then behaves as usual.
        try
        {
            if (__instance != Player.m_localPlayer || Hud.InRadial()) return;   // already open: nothing to claim

            // Every registered def with its own throw button, while that weapon is the one equipped.
            for (int i = 0; i < ThrowRegistry.Count; i++)
            {
                ThrowDef def = ThrowRegistry.At(i);
                // A def's own ThrowKeyOverridesRadial decides when it has one. Without one, only a
                // def bound to the Mjolnir throw button follows the shared setting, and the weapon
                // must be the one equipped.
                if (def.ThrowButton != null && ZInput.GetButtonDown(def.ThrowButton.Name) &&
                    (def.ThrowKeyOverridesRadial != null
                        ? def.ThrowKeyOverridesRadial()
                        : ReferenceEquals(def.ThrowButton, Controls.MjolnirThrowButton)
                            && Controls.ThrowKeyOverridesRadial.Value) &&
                    def.IsOurs(__instance.GetCurrentWeapon()))
                {
                    // The first def that claims the press ends the check.
                    ZInput.ResetButtonStatus("OpenRadial");
                    return;
                }
            }

            // The Mjolnir throw bind also claims the press for Draupnir and the Nemean anchor.
            var bind = Controls.MjolnirThrowButton;
            // The same bind and setting also cover Draupnir and NemeanAnchor.Wants, which the loop
            // over defs does not reach.
            if (bind != null && Controls.ThrowKeyOverridesRadial != null &&
                Controls.ThrowKeyOverridesRadial.Value && ZInput.GetButtonDown(bind.Name) &&
                (Draupnir.IsOurs(__instance.GetCurrentWeapon()) || NemeanAnchor.Wants(__instance)))
                ZInput.ResetButtonStatus("OpenRadial");
        }
        catch (Exception e) { Jotunn.Logger.LogDebug("radial override skipped: " + e.Message); }
    }
}
