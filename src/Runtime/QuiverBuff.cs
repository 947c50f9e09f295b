/*
 * Grants the worn quiver's bows skill through a hidden status effect and shows the shot stack's
 * arrow count as a second status effect's icon text. Register creates both templates once through
 * Jotunn. Tick runs every frame on the client: it first updates the count icon, then re-adds the
 * skill effect whenever the worn quiver's level, the configured bonus or the effect's presence
 * falls out of step. The count effect's class only overrides GetIconText to print the count Tick
 * stores on it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // The skill comes from a status effect on the player, toggled on the client
    // when the worn quiver's quality changes: overrides on items only apply to our
    // own inventory, and adding the same +bows that way would count HALF again. A
    // status effect is the count-once path (item 9 lesson, and the Memento bracelet
    // pattern): it is NOT also added to the gear track. 2 y1 / 3 y2 / 4 y3 / 5 Epic.
    internal static class QuiverBuff
    {
        internal const string Name = "OLY_SE_RunicQuiver";
        /// <summary>
        /// Both effects are found on the player by the stable hash of their names.
        /// </summary>
        private static readonly int Hash = Name.GetStableHashCode();

        /// <summary>
        /// Last applied level and bonus; -1 forces a refresh on the first Tick once a player
        /// exists.
        /// </summary>
        private static int s_level = -1, s_bows = -1;

        // (Persist deliberately NOT set: the skill is re-granted from the worn quiver.)
        public static void Register(Sprite icon)
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = Name;
            se.m_name = "$se_oly_runicquiver"; se.m_tooltip = "$se_oly_runicquiver_tooltip";
            se.m_icon = icon;
            se.m_hidden = true;
            se.m_skillLevel = Skills.SkillType.Bows;
            // The template keeps 0; the real bonus is written on the added instance in Tick.
            se.m_skillLevelModifier = 0;
            se.hideFlags = HideFlags.DontUnloadUnusedAsset;  // template, like Memento's bracelet
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se));
            // The arrow count icon rides along (its own status effect, icon text only)
            QuiverCountIcon.Register();
        }

        internal static void Tick()
        {
            QuiverCountIcon.Tick();
            var p = Player.m_localPlayer;
            var se = p ? p.GetSEMan() : null;
            // With no player or status effect manager the level is forgotten, so the effect is
            // applied again once one exists.
            if (se == null) { s_level = -1; return; }
            // No worn quiver gives level 0 and so bonus 0, which removes the effect.
            int lvl = QuiverAmmo.Active != null ? Quality.Clamp(QuiverAmmo.Active.Item.m_quality) : 0;
            int bows = lvl > 0 ? QuiverCfg.BowsAt(lvl) : 0;
            bool has = se.HaveStatusEffect(Hash);
            // Skips when nothing changed and presence matches whether a bonus is wanted; with "2,
            // 3, 4, 5" a level 2 quiver gives 3, and if the effect is stripped elsewhere, has
            // turns false and the next frame re-adds it.
            if (lvl == s_level && bows == s_bows && has == (bows != 0)) return;
            s_level = lvl; s_bows = bows;
            // Removed before adding so the new instance carries the new bonus.
            if (has) se.RemoveStatusEffect(Hash, true);
            if (bows == 0) return;
            if (se.AddStatusEffect(Hash, true) is SE_Stats st)
                st.m_skillLevelModifier = bows; // the instance field, never the shared template
        }

        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "se_oly_runicquiver", "Runic Quiver" },
            { "se_oly_runicquiver_tooltip", "Your quiver steadies your aim." },
        };
    }

    // The count on the Olympian HUD: a second status effect whose ICON TEXT is the
    // number of arrows in the shot stack (the game draws that text over a status
    // icon: the grace/charm timers and the potion charges). Icon and name are the
    // ARROW's, the skill effect's lesson: the status icon does not follow the item.
    public class SE_OLY_QuiverCount : StatusEffect
    {
        internal int m_count;
        /// <summary>
        /// Zero gives empty text, so no number shows.
        /// </summary>
        public override string GetIconText() => m_count > 0 ? m_count.ToString() : "";
    }

    internal static class QuiverCountIcon
    {
        internal const string Name = "OLY_SE_RunicQuiverCount";
        private static readonly int Hash = Name.GetStableHashCode();

        public static void Register()
        {
            var se = ScriptableObject.CreateInstance<SE_OLY_QuiverCount>();
            se.name = Name;
            se.m_name = "$se_oly_runicquiver";
            se.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se));
        }

        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            var se = p ? p.GetSEMan() : null;
            if (se == null) return;
            // No worn quiver, or the Olympian HUD reporting Showing, leaves shot null, which
            // removes the icon.
            var shot = QuiverAmmo.Active != null && !OlyHud.Showing ? QuiverAmmo.Active.Current(false) : null;
            var cur = se.GetStatusEffect(Hash) as SE_OLY_QuiverCount;
            if (shot?.m_shared == null) { if (cur) se.RemoveStatusEffect(Hash, true); return; }
            // Added once, then updated in place every frame.
            if (!cur) cur = se.AddStatusEffect(Hash, false) as SE_OLY_QuiverCount;
            if (!cur) return;
            // Icon, name and count come from the stack being shot, so the icon follows every
            // switch.
            cur.m_icon = shot.GetIcon();
            cur.m_name = shot.m_shared.m_name;
            cur.m_count = shot.m_stack;
        }
    }
}
