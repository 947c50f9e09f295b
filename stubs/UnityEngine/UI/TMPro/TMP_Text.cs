// Stand-in for TMPro's TMP_Text: TextMeshPro text that keeps its string and settings, with plain size estimates.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_text = "";
        private TMP_FontAsset m_font;
        private Material m_sharedMaterial;
        private Material m_instanceMaterial;

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        /// <summary>Setting a font also takes its material as the shared one.</summary>
        public TMP_FontAsset font
        {
            get => m_font;
            set
            {
                if (ReferenceEquals(m_font, value)) return;
                m_font = value;
                if (value != null && value.material != null) fontSharedMaterial = value.material;
            }
        }

        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        public Material fontSharedMaterial
        {
            get => m_sharedMaterial;
            set { m_sharedMaterial = value; m_instanceMaterial = null; }
        }

        /// <summary>This text's own copy of the shared material, made on first use.</summary>
        public Material fontMaterial
        {
            get
            {
                if (m_instanceMaterial == null && m_sharedMaterial != null)
                    m_instanceMaterial = new Material(m_sharedMaterial);
                return m_instanceMaterial;
            }
        }

        private string Shown(string s) => TextEstimate.StripTags(s);

        private float WrapWidth()
        {
            if (textWrappingMode == TextWrappingModes.NoWrap || textWrappingMode == TextWrappingModes.PreserveWhitespaceNoWrap) return 0f;
            RectTransform rt = rectTransform;
            return rt != null ? rt.rect.width : 0f;
        }

        /// <summary>The widest line at half the font size per character, without wrapping.</summary>
        public float preferredWidth => TextEstimate.PreferredWidth(Shown(m_text), fontSize);

        /// <summary>The size the given text would take at this font size, unwrapped.</summary>
        public Vector2 GetPreferredValues(string text)
        {
            string s = Shown(text);
            return new Vector2(TextEstimate.PreferredWidth(s, fontSize), TextEstimate.PreferredHeight(s, fontSize, 0f));
        }

        /// <summary>The estimated box of the drawn text in local space, placed in the rect by the alignment.</summary>
        public Bounds textBounds
        {
            get
            {
                RectTransform rt = rectTransform;
                Rect r = rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
                string s = Shown(m_text);
                if (string.IsNullOrEmpty(s)) return new Bounds(new Vector3(r.center.x, r.center.y, 0f), Vector3.zero);
                float wrap = WrapWidth();
                float w = 0f;
                var lines = TextEstimate.Lines(s, fontSize, wrap);
                foreach (string line in lines) w = Mathf.Max(w, TextEstimate.Width(line, fontSize));
                float h = lines.Count * fontSize * TextEstimate.LineHeight;
                int horizontal = (int)alignment & 0xFF, vertical = (int)alignment & 0xFF00;
                float cx = (horizontal & 1) != 0 ? r.xMin + w * 0.5f
                         : (horizontal & 4) != 0 ? r.xMax - w * 0.5f
                         : r.center.x;
                float cy = vertical == 0x100 ? r.yMax - h * 0.5f
                         : vertical == 0x400 ? r.yMin + h * 0.5f
                         : r.center.y;
                return new Bounds(new Vector3(cx, cy, 0f), new Vector3(w, h, 0f));
            }
        }
    }
}
