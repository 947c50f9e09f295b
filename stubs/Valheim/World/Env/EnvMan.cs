// Stand-in for the game's EnvMan: the day cycle and the current weather from its list.
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public long m_dayLengthSec = 1800L;

    private double m_totalSeconds;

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
        m_totalSeconds = ZNet.instance ? ZNet.instance.GetTimeSeconds() : m_totalSeconds + Time.deltaTime;
    }

    /// <summary>The weather now: the first of the list.</summary>
    public EnvSetup GetCurrentEnvironment() => m_environments.Count > 0 ? m_environments[0] : null;

    /// <summary>How far the current day has run, 0 to 1 (a day starts at the world's start).</summary>
    public float GetDayFraction() => (float)(m_totalSeconds % m_dayLengthSec / m_dayLengthSec);

    public int GetDay() => (int)(m_totalSeconds / m_dayLengthSec) + 1;

    public static bool IsWet() => instance && instance.GetCurrentEnvironment() is EnvSetup e && e.m_isWet;

    public static bool IsCold() => instance && instance.GetCurrentEnvironment() is EnvSetup e && e.m_isCold;

    public static bool IsFreezing() => instance && instance.GetCurrentEnvironment() is EnvSetup e && e.m_isFreezing;
}
