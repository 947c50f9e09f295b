// Stand-in for the game's EnvSetup: one weather: its name, whether it is wet, and its particle systems.
using System;
using UnityEngine;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_isCold;
    public bool m_isFreezing;
    public GameObject[] m_psystems = new GameObject[0];
}
