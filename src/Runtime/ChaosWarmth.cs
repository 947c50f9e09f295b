using System;
using System.Collections.Generic;
using HarmonyLib;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The Blades of Chaos keep their bearer warm ("Warmth", "Warmth while sheathed"): with the
    /// blades in hand, or on the back when WhileSheathed is on, the local player wears the warmth
    /// status effect (frost resistance, its icon the blades'), loses Cold and Freezing, and the game
    /// can't add them again while it lasts.
    /// </summary>
    internal static class ChaosWarmth
    {
        internal const string Name = "SE_OLY_ChaosWarmth";
        internal static readonly int Hash = Name.GetStableHashCode();
        private static readonly int ColdHash = "Cold".GetStableHashCode();
        private static readonly int FreezingHash = "Freezing".GetStableHashCode();

        /// <summary>Set live from the synced settings.</summary>
        internal static bool Enabled = true, WhileSheathed = true;

        private static bool s_registered, s_warned;
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_hiddenRight, s_hiddenLeft;

        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "se_oly_chaoswarmth", "Warmth of Chaos" },
            { "se_oly_chaoswarmth_tooltip", "The blades' fire keeps you warm: no Cold or Freezing, and frost resistance." },
        };

        /// <summary>The status effect, registered through Jotunn (each world's ObjectDB) as QuiverBuff registers its own.</summary>
        public static void Register(Sprite icon)
        {
            s_registered = true;
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = Name;
            se.m_name = "$se_oly_chaoswarmth";
            se.m_tooltip = "$se_oly_chaoswarmth_tooltip";
            se.m_icon = icon;
            se.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant }
            };
            se.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, fixReference: false));
        }

        /// <summary>The blades in hand, or put away with WhileSheathed on.</summary>
        internal static bool Warm(Player p)
        {
            if (!Enabled || !s_registered || !p || p.IsDead()) return false;
            if (BladesOfChaos.IsOurs(p.GetCurrentWeapon())) return true;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                if (item.m_equipped && BladesOfChaos.IsOurs(item)) return true;
            if (!WhileSheathed) return false;
            if (s_hiddenRight == null)
            {
                s_hiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
                s_hiddenLeft = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
            }
            return BladesOfChaos.IsOurs(s_hiddenRight(p)) || BladesOfChaos.IsOurs(s_hiddenLeft(p));
        }

        /// <summary>Every frame of the local player: the warmth on or off, and the cold gone while it is on.</summary>
        internal static void Tick(Player p)
        {
            SEMan sem = p.GetSEMan();
            if (sem == null) return;
            bool warm = Warm(p);
            bool has = sem.HaveStatusEffect(Hash);
            if (warm)
            {
                if (!has) sem.AddStatusEffect(Hash);
                if (sem.HaveStatusEffect(ColdHash)) sem.RemoveStatusEffect(ColdHash, true);
                if (sem.HaveStatusEffect(FreezingHash)) sem.RemoveStatusEffect(FreezingHash, true);
            }
            else if (has)
            {
                sem.RemoveStatusEffect(Hash, true);
            }
        }

        internal static void WarnOnce(Exception e)
        {
            if (s_warned) return;
            s_warned = true;
            Jotunn.Logger.LogWarning("Blades of Chaos: the warmth failed (" + e.Message + "); the blades don't keep you warm");
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class TickPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || !s_registered) return;
                try { Tick(__instance); }
                catch (Exception e) { WarnOnce(e); }
            }
        }

        // The game adds Cold and Freezing by name: refused for the local player while warm.
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        private static class NoColdPatch
        {
            private static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
            {
                if (nameHash != ColdHash && nameHash != FreezingHash) return true;
                try
                {
                    Player p = Player.m_localPlayer;
                    if (!p || __instance != p.GetSEMan() || !Warm(p)) return true;
                    __result = null;
                    return false;
                }
                catch (Exception e) { WarnOnce(e); return true; }
            }
        }
    }
}
