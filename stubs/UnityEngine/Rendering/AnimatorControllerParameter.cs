// Stand-in for UnityEngine's AnimatorControllerParameter: a named parameter of an animator controller.
namespace UnityEngine
{
    public sealed class AnimatorControllerParameter
    {
        private string m_name = "";

        public string name
        {
            get => m_name;
            set { m_name = value ?? ""; nameHash = Animator.StringToHash(m_name); }
        }

        public int nameHash { get; private set; } = Animator.StringToHash("");

        public AnimatorControllerParameterType type { get; set; }
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }
}
