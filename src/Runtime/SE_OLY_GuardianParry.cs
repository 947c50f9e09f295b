using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The Guardian Shield's parry marker: a 0.5 second status effect. Each start or
    /// restart counts the parry, remembers the parrier and stamps the wielder's ZDO so
    /// every client's shield copy can flash its runes.
    /// </summary>
    public class SE_OLY_GuardianParry : StatusEffect
    {
        internal const string SEName = "SE_OLY_GuardianParry";

        // The ZDO key of the parry stamp (milliseconds of network time), read by
        // OlyShieldFold to start its rune flash.
        internal static readonly int ParryHash = "OLY_GuardParry".GetStableHashCode();

        // Parries counted on this client.
        internal static int Count;

        // The character of the last parry.
        internal static Character LastParrier;

        static bool s_warned;

        public override void Setup(Character character)
        {
            base.Setup(character);
            Mark();
        }

        public override void ResetTime()
        {
            base.ResetTime();
            Mark();
        }

        void Mark()
        {
            try
            {
                Count++;
                LastParrier = m_character;
                Stamp(m_character);
            }
            catch (Exception e)
            {
                if (s_warned)
                    return;
                s_warned = true;
                Jotunn.Logger.LogWarning(
                    $"Guardian Shield: parry stamp failed (no rune flash for it): {e}");
            }
        }

        // Only the owner of the character's ZDO writes the stamp.
        internal static void Stamp(Character c)
        {
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || ZNet.instance == null)
                return;
            nv.GetZDO().Set(ParryHash, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
        }

        internal static SE_OLY_GuardianParry Create()
        {
            var se = ScriptableObject.CreateInstance<SE_OLY_GuardianParry>();
            se.name = SEName;
            se.m_name = "$se_oly_guardparry";
            se.m_ttl = 0.5f;
            se.m_icon = null;
            se.hideFlags = HideFlags.DontUnloadUnusedAsset;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
            return se;
        }
    }

    /// <summary>
    /// The Guardian Shield block SE: at quality 4 it multiplies the timed-block bonus by
    /// the level 4 parry factor.
    /// </summary>
    public class SE_OLY_GuardianShield : SE_OLY_UnlockInfo
    {
        static bool s_warned;

        public override void ModifyTimedBlockBonus(ref float timedBlockBonus)
        {
            base.ModifyTimedBlockBonus(ref timedBlockBonus);
            try
            {
                if (GuardianShield.Held
                    || !(m_character is Humanoid h))
                    return;
                ItemDrop.ItemData shield = h.LeftItem;
                if (!GuardianShield.IsOursFast(shield) || Quality.Of(shield) < 4)
                    return;
                float factor = GuardianShield.Level4ParryFactor;
                if (factor > 1f)
                    timedBlockBonus *= factor;
            }
            catch (Exception e)
            {
                if (s_warned)
                    return;
                s_warned = true;
                Jotunn.Logger.LogWarning(
                    $"Guardian Shield: level 4 parry failed (it parries at the normal bonus): {e}");
            }
        }
    }

    /// <summary>
    /// The per-level shield block: a postfix on ItemData.GetBaseBlockPower(int) adds the
    /// Guardian Shield's block delta for the given quality.
    /// </summary>
    [HarmonyPatch]
    internal static class ShieldBlockPatch
    {
        static System.Reflection.MethodBase s_target;
        static bool s_warned;

        [HarmonyPrepare]
        static bool Prepare()
        {
            if (s_target != null)
                return true;
            s_target = AccessTools.Method(
                typeof(ItemDrop.ItemData), "GetBaseBlockPower", new[] { typeof(int) });
            if (s_target == null)
                Jotunn.Logger.LogWarning(
                    "ItemData.GetBaseBlockPower(int) not found (game update?): the Guardian Shield's block grows in a straight line (12 / 37 / 62 / 87)");
            return s_target != null;
        }

        [HarmonyTargetMethod]
        static System.Reflection.MethodBase Target() => s_target;

        [HarmonyPostfix]
        [HarmonyPriority(800)]
        static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result)
        {
            if (!GuardianShield.IsOursFast(__instance)
                || GuardianShield.Held)
                return;
            try
            {
                __result += GuardianShield.BlockDelta(quality);
            }
            catch (Exception e)
            {
                if (s_warned)
                    return;
                s_warned = true;
                Jotunn.Logger.LogWarning(
                    $"Guardian Shield: block per level failed (the straight line is used): {e}");
            }
        }
    }
}
