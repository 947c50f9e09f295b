/*
 * Adds a toggle button and a player list panel to the large map, and stores per-player display
 * choices that other code reads through Wants. MapTick is the entry point and runs every frame: it
 * hides everything when the large map is closed, and it rebuilds when the Minimap instance changes
 * or the button was destroyed. It positions the button and panel, and while the panel is open it
 * calls Fill every half second. Build and CloneBox create the widgets once per map. They leave
 * shared state (s_srcBox, s_btnLabel, s_btnIcon, _textW) that LayOut and Place read afterwards.
 * Choices live in s_flags, which Load fills from the local player's custom data and Set writes
 * back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime
{
    ///<summary>
    /// The large map's "compass players" button and panel.
    ///
    /// The button is a copy of the map's own "Visible to other players" box, with its scripts removed, its children mirrored and its label replaced. If that copy cannot be made, a plain Jotunn button is used instead. The panel lists the other players who share their position, with a show/hide and an any-distance toggle for each.
    ///</summary>
    internal static class HudPlayers
    {
        // Per player, kept on the character's custom data. One line each, "name<TAB>flags", bit 1 hidden, bit 2 any distance.
        private const string SaveKey = "oly_compass_players";
        /// <summary>
        /// Bit values stored per name; a value of 3 means hidden and any distance together.
        /// </summary>
        private const int HiddenFlag = 1, FarFlag = 2;
        /// <summary>
        /// Number of row widgets built, so at most this many players are listed at once.
        /// </summary>
        private const int Slots = 10;
        private const float PanelW = 560f;
        private const float Pad = 22f;
        private const float TitleH = 44f;
        private const float RowH = 38f;
        private const float NameW = 230f;
        private const float BtnW = 128f;
        private const float BtnH = 30f;
        private const float ButtonW = 210f;
        private const float ButtonH = 36f;
        /// <summary>
        /// Name to flag bits for the player in s_loadedFor; names with no entry count as 0, meaning
        /// shown and in range.
        /// </summary>
        private static readonly Dictionary<string, int> s_flags = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Player whose save data s_flags holds, so Load reparses only when the local player object
        /// changes.
        /// </summary>
        private static Player s_loadedFor;
        /// <summary>
        /// Parses lazily and at most once per player object; every read and write calls it first so
        /// s_flags never belongs to a previous character.
        /// </summary>
        private static void Load()
        {
            Player p = Player.m_localPlayer;
            if (p == s_loadedFor) return;
            s_loadedFor = p;
            s_flags.Clear();
            string s;
            // Clearing happens before this check, so a player with no saved data ends up with an
            // empty table.
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(SaveKey, out s) || string.IsNullOrEmpty(s)) return;
            string[] lines = s.Split('\n');
            foreach (string line in lines)
            {
                // The value follows the last tab. A line with no tab, or with the tab first (an
                // empty name), is skipped. For example "Eir\t3" gives tab 3, key "Eir" and value
                // 3.
                int tab = line.LastIndexOf('\t');
                int v;
                if (tab <= 0 || !int.TryParse(line.Substring(tab + 1), out v)) continue;
                // Masking keeps only the two known bits, so a stored 7 loads as 3.
                s_flags[line.Substring(0, tab)] = v & 3;
            }
        }
        /// <summary>
        /// Replaces the whole flag value for a name and rewrites the entire save string from
        /// s_flags.
        /// </summary>
        private static void Set(string name, int flags)
        {
            Load();
            // A zero value drops the entry, so default players take no space in the save.
            if (flags == 0) s_flags.Remove(name); else s_flags[name] = flags;
            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null) return;
            // Once no entries remain, the key is removed from custom data instead of being stored
            // empty.
            if (s_flags.Count == 0) { p.m_customData.Remove(SaveKey); return; }
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, int> kv in s_flags)
            {
                if (b.Length > 0) b.Append('\n');
                // Tabs and newlines in names become spaces so the line format stays parseable.
                b.Append(kv.Key.Replace('\n', ' ').Replace('\t', ' ')).Append('\t').Append(kv.Value);
            }
            p.m_customData[SaveKey] = b.ToString();
        }

        ///<summary>Returns whether the player is shown; far tells whether any distance counts.</summary>
        public static bool Wants(string name, out bool far)
        {
            // Example: flags 2 gives far true and a shown result; flags 1 gives hidden; 0 gives
            // shown and in range.
            int f = Flags(name);
            far = (f & FarFlag) != 0;
            return (f & HiddenFlag) == 0;
        }
        /// <summary>
        /// Returns 0 for a null name or an unknown one.
        /// </summary>
        private static int Flags(string name)
        {
            Load();
            int v;
            return name != null && s_flags.TryGetValue(name, out v) ? v : 0;
        }

        private static Minimap s_map;
        private static GameObject s_button, s_panel;
        private static Text s_empty;
        private static readonly List<Row> s_rows = new List<Row>();
        /// <summary>
        /// One reusable panel line. Key is the filtered name that the buttons act on, and it is
        /// null while the row is unused.
        /// </summary>
        private sealed class Row { public GameObject Go; public Text Name; public Button Show, Far; public Text ShowText, FarText; public string Key; }
        /// <summary>
        /// Scratch list that Fill rebuilds on each call.
        /// </summary>
        private static readonly List<ZNet.PlayerInfo> s_list = new List<ZNet.PlayerInfo>();
        /// <summary>
        /// s_open is the panel's requested visibility. s_failed turns the whole feature off after
        /// any exception.
        /// </summary>
        private static bool s_open, s_failed;
        /// <summary>
        /// Countdown in unscaled seconds until the next Fill; it is set to 0 to force an immediate
        /// refresh.
        /// </summary>
        private static float s_refresh;

        ///<summary>Shows the button while the large map is open and wanted, and refreshes the open panel twice a second.</summary>
        public static void MapTick(bool wanted)
        {
            // After a failure nothing runs again until the class is reloaded.
            if (s_failed) return;
            try
            {
                Minimap mm = Minimap.instance;
                // Closing the map also resets s_open, so the panel always starts closed when the
                // map reopens.
                if (!wanted || mm == null || mm.m_mode != Minimap.MapMode.Large)
                {
                    s_open = false;
                    if (s_button) s_button.SetActive(false);
                    if (s_panel) s_panel.SetActive(false);
                    return;
                }
                // A new Minimap instance means the old widgets belonged to a previous UI, so
                // everything is rebuilt under the new one.
                if (mm != s_map || !s_button) Build(mm);
                // Build leaves no button when the map has no large root; the next tick tries
                // again.
                if (!s_button) return;
                if (!s_button.activeSelf) s_button.SetActive(true);
                Place(mm);
                // Compared first so SetActive is only called on an actual change.
                if (s_panel.activeSelf != s_open) s_panel.SetActive(s_open);
                // The decrement happens only while open, so the countdown stops while the panel is
                // closed.
                if (s_open && (s_refresh -= Time.unscaledDeltaTime) <= 0f)
                {
                    s_refresh = 0.5f;
                    Fill();
                }
            }
            catch (Exception ex)
            {
                s_failed = true;
                Jotunn.Logger.LogWarning($"Olympian HUD: the compass players menu is off for this session ({ex})");
                if (s_button) s_button.SetActive(false);
                if (s_panel) s_panel.SetActive(false);
            }
        }

        /// <summary>
        /// Looks up a localization token such as "$oly_hud_players_title" through Jotunn.
        /// </summary>
        private static string T(string token)
        {
            return LocalizationManager.Instance.TryTranslate(token);
        }

        /// <summary>
        /// Creates the button, the panel, its title, the empty-list note and all Slots rows,
        /// starting hidden. Earlier widgets are destroyed and s_rows is cleared first, so a rebuild
        /// never doubles the rows.
        /// </summary>
        private static void Build(Minimap mm)
        {
            s_map = mm;
            s_rows.Clear();
            s_open = false;
            if (s_button) UnityEngine.Object.Destroy(s_button);
            if (s_panel) UnityEngine.Object.Destroy(s_panel);
            Transform under = mm.m_largeRoot ? mm.m_largeRoot.transform : null;
            if (!under) return;
            GUIManager gui = GUIManager.Instance;
            Font f = gui.AveriaSerifBold ? gui.AveriaSerifBold : gui.AveriaSerif;
            Font norse = gui.NorseBold ? gui.NorseBold : f;
            // Shared click handler; setting s_refresh to 0 makes the next MapTick fill the panel
            // right away.
            UnityAction toggle = () => { s_open = !s_open; s_refresh = 0f; };
            Image look;
            GameObject box = CloneBox(mm, under, out look);
            // A non-null look means the copied map box worked. Otherwise a Jotunn button and wood
            // panel are used, and LayOut is skipped.
            if (box)
            {
                Button b = box.AddComponent<Button>();
                b.targetGraphic = look;
                // No navigation, so keyboard or gamepad focus does not move onto this button.
                b.navigation = new Navigation { mode = Navigation.Mode.None };
                b.onClick.AddListener(toggle);
            }
            else
            {
                box = gui.CreateButton(T("$oly_hud_players_button"), under, Vector2.zero, Vector2.zero, Vector2.zero, ButtonW, ButtonH);
                Text bt = box.GetComponentInChildren<Text>(true);
                if (bt) bt.fontSize = 16;
                box.GetComponent<Button>().onClick.AddListener(toggle);
            }
            box.name = "OLY_CompassPlayersButton";
            RectTransform r = (RectTransform)box.transform;
            // The current size is read before the anchors are collapsed to the bottom-left corner
            // and then reapplied as sizeDelta, so the visible size stays the same.
            Vector2 sz = r.rect.size;
            r.anchorMax = r.pivot = r.anchorMin = Vector2.zero;
            r.sizeDelta = sz;
            if (look) LayOut(r);
            s_button = box;
            // Full height for all slots: 22 + 44 + 10 × 38 + 22 = 468. Fill later shrinks it to
            // the rows in use.
            const float h = Pad + TitleH + Slots * RowH + Pad;
            if (look)
            {
                // The panel uses the same background as the copied box.
                s_panel = new GameObject("OLY_CompassPlayers", typeof(RectTransform), typeof(Image));
                s_panel.layer = box.layer;
                s_panel.transform.SetParent(under, false);
                Image g = s_panel.GetComponent<Image>();
                g.sprite = look.sprite;
                g.type = look.type;
                g.color = look.color;
                g.material = look.material;
                g.pixelsPerUnitMultiplier = look.pixelsPerUnitMultiplier;
                g.raycastTarget = true;
                s_panel.GetComponent<RectTransform>().sizeDelta = new Vector2(PanelW, h);
            }
            else
            {
                s_panel = gui.CreateWoodpanel(under, Vector2.zero, Vector2.zero, Vector2.zero, PanelW, h);
            }
            s_panel.name = "OLY_CompassPlayers";
            RectTransform p = (RectTransform)s_panel.transform;
            // A bottom-left anchor and pivot let Place position the panel in parent-relative
            // units.
            p.anchorMax = p.pivot = p.anchorMin = Vector2.zero;
            Transform pp = s_panel.transform;

            KeysWindow.Label(pp, T("$oly_hud_players_title"), norse, 26, gui.ValheimOrange, TextAnchor.MiddleCenter, Pad, 18f, PanelW - Pad * 2, TitleH);
            s_empty = KeysWindow.Label(pp, T("$oly_hud_players_none"), f, 16, Dim, TextAnchor.MiddleCenter, Pad, Pad + TitleH + 8f, PanelW - Pad * 2, BtnH);
            // Rows are stacked from the panel's top-left. Row i sits at y = 66 + i × 38, the name
            // spans x 22–252, and the two buttons sit at x 260 and 396 (260 + 128 + 8).
            for (int i = 0; i < Slots; i++)
            {
                float y = Pad + TitleH + i * RowH;
                Row row = new Row();
                row.Go = new GameObject("Row" + i.ToString(), typeof(RectTransform));
                row.Go.transform.SetParent(pp, false);
                KeysWindow.Place(row.Go, 0f, y, PanelW, RowH);
                row.Name = KeysWindow.Label(row.Go.transform, "", f, 18, Cream, TextAnchor.MiddleLeft, Pad, 0f, NameW, RowH);
                row.Name.horizontalOverflow = HorizontalWrapMode.Overflow;
                // Each closure captures its own Row, so a click acts on whatever player that row
                // currently shows.
                Row captured = row;
                row.Show = KeysWindow.MakeButton(row.Go.transform, "", 260f, 4f, BtnW, BtnH, () =>
                {
                    if (captured.Key == null) return;
                    // XOR flips one bit and keeps the other, so hiding a player does not lose the
                    // any-distance choice.
                    Set(captured.Key, Flags(captured.Key) ^ HiddenFlag);
                    Fill();
                }, 15);
                row.Far = KeysWindow.MakeButton(row.Go.transform, "", 396f, 4f, BtnW, BtnH, () =>
                {
                    if (captured.Key == null) return;
                    Set(captured.Key, Flags(captured.Key) ^ FarFlag);
                    Fill();
                }, 15);
                row.ShowText = row.Show.GetComponentInChildren<Text>(true);
                row.FarText = row.Far.GetComponentInChildren<Text>(true);
                // Rows start inactive and Fill turns on only as many as there are players.
                row.Go.SetActive(false);
                s_rows.Add(row);
            }
            s_panel.SetActive(false);
        }

        /// <summary>Copies the map's own "Visible to other players" box, strips its selectables and scripts, sets its label and icon, and returns it; null if it cannot be copied.</summary>
        private static GameObject CloneBox(Minimap mm, Transform parent, out Image look)
        {
            // s_srcBox is cleared first so that, on failure, Place falls back to its default
            // bottom offset.
            look = null;
            s_srcBox = null;
            Toggle pub = mm.m_publicPosition;
            if (!pub) return null;
            Transform src = null;
            Component lbl = null;
            int depth = 0;
            // Walks up from the toggle at most four levels without passing the large root. It
            // stops at the first level that has a non-empty label below it and an enabled, sprited
            // Image of its own.
            for (Transform t = pub.transform; t && t != parent && depth < 4; t = t.parent, depth++)
            {
                if (!lbl) lbl = FindLabel(t);
                Image li = t.GetComponent<Image>();
                if (lbl && li && li.enabled && li.sprite) { src = t; break; }
            }
            if (!src) return null;
            // Paths are recorded relative to the source so the same children can be found again in
            // the clone.
            string path = PathFrom(src, lbl.transform);
            string look2 = pub.graphic ? PathFrom(src, pub.graphic.transform) : null;

            // Cloned under an inactive holder so the copy's scripts do not run before they are removed.
            GameObject holder = new GameObject("OLY_Holder", typeof(RectTransform));
            holder.SetActive(false);
            holder.transform.SetParent(parent, false);
            GameObject box = null;
            try
            {
                box = UnityEngine.Object.Instantiate(src.gameObject, holder.transform, false);
                // The copied Toggle and other selectables go first, so clicks reach only the
                // Button that Build adds.
                foreach (Selectable sel in box.GetComponentsInChildren<Selectable>(true)) UnityEngine.Object.DestroyImmediate(sel);
                // Twice, since one script can be required by another and only goes once that one is gone.
                for (int pass = 0; pass < 2; pass++)
                    foreach (MonoBehaviour mb in box.GetComponentsInChildren<MonoBehaviour>(true))
                        if (mb && !(mb is Graphic) && !(mb is BaseMeshEffect) && !(mb is LayoutGroup) && !(mb is ContentSizeFitter) && !(mb is LayoutElement) && !(mb is Mask) && !(mb is RectMask2D))
                            UnityEngine.Object.DestroyImmediate(mb);
                // An empty path means the label was the box itself, and Find then returns the
                // clone's root.
                Transform lt = path != null ? Find(box.transform, path) : null;
                string label = T("$oly_hud_players_button");
                _textW = 0f;
                // The preferred width of the new text is stored in _textW for LayOut; it stays 0
                // when no label was found, and LayOut then does nothing.
                if (lt && lt.GetComponent<TMPro.TMP_Text>()) { TMPro.TMP_Text tm = lt.GetComponent<TMPro.TMP_Text>(); tm.text = label; tm.alignment = TMPro.TextAlignmentOptions.Center; _textW = tm.GetPreferredValues(label).x; }
                else if (lt && lt.GetComponent<Text>()) { Text u = lt.GetComponent<Text>(); u.text = label; u.alignment = TextAnchor.MiddleCenter; _textW = u.preferredWidth; }
                s_btnLabel = lt as RectTransform;
                // The label is moved directly under the box so LayOut can stretch it across the
                // box regardless of its original nesting.
                if (s_btnLabel) s_btnLabel.SetParent(box.transform, false);
                HorizontalLayoutGroup hlg = box.GetComponent<HorizontalLayoutGroup>();
                // The layout group is removed so the mirrored positions and LayOut's offsets are
                // not overridden.
                if (hlg) UnityEngine.Object.DestroyImmediate(hlg);
                // Each direct child except the label is mirrored, which moves the check-box
                // graphic to the other side.
                foreach (Transform ch in box.transform)
                    if (ch != s_btnLabel) Mirror(ch as RectTransform);

                Transform it = look2 != null ? Find(box.transform, look2) : null;
                Image ico = it ? it.GetComponent<Image>() : null;
                s_btnIcon = null;
                // Climbs from the toggle's graphic to the box's direct child that contains it;
                // LayOut measures that child's right edge.
                for (Transform t = it; t && t != box.transform; t = t.parent) s_btnIcon = t as RectTransform;
                // Prefers the mod's own compass sprite and falls back to the map's player pin
                // icon.
                Sprite si = HudArt.Sprite("m_compass") ?? PlayerSprite(mm);
                if (ico && si) { ico.sprite = si; ico.color = Color.white; ico.preserveAspect = true; ico.enabled = true; it.gameObject.SetActive(true); }
                look = box.GetComponent<Image>();
                look.raycastTarget = true;
                // Moving the box out of the holder before the finally block runs keeps it alive
                // when the holder is destroyed.
                box.transform.SetParent(parent, false);
                box.SetActive(true);
                s_srcBox = (RectTransform)src;
                return box;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Olympian HUD: couldn't copy the map's \"Visible to other players\" box, using a plain button (" + e.Message + ")");
                if (box) UnityEngine.Object.Destroy(box);
                look = null;
                return null;
            }
            finally
            {
                // Runs on both success and failure, so the temporary holder never stays in the
                // scene.
                UnityEngine.Object.Destroy(holder);
            }
        }
        /// <summary>The first non-empty label under t, TextMeshPro before legacy Text.</summary>
        private static Component FindLabel(Transform t)
        {
            // Inactive children are searched too, so a currently hidden label can still be found.
            foreach (TMPro.TMP_Text l in t.GetComponentsInChildren<TMPro.TMP_Text>(true)) if (!string.IsNullOrEmpty(l.text)) return l;
            foreach (Text l in t.GetComponentsInChildren<Text>(true)) if (!string.IsNullOrEmpty(l.text)) return l;
            return null;
        }
        /// <summary>
        /// Builds a slash path for Transform.Find. For root → A → B → Label the result is
        /// "A/B/Label", and root itself gives "".
        /// </summary>
        private static string PathFrom(Transform root, Transform t)
        {
            if (t == root) return "";
            string p = t.name;
            for (Transform b = t.parent; b && b != root; b = b.parent) p = b.name + "/" + p;
            return p;
        }
        /// <summary>Widens the box to fit the new label to the right of the icon and stretches the label across that space.</summary>
        private static void LayOut(RectTransform box)
        {
            // Needs a moved label, a known icon and a measured text width; otherwise the copied
            // box keeps its own size.
            if (!s_btnLabel || !s_btnIcon || _textW <= 0f) return;
            Vector3[] c = s_c4;
            s_btnIcon.GetWorldCorners(c);
            // The icon's right edge is measured in box space from the box's left edge. For
            // example, iconR 40 with _textW 120 gives a width of 40 + 16 + 120 + 16 = 192.
            float iconR = box.InverseTransformPoint(c[2]).x - box.rect.xMin;
            // An edge outside the box means the measurement is not usable, so the size is left
            // unchanged.
            if (iconR <= 0f || iconR > box.rect.width) return;
            box.sizeDelta = new Vector2(iconR + TextGap + _textW + TextGap, box.sizeDelta.y);
            s_btnLabel.anchorMin = Vector2.zero;
            s_btnLabel.anchorMax = Vector2.one;
            s_btnLabel.pivot = new Vector2(0.5f, 0.5f);
            // With the figures above, the label spans from 48 to 8 short of the right edge, which
            // is 136 wide, so the centered text has 8 spare on each side.
            s_btnLabel.offsetMin = new Vector2(iconR + TextGap / 2, 0f);
            s_btnLabel.offsetMax = new Vector2(-TextGap / 2, 0f);
        }

        /// <summary>Mirrors a child left to right: anchors and pivot flip across the parent, the horizontal offset negates.</summary>
        private static void Mirror(RectTransform r)
        {
            if (!r) return;
            Vector2 a = r.anchorMin, b = r.anchorMax;
            // Example: anchors at x 0 with pivot 0 and position 10 become anchors at x 1 with
            // pivot 1 and position −10.
            r.anchorMin = new Vector2(1 - b.x, a.y);
            r.anchorMax = new Vector2(1 - a.x, b.y);
            r.pivot = new Vector2(1 - r.pivot.x, r.pivot.y);
            r.anchoredPosition = new Vector2(-r.anchoredPosition.x, r.anchoredPosition.y);
        }

        private static Transform Find(Transform root, string path) { return path.Length == 0 ? root : root.Find(path); }

        private static Sprite PlayerSprite(Minimap mm)
        {
            // Returns the first sprite registered for the Player pin type, or null if none is.
            foreach (Minimap.SpriteData sd in mm.m_icons) if (sd.m_name == Minimap.PinType.Player) return sd.m_icon;
            return null;
        }

        /// <summary>
        /// Keeps the button at the left edge of the map image plus TextGap, level with the bottom
        /// of the original box, and sets the panel 8 units above the button. Without a map image or
        /// a visible source box, offsets of 20 and 26 are used.
        /// </summary>
        private static void Place(Minimap mm)
        {
            RectTransform pr = (RectTransform)s_button.transform.parent;
            Rect pb = pr.rect;
            float gap = 20f;
            float bottom = 26f;
            // GetWorldCorners fills s_c4 clockwise from the bottom-left, so index 0 gives the left
            // and bottom edges.
            if (mm.m_mapImageLarge) { mm.m_mapImageLarge.rectTransform.GetWorldCorners(s_c4); gap = pr.InverseTransformPoint(s_c4[0]).x - pb.xMin + TextGap; }
            if (s_srcBox && s_srcBox.gameObject.activeInHierarchy) { s_srcBox.GetWorldCorners(s_c4); bottom = pr.InverseTransformPoint(s_c4[0]).y - pb.yMin; }
            Vector2 pos = new Vector2(gap, bottom);
            RectTransform br = (RectTransform)s_button.transform;
            // Only moves when the change exceeds 0.1 units, so an unchanged layout is not written
            // every frame.
            if ((br.anchoredPosition - pos).sqrMagnitude > 0.01f) br.anchoredPosition = pos;
            RectTransform pp = (RectTransform)s_panel.transform;
            Vector2 at = pos + new Vector2(0f, br.rect.height + 8f);
            if ((pp.anchoredPosition - at).sqrMagnitude > 0.01f) pp.anchoredPosition = at;
        }

        ///<summary>Lists the other players who share their position, sorted by name, and updates the rows.</summary>
        private static void Fill()
        {
            s_list.Clear();
            Player self = Player.m_localPlayer;
            ZDOID mine = self ? self.GetZDOID() : ZDOID.None;
            if (ZNet.instance != null)
                foreach (ZNet.PlayerInfo pl in ZNet.instance.GetPlayerList())
                {
                    ZDOID cid = pl.m_characterID;
                    // Entries with no character, the local player's own character, and players not
                    // sharing their position are all left out.
                    if (cid.IsNone() || pl.m_characterID == mine || !pl.m_publicPosition) continue;
                    s_list.Add(pl);
                }
            for (int i = 0; i < FakePlayers; i++)
                s_list.Add(new ZNet.PlayerInfo { m_name = FakeNames[i % FakeNames.Length] + (i >= FakeNames.Length ? " " + (i / FakeNames.Length + 1).ToString() : ""), m_characterID = new ZDOID(900000L + i, 1U), m_publicPosition = true });
            // Case-insensitive ordinal sort; only the first Slots entries get a row.
            s_list.Sort((a, b) => string.Compare(a.m_name, b.m_name, StringComparison.OrdinalIgnoreCase));
            if (s_empty) s_empty.gameObject.SetActive(s_list.Count == 0);
            // At least one row of height is kept so the empty-list note fits. Example: 3 players
            // give 22 + 44 + 114 + 11 = 191, and none gives 115.
            int rows = Mathf.Clamp(s_list.Count, 1, Slots);
            Vector2 sz = new Vector2(PanelW, Pad + TitleH + rows * RowH + 11f);
            RectTransform srt = (RectTransform)s_panel.transform;
            if ((srt.sizeDelta - sz).sqrMagnitude > 0.01f) srt.sizeDelta = sz;
            for (int i = 0; i < s_rows.Count; i++)
            {
                Row row = s_rows[i];
                if (i >= s_list.Count) { row.Key = null; if (row.Go.activeSelf) row.Go.SetActive(false); continue; }
                ZNet.PlayerInfo pl = s_list[i];
                // The filtered name is used both for display and as the key for the saved flags,
                // so a choice follows what is displayed.
                string key = CensorShittyWords.FilterUGC(pl.m_name, UGCType.ServerName, pl.m_characterID.UserID);
                row.Key = key;
                if (!row.Go.activeSelf) row.Go.SetActive(true);
                // Names longer than 22 characters are cut to 20 plus "...". For example "Astrid
                // Longname-of-the-North" becomes "Astrid Longname-of-t...".
                row.Name.text = key.Length > 22 ? key.Substring(0, 20) + "..." : key;
                bool far, shown = Wants(key, out far);
                row.ShowText.text = T(shown ? "$oly_hud_players_shown" : "$oly_hud_players_hidden");
                row.ShowText.color = shown ? On : Dim;
                // Range only matters for shown players, so the distance button is disabled while a
                // player is hidden.
                row.Far.interactable = shown;
                row.FarText.text = T(far ? "$oly_hud_players_far" : "$oly_hud_players_range");
                row.FarText.color = !shown ? Dim : far ? On : Cream;
            }
        }

        /// <summary>
        /// Cream is the normal text color, Dim marks hidden or inactive states, and On marks an
        /// enabled choice.
        /// </summary>
        private static readonly Color Cream = new Color(0.91f, 0.87f, 0.78f), Dim = new Color(0.6f, 0.56f, 0.5f), On = new Color(0.62f, 0.9f, 0.55f);
        /// <summary>
        /// Shared scratch buffer for GetWorldCorners in LayOut and Place.
        /// </summary>
        private static readonly Vector3[] s_c4 = new Vector3[4];

        /// <summary>
        /// Set by CloneBox: the original box that Place aligns with, and the clone's label and icon
        /// child that LayOut arranges.
        /// </summary>
        private static RectTransform s_srcBox, s_btnLabel, s_btnIcon;
        private static float _textW;
        private const float TextGap = 16f;
        private static readonly string[] FakeNames = { "Carmine", "Bjorn", "Astrid Longname-of-the-North", "Ulf", "Sigrun", "Eir" };
        /// <summary>
        /// Count of synthetic entries Fill appends after the real players.
        /// </summary>
        public static int FakePlayers;

        /// <summary>
        /// English texts for the tokens used above; the keys leave out the leading $ that the
        /// lookups carry.
        /// </summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "oly_hud_players_button", "Compass players" },
            { "oly_hud_players_title", "Players on the compass" },
            { "oly_hud_players_none", "No other players visible on the map." },
            { "oly_hud_players_shown", "Shown" },
            { "oly_hud_players_hidden", "Hidden" },
            { "oly_hud_players_far", "Any distance" },
            { "oly_hud_players_range", "In range" },
        };
    }
}
