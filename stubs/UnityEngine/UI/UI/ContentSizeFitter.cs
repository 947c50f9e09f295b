// Stand-in for UnityEngine.UI's ContentSizeFitter: sizes a rect to its content.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ContentSizeFitter : UIBehaviour
    {
    }
}
