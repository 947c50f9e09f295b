// Stand-in for UnityEngine.EventSystems' UIBehaviour: base of the UI components.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}
