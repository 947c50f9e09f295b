// Stand-in for UnityEngine's HorizontalWrapMode: legacy text horizontal overflow.
namespace UnityEngine
{
    public enum HorizontalWrapMode { Wrap, Overflow }
}
