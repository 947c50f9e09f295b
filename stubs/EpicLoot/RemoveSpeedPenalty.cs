// Stand-in for EpicLoot's "Remove speed penalty" enchantment: a worn item with it loses its movement penalty.
using System;

namespace EpicLoot
{
    internal static class RemoveSpeedPenalty
    {
        internal const string EffectType = "RemoveSpeedPenalty";

        // After the game summed the equipment's modifiers: each enchanted item's slow is given back whole.
        internal static void Postfix(Player __instance, float[] ___m_equipmentModifierValues, string[] ___s_equipmentModifierSources)
        {
            int movement = Array.IndexOf(___s_equipmentModifierSources, "m_movementModifier");
            if (movement < 0) return;
            foreach (ItemDrop.ItemData item in __instance.GetInventory().GetEquippedItems())
            {
                float slow = item.m_shared.m_movementModifier;
                if (slow < 0f && item.HasMagicEffect(EffectType, true))
                    ___m_equipmentModifierValues[movement] -= slow;
            }
        }
    }
}
