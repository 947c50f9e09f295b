// Stand-in for EpicLoot's VisEquipment_Patch: the equip effect (aura) an item carries.
namespace EpicLoot
{
    public static class VisEquipment_Patch
    {
        /// <summary>A unique legendary's aura, shown round the player; null for any other item.</summary>
        public static string GetEquipFxName(ItemDrop.ItemData item, out FxAttachMode mode)
        {
            MagicItem magic = item?.GetMagicItem();
            if (magic == null || string.IsNullOrEmpty(magic.LegendaryID))
            {
                mode = FxAttachMode.None;
                return null;
            }
            mode = FxAttachMode.Player;
            return "EpicLoot_Aura_" + magic.LegendaryID;
        }
    }
}
