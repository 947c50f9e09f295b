// Stand-in for AzuExtendedPlayerInventory's WeaponVanityCategory: the ZDO keys of one weapon Vanity slot.
namespace AzuEPI.Game.Panels.Vanity
{
    public class WeaponVanityCategory
    {
        public static readonly WeaponVanityCategory RightHand =
            new WeaponVanityCategory(VanityZdoKeys.RightHand, VanityZdoKeys.RightHandVariant);
        public static readonly WeaponVanityCategory LeftHand =
            new WeaponVanityCategory(VanityZdoKeys.LeftHand, VanityZdoKeys.LeftHandVariant);

        public int Key;
        public int VariantKey;

        public WeaponVanityCategory(int key, int variantKey)
        {
            Key = key;
            VariantKey = variantKey;
        }
    }
}
