/*
 * Builds a full-screen options window once on Jotunn's front GUI layer, then reuses it by
 * switching its GameObject on and off. Open builds it on first use and shows it. Each frame,
 * MenuFrame or Update calls Tick, which runs at most once per frame: it fits the panel to the
 * screen, handles back, tab switching and rebinding, and keeps the gamepad selection inside the
 * window. Every change goes through Refresh, which rewrites each row's text from its ConfigEntry
 * and then calls Layout to restack the rows by measured text height and rescale the panel through
 * Fit. Show takes Jotunn's input block and opens a SettingsEntries edit, and Close gives both
 * back.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    // One window, four tabs. Keys lists every key the mod adds and lets each be rebound, Main
    // and All hold the settings pages, and Pad shows the controller layout. Closing hands the
    // selection back to the button that opened the window.
    internal sealed class KeysWindow : MonoBehaviour
    {
        /// <summary>
        /// Height is both the starting panel height and its floor after Layout. Width is the Keys
        /// page width inside the wider panel, and Pad is the inner margin used across the layout.
        /// </summary>
        const float Width = 900f, Height = 876f, Pad = 30f;
        /// <summary>
        /// Fit scales against this width, so it must match the size given to the wood panel in
        /// Build.
        /// </summary>
        const float PanelWidth = 1100f;

        // The Keys page, in its own coordinates down from the panel's top edge.
        const float KeysX = 100f, TabTop = 72f, TabH = 40f, TabW = 230f;
        /// <summary>
        /// PageTop is where every tab's content starts below the tab buttons. It is shared by the
        /// Keys intro, both settings pages and the Pad intro.
        /// </summary>
        const float PageTop = 124f, PageBottom = 80f;
        /// <summary>
        /// Rows are only placed RowHeight apart at build time; Layout then restacks them from
        /// measured text. For a one-line description measured at 20: job = Max(66, 26 + 20 + 2) =
        /// 66, and with no notes the notes height is Max(44, 0 + 6) = 44, so the row takes 110, the
        /// same as RowHeight.
        /// </summary>
        const float RowTop = 178f, RowHeight = 110f, JobTop = 26f, NoteTop = 66f, NoteMin = 44f, NoteGap = 6f;
        /// <summary>
        /// Room kept below the end of the rows for the tail widgets: the radial line at +6, the
        /// footer at +62, and the Close button from +92 to +134, plus a margin.
        /// </summary>
        const float Tail = 148f;

        /// <summary>
        /// Kept clear on each side of the panel when Fit scales it down.
        /// </summary>
        const float ScreenMargin = 12f;
        /// <summary>
        /// Floor for Fit's scale. On screens smaller than this allows, the panel can run past the
        /// edges.
        /// </summary>
        const float MinScale = 0.35f;
        const int MaxNotes = 3;
        /// <summary>
        /// Applied with overrideSorting in Show, so this canvas draws above the settings windows
        /// behind it.
        /// </summary>
        const int SortingOrder = 5000;

        /// <summary>
        /// Colour of the clash notes; also the Note label's colour when it is built.
        /// </summary>
        static readonly Color Warn = new Color(1f, 0.52f, 0.4f);
        /// <summary>
        /// Colour of the "press a key" prompt shown on the row being captured.
        /// </summary>
        static readonly Color Prompt = new Color(1f, 0.889f, 0.2f);

        enum Page { Main, Keys, All, Pad }
        /// <summary>
        /// Static, so the next opening starts on the tab that was last shown.
        /// </summary>
        static Page s_page = Page.Main;

        /// <summary>
        /// The single window. OnDestroy clears it, so the next Open builds a new one.
        /// </summary>
        static KeysWindow s_instance;
        /// <summary>
        /// s_blockHeld pairs Jotunn's BlockInput(true) and BlockInput(false) so each is called once
        /// per opening. s_failLogged limits Tick's failure log to the first failure.
        /// </summary>
        static bool s_blockHeld, s_failLogged;
        /// <summary>
        /// Starts at -1 so no real frame matches before the first Close.
        /// </summary>
        static int s_closedFrame = -1;

        bool m_open;
        Canvas m_canvas;
        CanvasGroup m_panelGroup;
        RectTransform m_rootRect, m_panelRect;
        /// <summary>
        /// The root size Fit last handled. Unforced calls return early while the screen keeps that
        /// size.
        /// </summary>
        Vector2 m_fittedTo;
        /// <summary>
        /// The label inside the radial toggle button; Refresh writes the on/off word into it.
        /// </summary>
        Text m_radialState;
        // How tall the panel is after the last layout.
        float m_panelHeight = Height;

        /// <summary>
        /// The widgets of one KeyRow. Its place in m_rows matches KeyRows.All and the index
        /// captured by its button callbacks.
        /// </summary>
        sealed class RowUi
        {
            public KeyRow Row;
            public Text Job, Key, Note;
            public Button Change, Default, Clear;
            /// <summary>
            /// Everything Layout moves with the row's top. Note is left out because Layout
            /// positions and resizes it on its own.
            /// </summary>
            public readonly List<Part> Parts = new List<Part>();
        }

        // A piece of widget and how far it sits below the top of its row.
        struct Part
        {
            public RectTransform Rect;
            public float Dy;
            /// <summary>
            /// A missing component gives a null Rect, which SetTop skips, so a row without a Clear
            /// button lays out the same way.
            /// </summary>
            public Part(Component c, float dy) { Rect = c ? c.transform as RectTransform : null; Dy = dy; }
        }

        /// <summary>
        /// Widgets in the same order as KeyRows.All, so a row index is valid for both lists.
        /// </summary>
        readonly List<RowUi> m_rows = new List<RowUi>();
        /// <summary>
        /// Widgets below the rows. Their Dy is measured from the end of the rows rather than from a
        /// row top.
        /// </summary>
        readonly List<Part> m_tail = new List<Part>();

        /// <summary>
        /// Must equal the number of Page values, or TickTabs' wrap-around would land on a page that
        /// does not exist.
        /// </summary>
        const int PageCount = 4;

        GameObject m_keysPage;
        GameObject m_padPage;
        Text m_padIntro, m_padNotes;
        /// <summary>
        /// One array per layout line: the action label, then the two button-name columns.
        /// </summary>
        readonly List<Text[]> m_padRows = new List<Text[]>();
        SettingsPage m_main;
        SettingsPage m_all;
        GameObject m_pageClose;
        readonly List<Text> m_tabLabels = new List<Text>();
        /// <summary>
        /// Typing state from the previous Tick, so the Escape that leaves a text box is not also
        /// taken as back one frame later.
        /// </summary>
        bool m_typedLastFrame;

        /// <summary>
        /// The selection target after Close. It falls back to the menu's Settings button when this
        /// is gone or inactive.
        /// </summary>
        GameObject m_returnTo;
        Player m_player;
        /// <summary>
        /// True only if a living local player existed at Show. Only then does Tick close the window
        /// on death or a player change.
        /// </summary>
        bool m_playerAlive;

        // Rebinding. The window polls the keys itself. WaitRelease lets go of whatever was used
        // to press Change, Settle waits out the key that was pressed, and LeftClick is ignored for
        // a moment so the click on Change does not bind to itself.
        enum Capture { None, WaitRelease, Listen, Settle }
        /// <summary>
        /// Capture state. m_captureRow indexes m_rows and is -1 when idle; m_captureFrame is the
        /// frame the capture began on.
        /// </summary>
        Capture m_capture = Capture.None;
        int m_captureRow = -1, m_captureFrame;
        /// <summary>
        /// Unscaled time before which a left click is ignored while listening, 0.4 s after Change.
        /// </summary>
        float m_leftClickFrom;

        /// <summary>
        /// m_seenVersion is the KeyRows.Version last drawn. m_lastTick is the frame Tick last ran
        /// on, so MenuFrame and Update cannot both run it in one frame.
        /// </summary>
        int m_seenVersion = -1, m_lastTick = -1;

        /// <summary>
        /// The Unity bool cast treats a destroyed instance as absent.
        /// </summary>
        internal static bool IsOpen => (bool)s_instance && s_instance.m_open;

        // Open from any of our settings windows. The window is built once, then reused, with the
        // Button it has to hand the selection back to.
        internal static void Open(GameObject returnTo)
        {
            // A failure while building or showing is logged, and any half-opened state is closed,
            // so the input block is not left held.
            try
            {
                if (!s_instance)
                {
                    GameObject parent = GUIManager.CustomGUIFront;
                    // Nothing is built in this case, so a later Open tries again.
                    if (!parent) { Logger.LogWarning("Olympian Arsenal: Jotunn's GUI layer is missing, the window can't open (F1 still works)"); return; }
                    s_instance = Build(parent.transform);
                }
                s_instance.Show(returnTo);
            }
            catch (Exception e) { Logger.LogWarning($"Olympian Arsenal window failed to open: {e}"); CloseIfOpen(); }
        }

        /// <summary>
        /// Safe to call at any time; does nothing unless the window is both alive and open.
        /// </summary>
        internal static void CloseIfOpen() { if ((bool)s_instance && s_instance.m_open) s_instance.Close(); }

        // Runs the window from the menu's frame. False while the window takes the frame,
        // including the frame it closed on.
        internal static bool MenuFrame()
        {
            // Close records its frame, so the frame a closing press happened on still reports
            // false and that press is not passed on to the menu.
            if (s_closedFrame == Time.frameCount) return false;
            KeysWindow window = s_instance;
            if (!window || !window.m_open) return true;
            // While the game is shutting down, the window closes and hands the frame back at once.
            if (Game.instance && Game.instance.IsShuttingDown()) { window.Close(); return true; }
            // Tick's frame guard makes Update's own call to Tick a no-op for the rest of this
            // frame.
            window.Tick();
            return false;
        }

        void Show(GameObject returnTo)
        {
            m_returnTo = returnTo;
            gameObject.SetActive(true);
            // On top of the settings windows behind it.
            transform.SetAsLastSibling();
            // Sorted above Jotunn's own GUI, or everything here would draw behind the settings panel.
            if ((bool)m_canvas) { m_canvas.overrideSorting = true; m_canvas.sortingOrder = SortingOrder; }
            // The player who is alive at opening is the one Tick watches, so a death or a player
            // change later closes the window.
            m_open = true;
            m_player = Player.m_localPlayer;
            m_playerAlive = (bool)m_player && !m_player.IsDead();
            m_capture = Capture.None;
            m_captureRow = -1;
            // Raycasts come back on here in case the last opening ended in the middle of a
            // capture.
            if (m_panelGroup) m_panelGroup.blocksRaycasts = true;
            HoldBlock();
            // Paired with EndEdit in Close. Refresh and ShowPage follow, so texts, layout and tab
            // colours are current on the first frame.
            SettingsEntries.BeginEdit();
            Refresh();
            ShowPage(s_page);
        }

        void Close()
        {
            if (!m_open) return;
            // Records the closing frame for MenuFrame.
            m_open = false; s_closedFrame = Time.frameCount;
            m_capture = Capture.None; m_captureRow = -1;
            // A capture switches raycasts off; this turns them back on for the next opening.
            if (m_panelGroup) m_panelGroup.blocksRaycasts = true;
            gameObject.SetActive(false);
            ReleaseBlock();
            SettingsEntries.EndEdit();
            // Back on the Button that opened this. If that has been taken away, onto the menu's
            // Settings button; with no controller in use, on nothing.
            GameObject back = m_returnTo && m_returnTo.activeInHierarchy ? m_returnTo
                : Menu.instance && Menu.instance.m_settingsButton
                    ? Menu.instance.m_settingsButton.gameObject : null;
            // Only a gamepad user gets a selection back; with mouse or keyboard nothing is left
            // selected.
            Select(ZInput.IsGamepadActive() ? back : null);
        }

        // For when the window is only taken away, with no frame to close it from.
        void OnDisable()
        { m_open = false; ReleaseBlock(); }

        /// <summary>
        /// Clears the static only while it still points here, so Open builds a fresh window next
        /// time.
        /// </summary>
        void OnDestroy()
        { m_open = false; ReleaseBlock(); if (s_instance == this) s_instance = null; }

        static void HoldBlock()
        {
            // Repeated Show calls take the block only once.
            if (s_blockHeld) return;
            GUIManager.BlockInput(true);
            s_blockHeld = true;
        }

        static void ReleaseBlock()
        {
            if (!s_blockHeld) return;
            // The flag is cleared before the call, so a release that throws is not tried again.
            s_blockHeld = false;
            try { GUIManager.BlockInput(false); }
            catch (Exception e) { Logger.LogDebug("input block release: " + e.Message); }
        }

        static void Select(GameObject go)
        {
            EventSystem es = EventSystem.current;
            // With no EventSystem there is nothing to select, and the call does nothing.
            if (es) es.SetSelectedGameObject(go);
        }
        /// <summary>
        /// A null or destroyed Selectable clears the selection.
        /// </summary>
        static void Select(Selectable s) { Select(s ? s.gameObject : null); }

        void Update()
        {
            // The window is only active for as long as it is open.
            if (!m_open) { gameObject.SetActive(false); return; }
            // Same work as MenuFrame; whichever runs first this frame does it.
            Tick();
        }

        void Tick()
        {
            // Set before the open check, so a closed window still counts its one pass for this
            // frame.
            if (m_lastTick == Time.frameCount) return;
            m_lastTick = Time.frameCount;
            if (!m_open) return;
            try
            {
                Player player = Player.m_localPlayer;
                // The window closes if the player it was opened for dies or goes away. One opened
                // with no living player is left alone.
                if (m_playerAlive && (!player || !ReferenceEquals(player, m_player) || player.IsDead()))
                { Close(); return; }

                // Rescales only when the screen size has changed since the last fit.
                Fit(false);
                // While capturing, only the capture runs: no back, no tab switch, no refresh and
                // no selection fix-up.
                if (m_capture != Capture.None) { TickCapture(); return; }

                // Escape backs out unless it is being used to leave a text box on another tab,
                // this frame or the one before.
                bool typing = (m_main != null && m_main.Typing())
                              || (m_all != null && m_all.Typing());
                // Back is ignored on a frame where a text box was being edited in this frame or
                // the last one.
                bool wasTyping = m_typedLastFrame; m_typedLastFrame = typing;
                if (!typing && !wasTyping && BackPressed()) { Close(); return; }

                // Rows are redrawn when KeyRows changes from somewhere else, for example a binding
                // edited outside this window.
                if (m_seenVersion != KeyRows.Version) Refresh();
                m_main?.Tick();
                m_all?.Tick();
                TickTabs();

                // With a gamepad, the selection is kept inside the window. If it is empty, outside
                // the window or inactive, the page's first control gets it.
                if (ZInput.IsGamepadActive())
                {
                    EventSystem es = EventSystem.current;
                    GameObject cur = es ? es.currentSelectedGameObject : null;
                    if (es && (!cur || !cur.transform.IsChildOf(transform) || !cur.activeInHierarchy))
                        Select(FirstOfPage());
                }
            }
            catch (Exception e)
            {
                // Logged once per session. Any exception closes the window rather than leaving it
                // open in a broken state.
                if (!s_failLogged) { s_failLogged = true; Logger.LogWarning($"Olympian Arsenal window: {e}"); }
                Close();
            }
        }

        /// <summary>
        /// Also cancels a capture. Because TickCapture checks it first, Escape and the pad's B and
        /// menu buttons can never be bound here.
        /// </summary>
        static bool BackPressed()
            => ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.GetButtonDown("JoyButtonB")
               || ZInput.GetButtonDown("JoyMenu");

        void StartCapture(int index)
        {
            // An out-of-range index or a closed window starts nothing.
            if (!m_open || index < 0 || index >= m_rows.Count) return;
            m_capture = Capture.WaitRelease;
            m_captureRow = index;
            m_captureFrame = Time.frameCount;
            m_leftClickFrom = Time.unscaledTime + 0.4f;
            // The panel stops taking clicks, so a mouse click made to bind Mouse0 cannot also
            // press a button.
            if (m_panelGroup) m_panelGroup.blocksRaycasts = false;
            // The button taken as the selection goes back to it when the capture ends.
            Select((GameObject)null);
            // Redraws the row as "..." with the prompt.
            Refresh();
        }

        void TickCapture()
        {
            // Back cancels from any state and leaves the binding unchanged.
            if (BackPressed()) { EndCapture(); return; }

            switch (m_capture)
            {
                // If keys are held, this state lasts as many frames as they are held.
                case Capture.WaitRelease:
                    // Past the frame the capture started on, so the press on Change itself is
                    // gone, and with every held key released.
                    if (Time.frameCount > m_captureFrame && !AnyHeld()) m_capture = Capture.Listen;
                    break;

                case Capture.Listen:
                    // If several keys go down in one frame, the first one in KeyRows.Capturable's
                    // order wins.
                    KeyCode key = FirstDown();
                    if (key == KeyCode.None) break;
                    // A left click this soon after pressing Change is taken as an accident.
                    if (key == KeyCode.Mouse0 && Time.unscaledTime < m_leftClickFrom) break;
                    Apply(m_rows[m_captureRow].Row, key);
                    // Settle waits for the new key to be released before the window goes back to
                    // its normal input handling.
                    m_capture = Capture.Settle;
                    Refresh();
                    break;

                case Capture.Settle:
                    // Ends only once nothing in Capturable is held.
                    if (!AnyHeld()) EndCapture();
                    break;
            }
        }

        void EndCapture()
        {
            // Saved before the reset, so a gamepad user lands back on that row's Change button.
            int row = m_captureRow;
            m_capture = Capture.None; m_captureRow = -1;
            if (m_panelGroup) m_panelGroup.blocksRaycasts = true;
            Refresh();
            if (ZInput.IsGamepadActive() && row >= 0 && row < m_rows.Count)
                Select(m_rows[row].Change);
        }

        static bool AnyHeld()
        {
            // Checks only the keys in Capturable, so any other held key does not delay the
            // capture.
            foreach (KeyCode k in KeyRows.Capturable)
                if (ZInput.GetKey(k, false)) return true;
            return false;
        }

        static KeyCode FirstDown()
        {
            // Returns KeyCode.None when no capturable key went down this frame.
            foreach (KeyCode k in KeyRows.Capturable)
                if (ZInput.GetKeyDown(k, false)) return k;
            return KeyCode.None;
        }

        // Drops a leading "the " from a key's label and capitalises what is left.
        static string Plain(string label)
        {
            // Null and empty labels come back unchanged.
            if (string.IsNullOrEmpty(label)) return label;
            // For example, "the left button" becomes "left button" and then "Left button". The
            // match ignores case, and exactly four characters are cut.
            if (label.StartsWith("the ", StringComparison.OrdinalIgnoreCase)) label = label.Substring(4);
            return label.Length > 0 ? char.ToUpperInvariant(label[0]) + label.Substring(1) : label;
        }

        static void Apply(KeyRow row, KeyCode k)
        {
            // Null rows, missing entries and an unchanged value do nothing at all: no write and no
            // log line.
            ConfigEntry<KeyCode> e = row?.Entry();
            if (e == null || e.Value == k) return;
            e.Value = k;
            Logger.LogInfo($"Olympian Arsenal: \"{e.Definition.Key}\" = {k}");
        }

        // ---------------------------------------------------------- actions

        void OnChange(int index) { if (m_capture != Capture.None) return; StartCapture(index); }

        /// <summary>
        /// Restores the entry's own DefaultValue through Apply, so a value that is already the
        /// default is not written again.
        /// </summary>
        void OnDefault(int index)
        {
            if (m_capture != Capture.None || index < 0 || index >= m_rows.Count) return;
            ConfigEntry<KeyCode> e = m_rows[index].Row.Entry();
            if (e != null) Apply(m_rows[index].Row, (KeyCode)e.DefaultValue);
            Refresh();
        }

        /// <summary>
        /// Only Optional rows get a Clear button; clearing binds KeyCode.None.
        /// </summary>
        void OnClear(int index)
        {
            if (m_capture != Capture.None || index < 0 || index >= m_rows.Count) return;
            Apply(m_rows[index].Row, KeyCode.None);
            Refresh();
        }

        /// <summary>
        /// Flips the config value. When the entry is missing nothing changes, and Refresh shows On.
        /// </summary>
        void OnRadial()
        {
            if (m_capture != Capture.None) return;
            ConfigEntry<bool> e = Controls.ThrowKeyOverridesRadial;
            if (e != null) e.Value = !e.Value;
            Refresh();
        }

        void ShowPage(Page page)
        {
            // Tabs cannot change during a capture, which also blocks clicks on them there.
            if (m_capture != Capture.None) return;
            s_page = page;

            if (m_keysPage) m_keysPage.SetActive(page == Page.Keys);
            if (m_padPage) m_padPage.SetActive(page == Page.Pad);
            // The Pad texts are rebuilt every time that tab is shown, so config changes show up
            // there.
            if (page == Page.Pad) RefreshPad();

            if (page == Page.Main) m_main?.Show(); else m_main?.Hide();
            if (page == Page.All) m_all?.Show(); else m_all?.Hide();
            // The shared Close is hidden on Keys, because that page's grid has its own Close.
            if (m_pageClose) m_pageClose.SetActive(page != Page.Keys);

            GUIManager gm = GUIManager.Instance;
            // The tab labels were added in Page order, so index i is page i.
            for (int i = 0; i < m_tabLabels.Count; ++i)
                if (m_tabLabels[i]) m_tabLabels[i].color = i == (int)page ? gm.ValheimOrange : gm.ValheimBeige;

            Select(ZInput.IsGamepadActive() ? FirstOfPage() : null);
        }

        /// <summary>
        /// The control given the selection when a page opens, or when a gamepad user's selection is
        /// lost.
        /// </summary>
        Selectable FirstOfPage()
        {
            switch (s_page)
            {
                case Page.Keys: return m_rows.Count > 0 ? m_rows[0].Change : null;
                case Page.Main: return m_main?.First;
                // The Pad tab has nothing of its own to select, so it starts on the shared Close.
                case Page.Pad:  return m_pageClose ? m_pageClose.GetComponent<Selectable>() : null;
                default:        return m_all?.First;
            }
        }

        void TickTabs()
        {
            // Left wins if both tab buttons go down in the same frame.
            int d = ZInput.GetButtonDown("JoyTabLeft") ? -1 : ZInput.GetButtonDown("JoyTabRight") ? 1 : 0;
            // For example, on Main (0), pressing left gives (0 - 1 + 4) % 4 = 3, which is Pad; on
            // Pad, pressing right gives 0.
            if (d != 0) ShowPage((Page)(((int)s_page + d + PageCount) % PageCount));
        }

        // ---------------------------------------------------------- refresh

        // With a controller in use, the controller's combination rides along on each row's
        // second line.
        void Refresh()
        {
            // Recorded first, so Tick does not call Refresh again for this same version.
            m_seenVersion = KeyRows.Version;

            for (int i = 0; i < m_rows.Count; ++i)
            {
                RowUi u = m_rows[i];
                ConfigEntry<KeyCode> e = u.Row.Entry();

                // During Settle the prompt is gone and the newly bound key shows, even while it is
                // still held.
                if (i == m_captureRow && m_capture != Capture.None && m_capture != Capture.Settle)
                {
                    u.Key.text = "...";
                    u.Note.text = KeyRows.T("$oly_keys_press");
                    u.Note.color = Prompt;
                }
                else
                {
                    // Shows "-" for a row whose config entry cannot be found.
                    u.Key.text = e != null ? Plain(SpecialKeys.KeyLabel(e.Value)) : "-";
                    string sub = ZInput.IsGamepadActive() ? PadCombos.WindowLine(u.Row) : null;
                    string job = KeyRows.T(u.Row.JobToken) + (sub != null ? "\n" + sub : "");
                    // The job text is written only when it differs from what is already shown.
                    if (u.Job && u.Job.text != job) u.Job.text = job;
                    // The same key on another of the mod's rows. Only one of them acts.
                    List<string> clashes;
                    // A failing clash check shows no notes instead of stopping the refresh.
                    try { clashes = KeyRows.Clashes(u.Row); }
                    catch (Exception ex)
                    { clashes = new List<string>(); Jotunn.Logger.LogDebug($"Olympian Arsenal: clash check skipped: {ex.Message}"); }
                    // More than three: the first two, then the rest on one line.
                    if (clashes.Count > 3)
                        clashes = new List<string>(clashes.GetRange(0, 2)) { string.Join(" ", clashes.GetRange(2, clashes.Count - 2)) };
                    // More than three clashes are shortened to three lines. Five clashes a, b, c,
                    // d and e show as "a", "b" and "c d e".
                    u.Note.text = string.Join("\n", clashes);
                    u.Note.color = Warn;
                }
            }

            if (m_radialState)
            {
                ConfigEntry<bool> on = Controls.ThrowKeyOverridesRadial;
                // A missing entry is shown as On.
                m_radialState.text = KeyRows.T(on == null || on.Value ? "$oly_keys_on" : "$oly_keys_off");
            }

            // Layout runs after the texts change, so the measured heights match the new text.
            Layout();
        }

        // Each row's description and notes can run to several lines, so every row moves down
        // by the measured heights of the rows above it.
        void Layout()
        {
            // Does nothing until Build has set the panel.
            if (!m_panelRect) return;
            float y = RowTop;
            foreach (RowUi u in m_rows)
            {
                foreach (Part p in u.Parts) SetTop(p.Rect, y + p.Dy);
                // The notes start at least NoteTop below the row top, and lower when the
                // description runs longer.
                float job = Mathf.Max(NoteTop, JobTop + Measure(u.Job, TabH) + 2f);
                // A row with no notes gets 0 here, but still keeps NoteMin of space below.
                float note = u.Note && !string.IsNullOrEmpty(u.Note.text) ? Measure(u.Note, NoteMin) : 0f;
                // Three note lines measured at 57 give 63; anything short of 38 keeps the 44
                // floor.
                float notes = Mathf.Max(NoteMin, note + NoteGap);
                if (u.Note)
                {
                    RectTransform nr = u.Note.rectTransform;
                    nr.sizeDelta = new Vector2(nr.sizeDelta.x, notes);
                    // The note sits right under the description, whatever height the description
                    // ended up.
                    SetTop(nr, y + job);
                }
                y += job + notes;
            }
            // Tail widgets follow the actual end of the rows, keeping the offsets taken at build
            // time.
            foreach (Part p in m_tail) SetTop(p.Rect, y + p.Dy);
            // The panel grows with its rows but never shrinks below Height, which the settings and
            // Pad pages rely on.
            m_panelHeight = Mathf.Max(y + Tail, Height);
            m_panelRect.sizeDelta = new Vector2(PanelWidth, m_panelHeight);
            // Forced, because the panel height may have changed even though the screen has not.
            Fit(true);
        }

        // ---------------------------------------------------------- size

        // The whole panel scales down, width and height together, once the screen is smaller than
        // the panel. It never grows past its designed size.
        void Fit(bool force)
        {
            // Does nothing before Build has set both rects.
            if (!m_rootRect || !m_panelRect) return;
            Vector2 size = m_rootRect.rect.size;
            if (!force && size == m_fittedTo) return;
            m_fittedTo = size;
            // The size is recorded before this check, so an unlaid-out root is tried again only
            // once its size changes.
            if (size.x < 1f || size.y < 1f) return;   // not laid out yet, keep the 1.0 default
            // For a 1280×720 root and an 876-high panel: (1280 - 24) / 1100 ≈ 1.14 and (720 - 24)
            // / 876 ≈ 0.79, so the scale is about 0.79.
            float scale = Mathf.Min(1f,
                (size.x - ScreenMargin * 2f) / PanelWidth,
                (size.y - ScreenMargin * 2f) / m_panelHeight);
            scale = Mathf.Max(MinScale, scale);
            m_panelRect.localScale = new Vector3(scale, scale, 1f);
        }

        // ---------------------------------------------------------- layout helpers

        static void SetTop(RectTransform r, float y)
        {
            // y counts down from the parent's top, so it is stored as a negative anchored y; x is
            // kept as it is.
            if (r) r.anchoredPosition = new Vector2(r.anchoredPosition.x, -y);
        }

        // The text's preferred height, rounded up, or the fallback when it can't be measured.
        static float Measure(Text t, float fallback)
        {
            // Empty text measures 0, not the fallback, so empty notes take up no height.
            if (!t || string.IsNullOrEmpty(t.text)) return 0f;
            try
            {
                float h = t.preferredHeight;
                // A height of zero or less, or of 2000 or more, is treated as unmeasurable, and
                // the fallback is used.
                return h > 0f && h < 2000f ? Mathf.Ceil(h) : fallback;
            }
            catch (Exception) { return fallback; }
        }

        // ---------------------------------------------------------- building the widget

        // The window is a plain behaviour on its own canvas, stretched over the screen behind a
        // shade, with Jotunn's wood panel in the middle.
        static KeysWindow Build(Transform parent)
        {
            // Builds the whole widget tree once. Every page is built up front, and ShowPage only
            // switches pages on and off.
            GUIManager gm = GUIManager.Instance;

            // Each font falls back to another, so any single one of them being found is enough.
            Font bold = gm.AveriaSerifBold ? gm.AveriaSerifBold : gm.AveriaSerif;
            Font plain = gm.AveriaSerif ? gm.AveriaSerif : bold;
            Font caps = gm.NorseBold ? gm.NorseBold : bold;
            if (!bold) Logger.LogWarning("Olympian Arsenal: Valheim's fonts were not found; the window's text may not show");

            GameObject gameObject = new GameObject("OlympianKeys", typeof(RectTransform), typeof(Image));
            gameObject.layer = LayerMask.NameToLayer("UI");
            gameObject.transform.SetParent(parent, false);
            RectTransform root = (RectTransform)gameObject.transform;
            // Stretched over its parent so the shade covers the whole screen.
            root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero; root.offsetMax = Vector2.zero;
            Image shade = gameObject.GetComponent<Image>();
            // A raycast target, so clicks that miss the panel are caught by the shade and do not
            // reach the windows behind it.
            shade.color = new Color(0f, 0f, 0f, 0.55f);
            shade.raycastTarget = true;

            // Off until the first opening.
            gameObject.SetActive(false);

            // Its own Canvas, so Show can override the sorting order for this window alone.
            Canvas canvas = gameObject.AddComponent<Canvas>();
            Canvas host = parent.GetComponentInParent<Canvas>();
            // Copies the host canvas's extra shader channels, which the Text components here may
            // need to draw the same way.
            if (host) canvas.additionalShaderChannels = host.additionalShaderChannels;
            gameObject.AddComponent<GraphicRaycaster>();
            KeysWindow window = gameObject.AddComponent<KeysWindow>();
            window.m_canvas = canvas;

            GameObject panelGo = gm.CreateWoodpanel(gameObject.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, PanelWidth, Height, false);
            panelGo.name = "Panel";
            // Show, Close, StartCapture and EndCapture switch raycasts on and off through this
            // group.
            window.m_panelGroup = panelGo.AddComponent<CanvasGroup>();
            Transform pp = panelGo.transform;

            Label(pp, KeyRows.T("$oly_keys_title"), caps, 38, gm.ValheimOrange, TextAnchor.MiddleCenter, Pad, 18f, PanelWidth - Pad * 2f, 48f);

            string[] tabKeys = { "$oly_arsenal_tab_main", "$oly_arsenal_tab_keys", "$oly_arsenal_tab_all", "$oly_arsenal_tab_pad" };
            // Centres four 230-wide tabs with 10 between them: (1100 - 920 - 30) / 2 = 75.
            float tabStart = (PanelWidth - tabKeys.Length * TabW - (tabKeys.Length - 1) * 10f) / 2f;
            for (int t = 0; t < tabKeys.Length; ++t)
            {
                // A copy per pass, so each tab's lambda keeps its own page.
                Page page = (Page)t;
                Button b = MakeButton(pp, KeyRows.T(tabKeys[t]), tabStart + t * (TabW + 10f), TabTop, TabW, TabH,
                    () => window.ShowPage(page), 19);
                window.m_tabLabels.Add(b.GetComponentInChildren<Text>(true));
            }

            // The Keys page is a top-left anchored holder at x = 100 and 900 wide, so it sits
            // centred in the 1100 panel.
            GameObject kPage = new GameObject("KeysPage", typeof(RectTransform));
            kPage.layer = LayerMask.NameToLayer("UI");
            kPage.transform.SetParent(pp, false);
            RectTransform kr = (RectTransform)kPage.transform;
            kr.anchorMin = kr.anchorMax = new Vector2(0f, 1f);
            kr.pivot = new Vector2(0f, 1f);
            kr.anchoredPosition = new Vector2(KeysX, 0f);
            kr.sizeDelta = new Vector2(Width, 0f);
            window.m_keysPage = kPage;
            Transform kp = kPage.transform;

            Label(kp, KeyRows.T("$oly_keys_intro"), plain, 17, gm.ValheimBeige, TextAnchor.UpperCenter,
                Pad, PageTop, Width - Pad * 2f, 46f);

            // One array of buttons per row, in screen order, used by Link for arrow navigation.
            List<Button[]> grid = new List<Button[]>();
            // The Change, Default and Clear columns: 88 wide with 5 between them, so 595, 688 and
            // 781.
            float bx = 595f, dx = bx + 88f + 5f, cx = dx + 88f + 5f;
            for (int i = 0; i < KeyRows.All.Length; ++i)
            {
                KeyRow row = KeyRows.All[i];
                // A first position only; Refresh runs Layout before the window is ever seen.
                float y = RowTop + i * RowHeight;
                // A copy per pass, so each row's button callbacks keep their own index.
                int index = i;

                RowUi u = new RowUi { Row = row };
                u.Parts.Add(new Part(Label(kp, KeyRows.T(row.NameToken), bold, 21, gm.ValheimOrange, TextAnchor.UpperLeft,
                    Pad, y, 400f, JobTop), 0f));
                u.Job = Label(kp, KeyRows.T(row.JobToken), plain, 16, gm.ValheimBeige, TextAnchor.UpperLeft,
                    Pad, y + JobTop, 400f, TabH);
                u.Parts.Add(new Part(u.Job, JobTop));
                u.Key = Label(kp, "", bold, 19, Color.white, TextAnchor.MiddleLeft,
                    440f, y, 150f, 50f);
                u.Parts.Add(new Part(u.Key, 0f));
                u.Change = MakeButton(kp, KeyRows.T("$oly_keys_change"), bx, y + 6f, 88f, 38f, () => window.OnChange(index), 17);
                u.Default = MakeButton(kp, KeyRows.T("$oly_keys_default"), dx, y + 6f, 88f, 38f, () => window.OnDefault(index), 17);
                u.Parts.Add(new Part(u.Change, 6f)); u.Parts.Add(new Part(u.Default, 6f));
                if (row.Optional)
                {
                    u.Clear = MakeButton(kp, KeyRows.T("$oly_keys_clear"), cx, y + 6f, 88f, 38f, () => window.OnClear(index), 17);
                    u.Parts.Add(new Part(u.Clear, 6f));
                }
                // Not added to Parts, because Layout places and sizes the note itself.
                u.Note = Label(kp, "", plain, 15, Warn, TextAnchor.UpperLeft,
                    Pad, y + NoteTop, 840f, NoteMin);

                window.m_rows.Add(u);
                grid.Add(u.Clear ? new[] { u.Change, u.Default, u.Clear } : new[] { u.Change, u.Default });
            }

            // The designed end of the rows. The tail offsets below are taken from it, so Layout
            // can move them to the measured end.
            float rowsEnd = RowTop + KeyRows.All.Length * RowHeight;
            float ty = rowsEnd + 6f;
            Text radR = Label(kp, KeyRows.T("$oly_keys_radial"), plain, 17, Color.white, TextAnchor.MiddleLeft,
                Pad, ty, cx - Pad - 20f, NoteMin);
            Button rad = MakeButton(kp, "", cx, ty + 3f, 88f, 38f, window.OnRadial, 17);
            window.m_radialState = rad.GetComponentInChildren<Text>(true);
            grid.Add(new[] { rad });

            float fy = ty + 56f;
            Text footer = Label(kp, KeyRows.T("$oly_keys_footer"), plain, 15, gm.ValheimBeige, TextAnchor.UpperCenter, Pad, fy, Width - Pad * 2f, 22f);
            Button close = MakeButton(kp, KeyRows.T("$oly_keys_close"), Width / 2f - 85f, fy + Pad, 170f, 42f, () => window.Close(), 19);
            grid.Add(new[] { close });

            // The radial line's offset here is ty - rowsEnd = 6.
            window.m_tail.Add(new Part(radR, ty - rowsEnd));
            window.m_tail.Add(new Part(rad, ty + 3f - rowsEnd));
            window.m_tail.Add(new Part(footer, fy - rowsEnd));
            window.m_tail.Add(new Part(close, fy + Pad - rowsEnd));

            window.m_rootRect = root;
            window.m_panelRect = panelGo.transform as RectTransform;

            // Runs after every grid button exists, including the Close button added last, which
            // the first row wraps up to.
            Link(grid);

            // The settings pages under the tabs.
            window.m_main = new SettingsPage(SettingsPage.Kind.Main, bold, plain, caps, PanelWidth);
            // Both settings pages share the panel and start at PageTop, under the same tab bar.
            window.m_main.Build(pp, PageTop, PageBottom, Pad);
            window.m_all = new SettingsPage(SettingsPage.Kind.All, bold, plain, caps, PanelWidth);
            window.m_all.Build(pp, PageTop, PageBottom, Pad);

            BuildPadPage(window, pp, bold, plain);

            // One Close for every tab except Keys, where the grid's own Close stands.
            Button close2 = MakeButton(pp, KeyRows.T("$oly_keys_close"), 0f, 0f, 170f, 42f,
                () => window.Close(), 19);
            // Anchored bottom centre, 22 above the panel's bottom edge, so it follows the panel
            // height Layout sets.
            RectTransform c2 = (RectTransform)close2.transform;
            c2.anchorMin = c2.anchorMax = new Vector2(0.5f, 0f);
            c2.pivot = new Vector2(0.5f, 0f);
            c2.anchoredPosition = new Vector2(0f, 22f);
            window.m_pageClose = close2.gameObject;

            return window;
        }

        static void BuildPadPage(KeysWindow window, Transform pp, Font bold, Font plain)
        {
            GUIManager gm = GUIManager.Instance;

            GameObject pageGo = new GameObject("PadPage", typeof(RectTransform));
            pageGo.layer = LayerMask.NameToLayer("UI");
            pageGo.transform.SetParent(pp, false);
            RectTransform r = (RectTransform)pageGo.transform;
            // Anchored top-left like the Keys page, but at x = 0 and full panel width.
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = Vector2.zero;
            r.sizeDelta = new Vector2(PanelWidth, 0f);
            window.m_padPage = pageGo;
            Transform k = pageGo.transform;

            // Three columns: what the combination does, then the Xbox and PlayStation buttons.
            float colWhat = 50f, colX = 610f, colPS = 850f;
            // The action column is 540 wide; each button column is one tab wide.
            float colWide = 540f, colBtn = TabW;

            // The text is filled in by RefreshPad.
            window.m_padIntro = Label(k, "", plain, 17, gm.ValheimBeige, TextAnchor.UpperLeft,
                colWhat, PageTop + 4f, PanelWidth - 2f * colWhat, Pad + 16f);

            // Column headings sit 182 down; the first layout line starts 34 below them.
            float hy = 182f;
            Label(k, KeyRows.T("$oly_pad_head_what"), bold, 19, gm.ValheimOrange, TextAnchor.UpperLeft, colWhat, hy, colWide, JobTop);
            Label(k, KeyRows.T("$oly_pad_head_xbox"), bold, 19, gm.ValheimOrange, TextAnchor.UpperLeft, colX, hy, colBtn, JobTop);
            Label(k, KeyRows.T("$oly_pad_head_ps"), bold, 19, gm.ValheimOrange, TextAnchor.UpperLeft, colPS, hy, colBtn, JobTop);
            hy += 34f;

            // The number of label lines is fixed here. RefreshPad blanks any spare lines and
            // cannot show more lines than this.
            int ok = PadCombos.LayoutRows().Count;   // one label per row, sized for them all
            for (int i = 0; i < ok; ++i)
            {
                float y = hy + i * TabH;
                window.m_padRows.Add(new[]
                {
                    Label(k, "", plain, 17, gm.ValheimBeige, TextAnchor.UpperLeft, colWhat, y, colWide, TabH),
                    Label(k, "", bold, 18, Color.white, TextAnchor.UpperLeft, colX, y, colBtn, TabH),
                    Label(k, "", bold, 18, Color.white, TextAnchor.UpperLeft, colPS, y, colBtn, TabH)
                });
            }

            // Placed below the last layout line, 14 further down.
            window.m_padNotes = Label(k, "", plain, 16, gm.ValheimBeige, TextAnchor.UpperLeft,
                colWhat, hy + ok * TabH + 14f, PanelWidth - 2f * colWhat, 150f);
            // Hidden until ShowPage picks the Pad tab.
            pageGo.SetActive(false);
        }

        void RefreshPad()
        {
            try
            {
                System.Collections.Generic.List<PadCombos.LayoutRow> rows = PadCombos.LayoutRows();
                for (int i = 0; i < m_padRows.Count; ++i)
                {
                    // Lines beyond the current layout rows are cleared.
                    bool on = i < rows.Count;
                    m_padRows[i][0].text = on ? rows[i].What : "";
                    m_padRows[i][1].text = on ? rows[i].Xbox : "";
                    m_padRows[i][2].text = on ? rows[i].PlayStation : "";
                }
                if (m_padIntro)
                    m_padIntro.text = KeyRows.T("$oly_pad_tab_intro");
                List<string> lines = new List<string>();
                // The "off" note is added only when the setting exists and is false.
                if (PadCombos.On != null && !PadCombos.On.Value) lines.Add(KeyRows.T("$oly_pad_tab_off"));
                // 0 is shown when the setting is missing.
                float window = PadCombos.CounterWindow != null ? PadCombos.CounterWindow.Value : 0f;
                // "0.#" keeps at most one decimal, so 2 shows as "2" and 1.5 shows as "1.5".
                lines.Add(KeyRows.T("$oly_pad_tab_ring").Replace("{0}", window.ToString("0.#")));
                lines.Add(KeyRows.T("$oly_pad_tab_icons"));
                if (m_padNotes)
                    m_padNotes.text = string.Join("\n\n", lines);
            }
            catch (Exception e) { Logger.LogDebug($"Olympian Arsenal: controller tab not filled: {e.Message}"); }
        }

        internal static Text Label(Transform parent, string text, Font font, int size, Color color, TextAnchor align, float x, float y, float w, float h)
        {
            // Jotunn's text is created at the top-left anchor; Place then sets the final position
            // and size.
            GameObject go = GUIManager.Instance.CreateText(text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, font, size, color, true, Color.black, w, h, false);
            Place(go, x, y, w, h);
            Text t = go.GetComponent<Text>();
            t.alignment = align;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Text is shown as written, with no rich-text tags read from it.
            t.supportRichText = false;
            // Labels do not take clicks, so they never block the buttons near them.
            t.raycastTarget = false;
            return t;
        }

        internal static Button MakeButton(Transform parent, string text, float x, float y, float w, float h, UnityEngine.Events.UnityAction onClick, int fontSize = 17)
        {
            // Created with zero size; Place sets the real position and size.
            GameObject go = GUIManager.Instance.CreateButton(text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, 0f, 0f);
            Place(go, x, y, w, h);
            Text label = go.GetComponentInChildren<Text>(true);
            // Jotunn's default label size is replaced by the size asked for.
            if (label) label.fontSize = fontSize;
            Button b = go.GetComponent<Button>();
            b.onClick.AddListener(onClick);
            return b;
        }

        /// <summary>
        /// Anchors and pivots at the top-left, with x to the right and y downward from the parent's
        /// top.
        /// </summary>
        internal static void Place(GameObject go, float x, float y, float w, float h)
        {
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
        }

        // Arrows move in the button grid, wrapping from the last row to the first.
        static void Link(List<Button[]> grid)
        {
            // For example, going down from Clear in column 2 onto a two-button row gives Min(2, 1)
            // = 1, which is Default.
            for (int r = 0; r < grid.Count; ++r)
            {
                // The first row's up neighbour is the last row, the Close button, and the last
                // row's down neighbour is the first row.
                Button[] up = grid[(r - 1 + grid.Count) % grid.Count];
                Button[] down = grid[(r + 1) % grid.Count];
                for (int c = 0; c < grid[r].Length; ++c)
                {
                    Navigation nav = new Navigation
                    {
                        mode = Navigation.Mode.Explicit,
                        selectOnLeft = c > 0 ? grid[r][c - 1] : null,
                        selectOnRight = c < grid[r].Length - 1 ? grid[r][c + 1] : null,
                        selectOnUp = up[Mathf.Min(c, up.Length - 1)],
                        selectOnDown = down[Mathf.Min(c, down.Length - 1)],
                    };
                    // Explicit mode, so only these links are followed when moving with the arrows
                    // or the pad.
                    grid[r][c].navigation = nav;
                }
            }
        }
    }
}
