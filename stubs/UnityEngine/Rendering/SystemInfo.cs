// Stand-in for UnityEngine's SystemInfo: the graphics device type (a device is reported, so the mod's
// visual code runs; a host may set Null to act as a headless server).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
    }
}
