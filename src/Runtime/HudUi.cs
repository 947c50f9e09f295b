using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime {
  // Small builders for the runtime-made UI: rect nodes in the game's own UI
  // layer, sprites, filled bars and outlined TMP texts.
  internal static class HudUi {
    public static readonly Color Pewter = Rgb(116, 112, 106);   // #746f6a

    // A blank rect node (no graphic) sitting at the block's origin; the
    // caller places it with Place().
    public static RectTransform Node(string name, Transform parent) {
      var go = new GameObject(name, typeof(RectTransform));
      go.layer = parent.gameObject.layer;
      var rt = (RectTransform)go.transform;
      rt.SetParent(parent, false);
      rt.anchorMin = rt.anchorMax = Vector2.zero;
      rt.pivot = Vector2.zero;
      rt.sizeDelta = Vector2.zero;
      return rt;
    }

    // A node anchored at the block's own corner (the corner part buttons).
    public static RectTransform Block(string name, Transform parent,
                                      Vector2 corner) {
      var rt = Node(name, parent);
      rt.anchorMin = rt.anchorMax = corner;
      rt.pivot = corner;
      rt.anchoredPosition = Vector2.zero;
      return rt;
    }

    public static void Place(RectTransform rt, Rect r) {
      rt.anchorMin = rt.anchorMax = Vector2.zero;
      rt.pivot = Vector2.zero;
      rt.anchoredPosition = new Vector2(r.x, r.y);
      rt.sizeDelta = new Vector2(r.width, r.height);
    }

    public static Image Sprite(Transform parent, string name,
                               Color? tint = null) {
      var sp = HudArt.Sprite(name);
      if (sp == null) return null;
      var rt = Node(name, parent);
      Place(rt, HudArt.SpriteRect(name));
      var img = rt.gameObject.AddComponent<Image>();
      img.sprite = sp;
      img.raycastTarget = false;
      img.color = tint ?? Color.white;
      return img;
    }

    // The bar: an iron socket with a grey image filled from one side; the
    // fill is coloured per block at runtime.
    public static Image Filled(Transform parent, string name, Image.FillMethod method,
                               int origin, bool clockwise = true) {
      var img = Sprite(parent, name);
      if (img == null) return null;
      img.type = Image.Type.Filled;
      img.fillMethod = method;
      img.fillOrigin = origin;
      img.fillClockwise = clockwise;
      img.fillAmount = 1f;
      return img;
    }

    public static Image Centred(Transform parent, string name, Sprite sp,
                                float cx, float cy, float w, float h) {
      var rt = Node(name, parent);
      Place(rt, new Rect(cx - w / 2f, cy - h / 2f, w, h));
      var img = rt.gameObject.AddComponent<Image>();
      img.sprite = sp;
      img.preserveAspect = true;
      img.raycastTarget = false;
      return img;
    }

    public static TextMeshProUGUI Text(Transform parent, string name,
                                       TMP_FontAsset font, float size,
                                       Color col, float cx, float cy,
                                       float w = 120f, float h = 30f,
                                       TextAlignmentOptions align =
                                         TextAlignmentOptions.Center,
                                       float outline = 0.22f) {
      var rt = Node(name, parent);
      Place(rt, new Rect(cx - w / 2f, cy - h / 2f, w, h));
      var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
      if (font) t.font = font;
      t.fontSize = size;
      t.color = col;
      t.alignment = align;
      t.textWrappingMode = TextWrappingModes.NoWrap;
      t.overflowMode = TextOverflowModes.Overflow;
      t.raycastTarget = false;
      if (outline > 0) Outline(t, outline);
      return t;
    }

    static void Outline(TMP_Text t, float outline) {
      t.fontMaterial.SetFloat(ShaderUtilities.ID_FaceDilate, outline * 0.5f + 0.04f);
      t.outlineWidth = outline;
      t.outlineColor = new Color32(0, 0, 0, 230);
    }

    // Switch a text to another font, keeping its outline: the vanilla
    // minimap's pin name texts change font with the minimap's large text
    // option, so ours has to match them in that mode.
    public static void SetFont(TMP_Text t, TMP_FontAsset font) {
      if (!t || !font || t.font == font) return;
      float width = t.outlineWidth;
      t.font = font;
      t.fontSharedMaterial = font.material;
      if (width > 0) Outline(t, width);
    }

    // Sets the GameObject active or not, only when that changes.
    public static void Show(Component c, bool on) {
      if (c && c.gameObject.activeSelf != on)
        c.gameObject.SetActive(on);
    }

    public static Color Rgb(int r, int g, int b, float a = 1f)
      => new Color(r / 255f, g / 255f, b / 255f, a);

    // The Norse halves carry a little of the greek things' own colour, so a
    // part's two shapes look like one object.
    public static Color Tint(Color c) => Color.Lerp(Pewter, c, 0.55f);

    // The bright centre of an ability orb: its colour, lifted towards white.
    public static Color Hot(Color c) => Color.Lerp(c, Color.white, 0.7f);

    // A metal rim lit in a colour: the colour, dulled a little towards the pewter.
    public static Color Metal(Color c) => Color.Lerp(c, Pewter, 0.3f);
  }
}
