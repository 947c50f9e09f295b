// Stand-in for the game's LightFlicker: drives a light's intensity: fade in, flicker about its base, fade out after its time to live.
using System.Collections.Generic;
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
    /// <summary>The flickers updated together each frame.</summary>
    public static readonly List<LightFlicker> Instances = new List<LightFlicker>();

    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;
    public float m_movement = 0.1f;
    public float m_ttl;
    public float m_fadeDuration = 0.2f;
    public float m_fadeInDuration;

    private Light m_light;
    private float m_baseIntensity = 1f;
    private Vector3 m_basePosition;
    private float m_time;
    private float m_offset;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light) m_baseIntensity = m_light.intensity;
        m_basePosition = transform.localPosition;
        m_offset = Random.Range(0f, 10f);
    }

    private void OnEnable()
    {
        Instances.Add(this);
    }

    private void OnDisable()
    {
        Instances.Remove(this);
    }

    private void Update()
    {
        if (!m_light) return;
        m_time += Time.deltaTime;
        float s = Mathf.Sin((m_time + m_offset) * m_flickerSpeed);
        float k = 1f + s * m_flickerIntensity;
        if (m_fadeInDuration > 0f) k *= Mathf.Clamp01(m_time / m_fadeInDuration);
        if (m_ttl > 0f && m_time > m_ttl)
            k *= m_fadeDuration > 0f ? Mathf.Clamp01(1f - (m_time - m_ttl) / m_fadeDuration) : 0f;
        m_light.intensity = m_baseIntensity * k;
        transform.localPosition = m_basePosition + new Vector3(s, Mathf.Cos((m_time + m_offset) * m_flickerSpeed), -s) * m_movement * 0.5f;
    }
}
