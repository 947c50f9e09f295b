// Stand-in for UnityEngine's RectTransformUtility: screen-point tests against a rect.
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        /// <summary>
        /// Whether the screen point falls inside the rect. With no camera (an overlay canvas) world
        /// units are screen pixels; with one, the rect's corners are projected to the screen.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            if (cam == null)
            {
                Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
                return rect.rect.Contains(new Vector2(local.x, local.y));
            }
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            var s = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = cam.WorldToScreenPoint(corners[i]);
                if (p.z < 0f) return false;
                s[i] = new Vector2(p.x, p.y);
            }
            // Inside a convex quad: the point lies on the same side of all four edges.
            bool? sign = null;
            for (int i = 0; i < 4; i++)
            {
                Vector2 a = s[i], b = s[(i + 1) % 4];
                float cross = (b.x - a.x) * (screenPoint.y - a.y) - (b.y - a.y) * (screenPoint.x - a.x);
                if (cross == 0f) continue;
                bool positive = cross > 0f;
                if (sign == null) sign = positive;
                else if (sign != positive) return false;
            }
            return true;
        }
    }
}
