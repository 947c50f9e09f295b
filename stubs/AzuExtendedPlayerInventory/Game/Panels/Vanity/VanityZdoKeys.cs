// Stand-in for AzuExtendedPlayerInventory's VanityZdoKeys: the player ZDO keys holding Vanity's picks.
namespace AzuEPI.Game.Panels.Vanity
{
    public static class VanityZdoKeys
    {
        // Each slot keeps the picked item's prefab hash, and its variant under the *Variant key.
        public static readonly int Chest = "AzuEPI_Vanity_Chest".GetStableHashCode();
        public static readonly int ChestVariant = "AzuEPI_Vanity_ChestVariant".GetStableHashCode();
        public static readonly int Legs = "AzuEPI_Vanity_Legs".GetStableHashCode();
        public static readonly int LegsVariant = "AzuEPI_Vanity_LegsVariant".GetStableHashCode();
        public static readonly int Helmet = "AzuEPI_Vanity_Helmet".GetStableHashCode();
        public static readonly int HelmetVariant = "AzuEPI_Vanity_HelmetVariant".GetStableHashCode();
        public static readonly int Shoulder = "AzuEPI_Vanity_Shoulder".GetStableHashCode();
        public static readonly int ShoulderVariant = "AzuEPI_Vanity_ShoulderVariant".GetStableHashCode();
        public static readonly int RightHand = "AzuEPI_Vanity_RightHand".GetStableHashCode();
        public static readonly int RightHandVariant = "AzuEPI_Vanity_RightHandVariant".GetStableHashCode();
        public static readonly int LeftHand = "AzuEPI_Vanity_LeftHand".GetStableHashCode();
        public static readonly int LeftHandVariant = "AzuEPI_Vanity_LeftHandVariant".GetStableHashCode();
    }
}
