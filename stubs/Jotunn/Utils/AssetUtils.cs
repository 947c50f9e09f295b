// Stand-in for Jotunn's AssetUtils: textures and sprites loaded from image files.
using System.IO;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        /// <summary>The image file as a texture; null (with a warning) when missing or unreadable.</summary>
        public static Texture2D LoadTexture(string texturePath)
        {
            if (string.IsNullOrEmpty(texturePath) || !File.Exists(texturePath))
            {
                Logger.LogWarning($"Error loading texture: {texturePath} not found");
                return null;
            }
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(File.ReadAllBytes(texturePath)))
            {
                Logger.LogWarning($"Error loading texture: {texturePath} is not a readable image");
                return null;
            }
            texture.name = Path.GetFileNameWithoutExtension(texturePath);
            return texture;
        }

        /// <summary>The whole image file as a sprite (pivot at its lower left corner); null when it can't be read.</summary>
        public static Sprite LoadSpriteFromFile(string spritePath)
        {
            Texture2D texture = LoadTexture(spritePath);
            if (!texture) return null;
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), Vector2.zero);
            sprite.name = texture.name;
            return sprite;
        }
    }
}
