// Stand-in for UnityEngine's Texture2D: a texture whose pixels are kept, read, written and loaded from PNG.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public sealed class Texture2D : Texture
    {
        private static Texture2D s_white, s_black;
        private bool m_readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture2D size must not be negative.");
            Allocate(width, height);
            format = textureFormat;
            mipChain_ = mipChain;
            m_linear = linear;
            name = "";
            // A new texture reads back as mid grey until it is written, like Unity's uninitialised ones.
            Fill(new Color32(205, 205, 205, 205));
        }

        private bool mipChain_;

        public TextureFormat format { get; private set; }

        public bool isReadable => m_readable;

        public override GraphicsFormat graphicsFormat
        {
            get
            {
                switch (format)
                {
                    case TextureFormat.RGB24: return m_linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB;
                    case TextureFormat.DXT1: return m_linear ? GraphicsFormat.RGBA_DXT1_UNorm : GraphicsFormat.RGBA_DXT1_SRGB;
                    case TextureFormat.DXT5: return m_linear ? GraphicsFormat.RGBA_DXT5_UNorm : GraphicsFormat.RGBA_DXT5_SRGB;
                    case TextureFormat.Alpha8: return GraphicsFormat.R8_UNorm;
                    default: return m_linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
                }
            }
        }

        /// <summary>A 4x4 white texture shared by everyone.</summary>
        public static Texture2D whiteTexture => s_white ?? (s_white = Solid("UnityWhite", new Color32(255, 255, 255, 255)));

        /// <summary>A 4x4 black texture shared by everyone.</summary>
        public static Texture2D blackTexture => s_black ?? (s_black = Solid("UnityBlack", new Color32(0, 0, 0, 0)));

        private static Texture2D Solid(string name, Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            t.Fill(c);
            return t;
        }

        private void Fill(Color32 c)
        {
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = c;
        }

        private void CheckReadable()
        {
            if (!m_readable)
                throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }

        private Color32 Stored(Color32 c)
        {
            if (format == TextureFormat.RGB24 || format == TextureFormat.DXT1) c.a = 255;
            else if (format == TextureFormat.Alpha8) { c.r = 255; c.g = 255; c.b = 255; }
            return c;
        }

        // ---- pixels ------------------------------------------------------------------------

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            // Out-of-range coordinates are ignored here; Unity clamps or repeats them by the wrap
            // mode.
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            m_pixels[y * width + x] = Stored(color);
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            CheckLength(colors?.Length ?? -1);
            for (int i = 0; i < colors.Length; i++) m_pixels[i] = Stored(colors[i]);
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])m_pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            CheckLength(colors?.Length ?? -1);
            for (int i = 0; i < colors.Length; i++) m_pixels[i] = Stored(colors[i]);
        }

        /// <summary>Raw pixel bytes in the texture's format, rows from the bottom (mip 0 only here).</summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            CheckReadable();
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (mipLevel != 0) throw new ArgumentException("This stand-in keeps mip level 0 only.", nameof(mipLevel));
            byte[] bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, sourceDataStartIndex, data.Length - sourceDataStartIndex)).ToArray();
            int bpp;
            // Only Alpha8, RGB24, RGBA32 and ARGB32 are decoded here; Unity takes raw data in any
            // format, compressed ones too.
            switch (format)
            {
                case TextureFormat.Alpha8: bpp = 1; break;
                case TextureFormat.RGB24: bpp = 3; break;
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32: bpp = 4; break;
                default: throw new InvalidOperationException($"SetPixelData is not supported for {format} here.");
            }
            if (bytes.Length < m_pixels.Length * bpp)
                throw new ArgumentException($"Texture2D.SetPixelData: not enough data provided (need {m_pixels.Length * bpp} bytes, got {bytes.Length}).");
            for (int i = 0; i < m_pixels.Length; i++)
            {
                int o = i * bpp;
                switch (format)
                {
                    case TextureFormat.Alpha8: m_pixels[i] = new Color32(255, 255, 255, bytes[o]); break;
                    case TextureFormat.RGB24: m_pixels[i] = new Color32(bytes[o], bytes[o + 1], bytes[o + 2], 255); break;
                    case TextureFormat.RGBA32: m_pixels[i] = new Color32(bytes[o], bytes[o + 1], bytes[o + 2], bytes[o + 3]); break;
                    default: m_pixels[i] = new Color32(bytes[o + 1], bytes[o + 2], bytes[o + 3], bytes[o]); break;
                }
            }
        }

        private void CheckLength(int n)
        {
            if (n != m_pixels.Length)
                throw new ArgumentException($"Array size must be at least width*height ({m_pixels.Length}), got {n}.");
        }

        /// <summary>Uploads the pixels (nothing to do here); can make the texture no longer readable.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable) m_readable = false;
        }

        public void Compress(bool highQuality)
        {
            CheckReadable();
            // Only the format changes here: RGBA32, ARGB32 or any pixel with alpha below 255 gives
            // DXT5, else DXT1, and the pixels keep their exact values, where Unity's block
            // compression loses detail.
            bool alpha = false;
            foreach (Color32 c in m_pixels) if (c.a != 255) { alpha = true; break; }
            format = alpha || format == TextureFormat.RGBA32 || format == TextureFormat.ARGB32 ? TextureFormat.DXT5 : TextureFormat.DXT1;
        }

        /// <summary>Copies pixels of the active render target (bottom-left origin) into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture rt = RenderTexture.active;
            // With no active render target Unity reads from the screen; this stub throws instead.
            if (rt == null) throw new InvalidOperationException("ReadPixels needs an active render target (RenderTexture.active).");
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    // Source pixels outside the render target are skipped quietly here; Unity
                    // reports reading out of bounds as an error.
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height) continue;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    m_pixels[dy * width + dx] = Stored(rt.m_pixels[sy * rt.width + sx]);
                }
        }

        /// <summary>Decoded image in, as ImageConversion.LoadImage does it.</summary>
        internal void Replace(int w, int h, Color32[] pixels, TextureFormat newFormat, bool markNonReadable)
        {
            CheckReadable();
            Allocate(w, h);
            format = newFormat;
            for (int i = 0; i < pixels.Length; i++) m_pixels[i] = Stored(pixels[i]);
            if (markNonReadable) m_readable = false;
        }
    }
}
