/*
 * Reads a key=value layout text file once, on first use, and answers lookups from it as raw words,
 * invariant-culture numbers, sprite rectangles and 0–255 colours. Sprites are decoded from PNG
 * files when first asked for and cached. Names whose file was missing or failed to decode are
 * remembered, so each is looked up and warned about once. Fonts come from a name scan of the
 * loaded TMP font assets, with the stock HUD's health text font as the last resort.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OlympianArsenal.Runtime
{
    // The look of the HUD: its layout comes from hud_layout.txt and its sprites from hud_<name>.png in the pack's Hud assets.
    internal static class HudArt
    {
        /// <summary>
        /// Null until Load runs. After that an empty dictionary means the file was missing or held
        /// no usable lines, and Load does not retry.
        /// </summary>
        private static Dictionary<string, string[]> s_layout;
        private static readonly Dictionary<string, Sprite> s_sprites = new();
        /// <summary>
        /// Holds names whose PNG was not found or failed to decode. It is checked before the file
        /// search, so that search and its warning are not repeated.
        /// </summary>
        private static readonly HashSet<string> s_missing = new();

        /// <summary>Whether the layout file was found and holds any entries.</summary>
        public static bool Ready
        {
            get
            {
                Load();
                return s_layout != null && s_layout.Count > 0;
            }
        }

        private static void Load()
        {
            // s_layout is assigned before the file is read, so a missing file still counts as
            // loaded and every caller sees an empty dictionary rather than null.
            if (s_layout != null) return;

            s_layout = new Dictionary<string, string[]>();
            var path = WeaponVisuals.FindAsset("Hud", "hud_layout.txt");
            if (path == null)
            {
                Jotunn.Logger.LogWarning("Olympian HUD: hud_layout.txt not found (Assets/Hud); the HUD stays off");

                return;
            }

            foreach (var line in File.ReadAllLines(path))
            {
                var t = line.Trim();
                // Blank lines and lines starting with '#' are skipped.
                if (t.Length == 0 || t[0] == '#') continue;

                var eq = t.IndexOf('=');
                if (eq < 0) continue;

                // The key is the trimmed text before the first '='. A repeated key overwrites the
                // earlier one. For example, "sprite bar = 0 0 64 8" gives the key "sprite bar"
                // with the words 0, 0, 64 and 8.
                s_layout[t.Substring(0, eq).Trim()] = t.Substring(eq + 1)
                    .Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            }
        }

        public static bool Has(string key)
        {
            Load();
            return s_layout.ContainsKey(key);
        }

        /// <summary>The line's numbers, or null when the key is absent.</summary>
        public static float[] Numbers(string key)
        {
            Load();
            if (!s_layout.TryGetValue(key, out var words)) return null;

            var nums = new float[words.Length];
            for (int i = 0; i < words.Length; i++)
            {
                // A word that fails to parse leaves 0 in its slot, so "1 x 3" gives 1, 0, 3.
                float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out nums[i]);
            }

            return nums;
        }

        /// <summary>The line's words, or null when the key is absent.</summary>
        public static string[] Words(string key)
        {
            Load();
            return s_layout.TryGetValue(key, out var words) ? words : null;
        }

        public static Rect SpriteRect(string name)
        {
            var n = Numbers("sprite " + name);
            // A missing key or fewer than four numbers gives a zero-sized rect at the origin. Any
            // extra numbers are ignored.
            return n != null && n.Length >= 4 ? new Rect(n[0], n[1], n[2], n[3]) : new Rect();
        }

        public static bool HasSprite(string name) => Has("sprite " + name);

        public static Color Colour(string key, Color fallback)
        {
            var n = Numbers("colour." + key);
            // Each channel is divided by 255 and alpha is 1, so "colour.hp = 255 128 0" gives
            // about (1, 0.502, 0). Fewer than three numbers returns the fallback.
            return n != null && n.Length >= 3 ? new Color(n[0] / 255f, n[1] / 255f, n[2] / 255f) : fallback;
        }

        /// <summary>The sprite from hud_&lt;name&gt;.png, or null when the file is missing or cannot be loaded.</summary>
        public static Sprite Sprite(string name)
        {
            // A cached sprite whose Unity object was destroyed fails the bool test and is loaded
            // again from disk.
            if (s_sprites.TryGetValue(name, out var cached) && cached) return cached;
            if (s_missing.Contains(name)) return null;

            var path = WeaponVisuals.FindAsset("Hud", "hud_" + name + ".png");
            if (path == null)
            {
                s_missing.Add(name);
                Jotunn.Logger.LogWarning($"Olympian HUD: hud_{name}.png not found");

                return null;
            }

            // The 2x2 size is only a placeholder that LoadImage replaces with the PNG's own size.
            // Mipmaps are on, and the texture is marked non-readable after upload.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!texture.LoadImage(File.ReadAllBytes(path), true))
            {
                s_missing.Add(name);

                return null;
            }

            texture.name = "OLY_hud_" + name;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.mipMapBias = -0.5f;
            texture.anisoLevel = 1;

            // The sprite covers the whole texture, with a centre pivot and 2 pixels per unit.
            var sprite = UnityEngine.Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 2f);
            sprite.name = texture.name;
            s_sprites[name] = sprite;

            return sprite;
        }

        private static TMP_FontAsset s_norse, s_averia;
        private static bool s_fontsLooked;

        public static TMP_FontAsset Norse
        {
            get
            {
                LookForFonts();
                return s_norse;
            }
        }

        public static TMP_FontAsset Averia
        {
            get
            {
                LookForFonts();
                return s_averia;
            }
        }

        private static void LookForFonts()
        {
            // The scan is repeated on every access until an Averia font has been set, whether by
            // name or from the stock HUD. After that it is skipped.
            if (s_fontsLooked && s_averia) return;
            s_fontsLooked = true;

            var seen = new List<string>();
            foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (!font) continue;

                var name = font.name.ToLowerInvariant();
                seen.Add(font.name);
                // The game's Norse display font; any other norsebold but the yellow one is the fallback.
                if (name == "valheim-norsebold") s_norse = font;
                else if (!s_norse && name.Contains("norsebold") && !name.Contains("yellow")) s_norse = font;

                // The game's serif body font; any other plain averia serif is the fallback.
                if (name == "valheim-averiaseriflibre") s_averia = font;
                else if (!s_averia && name.Contains("averia") && name.Contains("serif")
                         && !name.Contains("italic") && !name.Contains("light")) s_averia = font;
            }

            // The stock HUD's health text font is the last resort.
            var stock = Hud.instance && Hud.instance.m_healthText ? Hud.instance.m_healthText.font : null;
            if (!s_averia) s_averia = stock;
            // Norse falls back to whatever Averia resolved to, so both may end up null when
            // nothing was found.
            if (!s_norse) s_norse = s_averia;

            Jotunn.Logger.LogInfo($"Olympian HUD fonts: norse={(s_norse ? s_norse.name : "-")} averia={(s_averia ? s_averia.name : "-")} " +
                $"(game TMP fonts: {string.Join(", ", seen)})");
        }
    }
}
