using UnityEngine;

namespace OlympianArsenal.Armor
{
  // Keeps a dropped world item resting naturally by applying a local centre of
  // mass to the Rigidbody above it at runtime.
  public class DropBalance : MonoBehaviour
  {
    public Vector3 m_localCom;

    private void Start()
    {
      Rigidbody rb = base.GetComponentInParent<Rigidbody>();
      if (!rb)
      {
        return;
      }
      rb.centerOfMass = rb.transform.InverseTransformPoint(base.transform.TransformPoint(m_localCom));
      rb.WakeUp();
    }
  }
}
