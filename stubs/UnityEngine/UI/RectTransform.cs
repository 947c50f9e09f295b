// Stand-in for UnityEngine's RectTransform: anchors, pivot and size, with the rect worked out from the parent's rect.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_sizeDelta = new Vector2(100f, 100f);
        private Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchoredPosition;
        // The localPosition last written from m_anchoredPosition; a different localPosition means
        // it was set directly, and anchoredPosition is then read back from it.
        private Vector3 m_pushed;
        private bool m_hasPushed;

        public Vector2 anchorMin
        {
            get => m_anchorMin;
            set { Vector2 ap = anchoredPosition; m_anchorMin = value; m_anchoredPosition = ap; Reposition(); }
        }

        public Vector2 anchorMax
        {
            get => m_anchorMax;
            set { Vector2 ap = anchoredPosition; m_anchorMax = value; m_anchoredPosition = ap; Reposition(); }
        }

        public Vector2 pivot
        {
            get => m_pivot;
            set { Vector2 ap = anchoredPosition; m_pivot = value; m_anchoredPosition = ap; Reposition(); }
        }

        public Vector2 sizeDelta
        {
            get { DriveByCanvas(); return m_sizeDelta; }
            set { Vector2 ap = anchoredPosition; m_sizeDelta = value; m_anchoredPosition = ap; Reposition(); }
        }

        /// <summary>Where the pivot sits relative to the anchors' reference point.</summary>
        public Vector2 anchoredPosition
        {
            get { Sync(); return m_anchoredPosition; }
            set { Sync(); m_anchoredPosition = value; Reposition(); }
        }

        /// <summary>The lower left corner relative to the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get
            {
                Vector2 ap = anchoredPosition, sd = sizeDelta;
                return new Vector2(ap.x - sd.x * m_pivot.x, ap.y - sd.y * m_pivot.y);
            }
            set
            {
                Vector2 ap = anchoredPosition, sd = sizeDelta;
                Vector2 d = value - offsetMin;
                m_sizeDelta = sd - d;
                m_anchoredPosition = ap + new Vector2(d.x * (1f - m_pivot.x), d.y * (1f - m_pivot.y));
                Reposition();
            }
        }

        /// <summary>The upper right corner relative to the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get
            {
                Vector2 ap = anchoredPosition, sd = sizeDelta;
                return new Vector2(ap.x + sd.x * (1f - m_pivot.x), ap.y + sd.y * (1f - m_pivot.y));
            }
            set
            {
                Vector2 ap = anchoredPosition, sd = sizeDelta;
                Vector2 d = value - offsetMax;
                m_sizeDelta = sd + d;
                m_anchoredPosition = ap + new Vector2(d.x * m_pivot.x, d.y * m_pivot.y);
                Reposition();
            }
        }

        /// <summary>The rect in local space: the parent's rect between the anchors plus sizeDelta, placed around the pivot.</summary>
        public Rect rect
        {
            get
            {
                DriveByCanvas();
                Vector2 parentSize = ParentRect().size;
                float w = parentSize.x * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x;
                float h = parentSize.y * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y;
                return new Rect(-m_pivot.x * w, -m_pivot.y * h, w, h);
            }
        }

        /// <summary>Fills the array with the rect's corners in world space: bottom left, top left, top right, bottom right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            Sync();
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        private Rect ParentRect()
        {
            RectTransform p = parent as RectTransform;
            return p != null ? p.rect : new Rect(0f, 0f, 0f, 0f);
        }

        // The anchors' reference point for the pivot in the parent's space.
        private Vector2 AnchorReference()
        {
            Rect pr = ParentRect();
            float ax = m_anchorMin.x + (m_anchorMax.x - m_anchorMin.x) * m_pivot.x;
            float ay = m_anchorMin.y + (m_anchorMax.y - m_anchorMin.y) * m_pivot.y;
            return new Vector2(pr.x + pr.width * ax, pr.y + pr.height * ay);
        }

        // Takes up a localPosition that was set directly; otherwise places it from the anchored position.
        private void Sync()
        {
            if (DriveByCanvas()) return;
            Vector3 lp = localPosition;
            if (m_hasPushed && lp != m_pushed)
            {
                Vector2 reference = AnchorReference();
                m_anchoredPosition = new Vector2(lp.x - reference.x, lp.y - reference.y);
            }
            Push();
        }

        private void Push()
        {
            Vector2 reference = AnchorReference();
            Vector3 lp = localPosition;
            var want = new Vector3(reference.x + m_anchoredPosition.x, reference.y + m_anchoredPosition.y, lp.z);
            if (want != lp) localPosition = want;
            m_pushed = localPosition;
            m_hasPushed = true;
        }

        // Places this rect and every child rect, whose reference points depend on this one.
        private void Reposition()
        {
            if (!DriveByCanvas()) Push();
            for (int i = 0; i < childCount; i++)
                if (GetChild(i) is RectTransform child) child.Reposition();
        }

        /// <summary>
        /// A root screen-space Canvas covers the screen: its size is the screen's divided by the
        /// scale factor, and it sits at the screen's centre so world units are screen pixels.
        /// </summary>
        private bool DriveByCanvas()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null || canvas.renderMode == RenderMode.WorldSpace || !canvas.isRootCanvas) return false;
            float scale = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            m_anchorMin = m_anchorMax = Vector2.zero;
            m_pivot = new Vector2(0.5f, 0.5f);
            m_sizeDelta = new Vector2(Screen.width / scale, Screen.height / scale);
            m_anchoredPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            if (parent == null)
            {
                var at = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                if (localPosition != at) localPosition = at;
                var s = new Vector3(scale, scale, scale);
                if (localScale != s) localScale = s;
            }
            m_pushed = localPosition;
            m_hasPushed = true;
            return true;
        }
    }
}
