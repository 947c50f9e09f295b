// Stand-in for EpicLoot's UniqueLegendaryHelper: the legendaries and mythics an item may roll.
using System.Collections.Generic;

namespace EpicLoot.LegendarySystem
{
    public static class UniqueLegendaryHelper
    {
        /// <summary>The plain Legendary/Mythic: random enchantments, no fixed powers.</summary>
        public static readonly LegendaryInfo GenericLegendaryInfo = new LegendaryInfo("GenericLegendary", "", "");

        private static readonly List<LegendaryInfo> Legendaries = new List<LegendaryInfo>
        {
            new LegendaryInfo("SleipnirsHoof", "Sleipnir's Hoof", "The hoof of the eight-legged steed."),
            new LegendaryInfo("Gungnir", "Gungnir", "The spear that never misses."),
        };

        private static readonly List<LegendaryInfo> Mythics = new List<LegendaryInfo>
        {
            new LegendaryInfo("Lindisfarne", "Lindisfarne", "Where the raids began."),
        };

        /// <summary>A fresh list each roll: the generic entry, then the unique legendaries.
        /// <paramref name="rollSetItem"/> would allow set pieces; the stand-in has none.</summary>
        public static IList<LegendaryInfo> GetAvailableLegendaries(ItemDrop.ItemData baseItem, MagicItem magicItem, bool rollSetItem)
        {
            var list = new List<LegendaryInfo> { GenericLegendaryInfo };
            list.AddRange(Legendaries);
            return list;
        }

        /// <summary>As <see cref="GetAvailableLegendaries"/>, for mythics.</summary>
        public static IList<LegendaryInfo> GetAvailableMythics(ItemDrop.ItemData baseItem, MagicItem magicItem, bool rollSetItem)
        {
            var list = new List<LegendaryInfo> { GenericLegendaryInfo };
            list.AddRange(Mythics);
            return list;
        }

        internal static LegendaryInfo Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (LegendaryInfo l in Legendaries) if (l.ID == id) return l;
            foreach (LegendaryInfo l in Mythics) if (l.ID == id) return l;
            return null;
        }
    }
}
