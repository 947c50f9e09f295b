/*
 * Sets what the Huldra Pick mines at each level and describes it in its tooltip. PickTiers.OnHit
 * lifts a hit's tool tier, and MinesToken names the tier for the text. PickTooltip.Lines builds
 * the mining, next-level and silver sense lines. The Stamina patch edits the finished GetTooltip
 * string to show the cost at the shown quality.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    // The Huldra Pick's tool tier per level.
    internal static class PickTiers
    {
        // Raises the hit's tool tier to the tier the pick's level mines
        internal static void OnHit(SE_OLY_Power se, Player p, ItemDrop.ItemData weapon, Character target, ref HitData hit)
        {
            // The tier is only raised, never lowered: a hit that already carries a higher tier
            // keeps it.
            var tier = Weapons.HuldraPick.TierAt(Quality.Of(weapon));
            if (hit.m_toolTier < tier) hit.m_toolTier = (short)tier;
        }

        // The token naming what a tier mines
        internal static string MinesToken(int tier) => tier <= 1
            ? "$oly_huldra_tier0"
            : tier == 2 ? "$oly_huldra_tier2" : "$oly_huldra_tier3";
    }

    // The Huldra Pick's tooltip: what it mines, what the next level mines, the silver sense, and the stamina line.
    internal static class PickTooltip
    {
        internal static void Lines(TipLines t)
        {
            var token = PickTiers.MinesToken(Weapons.HuldraPick.TierAt(t.Q));
            // The hit token is renamed to its tooltip twin before translation, for example
            // "$oly_huldra_tier2" to "$oly_tip_pick_tier2".
            t.Add(TipLines.F("$oly_tip_pick_mines", T(token.Replace("$oly_huldra_", "$oly_tip_pick_"))));
            // The next-level line appears only below level 4, and only when the next level's tier
            // differs from this one.
            if (t.Q < 4 && Weapons.HuldraPick.TierAt(t.Q + 1) != Weapons.HuldraPick.TierAt(t.Q))
                t.Later(t.Q + 1, T("$oly_tip_pick_mines_later").Replace("{0}", T(PickTiers.MinesToken(Weapons.HuldraPick.TierAt(t.Q + 1)).Replace("$oly_huldra_", "$oly_tip_pick_"))));

            var sense = Weapons.HuldraPick.Sense;
            // No sense lines while its config is missing or switched off. Otherwise the line is
            // grey when held back, or shows the range in whole metres while unlocked, or names the
            // unlock level.
            if (sense?.On == null || sense.Level == null || !sense.On.Value) return;
            if (Weapons.HuldraPick.SenseHeld) t.Add("<color=#9a9a9a>" + T("$oly_huldra_sense_held") + "</color>");
            else if (sense.At(t.Q)) t.Add(TipLines.F("$oly_tip_pick_sense", PickSense.Range.ToString("0", System.Globalization.CultureInfo.InvariantCulture)));
            else t.Later(sense.Level.Value, T("$oly_tip_pick_sense_later"));
        }

        private static string T(string token) => LocalizationManager.Instance.TryTranslate(token);

        // Replaces the tooltip's stamina line with the cost at the shown quality.
        [HarmonyPatch]
        private static class Stamina
        {
            /// <summary>
            /// Rebuilds the stamina line so the old value can be found by exact text in the result.
            /// </summary>
            private const string Format = "\n$item_staminause: <color=orange>{0}</color>";
            private static System.Reflection.MethodBase s_target;
            private static bool s_warned;

            [HarmonyPrepare]
            private static bool Prepare()
            {
                if (s_target != null) return true;
                // The exact six-parameter overload is looked up; when it is missing, Prepare
                // returns false and Harmony skips the patch.
                s_target = AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
                    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) });
                if (s_target == null) Logger.LogInfo("ItemData.GetTooltip not found (game update?): the Huldra Pick's tooltip shows level 1's stamina");
                return s_target != null;
            }

            [HarmonyTargetMethod]
            private static System.Reflection.MethodBase Target() => s_target;

            [HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
            {
                if (!global::OlympianArsenal.Weapons.HuldraPick.IsOursFast(item) || string.IsNullOrEmpty(__result)) return;
                try
                {
                    // A missing attack or a cost of zero means there is no stamina line to
                    // replace.
                    var old = item.m_shared.m_attack != null ? item.m_shared.m_attack.m_attackStamina : 0f;
                    if (old <= 0f) return;
                    var cost = Weapons.HuldraPick.StaminaAt(qualityLevel);
                    if (cost == old) return;
                    var oldText = string.Format(Format, old);
                    var i = __result.IndexOf(oldText, StringComparison.Ordinal);
                    // When the formatted old line is not found, the tooltip stays as the game
                    // wrote it.
                    if (i < 0) return;
                    // A cost of zero or less removes the line; only its first occurrence is
                    // replaced.
                    var replacement = cost > 0f ? string.Format(Format, cost) : "";
                    __result = __result.Substring(0, i) + replacement + __result.Substring(i + oldText.Length);
                }
                catch (Exception e)
                {
                    if (s_warned) return;
                    s_warned = true;
                    Logger.LogWarning($"Huldra Pick: tooltip stamina line failed: {e.Message}");
                }
            }
        }
    }
}
