// Stand-in for UnityEngine.UI's Text: legacy UI text that keeps its string and settings, with plain size estimates.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        private string m_text = "";

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public bool supportRichText { get; set; } = true;

        private string Shown => supportRichText ? TextEstimate.StripTags(m_text) : m_text;

        /// <summary>The widest line at half the font size per character, without wrapping.</summary>
        public virtual float preferredWidth => TextEstimate.PreferredWidth(Shown, fontSize);

        /// <summary>The lines times the line height, wrapped at the rect's width when wrapping is on.</summary>
        public virtual float preferredHeight
        {
            get
            {
                RectTransform rt = rectTransform;
                float wrap = horizontalOverflow == HorizontalWrapMode.Wrap && rt != null ? rt.rect.width : 0f;
                return TextEstimate.PreferredHeight(Shown, fontSize, wrap);
            }
        }
    }
}
