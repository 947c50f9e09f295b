using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// One list, asked twice: the hover tooltip shows what is unlocked at the item's quality, and
    /// <see cref="NewAt"/> names what a level newly unlocks.
    /// </summary>
    internal static class UnlockTooltips
    {
        public static void Register(int weaponId, Action<TipLines> fill)
        {
            if (fill == null)
            {
                return;
            }
            if (!s_providers.TryGetValue(weaponId, out List<Action<TipLines>> list))
            {
                s_providers[weaponId] = list = new List<Action<TipLines>>();
            }
            if (!list.Contains(fill))
            {
                list.Add(fill);
            }
        }

        /// <summary> A plain-text provider: registered under a collector that adds its lines. </summary>
        public static void Register(int weaponId, Func<int, string> lines)
        {
            if (lines == null)
            {
                return;
            }
            if (!s_wrapped.TryGetValue(lines, out Action<TipLines> action))
            {
                s_wrapped[lines] = action = t => t.Add(lines(t.Q));
            }
            Register(weaponId, action);
        }

        /// <summary> The names a weapon unlocks on reaching this level. </summary>
        public static List<string> NewAt(int weaponId, int level)
        {
            if (level < 2 || !s_providers.TryGetValue(weaponId, out List<Action<TipLines>> list))
            {
                return new List<string>();
            }
            TipLines t = new TipLines(level - 1);
            foreach (Action<TipLines> fill in list)
            {
                try
                {
                    fill(t);
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning(string.Format(
                        "unlock list for weapon {0} failed: {1}", weaponId, ex.Message));
                }
            }
            return t.LaterAt(level);
        }

        public static string For(int weaponId, int quality)
        {
            if (!s_providers.TryGetValue(weaponId, out List<Action<TipLines>> list))
            {
                return "";
            }
            TipLines t = new TipLines(quality);
            foreach (Action<TipLines> fill in list)
            {
                try
                {
                    fill(t);
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning(string.Format(
                        "unlock tooltip for weapon {0} failed: {1}", weaponId, ex.Message));
                }
            }
            return t.Build();
        }

        /// <summary>
        /// Creates and registers a weapon's unlock info status effect.
        /// </summary>
        public static T CreateInfoSE<T>(string name, int weaponId, string displayToken) where T : SE_OLY_UnlockInfo
        {
            T se = ScriptableObject.CreateInstance<T>();
            se.name = name;
            se.m_name = displayToken;
            se.m_weapon = weaponId;
            se.m_ttl = 0f;
            se.m_icon = null;
            se.hideFlags = HideFlags.DontUnloadUnusedAsset;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
            return se;
        }

        private static readonly Dictionary<int, List<Action<TipLines>>> s_providers =
            new Dictionary<int, List<Action<TipLines>>>();
        private static readonly Dictionary<Func<int, string>, Action<TipLines>> s_wrapped =
            new Dictionary<Func<int, string>, Action<TipLines>>();
    }

    /// <summary>
    /// Drops the status effect tooltip of our unlock info when it ends in a closing colour tag
    /// and a line break.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetStatusEffectTooltip))]
    internal static class EmptyInfoTooltip
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result) || !(__instance?.m_shared?.m_equipStatusEffect is SE_OLY_UnlockInfo))
            {
                return;
            }
            if (__result.EndsWith("</color>\n", StringComparison.Ordinal))
            {
                __result = "";
            }
        }
    }

    /// <summary>
    /// Passive, shown while equipped with no duration (ttl 0): its tooltip lists the weapon's
    /// unlocks for the quality last set through <see cref="SetLevel"/>.
    /// </summary>
    public class SE_OLY_UnlockInfo : StatusEffect
    {
        /// <summary> The weapon whose unlocks the tooltip lists. </summary>
        public int m_weapon;

        protected int m_tooltipQuality = 1;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0)
            {
                m_tooltipQuality = Quality.Clamp(itemLevel);
            }
        }

        public override string GetTooltipString()
        {
            // the translated tooltip text first, then the unlocks
            string intro = string.IsNullOrEmpty(m_tooltip) ? "" : LocalizationManager.Instance.TryTranslate(m_tooltip);
            string detail = UnlockTooltips.For(m_weapon, m_tooltipQuality);
            if (string.IsNullOrEmpty(intro))
            {
                return detail;
            }
            return string.IsNullOrEmpty(detail) ? intro : intro + "\n" + detail;
        }
    }
}
