// Stand-in helper (no Unity counterpart): plain text size estimates from length and font size, for Text and TMP.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    internal static class TextEstimate
    {
        /// <summary>Average glyph advance as a share of the font size.</summary>
        public const float CharWidth = 0.5f;
        /// <summary>Line height as a share of the font size.</summary>
        public const float LineHeight = 1.15f;

        /// <summary>The text with rich-text tags such as &lt;color=red&gt; and &lt;/b&gt; taken out.</summary>
        public static string StripTags(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text ?? "";
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '<')
                {
                    int close = text.IndexOf('>', i + 1);
                    if (close > i + 1 && text.IndexOf('<', i + 1, close - i - 1) < 0)
                    {
                        i = close;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>The lines the text takes: split at newlines and, with a positive width, wrapped at spaces.</summary>
        public static List<string> Lines(string text, float fontSize, float wrapWidth)
        {
            var lines = new List<string>();
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                if (wrapWidth <= 0f || Width(raw, fontSize) <= wrapWidth) { lines.Add(raw); continue; }
                var line = new StringBuilder();
                foreach (string word in raw.Split(' '))
                {
                    string tryLine = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && Width(tryLine, fontSize) > wrapWidth)
                    {
                        lines.Add(line.ToString());
                        line.Clear().Append(word);
                    }
                    else
                    {
                        line.Clear().Append(tryLine);
                    }
                }
                lines.Add(line.ToString());
            }
            return lines;
        }

        public static float Width(string line, float fontSize) => (line ?? "").Length * fontSize * CharWidth;

        /// <summary>Width of the widest line, with no wrapping.</summary>
        public static float PreferredWidth(string text, float fontSize)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            float w = 0f;
            foreach (string line in Lines(text, fontSize, 0f)) w = Mathf.Max(w, Width(line, fontSize));
            return w;
        }

        /// <summary>Height of all lines, wrapping at wrapWidth when it is positive.</summary>
        public static float PreferredHeight(string text, float fontSize, float wrapWidth, float lineSpacing = 1f)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            return Lines(text, fontSize, wrapWidth).Count * fontSize * LineHeight * lineSpacing;
        }
    }
}
