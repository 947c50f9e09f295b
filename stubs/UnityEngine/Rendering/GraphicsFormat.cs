// Stand-in for UnityEngine.Experimental.Rendering's GraphicsFormat: a texture's format as the graphics device sees it.
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8_UNorm = 5,
        R8G8B8_SRGB = 22,
        R8G8B8_UNorm = 23,
        R8G8B8A8_SRGB = 8,
        R8G8B8A8_UNorm = 4,
        B8G8R8A8_SRGB = 57,
        B8G8R8A8_UNorm = 58,
        RGBA_DXT1_SRGB = 96,
        RGBA_DXT1_UNorm = 97,
        RGBA_DXT5_SRGB = 100,
        RGBA_DXT5_UNorm = 101
    }
}
