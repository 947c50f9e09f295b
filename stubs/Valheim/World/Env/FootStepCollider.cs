// Stand-in for the game's FootStepCollider: names the ground material of a walkable collider.
using UnityEngine;

public class FootStepCollider : MonoBehaviour
{
    public FootStep.GroundMaterial m_material = FootStep.GroundMaterial.Default;
}
