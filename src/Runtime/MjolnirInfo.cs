/*
 * Builds Mjolnir's tooltip lines. Register hands Lines to UnlockTooltips under 3, then gives the
 * item an info status effect as its equip effect unless it already has one. Lines adds the throw
 * and recall key line and one unlock line per power.
 */
using System.Collections.Generic;
using UI = UnityEngine.UI;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The Mjolnir's controls and unlocks in the inventory tooltip, shown through an info equip effect
    /// (<see cref="SE_OLY_UnlockInfo"/>).
    /// </summary>
    internal static class MjolnirInfo
    {
        public const string StatusEffectName = "SE_OLY_MjolnirInfo";

        /// <summary>
        /// Keys carry no $; Lines refers to them with $, and {0} and {1} are filled by TipLines.F.
        /// </summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "se_oly_mjolnir", "Powers" },
            { "oly_mjol_keys", "Throw {0} · recall {1}" },
            { "oly_mjol_unlock_stronger", "Shockwave: stronger" },
            { "oly_mjol_unlock_pull", "Pull to the thrown hammer" },
            { "oly_mjol_unlock_bigger", "Shockwave: bigger, more bolts" },
            { "oly_mjol_later_stronger", "stronger Shockwave" },
            { "oly_mjol_later_pull", "pull to hammer" },
            { "oly_mjol_later_bigger", "bigger Shockwave" },
        };

        public static void Register(ItemDrop.ItemData.SharedData shared)
        {
            // Runs before the equip-effect check, so the lines are registered even when no info
            // effect is added.
            UnlockTooltips.Register(3, Lines);

            if (shared.m_equipStatusEffect)
            {
                Jotunn.Logger.LogWarning("Mjolnir: the base item already has an equip effect (" + shared.m_equipStatusEffect.name + "); no unlock tooltip");
                return;
            }
            shared.m_equipStatusEffect = UnlockTooltips.CreateInfoSE<SE_OLY_UnlockInfo>(StatusEffectName, 3, "$se_oly_mjolnir");
        }

        private static void Lines(TipLines t)
        {
            string cast = TipLines.Key(Controls.MjolnirThrowKey?.Value ?? KeyCode.None);
            string recall = TipLines.Key(Controls.RecallKey?.Value ?? KeyCode.None);
            // If either key yields empty text, the whole key line is left out.
            if (cast.Length > 0 && recall.Length > 0) { t.Add(TipLines.F("$oly_mjol_keys", cast, recall)); }
            t.Unlock(Weapons.Mjolnir.StrongerShockwave, T("$oly_mjol_unlock_stronger"), "$oly_mjol_later_stronger");
            t.Unlock(Weapons.Mjolnir.PullToHammer, T("$oly_mjol_unlock_pull"), "$oly_mjol_later_pull");
            t.Unlock(Weapons.Mjolnir.BiggerShockwave, T("$oly_mjol_unlock_bigger"), "$oly_mjol_later_bigger");
        }

        /// <summary>
        /// Translates a $ token through Jotunn's localization manager.
        /// </summary>
        private static string T(string t) => Jotunn.Managers.LocalizationManager.Instance.TryTranslate(t);
    }
}
