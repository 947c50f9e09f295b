// Stand-in for ImpactfulSkills' Lightweight forging: worn items with its mark give back a share of their movement penalty.
using System;

namespace ImpactfulSkills
{
    internal static class LightweightForging
    {
        private const string Mark = "SkillsAuthor.ImpactfulSkills.Lightweight";

        // After the game summed the equipment's modifiers: each marked item's slow shrinks by the reduction.
        internal static void Postfix(Player __instance, float[] ___m_equipmentModifierValues, string[] ___s_equipmentModifierSources)
        {
            if (!ImpactfulSkillsPlugin.EnableForging.Value || !ImpactfulSkillsPlugin.EnableLightweight.Value) return;
            int movement = Array.IndexOf(___s_equipmentModifierSources, "m_movementModifier");
            if (movement < 0) return;
            foreach (ItemDrop.ItemData item in __instance.GetInventory().GetEquippedItems())
            {
                float slow = item.m_shared.m_movementModifier;
                if (slow < 0f && item.m_customData.ContainsKey(Mark))
                    ___m_equipmentModifierValues[movement] -= slow * ImpactfulSkillsPlugin.LightweightMovementPenaltyReduction.Value;
            }
        }
    }
}
