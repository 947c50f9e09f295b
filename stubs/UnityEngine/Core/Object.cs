// Stand-in for UnityEngine's Object: base of engine objects, instance ids, destroy and instantiate.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }
}
