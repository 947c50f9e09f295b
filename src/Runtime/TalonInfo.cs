/*
 * Adds the bow's unlock tooltip. Register hands Lines to UnlockTooltips under key 15. It then
 * installs an info status effect as the bow's equip effect, but only when the shared item data has
 * none yet.
 */
using System.Globalization;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // <summary>The bow's unlock tooltip: what its two later unlocks do, shown as lines on the
    // item's description.</summary>
    internal static class TalonInfo
    {
        public const string StatusEffectName = "SE_OLY_TalonInfo";

        public static void Register(ItemDrop.ItemData.SharedData shared)
        {
            // Lines are registered even when the equip effect is skipped below; 15 is the same key
            // passed to CreateInfoSE.
            UnlockTooltips.Register(15, Lines);
            if (shared.m_equipStatusEffect != null)
            {
                Jotunn.Logger.LogWarning($"Talon Bow: the base item already has an equip effect ({shared.m_equipStatusEffect.name}); no unlock tooltip");
                return;
            }
            // The equip status effect is what attaches the info effect to the bow.
            shared.m_equipStatusEffect = UnlockTooltips.CreateInfoSE<SE_OLY_UnlockInfo>(StatusEffectName, 15, "$se_oly_talonbow");
        }

        private static void Lines(TipLines t)
        {
            // Each unlock gets its config flag, the text for the current state with its percentage
            // (default 20 for swift draw and 35 for steady aim), and the text for the later state.
            t.Unlock(TalonBow.SwiftDraw,
                TipLines.F("$oly_talon_now_swift", Pct(TalonBow.SwiftPercent?.Value ?? 20f)),
                "$oly_talon_later_swift");
            t.Unlock(TalonBow.SteadyAim,
                TipLines.F("$oly_talon_now_steady", Pct(TalonBow.SteadyPercent?.Value ?? 35f)),
                "$oly_talon_later_steady");
        }

        // <summary>The number as 0.#, invariant: a config value is never a locale's.</summary>
        private static string Pct(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
        private static string T(string token) => LocalizationManager.Instance.TryTranslate(token);
    }
}
