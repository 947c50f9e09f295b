// Stand-in for UnityEngine's GameObject: a named node holding components.
namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        public GameObject() { }
        public GameObject(string name) { this.name = name; }
    }
}
