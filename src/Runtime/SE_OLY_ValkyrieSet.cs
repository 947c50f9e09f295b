using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The set bonus of the Valkyrie's plate: the worn chest, legs and helm of the set give a bonus whose band is the
    /// lowest level among them.
    /// <para>Three effects, scaled by that band: less fall damage, a wider parry window and faster stamina regen, plus a
    /// stamina refund on a perfect parry.</para>
    /// <para>It is stateless: the band is read fresh from the worn pieces every half second, so a changed piece updates
    /// on its own and there is nothing to persist.</para>
    /// </summary>
    public class SE_OLY_ValkyrieSet : SE_Stats
    {
        internal const string SEName = "SE_OLY_ValkyrieSet";

        /// <summary>Roman numerals for the band shown on the status icon, indexed by band.</summary>
        private static readonly string[] s_roman = { "", "I", "II", "III", "IV" };

        /// <summary>How often the worn pieces are re-read, in seconds. The effects are cheap to keep true.</summary>
        private const float RefreshEvery = 0.5f;

        private int m_level = 1;
        private float m_refreshTimer;

        /// <summary>Which half of an armed parry's stamina is being read (re-derived each block).</summary>
        private int m_pass;
        private int m_armFrame = -1;

        /// <summary>The stamina the wearer is owed on an armed parry, in stamina, cached the step before the cost is read.</summary>
        private float m_armRefund;

        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_chest;
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_legs;
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_helmet;
        private static bool s_bound;
        private static bool s_fieldsOk;

        /// <summary>Errors already logged once this session, so a recurring fault is not a flood.</summary>
        private static readonly HashSet<string> s_warned = new HashSet<string>();

        /// <summary>The band the set currently sits at.</summary>
        internal int Level => m_level;

        /// <summary>Its own effect id and a template the game can clone.</summary>
        public static SE_OLY_ValkyrieSet CreateTemplate(Sprite icon)
        {
            SE_OLY_ValkyrieSet effect = ScriptableObject.CreateInstance<SE_OLY_ValkyrieSet>();
            effect.name = SEName;
            effect.m_name = "$se_oly_valkyrie";
            effect.m_tooltip = "$se_oly_valkyrie_tooltip";
            effect.m_icon = icon;
            effect.m_ttl = 0f;
            effect.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return effect;
        }

        /// <summary>Attach, then read the worn pieces rather than trusting the level the game hands over.</summary>
        public override void Setup(Character character)
        {
            base.Setup(character);
            m_refreshTimer = 0f;
            m_armFrame = -1;
            m_pass = 0;
            Refresh();
        }

        /// <summary>
        /// Catch the pieces coming off or going on between refreshes, so a dropped level does not linger for the
        /// rest of half a second.
        /// </summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            m_refreshTimer += dt;
            if (m_refreshTimer < RefreshEvery) return;
            m_refreshTimer = 0f;
            Refresh();
        }

        /// <summary>
        /// Apply a level the game handed over, only for an effect without a wearer (the tooltip preview); a worn
        /// effect reads its level off the pieces in <see cref="Refresh"/>.
        /// </summary>
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel <= 0 || m_character != null) return;
            try
            {
                m_level = OlympianArsenal.Armor.ValkyrieArmor.HoldBonusAtLevel1 ? 1 : Quality.Clamp(itemLevel);
                Apply(m_level);
            }
            catch (Exception exc) { WarnOnce("the tooltip preview", exc); }
        }

        /// <summary>The status icon: nothing without a wearer, otherwise the band as a Roman numeral.</summary>
        public override string GetIconText()
        {
            if (m_character == null) return string.Empty;
            return s_roman[Quality.Clamp(m_level)];
        }

        /// <summary>
        /// Arm the plate's parry refund on a timed block: cache what is owed, this frame only, for
        /// <see cref="ModifyBlockStaminaUsage"/> to spend.
        /// </summary>
        public override void ModifyTimedBlockBonus(ref float timedBlockBonus)
        {
            base.ModifyTimedBlockBonus(ref timedBlockBonus);
            try
            {
                m_armFrame = -1;
                if (m_character == null || !OlympianArsenal.Armor.ValkyrieArmor.GuardOn) return;
                float refund = OlympianArsenal.Armor.ValkyrieArmor.ParryRefund(m_level);
                if (refund <= 0f) return;
                m_armRefund = refund;
                m_armFrame = Time.frameCount;
                m_pass = 0;
            }
            catch (Exception exc) { m_armFrame = -1; WarnOnce("arming the parry refund", exc); }
        }

        /// <summary>
        /// Spend the refund on a perfect block, when armed this frame: the first read must match the perfect-block
        /// drain plus its equipment modifier, the second the drain less it, and only then is the refund taken off the
        /// stamina spent.
        /// </summary>
        public override void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            base.ModifyBlockStaminaUsage(baseStaminaUse, ref staminaUse);
            if (m_armFrame < 0) return;
            try
            {
                if (m_armFrame != Time.frameCount || !(m_character is Humanoid h)) { m_armFrame = -1; return; }
                float perfect = h.m_perfectBlockStaminaDrain;
                float modifier = h.GetEquipmentBlockStaminaModifier();
                if (m_pass == 0)
                {
                    float expected = perfect + perfect * modifier;
                    if (Same(baseStaminaUse, expected)) m_pass = 1; else m_armFrame = -1;
                    return;
                }
                float hit = perfect - perfect * modifier;
                if (Same(baseStaminaUse, hit))
                    staminaUse -= m_armRefund;
                m_armFrame = -1;
            }
            catch (Exception exc) { m_armFrame = -1; WarnOnce("the parry refund", exc); }
        }

        /// <summary>The game's tooltip with the set's lines added, without runs of blank lines or a trailing break.</summary>
        public override string GetTooltipString()
        {
            string text = base.GetTooltipString();
            try
            {
                string full = text + Ladder();
                while (full.Contains("\n\n\n")) full = full.Replace("\n\n\n", "\n\n");
                return full.TrimEnd('\n');
            }
            catch (Exception exc)
            {
                WarnOnce("the tooltip", exc);
                return text;
            }
        }

        /// <summary>The colour a row is shown in: the one already earned, or a quiet grey ahead of it.</summary>
        private const string Reached = "orange", Later = "#8a8a8a";

        /// <summary>Re-read the worn band, apply its figures and refresh the armor's looks.</summary>
        private void Refresh()
        {
            int worn;
            try { worn = WornSetLevel(m_character); }
            catch (Exception exc) { worn = 1; WarnOnce("reading the worn pieces' levels", exc); }
            m_level = Quality.Clamp(worn);
            try { Apply(m_level); }
            catch (Exception exc) { WarnOnce("applying the bonus", exc); }

            if (m_character is Humanoid h) ArmorLooks.Rewrite(h);
        }

        /// <summary>The fall bonus, the parry window and the stamina regen, for one band.</summary>
        private void Apply(int q)
        {
            m_fallDamageModifier = OlympianArsenal.Armor.ValkyrieArmor.GraceOn ? -OlympianArsenal.Armor.ValkyrieArmor.FallReduction(q) : 0f;
            m_timedBlockBonus = OlympianArsenal.Armor.ValkyrieArmor.GuardOn ? OlympianArsenal.Armor.ValkyrieArmor.ParryBonus(q) : 0f;
            m_staminaRegenMultiplier = OlympianArsenal.Armor.ValkyrieArmor.WindOn ? 1f + OlympianArsenal.Armor.ValkyrieArmor.RegenBonus(q) : 1f;
        }

        /// <summary>
        /// The band the set sits at: the lowest level among the worn chest, legs and helm of the set. It is 1 while the
        /// bonus is held at level 1, for a wearer that is not a <see cref="Humanoid"/>, or when no piece counts. When the
        /// slot fields cannot be bound, the equipped items are read by their set name instead.
        /// </summary>
        private static int WornSetLevel(Character c)
        {
            if (OlympianArsenal.Armor.ValkyrieArmor.HoldBonusAtLevel1 || !(c is Humanoid h))
                return 1;
            // min is seeded at int.MaxValue as the "no piece counted" state.
            int min = int.MaxValue;
            if (BindFields())
            {
                Take(s_chest(h), ref min);
                Take(s_legs(h), ref min);
                Take(s_helmet(h), ref min);
            }
            else
            {
                // The Humanoid slot fields are gone (a Valheim change): read the equipped list by set name instead.
                Inventory inv = h.GetInventory();
                if (inv != null)
                    foreach (ItemDrop.ItemData item in inv.GetEquippedItems())
                        if (item != null && item.m_shared != null && item.m_shared.m_setName == "oly_valkyrie")
                            min = Mathf.Min(min, Quality.Of(item));
            }
            return min == int.MaxValue ? 1 : min;
        }

        /// <summary>
        /// Fold one worn piece's level into the running <paramref name="min"/>, only when it belongs to this set.
        /// </summary>
        private static void Take(ItemDrop.ItemData item, ref int min)
        {
            if (item == null || !OlympianArsenal.Armor.ValkyrieArmor.IsOurs(item)) return;
            min = Mathf.Min(min, Quality.Of(item));
        }

        /// <summary>
        /// Bind to the Humanoid chest/legs/helmet slot fields once, falling back to scanning the inventory if they are ever
        /// gone (a Valheim change).
        /// </summary>
        private static bool BindFields()
        {
            if (s_bound) return s_fieldsOk;
            s_bound = true;
            try
            {
                s_chest = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
                s_legs = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
                s_helmet = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
                s_fieldsOk = true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning(
                    "Valkyrie set bonus: the armor slots are missing (" + e.Message + "); reading the equipped items instead");
            }
            return s_fieldsOk;
        }

        /// <summary>Warn once per session per <paramref name="what"/>, never spam.</summary>
        private static void WarnOnce(string what, Exception e)
        {
            if (!s_warned.Add(what)) return;
            Jotunn.Logger.LogWarning(string.Format(
                "Valkyrie set bonus: {0} failed (logged once; the game goes on unchanged): {1}", what, e));
        }

        /// <summary>A token the mod owns, translated.</summary>
        private static string L(string token) => LocalizationManager.Instance.TryTranslate(token);

        /// <summary>The lines under the tooltip: the parry refund, the band in hand (or the held note), and the guard
        /// note.</summary>
        private string Ladder()
        {
            // The ladder names what the worn effect actually buys, so the held-at-level-1 read shows a level-1 figure
            // and no band to reach for.
            bool held = OlympianArsenal.Armor.ValkyrieArmor.HoldBonusAtLevel1;
            int q = held ? 1 : Quality.Clamp(m_level);
            bool guardOn = OlympianArsenal.Armor.ValkyrieArmor.GuardOn;
            var sb = new StringBuilder();
            float refund = guardOn ? OlympianArsenal.Armor.ValkyrieArmor.ParryRefund(q) : 0f;
            if (refund > 0f)
                sb.AppendFormat("{0}: <color=orange>{1}</color>\n", L("$se_oly_valkyrie_refund"), Num(refund));
            if (held)
            {
                sb.Append('\n').Append(L("$se_oly_valkyrie_held")).Append('\n');
            }
            else
            {
                // Without a wearer (the preview) the local player's band is shown, or the line is left out.
                int worn = m_character != null ? q : LocalWearerLevel();
                if (worn > 0)
                    sb.Append('\n').Append(L("$se_oly_valkyrie_now").Replace("{0}", s_roman[Quality.Clamp(worn)])).Append('\n');
            }
            if (guardOn)
                sb.Append(L("$se_oly_valkyrie_nofx"))
                  .Append('\n');
            return sb.ToString();
        }

        /// <summary>One band ladder: a label, then the bands in order, the ones reached in the reached colour and the rest
        /// in the quiet one.</summary>
        private static void Row(StringBuilder sb, string token, int shown, int top, Func<int, string> value)
        {
            sb.Append(L(token)).Append(": ");
            for (int q = 1; q <= top; q++)
            {
                if (q > 1) sb.Append(" / ");
                sb.Append("<color=").Append(q <= shown ? Reached : Later).Append('>')
                  .Append(value(q)).Append("</color>");
            }
            sb.Append('\n');
        }

        /// <summary>The band the local player holds, for the flat tooltip's "now" line; zero when there is no effect yet, so
        /// the line is left out rather than claiming a level.</summary>
        private static int LocalWearerLevel()
        {
            Player lp = Player.m_localPlayer;
            var se = lp ? lp.GetSEMan()?.GetStatusEffect(SEName.GetStableHashCode()) : null;
            return se is SE_OLY_ValkyrieSet ours ? ours.m_level : 0;
        }

        /// <summary>Equal, or equal within float tolerance.</summary>
        private static bool Same(float a, float b) => a == b || Mathf.Approximately(a, b);

        private static string Pct(float f) => (f * 100f).ToString("+0;-0;0") + "%";

        /// <summary>The parry refund, at most one decimal and no sign.</summary>
        private static string Num(float f) => f.ToString("0.#");
    }
}
