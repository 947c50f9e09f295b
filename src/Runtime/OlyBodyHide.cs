using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Sits beside a body-hiding set's <see cref="VisEquipment"/> and shrinks the wearer's body mesh when one of that set's
    /// pieces is worn: a Traveler's legs folding into her boots. See <see cref="BodyHiding"/>.
    /// </summary>
    public class OlyBodyHide : MonoBehaviour
    {
        internal VisEquipment Vis;
        internal SkinnedMeshRenderer Body;
        internal int VisId;
        internal BodyHiding.Entry Entry;
        private float m_next;

        private void LateUpdate()
        {
            if (Entry == null || Time.time < m_next) return;
            m_next = Time.time + 0.25f;
            BodyHiding.Check(this);
        }

        private void OnDestroy()
        {
            BodyHiding.Forget(this);
        }

        internal int Slot = -1;
    }
}
