/*
 * Adds the Draupnir's lines to the unlock tooltips under slot 14 and gives the item an info status
 * effect for equipping. If the item already has an equip effect, that effect is kept and the
 * warning explains the missing tooltip. The line builder shows the throw and recall keys, then one
 * entry for each of the three upgrade tiers.
 */
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The Draupnir's unlock tooltip: its keys and what each upgrade tier
    /// adds.
    /// </summary>
    internal static class DraupnirInfo
    {
        public const string StatusEffectName = "SE_OLY_DraupnirInfo";

        public static readonly Dictionary<string, string> English = new Dictionary<string, string>();

        public static void Register(ItemDrop.ItemData.SharedData shared)
        {
            // The lines are registered before the equip-effect check, so they stay registered even
            // when no status effect is attached.
            UnlockTooltips.Register(14, Lines);
            if (shared.m_equipStatusEffect)
            {
                Jotunn.Logger.LogWarning("Draupnir Spear: the base item already has an equip effect (" +
                                         shared.m_equipStatusEffect.name + "); no unlock tooltip");
                return;
            }
            shared.m_equipStatusEffect = UnlockTooltips.CreateInfoSE<SE_OLY_UnlockInfo>(
                StatusEffectName, 14, "$se_oly_draupnir");
        }

        private static void Lines(TipLines t)
        {
            string st = TipLines.Key(Controls.MjolnirThrowKey?.Value ?? KeyCode.None);
            string reel = TipLines.Key(Controls.RecallKey?.Value ?? KeyCode.None);
            // The key line appears only when both keys resolve to a displayable name.
            if (st.Length > 0 && reel.Length > 0)
            {
                t.Add(TipLines.F("$oly_drau_keys", st, reel));
            }
            // The current-tier text is translated here, while the later-tier text is passed on as
            // an untranslated token.
            t.Unlock(Weapons.Draupnir.WiderBlast, T("$oly_drau_now_wider"), "$oly_drau_later_wider");
            t.Unlock(Weapons.Draupnir.DeepBite, T("$oly_drau_now_deep"), "$oly_drau_later_deep");
            t.Unlock(Weapons.Draupnir.SeveralSpears, T("$oly_drau_now_several"), "$oly_drau_later_several");
        }

        private static string T(string token)
        {
            return LocalizationManager.Instance.TryTranslate(token);
        }
    }
}
