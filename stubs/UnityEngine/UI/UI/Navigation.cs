// Stand-in for UnityEngine.UI's Navigation: how a Selectable moves the selection with arrows or a pad.
namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }

        /// <summary>Automatic, as a new Selectable starts.</summary>
        internal static Navigation Automatic => new Navigation { mode = Mode.Automatic };
    }
}
