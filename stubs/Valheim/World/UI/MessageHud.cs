// Stand-in for the game's MessageHud: shows player messages; here they are kept and printed.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    /// <summary>One shown message.</summary>
    public struct Message
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public Sprite m_icon;
    }

    public static MessageHud instance;

    /// <summary>The last messages shown, oldest first (at most 50).</summary>
    public readonly List<Message> m_messages = new List<Message>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Localizes the text, keeps it and prints it.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text);
        m_messages.Add(new Message { m_type = type, m_text = shown, m_amount = amount, m_icon = icon });
        if (m_messages.Count > 50) m_messages.RemoveAt(0);
        System.Console.Out.WriteLine("[" + type + "] " + shown + (amount > 0 ? " x" + amount : ""));
    }
}
