// Stand-in for EpicLoot's MagicItem: the magic data of one item (here only its unique legendary's id).
namespace EpicLoot
{
    public class MagicItem
    {
        /// <summary>The unique legendary or mythic this item is; empty for a plain magic item.</summary>
        public string LegendaryID = "";
    }
}
