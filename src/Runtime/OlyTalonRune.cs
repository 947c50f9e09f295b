/*
 * Keeps a marker on the camera-facing side of the target's radius, turned to the camera's view
 * direction and sized from that radius and the rune size setting; it destroys itself once the
 * target is gone.
 */
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    internal class OlyTalonRune : MonoBehaviour
    {
        public Character m_target;

		public void LateUpdate()
		{
			Camera cam = Utils.GetMainCamera();
			if (!m_target || !cam)
			{
				if (!m_target) Object.Destroy(gameObject);
				return;
			}

			Vector3 center = m_target.GetCenterPoint();
			float radius = m_target.GetRadius();
			Vector3 away = cam.transform.position - center;
			// Falls back to up when the camera sits at the target's center, where there is no
			// direction to normalize.
			away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up;
			transform.position = center + away * (radius * 1.05f);
			transform.rotation = Quaternion.LookRotation(cam.transform.forward);
			float scale = 0.7f * (0.25f + radius * 0.4f)
				* (Weapons.TalonBow.RuneSize != null ? Weapons.TalonBow.RuneSize.Value : 1f);
			transform.localScale = Vector3.one * scale;
		}
	}
}
