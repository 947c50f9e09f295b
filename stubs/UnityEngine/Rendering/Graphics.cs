// Stand-in for UnityEngine's Graphics: the blit that copies a texture's pixels into a render target.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null) return;
            RenderTexture target = dest ?? RenderTexture.active;
            if (target == null) return;
            target.m_pixels = source.Sample(target.width, target.height);
        }
    }
}
