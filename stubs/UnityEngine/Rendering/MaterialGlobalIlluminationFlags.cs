// Stand-in for UnityEngine's MaterialGlobalIlluminationFlags: how a material's emission takes part in global illumination.
using System;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3
    }
}
