// Stand-in for the game's Raven: the tutorial raven and the texts it has to tell.
using System.Collections.Generic;
using UnityEngine;

public class Raven : MonoBehaviour
{
    /// <summary>One text the raven tells.</summary>
    public class RavenText
    {
        public string m_key;
        public string m_topic;
        public string m_text;
        public string m_label;
        public bool m_munin;
    }

    public static bool m_tutorialsEnabled = true;

    private static Raven m_instance;
    private static readonly List<RavenText> m_tempTexts = new List<RavenText>();

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsInstantiated() => m_instance != null;

    /// <summary>Queues a text under its key; one with the same key is replaced.</summary>
    public static void AddTempText(string key, string topic, string text, string label, bool munin)
    {
        m_tempTexts.RemoveAll(t => t.m_key == key);
        m_tempTexts.Add(new RavenText { m_key = key, m_topic = topic, m_text = text, m_label = label, m_munin = munin });
    }
}
