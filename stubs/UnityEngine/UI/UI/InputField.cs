// Stand-in for UnityEngine.UI's InputField: an editable text whose changes raise onValueChanged (no typing).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string m_text = "";
        private int m_characterLimit;

        public ContentType contentType { get; set; } = ContentType.Standard;
        public LineType lineType { get; set; } = LineType.SingleLine;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        /// <summary>Nothing types into a field here, so it is never focused.</summary>
        public bool isFocused => false;

        /// <summary>0 for no limit; a positive limit cuts the text to that length.</summary>
        public int characterLimit
        {
            get => m_characterLimit;
            set { m_characterLimit = value < 0 ? 0 : value; text = m_text; }
        }

        /// <summary>Setting a different text raises onValueChanged with it.</summary>
        public string text
        {
            get => m_text;
            set
            {
                string v = value ?? "";
                if (lineType == LineType.SingleLine) v = v.Replace("\n", "").Replace("\r", "");
                if (m_characterLimit > 0 && v.Length > m_characterLimit) v = v.Substring(0, m_characterLimit);
                if (v == m_text) return;
                m_text = v;
                onValueChanged?.Invoke(v);
            }
        }
    }
}
