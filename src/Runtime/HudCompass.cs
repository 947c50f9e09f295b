using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime
{
    /// <summary>The compass strip with its pins, and the day clock beside it.</summary>
    /// <remarks>
    /// Placement comes from the art's numbers where they are present (compass, compass.letters,
    /// compass.pins, compass.ticks, clock), relative to the top centre of a 1920x1080 screen.
    /// The ticks span the configured field of view, so a bearing lands where the compass says it does.
    /// </remarks>
    internal sealed class HudCompass : HudPart
    {
        private const int PerRow = 4;
        private const float PinSize = 18f;
        private const float SameBearing = 12f;
        private const float LookAt = 30f;
        private const int Stack = 3;

        private List<KeyValuePair<int, Image>> m_ticks = new List<KeyValuePair<int, Image>>();
        private List<KeyValuePair<int, TextMeshProUGUI>> m_letters = new List<KeyValuePair<int, TextMeshProUGUI>>();
        private List<Pin> m_pins = new List<Pin>();

        private RectTransform m_band;
        private TextMeshProUGUI m_day;
        private TextMeshProUGUI m_time;
        private float m_cy;
        private float m_letterY;
        private float m_pinY;
        private Image m_strap;
        private RectTransform m_pinRoot;
        private HotkeyBar m_hotbar;

        private float m_half = 260, m_fov = 120;
        // Held back while the status icons can still be indexed; see Effects().
        private int m_origPerRow = -1, m_laidOut = -1;
        private int m_perRow = PerRow;

        private readonly List<Seen> m_seen = new List<Seen>();
        private readonly List<List<Seen>> m_groups = new List<List<Seen>>();
        private readonly Stack<List<Seen>> m_spare = new Stack<List<Seen>>();
        private readonly List<Label> m_labels = new List<Label>();
        private readonly List<Label> m_placed = new List<Label>();

        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        private static readonly AccessTools.FieldRef<Hud, List<RectTransform>> StatusIcons =
            AccessTools.FieldRefAccess<Hud, List<RectTransform>>("m_statusEffects");

        private static readonly Color TickCol = HudUi.Rgb(204, 200, 192, 0.92156863f);
        private static readonly Color Red     = HudUi.Rgb(232, 72, 52, 1f);
        private static readonly Color Txt     = HudUi.Rgb(236, 232, 222, 1f);
        private static readonly Color Hot     = HudUi.Rgb(255, 226, 180, 1f);
        private static readonly Color Behind  = HudUi.Rgb(200, 196, 188, 1f);
        private static readonly Color TombRed   = HudUi.Rgb(255, 92, 72, 1f);
        private static readonly Color TombText  = HudUi.Rgb(255, 150, 130, 1f);
        private static readonly Color HomeGreen = HudUi.Rgb(96, 226, 104, 1f);
        private static readonly Color HomeText  = HudUi.Rgb(150, 240, 150, 1f);

        public override string Name { get { return "compass"; } }
        public override bool   Wanted { get { return HudSettings.Compass == null || HudSettings.Compass.Value || (HudSettings.Clock != null && HudSettings.Clock.Value); } }

        // The range the pins are measured and faded against.
        private static float PinRange
        {
            get { return HudSettings.PinRange == null ? 300 : Mathf.Max(1, HudSettings.PinRange.Value); }
        }

        public override void Build(RectTransform parent, Hud hud)
        {
            // Round rebuild: the lists below would still name the objects this is about to destroy.
            m_ticks.Clear(); m_letters.Clear(); m_pins.Clear(); m_shownDay = m_shownMinute = m_laidOut = -1;
            Root = HudUi.Block("OLY_HudCompass", parent, new Vector2(0.5f, 1));

            float[] c = HudArt.Numbers("compass") ?? new float[] { 0, 1018f, 260, 120 };
            m_cy = c[1] - 1080f;
            m_half = c[2]; m_fov = c[3];
            m_letterY = (HudArt.Numbers("compass.letters") ?? new float[] { 994 })[0] - 1080f;
            m_pinY    = (HudArt.Numbers("compass.pins")    ?? new float[] { 1040 })[0] - 1080f;

            // Everything on the band shares one scale.
            m_band = HudUi.Node("Band", Root);

            // The strap is what FitHotbar() measures against the hotbar.
            m_strap = TopSprite(m_band, "c_strap");

            float[] t = HudArt.Numbers("compass.ticks") ?? new float[] { 4.5f, 0.55f, 1.7f, 1.15f };
            for (int d = 0; d < 360; d += 15)
            {
                RectTransform mark = HudUi.Node("Tick" + d, m_band);
                float len = d % 45 == 0 ? t[0] : t[0] * t[1];
                float wide = d % 90 == 0 ? t[2] : t[3];
                HudUi.Place(mark, new Rect(-wide / 2, m_cy - len, wide, 2 * len));
                Image img = mark.gameObject.AddComponent<Image>();
                img.color = TickCol;
                img.raycastTarget = false;
                m_ticks.Add(new KeyValuePair<int, Image>(d, img));
            }

            // After the ticks, so the pin sprites stand in front of them.
            m_pinRoot = HudUi.Node("Pins", m_band);
            // The marker goes on top of the ticks and the pins.
            TopSprite(m_band, "c_marker");

            // Cardinal letters large, north in red; the intercardinals smaller and slightly faded.
            var labels = new (int, string)[]
            {
                (0, "N"), (90, "E"), (180, "S"), (270, "W"),
                (45, "NE"), (135, "SE"), (225, "SW"), (315, "NW"),
            };
            for (int d = 0; d < labels.Length; d++)
            {
                (int b, string s) = labels[d];
                bool cap = s.Length == 1;
                Color col = s == "N" ? Red : Txt;
                if (!cap) col.a = 0.80392156862745f;
                TextMeshProUGUI t2 = HudUi.Text(m_band, s, HudArt.Norse, cap ? 23f : 16, col,
                    0, m_letterY, 40, 24, TextAlignmentOptions.Center, 0.22f);
                t2.text = s;
                m_letters.Add(new KeyValuePair<int, TextMeshProUGUI>(b, t2));
            }

            // The clock: day on the left, phase and time on the right.
            float[] cl = HudArt.Numbers("clock") ?? new float[] { -306, 306, 948 };
            float cy = cl[2] - 1080f;
            m_day  = HudUi.Text(Root, "Day",  HudArt.Norse, 20, Txt, cl[0] + 100, cy, 200, 24, TextAlignmentOptions.Left,  0.30f);
            m_time = HudUi.Text(Root, "Time", HudArt.Norse, 20, Txt, cl[1] - 150, cy, 300, 24, TextAlignmentOptions.Right, 0.30f);
            Scale();
        }

        /// <summary>One of c_marker/c_strap: a top-anchored strip at the band's scale, raised.</summary>
        private static Image TopSprite(RectTransform parent, string name)
        {
            Image s = HudUi.Sprite(parent, name);
            if (s == null) return null;
            RectTransform rt = s.rectTransform;
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, rt.anchoredPosition.y - 1080f);
            return s;
        }

        /// <summary>
        /// The compass's wanted scale: 1.15 times the configured compass size percentage.
        /// </summary>
        public static float Size
        {
            get { return 1.15f * (HudSettings.CompassSize == null ? 100 : HudSettings.CompassSize.Value) / 100; }
        }

        /// <summary>What is actually on screen right now: Size, shrunk to clear the hotbar.</summary>
        public static float Drawn = 1.15f;

        private void Scale()
        {
            float s = FitHotbar(Size);
            Drawn = s;
            if (Root && Mathf.Abs(Root.localScale.x - s) > 0.0005f) Root.localScale = new Vector3(s, s, 1f);
        }

        private float FitHotbar(float want)
        {
            float scale = want;
            if (m_strap && Root && Root.localScale.x > 0.0001f)
            {
                if (!m_hotbar && Hud.instance)
                    foreach (HotkeyBar h in Hud.instance.GetComponentsInChildren<HotkeyBar>(true))
                        if (h.name == "HotKeyBar") { m_hotbar = h; break; }

                // The right edge of the hotbar's visible elements.
                float hotbarRight = float.MinValue;
                if (m_hotbar && m_hotbar.gameObject.activeInHierarchy)
                {
                    foreach (Transform child in m_hotbar.transform)
                    {
                        if (!child.gameObject.activeInHierarchy) continue;
                        RectTransform rt = child as RectTransform;
                        if (rt == null) continue;
                        rt.GetWorldCorners(m_c4);
                        hotbarRight = Mathf.Max(hotbarRight, m_c4[2].x);
                    }
                }

                if (hotbarRight > float.MinValue)
                {
                    m_strap.rectTransform.GetWorldCorners(m_c4);
                    float centre = Root.position.x;
                    float right = (centre - m_c4[0].x) / Root.localScale.x;
                    // Shrinking below this only makes what is left unreadable.
                    const float floor = 0.30f;
                    // The gap kept between the strap and the hotbar, in the band's own px.
                    const float gap = 12;
                    float room = centre - hotbarRight - gap * Mathf.Abs(m_band.lossyScale.x / Root.localScale.x);
                    if (right > 0) scale = Mathf.Clamp(room / right, want * floor, want);
                }
            }
            // Ease towards the new scale rather than jumping to it.
            if (m_fit <= 0) m_fit = scale;
            m_fit = Mathf.MoveTowards(m_fit, scale, Time.unscaledDeltaTime * want * 1.5f);
            return m_fit;
        }
        private float m_fit;

        private const float RowStep = 14f;
        private const float Gap = 6f;

        public override bool Covered(Player p) { return OlyHud.BigMap || InventoryGui.IsVisible(); }

        // 0 never hides, 1 hides overlapping labels, 2 moves them up a row first, 3 slides the first row apart.
        public static int LabelMode = 2;

        public override bool Tick(Player p, Hud hud, float dt)
        {
            Effects(hud, m_perRow);
            Minimap mm = Minimap.instance;
            HudPlayers.MapTick((HudSettings.Compass == null || HudSettings.Compass.Value) && PlayersOn);
            if (OlyHud.BigMap || InventoryGui.IsVisible()) return true;

            Scale();
            bool band = HudSettings.Compass == null || HudSettings.Compass.Value;
            HudUi.Show(m_band, band);
            if (band) Band(p, mm);

            bool time = HudSettings.Clock != null && HudSettings.Clock.Value && EnvMan.instance;
            HudUi.Show(m_day, time);
            HudUi.Show(m_time, time);
            if (time) Clock();

            m_perRow = FitColumns(hud, band, time);
            return true;
        }

        /// <summary>Give the effects row back when the part is switched off.</summary>
        public override void Off(Hud hud) { Effects(hud, -1); HudPlayers.MapTick(false); }

        // One setting, two rails: the compass band's pins and the pins on the open map.
        private static bool PlayersOn { get { return On(HudSettings.Players) && !Game.m_noMap; } }

        /// <summary>
        /// Where a player whose pin this is actually stands, matched through their filtered name,
        /// which is what the shared map pin carries, or their raw name.
        /// </summary>
        private static Vector3 MatePos(Minimap.PinData pin)
        {
            if (string.IsNullOrEmpty(pin.m_name)) return pin.m_pos;
            Player self = Player.m_localPlayer;
            foreach (Player mate in Player.GetAllPlayers())
            {
                if (!mate || mate == self || mate.IsDead()) continue;
                string raw = mate.GetPlayerName();
                if (string.IsNullOrEmpty(raw)) continue;
                // Filtered names are cached by raw name.
                string shown;
                if (!s_shownNames.TryGetValue(raw, out shown))
                {
                    ZDOID z = mate.GetZDOID();
                    shown = CensorShittyWords.FilterUGC(raw, UGCType.PlayerName, z.UserID);
                    if (s_shownNames.Count > 256) s_shownNames.Clear();
                    s_shownNames[raw] = shown;
                }
                if (shown == pin.m_name || raw == pin.m_name) return mate.transform.position;
            }
            return pin.m_pos;
        }
        private static Dictionary<string, string> s_shownNames = new Dictionary<string, string>();

        private static bool On(ConfigEntry<bool> e) { return e == null || e.Value; }

        private float Heading()
        {
            GameCamera cam = GameCamera.instance;
            // The camera's own yaw, which is what the ticks measure.
            if (!cam) return Player.m_localPlayer ? Player.m_localPlayer.transform.eulerAngles.y : 0;
            return cam.transform.eulerAngles.y;
        }

        /// <summary>x across the band, or NaN where the bearing is outside the field of view.</summary>
        private float X(float heading, float bearing)
        {
            float off = Mathf.DeltaAngle(heading, bearing);
            if (Mathf.Abs(off) > m_fov / 2f) return float.NaN;
            return off / (m_fov / 2f) * m_half;
        }

        public static int PinFont = 2;            // 0 Averia, otherwise Norse; 2 also sets the labels two sizes up

        private int m_pinFontShown;
        private void Band(Player p, Minimap mm)
        {
            float heading = Heading();
            // Ticks and letters only move along the band; those outside the view are hidden.
            foreach (KeyValuePair<int, Image> kv in m_ticks)
            {
                float x = X(heading, kv.Key);
                bool show = !float.IsNaN(x);
                HudUi.Show(kv.Value, show);
                if (show) SetX(kv.Value.rectTransform, x - kv.Value.rectTransform.sizeDelta.x / 2);
            }
            foreach (KeyValuePair<int, TextMeshProUGUI> kv in m_letters)
            {
                float x = X(heading, kv.Key);
                bool show = !float.IsNaN(x);
                HudUi.Show(kv.Value, show);
                if (show) SetX(kv.Value.rectTransform, x - kv.Value.rectTransform.sizeDelta.x / 2);
            }

            int n = mm ? DrawPins(p, mm, heading) : 0;
            for (int d = n; d < m_pins.Count; d++) { HudUi.Show(m_pins[d].Icon, false); HudUi.Show(m_pins[d].Dist, false); }
        }

        private int DrawPins(Player p, Minimap mm, float h)
        {
            List<Minimap.PinData> all = Pins(mm);
            if (all == null) return 0;
            float range = PinRange;
            Vector3 pos = p.transform.position;

            // Keep only what the compass can show, and measure each one once.
            m_seen.Clear();
            foreach (Minimap.PinData pin in all)
            {
                if (pin == null || !pin.m_icon) continue;
                bool mate = pin.m_type == Minimap.PinType.Player;
                bool far = false;
                if (mate ? !PlayersOn || !HudPlayers.Wants(pin.m_name, out far) : !Shown(pin.m_type)) continue;
                // A mate is read where they stand now, not where the last map pass put them.
                Vector3 at = mate ? MatePos(pin) : pin.m_pos;
                Vector3 d = at - pos; d.y = 0;
                float dist = d.magnitude;
                // Your own grave and bed show at any range while their settings are on.
                bool grave = pin.m_type == Minimap.PinType.Death && pin.m_ownerID == 0L && On(HudSettings.TombAlways);
                bool home  = pin.m_type == Minimap.PinType.Bed && pin.m_ownerID == 0L && On(HudSettings.HomeAlways);
                if (!grave && !home && !far && dist >= range) continue;
                if (dist < 1f) continue;                       // under your own feet
                float x = X(h, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
                if (float.IsNaN(x)) continue;
                m_seen.Add(new Seen { Pin = pin, X = x, Dist = dist, Own = grave, Home = home, Mate = mate, Far = far });
            }
            m_seen.Sort(delegate(Seen a, Seen b) { return a.Dist.CompareTo(b.Dist); });

            // Pins on nearly the same bearing stack: the nearest one sits on the band, the rest
            // step up and aside from it, each with its own distance.
            foreach (List<Seen> old in m_groups) { old.Clear(); m_spare.Push(old); }
            m_groups.Clear();
            foreach (Seen s in m_seen)
            {
                List<Seen> group = null;
                // Graves, beds, far-off and player pins keep their own bearings and never stack.
                if (!s.Alone)
                    foreach (List<Seen> g in m_groups)
                        if (!g[0].Alone && Mathf.Abs(g[0].X - s.X) < SameBearing) { group = g; break; }
                if (group == null)
                {
                    group = m_spare.Count > 0 ? m_spare.Pop() : new List<Seen>();
                    m_groups.Add(group);
                }
                if (group.Count < Stack) group.Add(s);
            }

            // The group the reading is taken from: the nearest one to dead ahead.
            List<Seen> focal = null; float near = LookAt;
            foreach (List<Seen> g in m_groups) if (Mathf.Abs(g[0].X) < near) { near = Mathf.Abs(g[0].X); focal = g; }

            int used = 0;
            m_labels.Clear();

            // Stacked pins: smaller and fainter, stepping up and aside; their labels go on higher rows.
            foreach (List<Seen> g in m_groups)
                for (int d = 1; d < g.Count; d++)
                {
                    Seen s = g[d];
                    float fade = Fade(s.Dist, range);
                    Pin ui = Get(used++);
                    PinIcon(ui, s.Pin, g[0].X + 9 * d, m_cy + 3 * d, 13.5f, fade * 0.7f);
                    m_labels.Add(new Label { Ui = ui, Text = Metres(s.Dist), X = g[0].X, Row = d,
                        Size = 11, Col = Behind, Alpha = fade, Rank = 1000 + d * 100 + Mathf.RoundToInt(s.Dist) / 1000f });
                }

            foreach (List<Seen> g in m_groups)
            {
                Seen s = g[0];
                bool focus = g == focal;
                float fade = s.Always ? 1f : Fade(s.Dist, range);
                if (focus) fade = Mathf.Max(fade, 0.75f);  // the one being read never thins out

                // Graves and beds sit larger than an ordinary pin.
                float size = s.Own || s.Home ? 21.6f : PinSize;
                Pin ui = Get(used++);
                PinIcon(ui, s.Pin, s.X, m_cy, size, fade);
                if (s.Own) ((Graphic)ui.Icon).color = TombRed;
                else if (s.Home) ((Graphic)ui.Icon).color = HomeGreen;

                string text = Metres(s.Dist);
                // Only players and the bearing being read carry a name, which keeps a crowd legible.
                if (s.Mate || focus)
                {
                    string name = PinName(s.Pin);
                    if (name.Length > 0) text = name + "  ·  " + text;
                }
                m_labels.Add(new Label { Ui = ui, Text = text, X = s.X, Row = 0, Size = RowStep,
                    Col = s.Own ? TombText : s.Home ? HomeText : focus ? Hot : Txt,
                    Alpha = fade, Rank = s.Always ? -2 : focus ? -1 : s.Mate ? -0.5f : s.Dist / 1000f });
            }
            Labels();
            return used;
        }

        /// <summary>Sizes, places and hides the pin labels.</summary>
        private void Labels()
        {
            // Font swap must not skip per-frame SetText/size/place below; just repaint glyphs.
            if (PinFont != m_pinFontShown)
            {
                m_pinFontShown = PinFont;
                foreach (Pin p in m_pins)
                    HudUi.SetFont(p.Dist, PinFont == 0 ? HudArt.Averia : HudArt.Norse);
            }

            // Font 2 reads two sizes up.
            float bump = PinFont == 2 ? 2 : 0;
            foreach (Label l in m_labels)
            {
                if (ReferenceEquals(l.Ui.Dist.font, PinFont == 0 ? HudArt.Averia : HudArt.Norse) == false)
                    HudUi.SetFont(l.Ui.Dist, PinFont == 0 ? HudArt.Averia : HudArt.Norse);
                l.Size += bump;
                if (l.Ui.Dist.text != l.Text) l.Ui.Dist.text = l.Text;
                if (Mathf.Abs(l.Ui.Dist.fontSize - l.Size) <= 0.01f) { /* same */ } else l.Ui.Dist.fontSize = l.Size;
                l.W = l.Ui.Dist.GetPreferredValues(l.Text).x;
                l.Hidden = false;
            }
            m_labels.Sort(delegate(Label a, Label b) { return a.Rank.CompareTo(b.Rank); });
            m_placed.Clear();
            // When slide is the mode, labels on the first row slide apart rather than hide.
            if (LabelMode == 3) Slide();
            foreach (Label l in m_labels)
            {
                if (LabelMode == 1 || (LabelMode == 3 && l.Row > 0)) l.Hidden = Hits(l);
                else if (LabelMode == 2)
                {
                    // Move a clashing label up a row, up to row 2, before hiding it.
                    int want = l.Row;
                    while (Hits(l) && l.Row < 2) l.Row++;
                    if (Hits(l)) { l.Row = want; l.Hidden = true; }
                }
                if (!l.Hidden) m_placed.Add(l);
            }
            foreach (Label l in m_labels)
            {
                if (l.Hidden) { HudUi.Show(l.Ui.Dist, false); continue; }
                HudUi.Place(l.Ui.Dist.rectTransform, new Rect(l.X - 110, m_pinY + RowStep * l.Row - PinSize / 2f, 220, PinSize));
                Color c = l.Col; c.a = l.Alpha;
                l.Ui.Dist.color = c;
                HudUi.Show(l.Ui.Dist, true);
            }
        }

        /// <summary>Would this label overlap one already placed on its own row?</summary>
        private bool Hits(Label l)
        {
            if (LabelMode == 0) return false;
            foreach (Label o in m_placed)
                if (o.Row == l.Row && Mathf.Abs(o.X - l.X) < (o.W + l.W) / 2f + Gap) return true;
            return false;
        }

        /// <summary>
        /// Pushes overlapping first-row labels apart, evenly, for up to eight passes. Only the
        /// words move; the pins stay on their bearings.
        /// </summary>
        private List<Label> m_row0 = new List<Label>();
        private void Slide()
        {
            m_row0.Clear();
            foreach (Label l in m_labels) if (l.Row == 0) m_row0.Add(l);
            m_row0.Sort(delegate(Label a, Label b) { return a.X.CompareTo(b.X); });
            for (int pass = 0; pass < 8; pass++)
            {
                bool moved = false;
                for (int i = 0; i + 1 < m_row0.Count; i++)
                {
                    Label a = m_row0[i], b = m_row0[i + 1];
                    float need = (a.W + b.W) / 2f + Gap - (b.X - a.X);
                    if (need <= 0) continue;
                    a.X -= need / 2; b.X += need / 2; moved = true;
                }
                if (!moved) break;
            }
        }

        private static string Metres(float d)
        {
            // Metres while they round below 1000, else km with one decimal.
            if (d < 999.5f) return Mathf.RoundToInt(d) + " m";
            return (d / 1000f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " km";
        }

        private static float Fade(float dist, float range)
        {
            return Mathf.Clamp01(1f - dist / range);
        }

        // The pin's own words. Pins the player wrote carry their label; unnamed pins are looked up
        // by the location sprite that stands for them. Nameless pins get no name.
        private static string PinName(Minimap.PinData pin)
        {
            string n = pin.m_name;
            if (string.IsNullOrEmpty(n) && pin.m_type == Minimap.PinType.None) n = LocationName(pin.m_icon);
            if (string.IsNullOrEmpty(n)) return "";
            // Names held as localisation keys are resolved.
            if (n.IndexOf('$') >= 0 && Localization.instance != null) n = Localization.instance.Localize(n);
            n = n.Trim();
            return n.Length <= 28 ? n : n.Substring(0, 26) + "...";
        }

        /// <summary>What to call the pin a location spawns, given its sprite.</summary>
        private static string LocationName(Sprite icon)
        {
            Minimap mm = Minimap.instance;
            if (!icon || !mm || mm.m_locationIcons == null) return "";
            foreach (Minimap.LocationSpriteData d in mm.m_locationIcons)
            {
                if (d.m_icon != icon || string.IsNullOrEmpty(d.m_name)) continue;
                string name = d.m_name.ToLowerInvariant();
                if (name.Contains("vendor") || name.Contains("haldor")) return Named("$npc_haldor", "Haldor");
                if (name.Contains("hildir")) return Named("$npc_hildir", "Hildir");
                if (name.Contains("bogwitch")) return Named("$npc_bogwitch", "Bog Witch");
                if (name.Contains("starttemple")) return "Sacrificial stones";
                return d.m_name.Replace('_', ' ');
            }
            return "";
        }

        private static string Named(string token, string english)
        {
            if (Localization.instance == null) return english;
            string s = Localization.instance.Localize(token);
            return string.IsNullOrEmpty(s) || s.StartsWith("[") || s == token ? english : s;
        }

        /// <summary>Pins the compass itself can show: all but players, shouts, event areas and random events.</summary>
        private static bool Shown(Minimap.PinType t)
        {
            return t != Minimap.PinType.Player && t != Minimap.PinType.Shout
                && t != Minimap.PinType.EventArea && t != Minimap.PinType.RandomEvent;
        }

        private Pin Get(int i)
        {
            while (m_pins.Count <= i)
            {
                Image icon = HudUi.Centred(m_pinRoot, "Pin" + m_pins.Count, null, 0, m_cy, PinSize, PinSize);
                TextMeshProUGUI dist = HudUi.Text(m_pinRoot, "Dist" + m_pins.Count,
                    HudArt.Averia, RowStep, Txt, 0, m_pinY, 220, PinSize,
                    TextAlignmentOptions.Center, 0.22f);
                m_pins.Add(new Pin { Icon = icon, Check = CheckMark(icon), Dist = dist });
            }
            return m_pins[i];
        }

        private sealed class Pin { public Image Icon, Check; public TextMeshProUGUI Dist; }

        private struct Seen
        {
            public Minimap.PinData Pin;
            public float X, Dist;
            public bool Own, Home, Mate, Far;
            public bool Always { get { return Own || Home || Far; } }
            public bool Alone { get { return Always || Mate; } }
        }

        private sealed class Label
        {
            public Pin Ui;
            public string Text;
            public float X, Size, Alpha, Rank, W;
            public int Row;
            public Color Col;
            public bool Hidden;
        }

        /// <summary>The cross drawn over a checked pin, filling the icon, hidden until used.</summary>
        private static UnityEngine.UI.Image CheckMark(UnityEngine.UI.Image icon)
        {
            if (!s_checkTried)
            {
                s_checkTried = true;
                s_checkSprite = ThickCross();
                s_checkColor = UnityEngine.Color.white;
            }
            var go = new UnityEngine.GameObject("Checked", new System.Type[] { typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Image) });
            var rt = (UnityEngine.RectTransform)go.transform;
            rt.SetParent(icon.rectTransform, false);
            rt.anchorMin = UnityEngine.Vector2.zero; rt.anchorMax = UnityEngine.Vector2.one;
            rt.offsetMin = rt.offsetMax = UnityEngine.Vector2.zero;
            var img = go.GetComponent<UnityEngine.UI.Image>();
            img.sprite = s_checkSprite; img.raycastTarget = false;
            img.preserveAspect = true;
            go.SetActive(false);
            return img;
        }

        // A red diagonal cross drawn in code: two anti-aliased arms rotated by 45 degrees on a 64 px texture.
        private static UnityEngine.Sprite ThickCross()
        {
            try
            {
                const int size = 64; const float centre = (size - 1) / 2f, arm = 29.3f, half = 5.833333333333333f;
                var texture = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false) { name = "OLY_CompassCross" };
                texture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                var pixels = new UnityEngine.Color32[size * size];
                var red = new UnityEngine.Color(0.86f, 0.16f, 0.12f);
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        float dx = x - centre, dy = y - centre;
                        // Rotate into the arms' frame; each arm is a soft-edged rectangle, and the
                        // stronger of the two wins so the crossing does not double up.
                        float u = (dx + dy) * 0.70710677f, v = (dx - dy) * 0.70710677f;
                        float a = UnityEngine.Mathf.Clamp01(half - UnityEngine.Mathf.Abs(v)) * UnityEngine.Mathf.Clamp01(arm - UnityEngine.Mathf.Abs(u));
                        float b = UnityEngine.Mathf.Clamp01(half - UnityEngine.Mathf.Abs(u)) * UnityEngine.Mathf.Clamp01(arm - UnityEngine.Mathf.Abs(v));
                        pixels[y * size + x] = (UnityEngine.Color32)new UnityEngine.Color(red.r, red.g, red.b, UnityEngine.Mathf.Max(a, b));
                    }
                texture.SetPixels32(pixels);
                texture.Apply(false, true);
                return UnityEngine.Sprite.Create(texture, new UnityEngine.Rect(0, 0, size, size), new UnityEngine.Vector2(0.5f, 0.5f), 100f);
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("compass cross failed: " + e.Message); return null; }
        }
        private static UnityEngine.Color s_checkColor = UnityEngine.Color.white;
        private static bool s_checkTried;
        private static UnityEngine.Sprite s_checkSprite;

        private void PinIcon(Pin ui, Minimap.PinData pin, float x, float y, float size, float alpha)
        {
            if (ui.Icon.sprite != pin.m_icon) ui.Icon.sprite = pin.m_icon;
            HudUi.Place(ui.Icon.rectTransform, new Rect(x - size / 2f, y - size / 2f, size, size));
            ui.Icon.color = new Color(1f, 1f, 1f, alpha);
            HudUi.Show(ui.Icon, true);
            // Checked pins get the cross over them, at the pin's own fade.
            bool checkNow = pin.m_checked && ui.Check && ui.Check.sprite;
            if (checkNow) { var c = s_checkColor; c.a *= alpha; ui.Check.color = c; }
            HudUi.Show(ui.Check, checkNow);
        }

        /// <summary>Move a top-anchored element along the band without touching anything else.</summary>
        private static void SetX(RectTransform rt, float x)
        {
            Vector2 p = rt.anchoredPosition;
            // Anything under a hundredth of a pixel is left alone.
            if (Mathf.Abs(p.x - x) > 0.01f) rt.anchoredPosition = new Vector2(x, p.y);
        }

        // Phase names by the hour they begin at.
        private static readonly KeyValuePair<int, string>[] Phases =
        {
            new KeyValuePair<int, string>(0,  "$oly_hud_midnight"),
            new KeyValuePair<int, string>(1,  "$oly_hud_night"),
            new KeyValuePair<int, string>(5,  "$oly_hud_dawn"),
            new KeyValuePair<int, string>(7,  "$oly_hud_morning"),
            new KeyValuePair<int, string>(11, "$oly_hud_noon"),
            new KeyValuePair<int, string>(13, "$oly_hud_afternoon"),
            new KeyValuePair<int, string>(16, "$oly_hud_evening"),
            new KeyValuePair<int, string>(18, "$oly_hud_night"),
        };

        private int m_shownMinute = -1, m_shownDay = -1;

        /// <summary>The day number, and the phase with the time of day. Updated once a game minute.</summary>
        private void Clock()
        {
            EnvMan env = EnvMan.instance;
            int minute = Mathf.FloorToInt(env.GetDayFraction() * 1440f) % 1440;
            int day = env.GetDay();
            if (day != m_shownDay) { m_shownDay = day; m_day.text = string.Format(T("$oly_hud_day"), day); }
            if (minute == m_shownMinute) return;
            m_shownMinute = minute;

            int h = minute / 60, m = minute % 60;
            string phase = Phases[0].Value;
            foreach (KeyValuePair<int, string> p in Phases)
                if (h >= p.Key) phase = p.Value;

            string when;
            if (HudSettings.ClockFormat != null && HudSettings.ClockFormat.Value == HudSettings.ClockMode.Hours24)
                when = h.ToString("00") + ":" + m.ToString("00");
            else
            {
                int h12 = h % 12 == 0 ? 12 : h % 12;
                when = h12 + ":" + m.ToString("00") + (h < 12 ? " AM" : " PM");
            }
            m_time.text = T(phase) + "  ·  " + when;
        }

        /// <summary>
        /// How many effect icons fit on a row without running under the strap or the clock.
        /// </summary>
        /// <remarks>
        /// Measured from the first icon's centre, leftwards by the row's steps and by the widest of
        /// half an icon and half of any visible icon label.
        /// </remarks>
        /// <returns>Columns per row, never below 1.</returns>
        private int FitColumns(Hud hud, bool compass, bool clock)
        {
            List<RectTransform> icons = StatusIcons(hud);
            if (icons == null || icons.Count == 0 || !icons[0] || !m_band)
                return m_perRow;

            // Nothing to be under: the effects row keeps its default.
            float limit = float.MinValue;
            if (compass && m_strap) limit = Right(m_strap.rectTransform, limit);
            if (clock && m_time)    limit = Mathf.Max(limit, TextRight(m_time));
            if (limit == float.MinValue) return PerRow;

            float band = Mathf.Abs(m_band.lossyScale.x);
            const float margin = 10;                 // between the last icon and what is above it

            RectTransform icon = icons[0];
            icon.GetWorldCorners(m_c4);
            float centre = (m_c4[0].x + m_c4[2].x) * 0.5f;
            float leftHalf = (m_c4[2].x - m_c4[0].x) * 0.5f;
            foreach (RectTransform each in icons)
            {
                if (!each) continue;
                TMP_Text label = each.GetComponentInChildren<TMP_Text>();
                if (label && label.gameObject.activeInHierarchy)
                    leftHalf = Mathf.Max(leftHalf, label.preferredWidth * Mathf.Abs(label.rectTransform.lossyScale.x) * 0.5f);
            }

            float step = hud.m_statusEffectSpacing * Mathf.Abs(icon.parent ? icon.parent.lossyScale.x : icon.lossyScale.x);
            for (int n = PerRow; n > 1; n--)
            {
                if (centre - (n - 1) * step - leftHalf >= limit + margin * band) return n;
            }
            return 1;
        }

        private readonly Vector3[] m_c4 = new Vector3[4];
        private float Right(RectTransform rt, float r)
        {
            rt.GetWorldCorners(m_c4);
            return Mathf.Max(r, m_c4[2].x);
        }

        private float TextRight(TextMeshProUGUI t)
        {
            // The right edge of the text's rect, in world space.
            t.rectTransform.GetWorldCorners(m_c4);
            return m_c4[2].x;
        }

        /// <summary>Re-lays the effects out, only when its own inputs change.</summary>
        private void Effects(Hud hud, int perRow)
        {
            if (!hud) return;
            if (m_origPerRow < 0) m_origPerRow = hud.m_effectsPerRow;
            int want = perRow > 0 ? perRow : m_origPerRow;
            if (want <= 0) return;

            List<RectTransform> icons = StatusIcons(hud);
            int key = (icons == null ? 0 : icons.Count) * 100 + want;
            if (hud.m_effectsPerRow == want && m_laidOut == key) return;
            hud.m_effectsPerRow = want;
            m_laidOut = key;
            if (icons == null) return;

            float step = hud.m_statusEffectSpacing;
            for (int d = 0; d < icons.Count; d++)
            {
                if (!icons[d]) continue;
                int row = d / want, col = d - row * want;
                // Columns run leftwards from 4 px in; rows stack downwards.
                icons[d].anchoredPosition = new Vector2(-4 - col * step, -row * step);
            }
            // Handed back: forget the layout so a later call lays it out again.
            if (perRow < 0) m_laidOut = -1;
        }

        private static string T(string token)
        {
            return Jotunn.Managers.LocalizationManager.Instance.TryTranslate(token);
        }
    }
}
