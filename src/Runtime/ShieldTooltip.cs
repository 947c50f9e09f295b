/*
 * Adds the shield's tooltip lines. When the shield is held, the only line is the parry bonus in
 * grey. Otherwise it adds unlock lines for stride and bash, plus a level-4 parry line only when
 * that bonus is higher than the current one.
 */
using System.Globalization;

namespace OlympianArsenal.Runtime
{
    // The shield's extra lines.
    internal static class ShieldTooltip
    {
        const string Grey = "<color=#9a9a9a>";
        const string Orange = "<color=orange>";
        const string End = "</color>";

        internal static void Lines(TipLines t)
        {
            var inv = CultureInfo.InvariantCulture;
            // When held, only one grey line with the parry bonus.
            if (Weapons.GuardianShield.Held)
            {
                // The {0} placeholder in the translated text is filled with the parry bonus, using
                // invariant culture and up to two decimals.
                t.Add(Grey + T("$oly_guard_held").Replace("{0}", Weapons.GuardianShield.ParryBonus.ToString("0.##", inv)) + End);
                return;
            }
            t.Unlock(Weapons.GuardianShield.Stride, T("$oly_guard_now_stride"), "$oly_guard_later_stride");
            // The bash multiplier is shown as a percent, so 0.25 becomes "25"; a missing config
            // entry also shows "25".
            string bash = Weapons.GuardianShield.BashDamage != null
                ? (Weapons.GuardianShield.BashDamage.Value * 100f).ToString("0", inv) : "25";
            t.Unlock(Weapons.GuardianShield.Bash, TipLines.F("$oly_guard_now_bash", bash),
                "$oly_guard_later_bash");
            if (Weapons.GuardianShield.Level4Parry > Weapons.GuardianShield.ParryBonus)
            {
                // When t.Q is at least 4, the current level-4 value is shown with an "x" suffix;
                // otherwise a later line for level 4 is added.
                if (t.Q >= 4) { t.Add(TipLines.F("$oly_guard_now_parry4",
                    Weapons.GuardianShield.Level4Parry.ToString("0.##", inv) + "x")); }
                else { t.Later(4, T("$oly_guard_later_parry4")); }
            }
        }

        static string T(string token) => Jotunn.Managers.LocalizationManager.Instance.TryTranslate(token);
    }
}
