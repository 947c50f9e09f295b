// Stand-in for UnityEngine's Texture: size, sampling settings and (for the stand-ins) the pixels behind it.
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        private int m_width;
        private int m_height;

        // Pixels, row by row from the bottom-left, as Unity lays them out.
        internal Color32[] m_pixels = new Color32[0];
        internal bool m_linear;

        protected Texture() { }

        public virtual int width => m_width;

        public virtual int height => m_height;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }

        public TextureWrapMode wrapMode
        {
            get => wrapModeU;
            set { wrapModeU = value; wrapModeV = value; }
        }

        public int anisoLevel { get; set; } = 1;

        public float mipMapBias { get; set; }

        public virtual GraphicsFormat graphicsFormat => m_linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;

        internal void Allocate(int w, int h)
        {
            m_width = w;
            m_height = h;
            m_pixels = new Color32[w * h];
        }

        /// <summary>The pixels resampled (nearest) to another size, as a blit does.</summary>
        internal Color32[] Sample(int w, int h)
        {
            var result = new Color32[w * h];
            if (m_width == 0 || m_height == 0) return result;
            for (int y = 0; y < h; y++)
            {
                int sy = (int)((y + 0.5f) * m_height / h);
                for (int x = 0; x < w; x++)
                {
                    int sx = (int)((x + 0.5f) * m_width / w);
                    result[y * w + x] = m_pixels[sy * m_width + sx];
                }
            }
            return result;
        }
    }
}
