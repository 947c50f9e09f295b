// Stand-in for the game's Chat: the chat terminal and the speech texts shown over NPCs (kept, not drawn).
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;

    /// <summary>One speech text over a talker.</summary>
    public class NpcText
    {
        public string m_topic;
        public string m_text;
        public GameObject m_talker;
        public Vector3 m_offset;
        public float m_cullDistance;
        public float m_ttl;
        public float m_time;
        public bool m_large;
        public TextMeshProUGUI m_textField;

        /// <summary>Pushes the text to its field.</summary>
        public void UpdateText()
        {
            if (m_textField) m_textField.text = m_text;
        }
    }

    private readonly List<NpcText> m_npcTexts = new List<NpcText>();
    private bool m_hasFocus;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        UpdateNpcTexts(Time.deltaTime);
    }

    public bool HasFocus() => m_hasFocus;

    /// <summary>Shows (replaces) a talker's speech text for ttl seconds.</summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        ClearNpcText(talker);
        var t = new NpcText
        {
            m_talker = talker,
            m_offset = offset,
            m_cullDistance = cullDistance,
            m_ttl = ttl,
            m_topic = topic,
            m_text = text,
            m_large = large
        };
        m_npcTexts.Add(t);
    }

    public void ClearNpcText(GameObject talker)
    {
        m_npcTexts.RemoveAll(t => t.m_talker == talker);
    }

    /// <summary>Ages the speech texts and drops those whose time or talker is gone.</summary>
    private void UpdateNpcTexts(float dt)
    {
        for (int i = m_npcTexts.Count - 1; i >= 0; i--)
        {
            NpcText t = m_npcTexts[i];
            t.m_time += dt;
            if (!t.m_talker || (t.m_ttl > 0f && t.m_time > t.m_ttl)) m_npcTexts.RemoveAt(i);
        }
    }
}
