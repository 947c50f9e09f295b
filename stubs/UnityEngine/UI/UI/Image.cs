// Stand-in for UnityEngine.UI's Image: a sprite graphic with its fill settings.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginVertical { Bottom, Top }

        private float m_fillAmount = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;

        /// <summary>How much of a Filled image shows, clamped to 0..1.</summary>
        public float fillAmount
        {
            get => m_fillAmount;
            set => m_fillAmount = Mathf.Clamp01(value);
        }

        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }
}
