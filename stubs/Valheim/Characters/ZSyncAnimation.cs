// Stand-in for the game's ZSyncAnimation: sets animator parameters (by hash) for a character.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    /// <summary>
    /// Only the local Animator is set. The game's ZSyncAnimation also syncs these parameters over
    /// the network.
    /// </summary>
    private Animator m_animator;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
    }

    public static int GetHash(string name) => Animator.StringToHash(name);

    public void SetTrigger(string name)
    {
        if (m_animator) m_animator.SetTrigger(name);
    }

    public void SetBool(string name, bool value)
    {
        if (m_animator) m_animator.SetBool(name, value);
    }

    public void SetInt(string name, int value)
    {
        if (m_animator) m_animator.SetInteger(name, value);
    }

    public void SetFloat(string name, float value)
    {
        if (m_animator) m_animator.SetFloat(name, value);
    }

    public void SetSpeed(float speed)
    {
        if (m_animator) m_animator.speed = speed;
    }
}
