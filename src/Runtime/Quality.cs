/*
 * Keeps item quality levels between 1 and Max, treating a null item as quality 1.
 */
namespace OlympianArsenal.Runtime
{
    /// <summary>Item quality levels, kept within 1 and the highest level.</summary>
    internal static class Quality
    {
        public const int Max = 4;
        public const int MaxQuality = Max;

        public static int Clamp(int q)
        {
            if (q < 1) return 1;
            return q <= Max ? q : Max;
        }

        public static int Of(ItemDrop.ItemData item) => Clamp(item != null ? item.m_quality : 1);
    }
}
