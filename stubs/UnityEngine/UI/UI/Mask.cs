// Stand-in for UnityEngine.UI's Mask: clips children to its graphic (no drawing).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Mask : UIBehaviour
    {
    }
}
