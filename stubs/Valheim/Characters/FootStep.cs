// Stand-in for the game's FootStep: a character's step effects, picked by ground material and motion, played through the "Step" RPC.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FootStep : MonoBehaviour
{
    [Flags]
    public enum GroundMaterial
    {
        None = 0,
        Default = 1,
        Water = 2,
        Stone = 4,
        Wood = 8,
        Snow = 16,
        Mud = 32,
        Grass = 64,
        GenericGround = 128,
        Metal = 256,
        Tar = 512,
        Ashlands = 1024,
        Lava = 2048,
        Everything = 4095,
    }

    public enum MotionType
    {
        Jog = 1,
        Run = 2,
        Sneak = 4,
        Climbing = 8,
        Swimming = 16,
        Land = 32,
        Walk = 64,
    }

    [Serializable]
    public class StepEffect
    {
        public string m_name = "";
        public MotionType m_motionType = MotionType.Jog;
        public GroundMaterial m_material = GroundMaterial.Default;
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public List<StepEffect> m_effects = new List<StepEffect>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_nview.Register<int, Vector3>("Step", RPC_Step);
    }

    /// <summary>The ground under the point: a FootStepCollider's material if one is there, else Default.</summary>
    private GroundMaterial GetGroundMaterial(Character character, Vector3 point)
    {
        if (Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1.5f) && hit.collider)
        {
            var fs = hit.collider.GetComponent<FootStepCollider>();
            if (fs) return fs.m_material;
        }
        return GroundMaterial.Default;
    }

    /// <summary>The index of the effect for that motion and ground (Default when none matches the ground), or -1.</summary>
    private int FindBestStepEffect(GroundMaterial material, MotionType motion)
    {
        int fallback = -1;
        for (int i = 0; i < m_effects.Count; i++)
        {
            StepEffect e = m_effects[i];
            if ((e.m_motionType & motion) == 0) continue;
            if ((e.m_material & material) != 0) return i;
            if (fallback < 0 && (e.m_material & GroundMaterial.Default) != 0) fallback = i;
        }
        return fallback;
    }

    private void RPC_Step(long sender, int effectIndex, Vector3 point)
    {
        if (effectIndex < 0 || effectIndex >= m_effects.Count) return;
        foreach (GameObject prefab in m_effects[effectIndex].m_effectPrefabs)
            if (prefab) Instantiate(prefab, point, transform.rotation);
    }
}
