/*
 * Draws a border sprite around the small minimap, with two inlay bands and their marks coloured
 * from the left and right slot states. Build reads the map's art rectangle, creates the frame and
 * the inlays under it, and works out each mark's height on its band. Each Tick bails out with
 * false unless the small minimap is active, re-fits the frame onto the map image, and then
 * recolours and refills both bands from the current slot level.
 */
namespace OlympianArsenal.Runtime;

using UnityEngine;
using UnityEngine.UI;
using static Runtime.HudUi;

/// <summary>minimap border (settings.dat m_frame) echoing the bottom wells.</summary>
internal sealed class HudMap : HudPart
{
    public override string Name => "minimap border";
    /// <summary>
    /// Stays on when the setting is absent and follows it otherwise.
    /// </summary>
    public override bool Wanted => HudSettings.MapBorder == null || HudSettings.MapBorder.Value;
    /// <summary>
    /// The map's position and size in the art's own pixels; Build replaces it when "mm.map" yields
    /// at least four numbers.
    /// </summary>
    private Rect m_map = new Rect(1686f, 847f, 188f, 187f);     // settings.dat [mm.map]

    private sealed class Inlay
    {
        public Image Plain, Glow, Core;
    }

    private Inlay m_key, m_runes, m_keyMark, m_runeMark;
    /// <summary>
    /// Fraction of the band's height, measured from its bottom, that the level must pass before the
    /// mark lights.
    /// </summary>
    private float m_keyMarkAt = 0.5f, m_runeMarkAt = 0.5f;      // the marks' thresholds

    private static readonly Color Silver = Rgb(212, 210, 204);

    // band draining: glow and core fill from the bottom, the plain counterpart from the top
    private static void Drains(Inlay band)
    {
        foreach (Image c in new[] { band.Glow, band.Core })
            if (c)
            {
                c.type = Image.Type.Filled;
                c.fillMethod = Image.FillMethod.Vertical;
                c.fillOrigin = (int)Image.OriginVertical.Bottom;
            }
        if (!band.Plain)
            return;
        band.Plain.type = Image.Type.Filled;
        band.Plain.fillMethod = Image.FillMethod.Vertical;
        band.Plain.fillOrigin = (int)Image.OriginVertical.Top;
    }

    /// <summary>
    /// Where the mark's centre falls on the band, from 0 at the bottom to 1 at the top: a band at y
    /// 100 with height 200 and a mark centred at y 150 gives 0.25. It falls back to 0.5 when the
    /// band is 1px tall or less or the mark has no height.
    /// </summary>
    private static float MarkAt(string bandName, string markName)
    {
        Rect b = HudArt.SpriteRect(bandName);
        Rect m = HudArt.SpriteRect(markName);
        return b.height > 1f && m.height > 0f ? Mathf.Clamp01((m.center.y - b.y) / b.height) : 0.5f;
    }

    public override void Build(RectTransform parent, Hud hud)
    {
        Root = Node("OLY_HudMap", parent);
        if (HudArt.Numbers("mm.map") is float[] t && t.Length >= 4)
            m_map = new Rect(t[0], t[1], t[2], t[3]);

        // one art piece, re-fit every frame onto the map it borders (Fit)
        m_frame = Node("Frame", Root);
        // m_frame must be set before Make, because every inlay sprite is placed under it.
        Sprite(m_frame, "m_frame");
        m_key = Make("m_key");
        m_runes = Make("m_runes");
        Drains(m_key);
        Drains(m_runes);
        m_keyMarkAt = MarkAt("m_key_glow", "m_keymark");
        m_runeMarkAt = MarkAt("m_runes_glow", "m_runemark");
        m_keyMark = Make("m_keymark");
        m_runeMark = Make("m_runemark");
    }

    private RectTransform m_frame;

    private Inlay Make(string name) => new Inlay
    {
        Plain = Sprite(m_frame, name), Glow = Sprite(m_frame, name + "_glow"), Core = Sprite(m_frame, name + "_core")
    };

    public override bool Tick(Player p, Hud hud, float dt)
    {
        Minimap m = Minimap.instance;
        if (!m || !m.m_smallRoot || !m.m_smallRoot.activeInHierarchy || !m.m_mapImageSmall)
            return false;
        if (!Fit(m.m_mapImageSmall.rectTransform))
            return false;

        // A slot with no fill passes a null colour, which hides its band and mark.
        var myFill = HudLeft.GuardianState(p, out Color myCol, out bool myReady, out float myLevel);
        Show(m_key, m_keyMark, myFill ? myCol : (Color?)null, myFill && myReady, myLevel, m_keyMarkAt);
        bool sel = HudRight.ArmorState(out Color selCol, out bool selReady, out float selLevel);
        Show(m_runes, m_runeMark, sel ? selCol : (Color?)null, sel && selReady, selLevel, m_runeMarkAt);
        return true;
    }

    // band and mark share the slot's colour; the mark lights only once the level passes its threshold
    private void Show(Inlay band, Inlay mark, Color? col, bool ready, float level, float markAt)
    {
        float glow = HudLeft.GlowAlpha();
        // Snaps near-full levels to exactly 1, so float drift cannot leave a sliver of plain band
        // showing.
        float emptied = level >= 0.999f ? 1f : level;
        foreach (var (s, own) in new[] { (band, Pewter), (mark, Silver) })
        {
            // The band always counts as acquired, while the mark only counts once the level passes
            // its threshold, e.g. 0.6 with markAt 0.5.
            bool acquired = s != mark || emptied >= 1f || emptied > markAt;
            bool deep = col.HasValue && !(ready && acquired);
            bool charged = col.HasValue && ready && acquired;
            if (s == band && charged)
            {
                // glow and core fill to the level
                if (band.Glow && Mathf.Abs(band.Glow.fillAmount - emptied) > 0.0001f && band.Glow.type == Image.Type.Filled) band.Glow.fillAmount = emptied;
                if (band.Core && Mathf.Abs(band.Core.fillAmount - emptied) > 0.0001f && band.Core.type == Image.Type.Filled) band.Core.fillAmount = emptied;
                // A partly charged band still shows its plain part, which Drains fills from the
                // top over the uncharged rest.
                deep = emptied < 1f;
            }
            if (s == band && band.Plain && band.Plain.type == Image.Type.Filled)
            {
                float plain = charged ? 1f - emptied : 1f;
                if (Mathf.Abs(band.Plain.fillAmount - plain) > 0.0001f) band.Plain.fillAmount = plain;
            }
            HudUi.Show(s.Plain, deep);
            HudUi.Show(s.Glow, charged);
            HudUi.Show(s.Core, charged);
            if (col.HasValue)
            {
                Color c = col.Value;
                // Unlit parts take a muted mix, 55% of the way from their own tint toward the slot
                // colour.
                if (deep && s.Plain) s.Plain.color = Color.Lerp(own, c, 0.55f);
                if (charged)
                {
                    if (s.Glow) s.Glow.color = new Color(c.r, c.g, c.b, glow);
                    var hot = Hot(c);
                    if (s.Core) s.Core.color = new Color(hot.r, hot.g, hot.b, glow);
                }
            }
        }
    }

    /// <summary>
    /// Reused buffer for GetWorldCorners, so Fit allocates nothing per frame.
    /// </summary>
    private readonly Vector3[] m_corners = new Vector3[4];

    private bool Fit(RectTransform map)
    {
        var cont = (RectTransform)Root.parent;          // all art sits at Root's parent centre
        map.GetWorldCorners(m_corners);
        var half = cont.rect.size * 0.5f;
        // Adding half the container size moves the centre-based local point to a bottom-left
        // origin. Index 0 is the map's lower-left corner and index 2 its upper-right.
        Vector2 ll = (Vector2)cont.InverseTransformPoint(m_corners[0]) + half;
        float scale = ((Vector2)cont.InverseTransformPoint(m_corners[2]) + half).x - ll.x;
        if (scale < 8f || m_map.width < 1f)
            return false;
        // A map shown 376 panel px wide over 188 art px gives k = 2, and the position then puts
        // art pixel (m_map.x, m_map.y) on the map's lower-left corner.
        float k = scale / m_map.width;                  // settings.dat art px -> panel px
        m_frame.localScale = new Vector3(k, k, 1f);
        m_frame.anchoredPosition = new Vector2(ll.x - m_map.x * k, ll.y - m_map.y * k);
        return true;
    }
}
