// Stand-in for UnityEngine.UI's BaseMeshEffect: base of the effects that change a graphic's mesh.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class BaseMeshEffect : UIBehaviour
    {
    }
}
