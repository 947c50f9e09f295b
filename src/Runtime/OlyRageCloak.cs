using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using MagicaCloth2;
using UnityEngine;
using OlympianArsenal.Armor;

namespace OlympianArsenal.Runtime
{
    public class OlyRageCloak : MonoBehaviour
    {
        // Unity serialises plugin MonoBehaviours by field, so these arrays are
        // the cloak's description of its own colliders.
        public byte[] m_attributes;
        public string[] m_colliderBones;
        public Vector3[] m_colliderCenters;
        public Vector3[] m_colliderDirs;
        public float[] m_colliderRadii;
        public float[] m_colliderLengths;
    }
}
