/*
 * Harmony patches that link the game to the pad combos: a SetControls prefix that polls and takes
 * back inputs a combo has claimed, and a BlockAttack postfix that opens the counter window.
 */
using System;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    [HarmonyPatch]
    internal static class PadCombosPatch
    {
        // Polls the pad combos and keeps the buttons they own away from the game's own controls.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static void Player_SetControls(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool crouch)
        {
            // Remote players and a switched-off or unbound config pass through untouched.
            if (PadCombos.On == null || !PadCombos.On.Value || __instance != Player.m_localPlayer)
                return;
            try
            {
                // Polls here so the claims are current before the game reads this frame's inputs.
                PadCombos.Poll();
                // Clearing both the press and the hold stops the game's swing while a special
                // chord is held.
                if (PadCombos.SpecialHeld(1))
                    attack = attackHold = false;
                if (PadCombos.SpecialHeld(2))
                    secondaryAttack = secondaryAttackHold = false;
                // The crouch input is cleared only on the layout where the throw uses Crouch.
                if (crouch && PadCombos.OwnsCrouch())
                    crouch = false;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogDebug("controller combos: " + e.Message);
            }
        }

        // A block that landed opens the counter window.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static void Humanoid_BlockAttack(Humanoid __instance, bool __result)
        {
            // Only a successful block by the local player counts.
            if (__result && __instance == Player.m_localPlayer)
            {
                PadCombos.NoteBlocked();
            }
        }
    }
}
