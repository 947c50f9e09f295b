namespace OlympianArsenal.Runtime
{
    /// <summary>How ON-LAND Mjolnir impacts present (water impacts are unaffected).</summary>
    public enum MjolnirImpactLook
    {
        /// <summary>Shake + verb-specific decal bloom + fat low thud. Stony, grounded.</summary>
        RockBurst,
        /// <summary>Fullscreen radial screen-distortion pulse + crisp sub-bass thump +
        /// tight compact impact burst. After Thor's RingoShockWave: the ring is pure
        /// screen shader.</summary>
        ShockRing,
        LightningBurst,
    }
}
