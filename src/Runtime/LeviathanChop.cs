using System;
using HarmonyLib;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // Yggdrasil chopping: the local player's Leviathan Axe hits count as at least the black metal axe's tool tier
    [HarmonyPatch(typeof(SEMan), "ModifyAttack")]
    internal static class LeviathanChop
    {
        [HarmonyPostfix]
        private static void Postfix(Character ___m_character, Skills.SkillType skill, ref HitData hitData)
        {
            if (hitData == null || hitData.m_ranged || ___m_character != Player.m_localPlayer) return;
            try
            {
                // gate off (or not bound yet): the tier is the game's own
                var th = LeviathanUnlocks.YggdrasilChop;
                if (th?.On == null || !th.On.Value) return;
                if (!(hitData.m_hitCollider)) return;           // no hit surface
                var item = ((Humanoid)(Player)___m_character).GetCurrentWeapon();
                if (!LeviathanAxe.IsOurs(item) || !th.At(item)) return;
                if (skill != item.m_shared.m_skillType && skill != Skills.SkillType.WoodCutting) return; // fists / pickaxes untouched
                if (hitData.m_toolTier < item.m_shared.m_toolTier) return; // a hit below the axe's own tier is left alone
                if (hitData.m_toolTier < Tier) hitData.m_toolTier = (short)Tier;
            }
            catch (Exception e)
            {
                if (s_warned) return;
                s_warned = true;
                Jotunn.Logger.LogWarning($"Leviathan Axe: Yggdrasil chopping failed (the hit goes on unchanged): {e}");
            }
        }

        #region Tier reference
        internal const int BlackMetalAxeTier = 4;   // the fallback
        internal static int Tier { get; private set; } = BlackMetalAxeTier;   // read from the game's own AxeBlackMetal

        // the tier of the game's own AxeBlackMetal, never below the fallback; the fallback stays whenever
        // the prefab is missing
        internal static void ReadBlackMetalTier()
        {
            var black = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("AxeBlackMetal");
            var shared = black ? black.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (shared == null)
            {
                Jotunn.Logger.LogInfo($"AxeBlackMetal not found: Yggdrasil chopping uses tool tier {BlackMetalAxeTier}");
                return;
            }
            Tier = Mathf.Max(BlackMetalAxeTier, shared.m_toolTier);
        }
        #endregion

        #region State
        private static bool s_warned;
        #endregion
    }
}
