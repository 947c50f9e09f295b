/*
 * Declares the choices for the chain glow, the hammer's impact, rest and pull looks, the phases of
 * a throw, the ways a flight ends, and a table of constant item identifiers. It holds no logic, so
 * these values mean something only where they are read.
 */
namespace OlympianArsenal.Runtime
{
    public enum ChainGlowStyle
    {
        Links,
        Band,
        Off,
    }

    internal enum FlightEnd
    {
        Arrived,
        Cancelled,
        Interrupted,
    }

    public enum MjolnirImpactLook
    {
        RockBurst,
        ShockRing,
        LightningBurst,
    }

    public enum MjolnirRestPose
    {
        Side,
        Upright,
    }

    public enum MjolnirPullPose
    {
        Grappling,
        Falling,
    }

    /// <summary>
    /// No member has an explicit value, so InHand is 0 and Lying is 5, and reordering the members
    /// shifts every integer value.
    /// </summary>
    public enum ThrowPhase
    {
        InHand,
        Flying,
        Stuck,
        Returning,
        Falling,
        Lying
    }

    /// <summary>
    /// The values do not follow declaration order: NemeanCestus is 22 while the Thor pieces use 18
    /// to 21, and no constant takes 16.
    /// </summary>
    internal static class WeaponIds
    {
        public const int Olympus = 1;
        public const int Chaos = 2;
        public const int Mjolnir = 3;
        public const int Leviathan = 4;
        public const int ValkyrieChest = 5;
        public const int ValkyrieLegs = 6;
        public const int ValkyrieHelmet = 7;
        public const int HuldraPick = 8;
        public const int GuardianShield = 9;
        public const int RageChest = 10;
        public const int RageLegs = 11;
        public const int RageHelmet = 12;
        public const int RageCloak = 13;
        public const int Draupnir = 14;
        public const int TalonBow = 15;
        public const int RagePelt = 17;
        public const int NemeanCestus = 22;
        public const int ThorChest = 18;
        public const int ThorLegs = 19;
        public const int ThorHood = 20;
        public const int ThorCloak = 21;
    }
}
