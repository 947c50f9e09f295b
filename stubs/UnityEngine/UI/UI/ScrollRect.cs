// Stand-in for UnityEngine.UI's ScrollRect: a content rect scrolled inside a viewport (no input).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        /// <summary>
        /// 0 shows the bottom of the content, 1 its top. Setting it moves the content; a content
        /// no taller than the viewport reads 1 when its top is at the viewport's top or below.
        /// </summary>
        public float verticalNormalizedPosition
        {
            get
            {
                if (!Bounds(out float viewMin, out float viewMax, out float contentMin, out float contentMax)) return 0f;
                float hidden = (contentMax - contentMin) - (viewMax - viewMin);
                if (hidden <= 0f) return viewMin > contentMin ? 1f : 0f;
                return (viewMin - contentMin) / hidden;
            }
            set
            {
                if (!Bounds(out float viewMin, out float viewMax, out float contentMin, out float contentMax)) return;
                float hidden = (contentMax - contentMin) - (viewMax - viewMin);
                float wantMin = viewMin - value * hidden;
                float shift = wantMin - contentMin;
                if (shift == 0f) return;
                Vector3 lp = content.localPosition;
                content.localPosition = new Vector3(lp.x, lp.y + shift / ParentScaleY(), lp.z);
            }
        }

        private RectTransform View => viewport != null ? viewport : transform as RectTransform;

        // The content's and the viewport's vertical extents in the viewport's space.
        private bool Bounds(out float viewMin, out float viewMax, out float contentMin, out float contentMax)
        {
            viewMin = viewMax = contentMin = contentMax = 0f;
            RectTransform view = View;
            if (content == null || view == null) return false;
            Rect vr = view.rect;
            viewMin = vr.yMin; viewMax = vr.yMax;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            contentMin = float.MaxValue; contentMax = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                float y = view.InverseTransformPoint(corners[i]).y;
                if (y < contentMin) contentMin = y;
                if (y > contentMax) contentMax = y;
            }
            return true;
        }

        // How many viewport units one unit of the content's local position moves.
        private float ParentScaleY()
        {
            RectTransform view = View;
            Transform p = content.parent;
            if (p == null || view == null || p == view) return 1f;
            float a = view.InverseTransformPoint(p.TransformPoint(Vector3.zero)).y;
            float b = view.InverseTransformPoint(p.TransformPoint(new Vector3(0f, 1f, 0f))).y;
            float s = b - a;
            return s != 0f ? s : 1f;
        }
    }
}
