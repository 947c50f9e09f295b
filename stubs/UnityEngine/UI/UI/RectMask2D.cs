// Stand-in for UnityEngine.UI's RectMask2D: clips children to its rect (no drawing).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class RectMask2D : UIBehaviour
    {
    }
}
