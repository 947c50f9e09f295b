// Stand-in for AzuExtendedPlayerInventory's VanityHelper: reads Vanity's picks off a character's ZDO.
namespace AzuEPI.Game.Panels.Vanity
{
    public static class VanityHelper
    {
        /// <summary>The prefab hash Vanity picked under that key; 0 for none.</summary>
        public static int GetVanityValue(VisEquipment vis, int key) => Read(vis, key);

        /// <summary>The variant Vanity picked under that variant key; 0 for the first.</summary>
        public static int GetVanityVariant(VisEquipment vis, int key) => Read(vis, key);

        private static int Read(VisEquipment vis, int key)
        {
            ZNetView view = vis ? vis.GetComponent<ZNetView>() : null;
            return view && view.IsValid() ? view.GetZDO().GetInt(key) : 0;
        }
    }
}
