// Stand-in for the game's ZSFX: a sound effect that picks a clip, waits its delay, plays and fades out (through an AudioSource).
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public bool m_playOnAwake = true;
    public float m_minDelay;
    public float m_maxDelay;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_fadeInDuration;
    public float m_fadeOutDelay;
    public float m_fadeOutDuration;
    public bool m_fadeOutOnAwake;
    public int m_maxConcurrentSources;
    public string m_closedCaptionToken = "";
    public string m_secondaryCaptionToken = "";

    private AudioSource m_audioSource;
    private float m_baseVolume;
    private float m_time;
    private float m_delay;
    private bool m_playing;
    private float m_fadeOutTimer = -1f;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        if (m_playOnAwake) Play();
        if (m_fadeOutOnAwake) FadeOut();
    }

    /// <summary>Starts the sound after a random delay, with a random clip, volume and pitch.</summary>
    public void Play()
    {
        m_delay = Random.Range(m_minDelay, m_maxDelay);
        m_time = 0f;
        m_baseVolume = Random.Range(m_minVol, m_maxVol);
        m_playing = false;
        if (m_delay <= 0f) Begin();
    }

    private void Begin()
    {
        m_playing = true;
        if (!m_audioSource) return;
        if (m_audioClips != null && m_audioClips.Length > 0)
            m_audioSource.clip = m_audioClips[Random.Range(0, m_audioClips.Length)];
        m_audioSource.pitch = Random.Range(m_minPitch, m_maxPitch);
        m_audioSource.volume = m_fadeInDuration > 0f ? 0f : m_baseVolume;
        m_audioSource.Play();
    }

    /// <summary>Fades the sound out over its fade-out time (after the fade-out delay) and stops it.</summary>
    public void FadeOut()
    {
        if (m_fadeOutTimer < 0f) m_fadeOutTimer = 0f;
    }

    public bool IsPlaying() => m_playing && (!m_audioSource || m_audioSource.isPlaying);

    private void Update()
    {
        float dt = Time.deltaTime;
        m_time += dt;
        if (!m_playing)
        {
            if (m_time >= m_delay && m_delay > 0f) Begin();
            return;
        }
        float vol = m_baseVolume;
        float since = m_time - m_delay;
        if (m_fadeInDuration > 0f) vol *= Mathf.Clamp01(since / m_fadeInDuration);
        if (m_fadeOutTimer >= 0f)
        {
            m_fadeOutTimer += dt;
            float t = m_fadeOutTimer - m_fadeOutDelay;
            if (t > 0f)
            {
                float k = m_fadeOutDuration > 0f ? 1f - t / m_fadeOutDuration : 0f;
                vol *= Mathf.Clamp01(k);
                if (k <= 0f)
                {
                    m_playing = false;
                    if (m_audioSource) m_audioSource.Stop();
                }
            }
        }
        if (m_audioSource) m_audioSource.volume = vol;
    }
}
