// Stand-in for UnityEngine's ImageConversion: PNG/JPG bytes into a Texture2D (decoded with StbImageSharp).
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;

            // Image rows run top-down; Unity's run bottom-up.
            int w = img.Width, h = img.Height;
            var px = new Color32[w * h];
            byte[] d = img.Data;
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++)
                {
                    int i = row + x * 4;
                    px[y * w + x] = new Color32(d[i], d[i + 1], d[i + 2], d[i + 3]);
                }
            }
            bool png = data.Length > 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;
            tex.Replace(w, h, px, png ? TextureFormat.RGBA32 : TextureFormat.RGB24, markNonReadable);
            return true;
        }
    }
}
