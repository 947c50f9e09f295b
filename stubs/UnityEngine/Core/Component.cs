// Stand-in for UnityEngine's Component: something attached to a GameObject.
namespace UnityEngine
{
    public class Component : Object
    {
    }
}
