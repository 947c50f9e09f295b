// Stand-in for the game's TimedDestruction: destroys its object after a timeout (from Awake, or when triggered).
using UnityEngine;

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    private void Awake()
    {
        if (m_triggerOnAwake) Trigger();
    }

    /// <summary>Destroys the object after m_timeout seconds.</summary>
    public void Trigger()
    {
        Trigger(m_timeout);
    }

    /// <summary>Destroys the object after the given seconds.</summary>
    public void Trigger(float timeout)
    {
        Invoke(nameof(DestroyNow), timeout);
    }

    private void DestroyNow()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview && nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}
