/*
 * Timed stat effect that adds a share of each outgoing hit as extra lightning damage and, when the
 * lightning setting is on, grants strong lightning resistance. CreateTemplate makes the named
 * template. Begin sets the level and duration on a live instance and calls Apply, which reads the
 * charged share and the resistance choice from ThorSettings. ModifyAttack and GetTooltipString
 * then read the cached share.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // Status effect of a charged Mjolnir: its ModifyAttack adds the charged share of every hit as
    // lightning damage, and it can grant a lightning resistance.
    public class SE_OLY_Thor : global::SE_Stats
    {
        internal const string SEName = "SE_OLY_Thor";
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        int m_thorLevel = 1;
        float m_charged;

        public static SE_OLY_Thor CreateTemplate(Sprite icon)
        {
            SE_OLY_Thor se = ScriptableObject.CreateInstance<SE_OLY_Thor>();
            se.name = SEName;
            se.m_name = "$se_oly_thor";
            se.m_tooltip = "$se_oly_thor_tooltip";
            se.m_icon = icon;
            // Default duration of 10 s, which Begin replaces.
            se.m_ttl = 10f;
            se.m_mods = new List<HitData.DamageModPair>();
            se.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return se;
        }

        // Each instance gets its own modifier list.
        public override void Setup(Character character)
        {
            base.Setup(character);
            // The list starts empty, so the resistance appears only once Apply runs.
            m_mods = new List<HitData.DamageModPair>();
        }

        internal int ThorLevel { get { return m_thorLevel; } }

        internal void Begin(int level, float seconds)
        {
            m_thorLevel = Quality.Clamp(level);
            // The duration is at least half a second, and resetting m_time restarts the countdown
            // on a running effect.
            m_ttl = Mathf.Max(0.5f, seconds);
            m_time = 0f;
            Apply();
        }

        internal void Apply()
        {
            m_charged = ThorSettings.Charged(m_thorLevel);
            if (m_mods == null) m_mods = new List<HitData.DamageModPair>();
            bool lightning = ThorSettings.Lightning;
            // Nothing changes when the list already matches the setting, with one entry when
            // lightning is on and none when it is off. Otherwise the list is rebuilt, so repeated
            // calls never add a second entry.
            if (lightning == m_mods.Count > 0) return;
            m_mods.Clear();
            if (lightning)
                m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Lightning, m_modifier = HitData.DamageModifier.VeryResistant });
        }

        // The charged share of every hit is added as lightning damage.
        public override void ModifyAttack(global::Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            try
            {
                if (hitData == null || m_charged <= 0f) return;
                // The total is read before the addition, so a 100-damage hit with a share of 0.25
                // gains 25 lightning.
                float total = hitData.m_damage.GetTotalDamage();
                if (total > 0f)
                    hitData.m_damage.m_lightning += total * m_charged;
            }
            catch (Exception ex)
            {
                SE_OLY_ThorSet.WarnOnce("the charged hits", ex);
            }
        }

        public override string GetTooltipString()
        {
            string basic = base.GetTooltipString();
            try
            {
                StringBuilder sb = new StringBuilder(basic);
                sb.Append('\n');
                // Pct shows a signed whole percent, such as +25% for 0.25 and 0% for 0.
                sb.AppendFormat("{0}: <color=#8fd0ff>{1}</color>\n",
                    L("$se_oly_thor_charged"), Pct(m_charged));
                sb.AppendFormat("{0}: <color=#8fd0ff>{1}%</color>\n",
                    L("$se_oly_thor_bolt"), (ThorSettings.BoltShare(m_thorLevel) * 100f).ToString("0"));
                // Removes the newline after the last row.
                return sb.ToString().TrimEnd('\n');
            }
            catch (Exception ex)
            {
                // The vanilla row is better than no row at all.
                SE_OLY_ThorSet.WarnOnce("the Power of Thor tooltip", ex);
                return basic;
            }
        }

        static string Pct(float f) { return (f * 100f).ToString("+0;-0;0") + "%"; }
        static string L(string token) { return LocalizationManager.Instance.TryTranslate(token); }
    }
}
