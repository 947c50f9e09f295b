// Stand-in for UnityEngine's VerticalWrapMode: legacy text vertical overflow.
namespace UnityEngine
{
    public enum VerticalWrapMode { Truncate, Overflow }
}
