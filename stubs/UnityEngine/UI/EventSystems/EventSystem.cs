// Stand-in for UnityEngine.EventSystems' EventSystem: the current selection (no input processing).
namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private GameObject m_selected;

        /// <summary>The first enabled EventSystem; set when one is enabled, cleared when it goes.</summary>
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject => m_selected ? m_selected : null;

        public void SetSelectedGameObject(GameObject selected)
        {
            m_selected = selected;
        }

        private void OnEnable()
        {
            if (!current) current = this;
        }

        private void OnDisable()
        {
            if (ReferenceEquals(current, this)) current = null;
        }
    }
}
