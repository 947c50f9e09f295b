// Stand-in for UnityEngine.UI's Selectable: an interactable control that can hold the selection.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = Navigation.Automatic;
        public Graphic targetGraphic { get; set; }

        /// <summary>Makes this the current EventSystem's selection.</summary>
        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(gameObject);
        }
    }
}
