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
        // The localPosition last placed from m_anchoredPosition. A localPosition set to anything
        // else (directly, by a reparent that keeps the world position, or taken over from a plain
        // Transform) is read back into m_anchoredPosition.
        private Vector3 m_placed;

        private RectTransform() { }

        public Vector2 anchorMin
        {
            get => m_anchorMin;
            set { Begin(); m_anchorMin = value; Reposition(); }
        }

        public Vector2 anchorMax
        {
            get => m_anchorMax;
            set { Begin(); m_anchorMax = value; Reposition(); }
        }

        public Vector2 pivot
        {
            get => m_pivot;
            set { Begin(); m_pivot = value; Reposition(); }
        }

        public Vector2 sizeDelta
        {
            get { Begin(); return m_sizeDelta; }
            set { Begin(); m_sizeDelta = value; Reposition(); }
        }

        /// <summary>Where the pivot sits relative to the anchors' reference point.</summary>
        public Vector2 anchoredPosition
        {
            get { Begin(); return m_anchoredPosition; }
            set { Begin(); m_anchoredPosition = value; Reposition(); }
        }

        /// <summary>The lower left corner relative to the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get
            {
                Begin();
                return new Vector2(m_anchoredPosition.x - m_sizeDelta.x * m_pivot.x, m_anchoredPosition.y - m_sizeDelta.y * m_pivot.y);
            }
            set
            {
                Vector2 d = value - offsetMin;
                m_sizeDelta -= d;
                m_anchoredPosition += new Vector2(d.x * (1f - m_pivot.x), d.y * (1f - m_pivot.y));
                Reposition();
            }
        }

        /// <summary>The upper right corner relative to the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get
            {
                Begin();
                return new Vector2(m_anchoredPosition.x + m_sizeDelta.x * (1f - m_pivot.x), m_anchoredPosition.y + m_sizeDelta.y * (1f - m_pivot.y));
            }
            set
            {
                Vector2 d = value - offsetMax;
                m_sizeDelta += d;
                m_anchoredPosition += new Vector2(d.x * m_pivot.x, d.y * m_pivot.y);
                Reposition();
            }
        }

        /// <summary>The rect in local space: the parent's rect between the anchors plus sizeDelta, placed around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Begin();
                Vector2 parentSize = ParentRect().size;
                float w = parentSize.x * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x;
                float h = parentSize.y * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y;
                return new Rect(-m_pivot.x * w, -m_pivot.y * h, w, h);
            }
        }

        /// <summary>Fills the array with the rect's corners in world space: bottom left, top left, top right, bottom right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // A reparent keeping the local values (worldPositionStays false) keeps the anchored
        // position and re-places this rect in the new parent's rect; one keeping the world
        // position keeps that and reads the anchored position back from it.
        internal override void ParentChanged()
        {
            if (m_LocalPosition == m_placed) Reposition();
            else TakeLocalPosition();
        }

        internal override void LocalPoseChanged()
        {
            if (m_LocalPosition != m_placed) TakeLocalPosition();
        }

        private void TakeLocalPosition()
        {
            Vector2 reference = AnchorReference();
            m_anchoredPosition = new Vector2(m_LocalPosition.x - reference.x, m_LocalPosition.y - reference.y);
            m_placed = m_LocalPosition;
            // Children's reference points do not depend on where this rect sits, so they stay.
        }

        // Reads back a local position that was written without a hook (taken over from a plain
        // Transform) before the anchored values are used.
        private void Begin()
        {
            if (DriveByCanvas()) return;
            if (m_LocalPosition != m_placed) TakeLocalPosition();
        }

        private Rect ParentRect()
        {
            RectTransform p = m_Parent as RectTransform;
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

        // Places this rect from its anchored position, then every child rect, whose reference
        // points depend on this one's rect.
        private void Reposition()
        {
            if (!DriveByCanvas())
            {
                Vector2 reference = AnchorReference();
                m_LocalPosition = new Vector3(reference.x + m_anchoredPosition.x, reference.y + m_anchoredPosition.y, m_LocalPosition.z);
                m_placed = m_LocalPosition;
            }
            foreach (Transform child in m_Children)
                if (child is RectTransform rt) rt.Reposition();
        }

        /// <summary>
        /// A root screen-space Canvas covers the screen: its size is the screen's divided by the
        /// scale factor, and with no parent it sits at the screen's centre at that scale, so world
        /// units are screen pixels.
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
            if (m_Parent == null)
            {
                m_LocalPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                m_LocalRotation = Quaternion.identity;
                m_LocalScale = new Vector3(scale, scale, scale);
            }
            m_placed = m_LocalPosition;
            return true;
        }
    }
}
