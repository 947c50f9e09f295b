// Stand-in for UnityEngine's RenderTexture: a render target whose pixels a blit fills and ReadPixels reads.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_pool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            Allocate(width, height);
            this.depth = depth;
            this.format = format;
            name = "";
        }

        public static RenderTexture active { get; set; }

        public int depth { get; }
        public RenderTextureFormat format { get; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            lock (s_pool)
            {
                for (int i = 0; i < s_pool.Count; i++)
                {
                    RenderTexture rt = s_pool[i];
                    if (rt.width == width && rt.height == height && rt.depth == depthBuffer && rt.format == format
                        && rt.m_linear == (readWrite == RenderTextureReadWrite.Linear))
                    {
                        s_pool.RemoveAt(i);
                        return rt;
                    }
                }
            }
            // Default counts as not linear here; Unity resolves Default from the project's colour
            // space.
            return new RenderTexture(width, height, depthBuffer, format) { m_linear = readWrite == RenderTextureReadWrite.Linear };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (active == temp) active = null;
            // Pooled textures are kept for good here; Unity frees ones left unused for a few
            // frames.
            lock (s_pool) if (!s_pool.Contains(temp)) s_pool.Add(temp);
        }
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }
}
