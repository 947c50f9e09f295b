// Stand-in for the game's TextsDialog: the texts tab; shows one text's topic and body.
using TMPro;
using UnityEngine;

public class TextsDialog : MonoBehaviour
{
    /// <summary>One readable text.</summary>
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public TMP_Text m_textAreaTopic;
    public TMP_Text m_textArea;

    public void ShowText(TextInfo text)
    {
        if (m_textAreaTopic) m_textAreaTopic.text = Localization.instance.Localize(text.m_topic);
        if (m_textArea) m_textArea.text = Localization.instance.Localize(text.m_text);
    }
}
