// Stand-in for EpicLoot's FxAttachMode: where an item's equip effect is attached.
namespace EpicLoot
{
    public enum FxAttachMode
    {
        None,
        Player,
        ItemRoot,
    }
}
