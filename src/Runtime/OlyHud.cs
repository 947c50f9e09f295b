using System;
using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime {
  // The driver: builds the HUD's parts inside the game's own HUD canvas,
  // owns the parts' on/off switches, and hides the parts it replaces.
  internal static class OlyHud {

    // Looked up by name: must match the other mod's object.
    private const string ZenAdminIcons = "Zen.ModLib_AdminStatusIndicators";

    readonly static HudHide s_hide = new HudHide();
    readonly static List<HudPart> s_parts = new List<HudPart>();
    readonly static List<Transform> s_targets = new List<Transform>();
    static Hud s_hud;
    static RectTransform s_root;
    static bool s_failed;
    static bool s_toldNoArt;
    // The screen window under our HUD and its size, read from its
    // RectTransform's corners (see Fit).
    static Vector2 s_fitSize;
    static Vector3 s_fitPos = new Vector3(float.NaN, 0, 0);

    public static bool Showing { get; private set; }
    static Transform s_zen;
    static float s_zenLookAt;

    // Downward move for the bottom blocks (the Lower the HUD option).
    public static float Drop
      => HudSettings.LowerHud != null && HudSettings.LowerHud.Value ? 46f : 0f;
    public static bool BigMap
      => Minimap.instance && Minimap.instance.m_mode == Minimap.MapMode.Large;

    // Size of the bottom blocks, from the HUD size option.
    public static float BlockSize
      => 1.05f * (HudSettings.HudSize != null ? HudSettings.HudSize.Value : 100) / 100f;

    // --- state the parts read ---

    // A part is up right now: it got built, did not fail, and this frame
    // showed it.
    public static bool PartShowing(string name) {
      if (!Showing) return false;
      foreach (var p in s_parts)
        if (p.Name == name) return (bool)p.Root && p.Live && !p.Failed;
      return false;
    }

    static void MakeParts() {
      if (s_parts.Count > 0) return;
      s_parts.Add(new HudLeft());
      s_parts.Add(new HudRight());
      s_parts.Add(new HudCompass());
      s_parts.Add(new HudMap());
      s_parts.Add(new HudBoss());
      s_parts.Add(new HudQuiver());
    }

    // --- frame ---

    // Decides whether our HUD is up, and builds or tears it down.
    public static void Tick() {
      if (s_failed) return;
      try {
        var hud = Hud.instance;
        bool go = hud && HudSettings.On && Player.m_localPlayer;
        if (go && !HudArt.Ready) {
          go = false;
          if (!s_toldNoArt)
            Jotunn.Logger.LogWarning("Olympian HUD: no art found; the game's HUD stays");
          s_toldNoArt = true;
        }
        if (!go) {
          if (s_root) TearDown();
          return;
        }
        if (hud != s_hud || !s_root) Build(hud);
      } catch (Exception e) {
        s_failed = true;
        Jotunn.Logger.LogWarning(
          "Olympian HUD is off for this session (" + e + ")");
        TearDown();
      }
    }

    // Our own root is sized to exactly the HUD canvas's screen window (its
    // RectTransform corners) and centred on it, and the parts position
    // themselves in that window.
    static void Build(Hud hud) {
      TearDown();
      s_hud = hud;
      if (!hud.m_rootObject) return;
      MakeParts();
      var go = new GameObject("OLY_Hud", typeof(RectTransform));
      go.layer = hud.m_rootObject.layer;
      s_root = (RectTransform)go.transform;
      s_root.SetParent(hud.m_rootObject.transform, false);
      s_root.SetAsLastSibling();
      s_fitPos = new Vector3(float.NaN, 0, 0);
      Fit();
      HudFade.Reset();
      go.AddComponent<Driver>();
      foreach (var p in s_parts)
        p.Root = null;
      s_parts.ForEach(p => { p.Failed = false; p.Live = false; });
    }

    static void TearDown() {
      Showing = false;
      var hud = s_hud ? s_hud : Hud.instance;
      foreach (var p in s_parts) {
        if (p.Root) Safe(p, () => p.Off(hud));
        p.Root = null;
        p.Live = false;
      }
      s_hide.ShowAll();
      if (s_root) UnityEngine.Object.Destroy(s_root.gameObject);
      s_root = null;
      s_hud = null;
    }

    // The size and position of our HUD root: the HUD canvas's screen
    // window, from its RectTransform's corners. While the game's HUD is
    // hidden the last position is forgotten, so it is fitted again once the
    // HUD shows.
    static void Fit() {
      if (s_hud && s_hud.m_rootObject && !s_hud.IsVisible()) {
        s_fitPos = new Vector3(float.NaN, 0, 0);
        return;
      }
      var canvas = s_root.GetComponentInParent<Canvas>();
      if (!canvas) return;
      // The root canvas's RectTransform is the game's screen window; read it
      // from its own corners.
      var rectTf = (RectTransform)canvas.rootCanvas.transform;
      var res = s_root.parent;
      var c = new Vector3[4];
      rectTf.GetWorldCorners(c);
      var pos = (c[0] + c[2]) * 0.5f;
      float sx = res.lossyScale.x, sy = res.lossyScale.y;
      // Keep the last sizes on a degenerate lossy scale.
      if (Mathf.Abs(sx) < 1e-6f || Mathf.Abs(sy) < 1e-6f) return;
      var fitSize = new Vector2(
        (c[2].x - c[0].x) / sx, (c[2].y - c[0].y) / sy);
      if (pos == s_fitPos && fitSize == s_fitSize) return;
      s_fitPos = pos;
      s_fitSize = fitSize;
      s_root.anchorMin = s_root.anchorMax = new Vector2(0.5f, 0.5f);
      s_root.pivot = new Vector2(0.5f, 0.5f);
      s_root.sizeDelta = fitSize;
      s_root.position = pos;
    }

    // --- late ---

    // Runs late in the frame: the parts are built, ticked and shown or
    // hidden, and the game's parts they replace are hidden.
    static void Late() {
      var hud = s_hud;
      var p = Player.m_localPlayer;
      if (!hud || !s_root || !p) {
        Showing = false;
        return;
      }
      Fit();
      Showing = true;
      float dt = Time.deltaTime;
      HudFade.Tick(p, dt);
      s_targets.Clear();
      foreach (var part in s_parts) {
        bool want = !part.Failed && part.Wanted;
        if (want && !part.Root) {
          Safe(part, () => part.Build(s_root, hud));
          want = !part.Failed && part.Root;
        }
        bool shown = false, covered = false;
        if (want) Safe(part, () => shown = part.Tick(p, hud, dt));
        if (shown) Safe(part, () => covered = part.Covered(p));
        if (part.Root) {
          bool visNow = shown && !part.Failed;
          bool active = visNow && !covered;
          if (part.Root.gameObject.activeSelf != active)
            part.Root.gameObject.SetActive(active);
          // Just stopped showing: turn back what the part changed.
          if (part.Live && !visNow) Safe(part, () => part.Off(hud));
          part.Live = visNow;
          if (visNow) Safe(part, () => part.Replaces(hud, s_targets));
          if (part.Failed && part.Root) {
            UnityEngine.Object.Destroy(part.Root.gameObject);
            part.Root = null;
          }
        }
      }
      // The game's key hints along the bottom right, and the admin icons
      // shown in the same corner, can be hidden.
      if (HudSettings.HideKeyHints != null && HudSettings.HideKeyHints.Value) {
        if (KeyHints.instance)
          s_targets.Add(KeyHints.instance.transform);
        var other = OtherHints(hud);
        if (other) s_targets.Add(other);
      }
      s_hide.Apply(s_targets);
    }

    // Zen's admin status icons, shown in the same corner as the hints: found
    // by name under the HUD root, and looked for again once a second while
    // they are not there (they are made by another mod).
    static Transform OtherHints(Hud hud) {
      if (s_zen) return s_zen;
      if (Time.time < s_zenLookAt) return null;
      s_zenLookAt = Time.time + 1f;
      s_zen = hud.m_rootObject ? hud.m_rootObject.transform.Find(ZenAdminIcons) : null;
      return s_zen;
    }

    // One part's call behind a try: a failing part is turned off for the
    // session and the rest keep going.
    static void Safe(HudPart part, Action a) {
      if (part.Failed) return;
      try {
        a();
      } catch (Exception e) {
        part.Failed = true;
        Jotunn.Logger.LogWarning(
          "Olympian HUD: the " + part.Name + " part is off for this session ("
          + e + ")");
        try { part.Off(s_hud ? s_hud : Hud.instance); }
        catch { }
      }
    }

    // The root's own script: runs Late() in its LateUpdate while it is the
    // current root, and gives the game's parts back when it is destroyed.
    private sealed class Driver : MonoBehaviour {
      void LateUpdate() {
        if (s_failed || transform != s_root) return;
        try { Late(); }
        catch (Exception e) {
          s_failed = true;
          Jotunn.Logger.LogWarning(
            "Olympian HUD is off for this session (" + e + ")");
          TearDown();
        }
      }
      void OnDestroy() {
        if (transform == s_root)
          s_hide.ShowAll();
      }
    }
  }
}
