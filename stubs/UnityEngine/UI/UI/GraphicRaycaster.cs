// Stand-in for UnityEngine.UI's GraphicRaycaster: lets a Canvas's graphics take pointer input (no input here).
namespace UnityEngine.UI
{
    public class GraphicRaycaster : UnityEngine.EventSystems.UIBehaviour
    {
    }
}
