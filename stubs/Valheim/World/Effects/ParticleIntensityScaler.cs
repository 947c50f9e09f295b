// Stand-in for the game's ParticleIntensityScaler: scales its particle systems' emission by an item's quality.
using UnityEngine;

public class ParticleIntensityScaler : MonoBehaviour
{
    public int maxQuality = 4;
    public float intensity = 1f;
    public bool affectStartColor = true;
    public bool affectColorOverLifetime = true;

    private int m_quality = 1;
    private ParticleSystem[] m_systems;
    private float[] m_baseRates;

    /// <summary>Sets the level: emission of the systems below runs at quality / maxQuality of their base rate.</summary>
    public void SetQuality(int quality)
    {
        m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, maxQuality));
        if (m_systems == null)
        {
            m_systems = GetComponentsInChildren<ParticleSystem>(true);
            m_baseRates = new float[m_systems.Length];
            for (int i = 0; i < m_systems.Length; i++) m_baseRates[i] = m_systems[i].emission.rateOverTimeMultiplier;
        }
        float k = intensity * m_quality / Mathf.Max(1, maxQuality);
        for (int i = 0; i < m_systems.Length; i++)
        {
            if (!m_systems[i]) continue;
            ParticleSystem.EmissionModule em = m_systems[i].emission;
            em.rateOverTimeMultiplier = m_baseRates[i] * k;
        }
    }
}
