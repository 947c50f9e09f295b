// Stand-in for UnityEngine.UI's LayoutElement: size overrides for a layout group's child.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
    }
}
