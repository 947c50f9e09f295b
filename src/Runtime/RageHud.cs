using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime;

/// <summary>
/// The rage bar, just above the game's adrenaline bar. The game's own metre beside it is untouched.
/// One rule for the whole file: any failure falls back to no bar, never to breaking the mod.
/// </summary>
internal static class RageHud
{
    private static readonly Color Back = new(0f, 0f, 0f, 0.55f);
    private static readonly Color Fill = new(1f, 0.36f, 0.08f, 0.95f);
    private static readonly Color Hot = new(1f, 0.93f, 0.78f, 1f);
    private static readonly Color Mark = new(1f, 1f, 1f, 0.6f);

    private const float Width = 240f;
    private const float BarH = 10f;

    private static Hud s_hud;
    private static RectTransform s_root, s_fill, s_mark;
    private static Image s_fillImage;
    private static TMPro.TMP_Text s_text;
    private static bool s_failed;

    // What's on screen, so the redraw only runs when something changed — not every frame.
    private static int s_shownValue = -1;     // the number shown, -1 before the first draw
    private static float s_shownY = float.NaN;
    private static float s_shownFill = -1f, s_shownMin = -1f;
    private static int s_shownLook = -1;      // 0 idle, 1 full, 2 going
    private static int s_shownMark = -1;

    /// <summary>Called every frame from the Hud.Update prefix. Cheap when there is nothing to show.</summary>
    public static void Tick()
    {
        if (s_failed) return;
        try
        {
            var hud = Hud.instance;
            // Hide whenever it would say nothing: not wearing it, gauge empty and idle, bar turned off,
            // or while the HUD's right-hand part shows.
            if (!hud || !Player.m_localPlayer || !RageMeter.Wearing || (RageMeter.Bar <= 0.01f && !RageMeter.Active)
                || (RageSettings.ShowBar != null && !RageSettings.ShowBar.Value) || OlyHud.PartShowing("right"))
            {
                if (s_root) s_root.gameObject.SetActive(false);
                return;
            }
            if (hud != s_hud || !s_root) Build(hud);
            if (!s_root) return;   // the bar itself could not be built
            Place(hud);
            Show();
        }
        catch (Exception e)
        {
            s_failed = true;
            Jotunn.Logger.LogWarning($"Spartan Rage: the HUD bar is off for this session ({e.Message})");
            if (s_root) UnityEngine.Object.Destroy(s_root.gameObject);
        }
    }

    // ---------------- building ----------------

    private static void Build(Hud hud)
    {
        s_hud = hud;
        s_root = null;

        // Fresh plain objects, not a copy: the game's bar is the template for placement and metrics only.
        var template = hud.m_adrenalineBarRoot;
        if (!template || !template.parent) return;

        s_root = (RectTransform)new GameObject("OLY_RageBar", typeof(RectTransform))
            { layer = template.gameObject.layer }.transform;
        s_root.SetParent(template.parent, false);
        s_root.anchorMin = template.anchorMin;
        s_root.anchorMax = template.anchorMax;
        s_root.pivot = new Vector2(0.5f, template.pivot.y);
        s_root.sizeDelta = new Vector2(Width, BarH);

        var back = Child("Back", s_root);
        Stretch(back);
        back.gameObject.AddComponent<Image>().color = Back;
        back.GetComponent<Image>().raycastTarget = false;

        s_fill = Child("Fill", s_root);
        s_fill.anchorMin = Vector2.zero;
        s_fill.anchorMax = new Vector2(0f, 1f);
        s_fill.offsetMin = s_fill.offsetMax = Vector2.zero;
        s_fillImage = s_fill.gameObject.AddComponent<Image>();
        s_fillImage.color = Fill;
        s_fillImage.raycastTarget = false;

        // The start line: how full the bar must be to start.
        s_mark = Child("Mark", s_root);
        s_mark.sizeDelta = new Vector2(2f, 14f);
        var markImg = s_mark.gameObject.AddComponent<Image>();
        markImg.color = Mark;
        markImg.raycastTarget = false;

        // The readout — ours, so it takes our colours, in the game's font when there is one.
        var t = Child("Text", s_root);
        t.anchorMin = new Vector2(0f, 1f);
        t.anchorMax = new Vector2(1f, 1f);
        t.pivot = new Vector2(0.5f, 0f);
        t.sizeDelta = new Vector2(0f, 20f);
        t.anchoredPosition = new Vector2(0f, 1f);
        var tmp = t.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        var font = hud.m_adrenalineText ? hud.m_adrenalineText.font : null;
        if (font) tmp.font = font;
        tmp.fontSize = 14f;
        tmp.alignment = TMPro.TextAlignmentOptions.Center;
        tmp.color = Fill;
        tmp.raycastTarget = false;
        s_text = tmp;

        s_shownValue = -1; s_shownY = float.NaN; s_shownFill = s_shownMin = -1f; s_shownLook = s_shownMark = -1;
    }

    private static RectTransform Child(string name, Transform parent)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform;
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
        // 130, or 190 higher while the build or ship HUD is up, plus the configured lift.
        float lift = RageSettings.BarHeight != null ? RageSettings.BarHeight.Value : 35f;
        float y = 130f + ((hud.m_buildHud && hud.m_buildHud.activeSelf) || (hud.m_shipHudRoot && hud.m_shipHudRoot.activeSelf) ? 190f : 0f)
            + lift;
        if (y != s_shownY) { s_shownY = y; s_root.anchoredPosition = new Vector2(0f, y); }
        if (!s_root.gameObject.activeSelf) s_root.gameObject.SetActive(true);
    }

    private static void Show()
    {
        float b = Mathf.Clamp(RageMeter.Bar, 0f, 100f);
        float frac = Mathf.Round(b * 4f) / 400f;                 // quarter points
        if (frac != s_shownFill) { s_shownFill = frac; s_fill.anchorMax = new Vector2(frac, 1f); }

        float min = RageSettings.MinStart / 100f;
        if (min != s_shownMin) { s_shownMin = min; s_mark.anchorMin = s_mark.anchorMax = new Vector2(min, 0.5f); s_mark.anchoredPosition = Vector2.zero; }
        int mark = RageMeter.Active || min >= 0.999f ? 0 : 1;
        if (mark != s_shownMark) { s_shownMark = mark; s_mark.gameObject.SetActive(mark == 1); }

        float since = Time.time - RageMeter.FullFlashAt;
        int look = RageMeter.Active ? 2 : since >= 0f && since < 0.3f ? 1 : 0;
        if (look != s_shownLook) { s_shownLook = look; s_fillImage.color = look == 2 ? Hot : look == 1 ? Color.white : Fill;
                                    s_text.color = look == 2 ? Hot : Fill; }

        int shown = Mathf.FloorToInt(b);
        if (shown != s_shownValue)
        {
            s_shownValue = shown;
            s_text.text = LocalizationManager.Instance.TryTranslate("$oly_rage_hud") + " " + shown;
        }
    }
}
