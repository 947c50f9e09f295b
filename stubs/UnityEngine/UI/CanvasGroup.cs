// Stand-in for UnityEngine's CanvasGroup: alpha and input flags for a UI subtree.
namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        private float m_alpha = 1f;

        public float alpha
        {
            get => m_alpha;
            set => m_alpha = Mathf.Clamp01(value);
        }

        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
