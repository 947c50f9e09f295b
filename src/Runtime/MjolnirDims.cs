/*
 * Holds Mjolnir's head and haft positions and extents. Default gives fixed fallback values with
 * Measured false, and ToString prints them to three decimals, marking defaults.
 */
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Where Mjolnir's head and haft sit, measured from the mesh; <see cref="Default"/> when not measured.
    /// </summary>
    internal struct MjolnirDims
    {
        public float HeadBottomY, HeadTopY, HalfWidth, HalfDepth, HandleRadius, PommelY;
        public float HeadUndersideY;
        public bool Measured;

        /// <summary>
        /// With the defaults, (0.151 + 0.380) / 2 = 0.2655.
        /// </summary>
        public float HeadCentreY => (HeadBottomY + HeadTopY) * 0.5f;

        public static MjolnirDims Default => new MjolnirDims { HeadBottomY = 0.151f, HeadTopY = 0.380f, HalfWidth = 0.216f, HalfDepth = 0.093f, HandleRadius = 0.025f, PommelY = -0.23f, HeadUndersideY = 0.191f, Measured = false };

        public override string ToString() => $"head {HeadBottomY:0.000}..{HeadTopY:0.000} (centre {HeadCentreY:0.000}, underside at the haft {HeadUndersideY:0.000}), half width {HalfWidth:0.000}, half depth {HalfDepth:0.000}, handle r {HandleRadius:0.000}, pommel {PommelY:0.000}" + (Measured ? "" : " (defaults)");
    }
}
