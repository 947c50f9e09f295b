// Stand-in for Jotunn's RenderManager: prefab icon renders (nothing is drawn: a blank sprite of the icon size).
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        /// <summary>The rotation the game's item icons are shown from.</summary>
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        private const int IconSize = 128;

        private static RenderManager s_instance;
        public static RenderManager Instance => s_instance ??= new RenderManager();

        /// <summary>A sprite for <paramref name="target"/> seen at <paramref name="rotation"/>; null when it has no renderer.</summary>
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            if (!target || target.GetComponentsInChildren<Renderer>(true).Length == 0) return null;
            var texture = new Texture2D(IconSize, IconSize) { name = target.name + "_icon" };
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f));
            sprite.name = target.name;
            return sprite;
        }
    }
}
