namespace OlympianArsenal.Runtime
{
    /// <summary>How the Eagle's Talon Bow's golden grapple chain is drawn.</summary>
    public enum ChainGlowStyle
    {
        /// <summary>Separate golden link rings (old look).</summary>
        Links,
        /// <summary>One solid continuous band with a glint racing along it.</summary>
        Band,
        /// <summary>No chain — retrieve by bolt proximity only.</summary>
        Off,
    }
}
