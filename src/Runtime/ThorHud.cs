/*
 * Draws a thin bar for ThorMeter.Bar next to the adrenaline bar's place. The bar hides when there
 * is no HUD or local player, when the set is not worn, when the meter is empty and the power is
 * down, when the setting turns it off, or when OlyHud shows its "right" part. Each frame Tick
 * decides whether the bar shows. Build makes the UI objects once per Hud, Place sets the height,
 * and Show copies the meter into the fill, the start marker, the colours and the label. The
 * s_shown fields hold what was last written, so Unity objects change only when a shown value does.
 */
using UnityEngine;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime
{
    // The drawn face of ThorMeter. It is rebuilt whenever Hud.instance changes,
    // and the whole thing is wrapped so a fault here switches the bar off for
    // the session instead of breaking the HUD.
    internal static class ThorHud
    {
        /// <summary>
        /// Sizes are in pixels. DryY is the base height used while neither the build HUD nor the
        /// ship HUD is active.
        /// </summary>
        private const float Width = 240f;
        private const float BarH  = 10f;
        private const float DryY  = 130f;
        private static readonly Color Back = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Color Fill = new Color(0.35f, 0.72f, 1f, 0.95f);
        private static readonly Color Hot  = new Color(0.85f, 0.95f, 1f, 1f);
        private static readonly Color Mark = new Color(1f, 1f, 1f, 0.6f);

        /// <summary>
        /// Comparing this with Hud.instance is how Tick notices a new Hud and rebuilds.
        /// </summary>
        private static Hud s_hud;
        private static RectTransform s_root, s_fill, s_mark;
        private static Image s_fillImage;
        private static TMPro.TMP_Text s_text;
        /// <summary>
        /// These start values of -1 and NaN never match a real value (NaN never compares equal), so
        /// the first Show after a Build writes every part.
        /// </summary>
        private static int s_shownValue = -1;
        private static float s_shownY = float.NaN, s_shownFill = -1f, s_shownMin = -1f;
        private static int s_shownLook = -1, s_shownMark = -1;
        /// <summary>
        /// Once this is set, Tick returns at once for the rest of the session.
        /// </summary>
        private static bool s_failed;

        public static void Tick()
        {
            if (s_failed) return;
            try
            {
                var hud = Hud.instance;
                if (!hud || !Player.m_localPlayer || !ThorMeter.Wearing ||
                    (!(ThorMeter.Bar > 0.01f) && !ThorMeter.Active) ||
                    (ThorSettings.ShowBar != null && !ThorSettings.ShowBar.Value) ||
                    OlyHud.PartShowing("right"))
                {
                    // The objects are only hidden, not destroyed, so they come back without a
                    // rebuild.
                    if (s_root) s_root.gameObject.SetActive(false);
                    return;
                }
                // The Unity null check on s_root also catches a root destroyed along with an old
                // HUD.
                if (hud != s_hud || !s_root) Build(hud);
                // Build leaves s_root null while the anchor is not laid out, so this frame does
                // nothing more.
                if (!s_root) return;
                Place(hud);
                Show();
            }
            catch (System.Exception ex)
            {
                s_failed = true;
                Jotunn.Logger.LogWarning("Power of Thor: the HUD bar is off for this session (" + ex.Message + ")");
                if (s_root) Object.Destroy(s_root.gameObject);
            }
        }

        private static void Build(Hud hud)
        {
            s_hud = hud;
            s_root = null;
            // The adrenaline bar root is the anchor, so the new bar shares its parent, layer,
            // anchors and vertical pivot.
            var anchor = hud.m_adrenalineBarRoot;
            if (!anchor || !anchor.parent) return;   // not laid out yet - try next frame

            var go = new GameObject("OLY_ThorBar", typeof(RectTransform)) { layer = anchor.gameObject.layer };
            s_root = (RectTransform)go.transform;
            s_root.SetParent(anchor.parent, false);
            s_root.anchorMin = anchor.anchorMin;
            s_root.anchorMax = anchor.anchorMax;
            // A centred x pivot makes the 240 px width spread evenly on both sides of
            // anchoredPosition.x 0.
            s_root.pivot     = new Vector2(0.5f, anchor.pivot.y);
            s_root.sizeDelta = new Vector2(Width, BarH);

            var back = Child("Back", s_root);
            Stretch(back);
            back.gameObject.AddComponent<Image>().color = Back;
            back.GetComponent<Image>().raycastTarget = false;

            s_fill = Child("Fill", s_root);
            s_fill.anchorMin = Vector2.zero;
            // The fill is pinned to the left edge with zero width. Show moves anchorMax.x to the
            // filled fraction, so the fill grows from the left as a share of the root's width.
            s_fill.anchorMax = new Vector2(0f, 1f);
            s_fill.offsetMin = s_fill.offsetMax = Vector2.zero;
            s_fillImage = s_fill.gameObject.AddComponent<Image>();
            s_fillImage.color = Fill;
            s_fillImage.raycastTarget = false;

            s_mark = Child("Mark", s_root);
            // At 14 px the marker is taller than the 10 px bar, so it sticks out above and below
            // it.
            s_mark.sizeDelta = new Vector2(2f, 14f);
            var mi = s_mark.gameObject.AddComponent<Image>();
            mi.color = Mark;
            mi.raycastTarget = false;

            var tt = Child("Text", s_root);
            // The label sits on the bar's top edge, with its bottom pivot 1 px above the bar and
            // 20 px tall.
            tt.anchorMin = new Vector2(0f, 1f);
            tt.anchorMax = new Vector2(1f, 1f);
            tt.pivot = new Vector2(0.5f, 0f);
            tt.sizeDelta = new Vector2(0f, 20f);
            tt.anchoredPosition = new Vector2(0f, 1f);
            var txt = tt.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            // The adrenaline text's font is reused when there is one, so the label matches the
            // HUD.
            var font = hud.m_adrenalineText ? hud.m_adrenalineText.font : null;
            if (font) txt.font = font;
            txt.fontSize = 14f;
            txt.alignment = TMPro.TextAlignmentOptions.Center;
            txt.color = Fill;
            txt.raycastTarget = false;
            s_text = txt;

            s_shownValue = -1; s_shownY = float.NaN; s_shownFill = s_shownMin = -1f; s_shownLook = s_shownMark = -1;
        }

        /// <summary>
        /// The child goes on its parent's layer. SetParent with false keeps the local layout
        /// instead of the world position.
        /// </summary>
        private static RectTransform Child(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        private static void Place(Hud hud)
        {
            // The raise defaults to 35 while the setting is not bound. With no panels open, y is
            // 130 + 35 = 165.
            float raise = ThorSettings.BarHeight != null ? ThorSettings.BarHeight.Value : 35f;
            float y = (hud.m_buildHud && hud.m_buildHud.activeSelf) ||
                      (hud.m_shipHudRoot && hud.m_shipHudRoot.activeSelf) ? 320f : DryY;
            y += raise;
            // The position is written only when y changes.
            if (y != s_shownY) { s_shownY = y; s_root.anchoredPosition = new Vector2(0f, y); }
            if (!s_root.gameObject.activeSelf) s_root.gameObject.SetActive(true);
        }

        private static void Show()
        {
            float v = Mathf.Clamp(ThorMeter.Bar, 0f, 100f);
            // Rounds to quarter points and gives a 0..1 fraction. For example, v 37.3 becomes
            // round(149.2) = 149, and 149 / 400 = 0.3725.
            float shown = Mathf.Round(v * 4f) / 400f;
            if (shown != s_shownFill) { s_shownFill = shown; s_fill.anchorMax = new Vector2(shown, 1f); }

            // MinStart 50 gives 0.5, which puts the marker in the middle of the bar.
            float frac = ThorSettings.MinStart / 100f;
            if (frac != s_shownMin)
            {
                s_shownMin = frac;
                s_mark.anchorMin = s_mark.anchorMax = new Vector2(frac, 0.5f);
                s_mark.anchoredPosition = Vector2.zero;
            }
            // The start line is shown only while the power is down.
            int mark = ThorMeter.Active || !(frac < 0.999f) ? 0 : 1;
            // The marker also hides when the fraction reaches 0.999, where it would sit on the
            // right edge.
            if (mark != s_shownMark) { s_shownMark = mark; s_mark.gameObject.SetActive(mark == 1); }

            // The look is 2 while the power runs and 0 otherwise. It switches the fill and text
            // between Hot and Fill.
            int look = ThorMeter.Active ? 2 : 0;
            if (look != s_shownLook)
            {
                s_shownLook = look;
                s_fillImage.color = look == 2 ? Hot : look == 1 ? Color.white : Fill;
                s_text.color      = look == 2 ? Hot : Fill;
            }
            // The label shows the floored value, so 99.9 reads 99. The text is rebuilt only when
            // that whole number changes.
            int i = Mathf.FloorToInt(v);
            if (i != s_shownValue)
            {
                s_shownValue = i;
                s_text.text = Jotunn.Managers.LocalizationManager.Instance.TryTranslate("$oly_thor_hud") + " " + i;
            }
        }
    }
}
