// Stand-in for UnityEngine's Transform: hierarchy and local/world pose.
namespace UnityEngine
{
    public class Transform : Component
    {
    }
}
