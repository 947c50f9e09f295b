/*
 * Keeps forge quality levels inside the range 1 to Max.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// One place for the set's forge tiers.
    /// </summary>
    internal static class Quality
    {
        public const int Max = 4;

        public static int Clamp(int q)
        {
            return q < 1 ? 1 : (q > Max ? Max : q);
        }

        /// <summary>
        /// A null item counts as quality 1, a stored 0 becomes 1 and a stored 7 becomes 4.
        /// </summary>
        public static int Of(ItemDrop.ItemData item)
        {
            return Clamp(item?.m_quality ?? 1);
        }
    }
}
