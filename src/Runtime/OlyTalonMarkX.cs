/*
 * Draws a red X, optionally ringed, over a target character's head on the HUD canvas until a
 * server-time deadline passes. Make builds the soft-edged sprites once into static fields and then
 * stacks four image layers under one canvas group. Each LateUpdate projects the target's head to
 * the screen, sizes the mark from the target's radius and distance, and sets its alpha. Pop and
 * SetRing start a short flash that enlarges and whitens the mark. Callers steer it through
 * m_target, m_until and m_hidden, which LateUpdate reads every frame.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime
{
	[DefaultExecutionOrder(1000)]
	internal class OlyTalonMarkX : MonoBehaviour
	{
		public Character m_target;
		/// <summary>
		/// Deadline in ZNet time ticks of 100 ns each; LateUpdate divides the difference by 1e7 to
		/// get the seconds left.
		/// </summary>
		public long m_until;
		/// <summary>
		/// Dims the mark to 40% of its alpha rather than hiding it.
		/// </summary>
		public bool m_hidden;

		/// <summary>
		/// Bounds on the on-screen diameter as a share of screen height, times the size setting: at
		/// 1080 px and size 1 the mark stays between 37.8 and 118.8 px.
		/// </summary>
		const float MinShare = 0.035f, MaxShare = 0.11f;
		const float PopSeconds = 0.28f, BlinkSeconds = 2f;
		static readonly Color Red = new Color(1.00f, 0.10f, 0.06f, 1f);
		static readonly Color Outline = new Color(0.06f, 0f, 0f, 0.9f);

		bool m_ring;
		RectTransform m_rect;
		CanvasGroup m_group;
		Image m_fill, m_ringFill, m_ringOutline;
		Canvas m_canvas;
		/// <summary>
		/// Starts well in the past so no flash plays before the first Pop.
		/// </summary>
		float m_popAt = -10f;

		static Sprite s_xFill, s_xOutline, s_ringFill, s_ringOutline;
		/// <summary>
		/// Set on the first build attempt, so a failed build is never retried.
		/// </summary>
		static bool s_spritesBuilt;

		// Parented to the HUD canvas. Null when that canvas is missing, in which case no mark is made.
		public static OlyTalonMarkX Make(Character target)
		{
			GameObject back = GUIManager.CustomGUIBack;
			if (!back || !BuildSprites()) return null;

			GameObject go = new GameObject("OLY_TalonMarkX", typeof(RectTransform), typeof(CanvasGroup));
			go.layer = back.layer;
			go.transform.SetParent(back.transform, false);
			OlyTalonMarkX mark = go.AddComponent<OlyTalonMarkX>();
			mark.m_target = target;
			mark.m_rect = (RectTransform)go.transform;
			// Anchored at the canvas's bottom-left corner, the same origin WorldToScreenPoint
			// uses, so LateUpdate can place the mark from screen coordinates.
			mark.m_rect.anchorMin = mark.m_rect.anchorMax = Vector2.zero;
			mark.m_rect.pivot = new Vector2(0.5f, 0.5f);
			mark.m_group = go.GetComponent<CanvasGroup>();
			mark.m_group.interactable = false;
			mark.m_group.blocksRaycasts = false;
			mark.m_canvas = back.GetComponent<Canvas>();

			// Layers draw in child order, with the X on top. The ring layers are scaled by 1.38 so
			// that the ring, at radius 0.88 of its sprite, sits around the X.
			mark.m_ringOutline = Layer(go.transform, "ring_outline", s_ringOutline, Outline, 1.38f);
			mark.m_ringFill = Layer(go.transform, "ring", s_ringFill, Red, 1.38f);
			Layer(go.transform, "x_outline", s_xOutline, Outline, 1f);
			mark.m_fill = Layer(go.transform, "x", s_xFill, Red, 1f);
			// Forced because m_ring already starts false, and the early return would otherwise
			// leave the ring layers active; force also skips the flash.
			mark.SetRing(false, force: true);
			// Stays invisible until the first LateUpdate has placed it.
			mark.m_group.alpha = 0f;
			return mark;
		}

		static Image Layer(Transform parent, string name, Sprite sprite, Color color, float scale)
		{
			GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image))
				{ layer = parent.gameObject.layer };
			go.transform.SetParent(parent, false);
			RectTransform rt = (RectTransform)go.transform;
			rt.anchorMin = Vector2.zero;
			rt.anchorMax = Vector2.one;
			// Stretched to fill the parent, so the parent's sizeDelta sets the size of every
			// layer.
			rt.offsetMin = rt.offsetMax = Vector2.zero;
			rt.localScale = Vector3.one * scale;
			Image image = go.GetComponent<Image>();
			image.sprite = sprite;
			image.color = color;
			image.raycastTarget = false;
			image.preserveAspect = true;
			return image;
		}

		// Head top where the target publishes one, otherwise half its height above its center.
		public static Vector3 Top(Character c)
		{
			try { return c.GetTopPoint(); }
			catch (System.Exception) { return c.GetCenterPoint() + Vector3.up * (c.GetHeight() * 0.5f); }
		}

		public void Pop() { m_popAt = Time.time; }

		public void SetRing(bool ring, bool force = false)
		{
			// A flash starts only when the ring changes from off to on without force.
			if (ring == m_ring && !force) return;
			if (ring && !m_ring && !force) Pop();
			m_ring = ring;
			if (m_ringFill) m_ringFill.gameObject.SetActive(ring);
			if (m_ringOutline) m_ringOutline.gameObject.SetActive(ring);
		}

		void LateUpdate()
		{
			if (!m_target)
			{
				Object.Destroy(gameObject);
				return;
			}
			Camera cam = Utils.GetMainCamera();
			float left = ZNet.instance != null ? (m_until - ZNet.instance.GetTime().Ticks) / 1e7f : 0f;
			// Hidden while the player has the HUD turned off.
			if (!cam || left <= 0f || Hud.IsUserHidden())
			{
				m_group.alpha = 0f;
				return;
			}

			Vector3 head = Top(m_target);
			Vector3 v = cam.WorldToScreenPoint(head);
			// A depth of 0.1 or less means the head is behind the camera or at it.
			if (v.z <= 0.1f) { m_group.alpha = 0f; return; }

			float screenH = Screen.height;
			float world = (0.45f + m_target.GetRadius() * 0.5f)
				* (Weapons.TalonBow.MarkXSize != null ? Weapons.TalonBow.MarkXSize.Value : 1f);
			// The view height at depth z is 2·z·tan(fov/2), so the world size's share of that
			// height, times Screen.height, gives the diameter in pixels.
			float diameter = world / (v.z * 2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad)) * screenH;
			float sizeCfg = Weapons.TalonBow.MarkXSize != null ? Weapons.TalonBow.MarkXSize.Value : 1f;
			diameter = Mathf.Clamp(diameter, MinShare * screenH * sizeCfg, MaxShare * screenH * sizeCfg);

			float t = Time.time - m_popAt;
			// Flash strength falls linearly from 1 to 0 over 0.28 s. At t = 0.14 it is 0.5, which
			// gives a punch of about 1.15 plus the steady 1.2 Hz wobble of ±0.06, and a color
			// 42.5% of the way to white.
			float pop = t < PopSeconds ? 1f - t / PopSeconds : 0f;
			float punch = 1f + 0.6f * pop * pop + 0.06f * Mathf.Sin(Time.time * Mathf.PI * 2f * 1.2f);

			Color c = Color.Lerp(Red, Color.white, pop * 0.85f);
			if (m_fill) m_fill.color = c;
			if (m_ring && m_ringFill) m_ringFill.color = c;

			// Steady until the tail, then blink.
			float alpha = 1f;
			if (left < BlinkSeconds)
			{
				// Pulses at 4 Hz between 0.2 and 1, scaled down as time runs out: with 1 s left
				// the second factor is 0.675.
				float s = 0.5f + 0.5f * Mathf.Cos(Time.time * Mathf.PI * 2f * 4f);
				alpha = Mathf.Lerp(0.2f, 1f, s) * Mathf.Lerp(0.35f, 1f, left / BlinkSeconds);
			}
			if (m_hidden) alpha *= 0.4f;
			m_group.alpha = alpha;

			// Canvas units are screen pixels divided by the canvas scale factor.
			float scale = m_canvas && m_canvas.scaleFactor > 0f ? m_canvas.scaleFactor : 1f;
			float size = diameter * punch / scale;
			m_rect.sizeDelta = new Vector2(size, size);
			// Raised above the head point by 62% of the unpunched diameter plus 0.8% of screen
			// height, which is 8.64 px at 1080.
			m_rect.anchoredPosition = new Vector2(v.x, v.y + diameter * 0.62f + 0.008f * screenH) / scale;
		}

		// ----- sprites drawn in code, with soft edges -----

		static bool BuildSprites()
		{
			// Returns false after a failed build, or when the X sprite has since been destroyed.
			if (s_spritesBuilt && s_xFill) return true;
			if (s_spritesBuilt) return false;
			s_spritesBuilt = true;

			// Distance to the two diagonal arms of the cross.
			System.Func<float, float, float> xDist = (x, y) =>
				Mathf.Min(Seg(x, y, -0.6f, -0.6f, 0.6f, 0.6f), Seg(x, y, -0.6f, 0.6f, 0.6f, -0.6f));

			// Each shape is a signed distance in the -1..1 sprite square, positive inside. The X
			// arms reach 0.15 out from their center lines and the X outline 0.22; the ring is
			// centered on radius 0.88 with half-widths of 0.055 and 0.105.
			s_xFill = MakeSprite(128, (x, y) => 0.150f - xDist(x, y));
			s_xOutline = MakeSprite(128, (x, y) => 0.220f - xDist(x, y));
			s_ringFill = MakeSprite(256, (x, y) =>
			{
				float r = Mathf.Sqrt(x * x + y * y);
				return 0.055f - Mathf.Abs(r - 0.88f);
			});
			s_ringOutline = MakeSprite(256, (x, y) =>
			{
				float r = Mathf.Sqrt(x * x + y * y);
				return 0.105f - Mathf.Abs(r - 0.88f);
			});
			return s_xFill && s_xOutline && s_ringFill && s_ringOutline;
		}

		static float Seg(float x, float y, float ax, float ay, float bx, float by)
		{
			float px = x - ax, py = y - ay, sx = bx - ax, sy = by - ay;
			// Projects the point onto the segment, clamps it to the segment's ends and measures
			// the distance from there.
			float t = Mathf.Clamp01((px * sx + py * sy) / (sx * sx + sy * sy));
			float dx = px - t * sx, dy = py - t * sy;
			return Mathf.Sqrt(dx * dx + dy * dy);
		}

		static Sprite MakeSprite(int n, System.Func<float, float, float> inside)
		{
			Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, true)
				{ name = "OLY_TalonMarkX", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
			Color32[] px = new Color32[n * n];
			float step = 2f / n;
			for (int y = 0; y < n; y++)
			for (int x = 0; x < n; x++)
			{
				// Pixel centers map onto -1..1. With n = 128 a step is 1/64, so a pixel centered
				// on the edge gets alpha 0.5 and one half a step inside gets 1.
				float fx = (x + 0.5f) * step - 1f, fy = (y + 0.5f) * step - 1f;
				// about a pixel of feathering at the edge
				float a = Mathf.Clamp01(inside(fx, fy) / step + 0.5f);
				px[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
			}
			tex.SetPixels32(px);
			// Builds the mipmaps and makes the texture no longer readable from script.
			tex.Apply(true, true);
			// Kept from being unloaded as unused, since only static fields hold these sprites.
			tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
			Sprite s = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
			s.name = "OLY_TalonMarkX";
			s.hideFlags = HideFlags.DontUnloadUnusedAsset;
			return s;
		}
	}
}
