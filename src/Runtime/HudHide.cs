using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>Hides the given HUD pieces with a CanvasGroup (alpha 0, raycasts off, non-interactable)
/// rather than SetActive, and puts each piece back the way it was once it is no longer a target.</summary>
internal sealed class HudHide
{
    private sealed class Was
    {
        public CanvasGroup Group;
        public bool Added;      // we added it — take it off again rather than leave it behind
        public float Alpha;
        public bool Blocks, Interactable;
    }

    private readonly Dictionary<Transform, Was> m_hidden = new Dictionary<Transform, Was>();
    private readonly List<Transform> m_keep = new List<Transform>();

    public void Apply(List<Transform> targets)
    {
        m_keep.Clear();
        foreach (var t in targets)
        {
            if (!t || m_keep.Contains(t)) continue;
            m_keep.Add(t);

            if (!m_hidden.TryGetValue(t, out var was))
            {
                var g = t.GetComponent<CanvasGroup>();
                was = new Was { Group = g, Added = !g };
                if (!g) was.Group = t.gameObject.AddComponent<CanvasGroup>();
                else { was.Alpha = g.alpha; was.Blocks = g.blocksRaycasts; was.Interactable = g.interactable; }
                m_hidden[t] = was;
            }

            if (was.Group)
            {
                was.Group.alpha = 0f;
                was.Group.blocksRaycasts = false;
                was.Group.interactable = false;
            }
        }

        if (m_hidden.Count == m_keep.Count) return;
        var gone = new List<Transform>();
        foreach (var t in m_hidden.Keys) if (!m_keep.Contains(t)) gone.Add(t);
        foreach (var t in gone) Restore(t);
    }

    public void ShowAll()
    {
        foreach (var t in new List<Transform>(m_hidden.Keys)) Restore(t);
    }

    private void Restore(Transform t)
    {
        if (!m_hidden.TryGetValue(t, out var was)) return;
        m_hidden.Remove(t);
        if (!t || !was.Group) return;
        if (was.Added) Object.Destroy(was.Group);
        else
        {
            was.Group.alpha = was.Alpha;
            was.Group.blocksRaycasts = was.Blocks;
            was.Group.interactable = was.Interactable;
        }
    }
}
