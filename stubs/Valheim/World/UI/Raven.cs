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

    /// <summary>How long the raven's last text stays spoken before he flies off.</summary>
    public float m_speechTime = 20f;

    private static Raven m_instance;
    internal static readonly List<RavenText> m_tempTexts = new List<RavenText>();
    private float m_leaveTime;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    /// <summary>
    /// Lands before the local player and tells him each text he hasn't heard: it goes to his texts
    /// and its key is marked seen; the last one stays spoken over the raven, which then flies off.
    /// </summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        foreach (RavenText t in m_tempTexts.FindAll(r => !player.HaveSeenTutorial(r.m_key)))
        {
            transform.position = player.transform.position + player.transform.forward * 2f;
            if (Chat.instance) Chat.instance.SetNpcText(gameObject, Vector3.up, 20f, m_speechTime, t.m_topic, t.m_text, true);
            player.AddKnownText(t.m_label, t.m_text);
            player.SetSeenTutorial(t.m_key);
            m_tempTexts.Remove(t);
            m_leaveTime = Time.time + m_speechTime;
        }
        if (Time.time >= m_leaveTime) Destroy(gameObject);
    }

    public static bool IsInstantiated() => m_instance != null;

    /// <summary>Queues a text under its key; one with the same key is replaced.</summary>
    public static void AddTempText(string key, string topic, string text, string label, bool munin)
    {
        m_tempTexts.RemoveAll(t => t.m_key == key);
        m_tempTexts.Add(new RavenText { m_key = key, m_topic = topic, m_text = text, m_label = label, m_munin = munin });
    }
}
