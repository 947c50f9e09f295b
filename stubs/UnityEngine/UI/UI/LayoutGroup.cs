// Stand-in for UnityEngine.UI's LayoutGroup: base of the components that lay out their children (no layout pass).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UIBehaviour
    {
    }
}
