// Stand-in for UnityEngine's AnimatorStateInfo: which state an Animator layer is in and how far through it.
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int tagHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }
}
