// Stand-in for UnityEngine's MonoBehaviour: script component with messages, coroutines and Invoke.
namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
    }
}
