/*
 * Rebinds the mod's keys and hosts its settings pages in a single window. The window is built once
 * under Jotunn's front GUI layer and reused on every open. While it is open, MenuFrame and Update
 * both drive Tick, and a per-frame stamp lets only one of them act. On the Keys page, Change runs
 * a small capture state machine that writes the first key pressed into that row's ConfigEntry.
 * Every change then goes through Refresh, which redraws labels and clash notes and calls Layout.
 * Layout restacks the rows, and Fit rescales the panel to the screen. A static flag keeps Jotunn's
 * input block to at most one outstanding BlockInput(true).
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    // In-game rebinding window: a woodpanel holding a main settings page, the "Keys" page and the "All Settings" page, built from code under Jotunn's
    // GUI layer. It reads and writes the ConfigEntry fields themselves, so the settings file stays the only store.
    internal sealed class KeysWindow : MonoBehaviour
    {
        /// <summary>
        /// Unity's overloaded bool test makes this false both before the first build and after the
        /// built object has been destroyed.
        /// </summary>
        internal static bool IsOpen { get { return s_instance && s_instance.m_open; } }
        /// <summary>
        /// Builds the window on first use and shows it. The returnTo object is remembered so
        /// gamepad focus can go back to it on close. Any exception is logged, and a half-opened
        /// window is closed rather than left blocking input.
        /// </summary>
        internal static void Open(GameObject returnTo)
        {
            try
            {
                // OnDestroy clears s_instance, so a destroyed window is rebuilt here on the next
                // open.
                if (!s_instance)
                {
                    GameObject parent = GUIManager.CustomGUIFront;
                    if (!parent)
                    {
                        Logger.LogWarning("Olympian Arsenal: Jotunn's GUI layer is missing, the window can't open (F1 still works)");
                        return;
                    }
                    s_instance = Build(parent.transform);
                }
                s_instance.Show(returnTo);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Olympian Arsenal window failed to open: " + ex);
                // m_open is set early in Show, so a failure after that point still runs the full
                // Close path, which releases the input block and ends the edit.
                CloseIfOpen();
            }
        }

        // Leaving means a died, respawned or logged-out player can never come back to a menu left open over a stale panel.
        internal static void CloseIfOpen()
        {
            if (s_instance && s_instance.m_open) s_instance.Close();
        }

        // True when the menu may run its own logic this frame. The window owns the input while it is open, so the menu's own back handling has to
        // stand down or one B press would close both at once. A close earlier this frame counts, because the press that closed us is still this frame.
        internal static bool MenuFrame()
        {
            if (s_closedFrame == Time.frameCount) return false;
            KeysWindow window = s_instance;
            // With no window showing, the menu keeps its normal behaviour.
            if (!window || !window.m_open) return true;
            // A game that is shutting down drops the window too.
            if (Game.instance && Game.instance.IsShuttingDown())
            {
                window.Close();
                return true;
            }
            // The window consumes this frame's input. Returning false keeps the menu from also
            // acting on it.
            window.Tick();
            return false;
        }

        /// <summary>
        /// SetAsLastSibling and the sorting override place the window above its siblings. The
        /// player is recorded here so Tick can detect death, respawn or logout. s_page is static,
        /// so the page shown last time is reopened.
        /// </summary>
        private void Show(GameObject returnTo)
        {
            m_returnTo = returnTo;
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            if (m_canvas)
            {
                m_canvas.overrideSorting = true;
                m_canvas.sortingOrder = SortingOrder;
            }
            m_open = true;
            m_player = Player.m_localPlayer;
            // If the window opens with no player or a dead one, this is false and the player check
            // in Tick never closes the window.
            m_playerAlive = m_player && !m_player.IsDead();
            // Capture must be reset before ShowPage, because ShowPage ignores calls while a
            // capture is running.
            m_capture = Capture.None;
            m_captureRow = -1;
            if (m_panelGroup) m_panelGroup.blocksRaycasts = true;
            HoldBlock();
            // BeginEdit is paired with the EndEdit in Close.
            SettingsEntries.BeginEdit();
            Refresh();
            ShowPage(s_page);
        }

        /// <summary>
        /// m_open is cleared first, so a second call returns at once. The closing frame is stamped
        /// for MenuFrame. SetActive(false) fires OnDisable, which also calls ReleaseBlock; the
        /// s_blockHeld flag makes that second call a no-op.
        /// </summary>
        private void Close()
        {
            if (!m_open) return;
            m_open = false;
            s_closedFrame = Time.frameCount;
            m_capture = Capture.None;
            m_captureRow = -1;
            if (m_panelGroup) m_panelGroup.blocksRaycasts = true;
            gameObject.SetActive(false);
            ReleaseBlock();
            SettingsEntries.EndEdit();
            // Focus goes back to the caller if it is still active, otherwise to the menu's
            // settings button, otherwise nowhere.
            GameObject target = m_returnTo && m_returnTo.activeInHierarchy ? m_returnTo : Menu.instance && Menu.instance.m_settingsButton ? Menu.instance.m_settingsButton.gameObject : null;
            // Only gamepad users get a selection restored. Mouse users are left with nothing
            // selected.
            Select(ZInput.IsGamepadActive() ? target : null);
        }

        /// <summary>
        /// If the object is disabled by something other than Close, this still drops the open state
        /// and the input block, so the game is not left with input blocked.
        /// </summary>
        private void OnDisable()
        {
            m_open = false;
            ReleaseBlock();
        }

        private void OnDestroy()
        {
            m_open = false;
            ReleaseBlock();
            // Only the current singleton clears the static reference, so the next Open rebuilds.
            if (s_instance == this) s_instance = null;
        }

        /// <summary>
        /// The flag means repeated opens never stack more than one BlockInput(true).
        /// </summary>
        private static void HoldBlock()
        {
            if (s_blockHeld) return;
            GUIManager.BlockInput(true);
            s_blockHeld = true;
        }

        private static void ReleaseBlock()
        {
            if (!s_blockHeld) return;
            // The flag is cleared before the call, so a throwing release is not retried. The call
            // is guarded because it also runs from OnDisable and OnDestroy.
            s_blockHeld = false;
            try { GUIManager.BlockInput(false); }
            catch (Exception ex) { Logger.LogDebug("input block release: " + ex.Message); }
        }

        private static void Select(GameObject go)
        {
            EventSystem es = EventSystem.current;
            // Passing null clears the current selection.
            if (es) es.SetSelectedGameObject(go);
        }

        private static void Select(Selectable s) { Select(s ? s.gameObject : null); }

        private void Update()
        {
            // A window that is active but not open hides itself instead of ticking.
            if (!m_open) { gameObject.SetActive(false); return; }
            Tick();
        }

        // Runs from both Update and the settings menu's frame, skipping the second so neither double-handles a press.
        private void Tick()
        {
            // This stamp is what lets Update and MenuFrame share Tick without a press being
            // handled twice in one frame.
            if (m_lastTick == Time.frameCount) return;
            m_lastTick = Time.frameCount;
            if (!m_open) return;
            try
            {
                Player localPlayer = Player.m_localPlayer;
                // This check only applies if a live player was recorded at open. A different
                // Player instance counts as a respawn or a new login.
                if (m_playerAlive && (!localPlayer || localPlayer != m_player || localPlayer.IsDead()))
                {
                    Close();
                    return;
                }
                // Fit is called every frame, but it returns early unless the screen size has
                // changed.
                Fit();
                // During a capture, nothing else is handled this frame: no back, no tab switching,
                // no page ticks.
                if (m_capture != Capture.None) { TickCapture(); return; }
                // A press that just closed the on-screen keyboard is still held when this runs, and closing the panel on it would hand the menu a B it
                // never saw - so the key that dismisses the window cannot be the one that dismissed the keyboard.
                bool typing = (m_main != null && m_main.Typing()) || (m_all != null && m_all.Typing());
                bool typedLastFrame = m_typedLastFrame;
                m_typedLastFrame = typing;
                if (!typing && !typedLastFrame && BackPressed())
                {
                    Close();
                    return;
                }
                // When KeyRows reports a newer version than the one last drawn, the key labels and
                // clash notes are rebuilt.
                if (m_seenVersion != KeyRows.Version) Refresh();
                if (m_main != null) m_main.Tick();
                if (m_all != null) m_all.Tick();
                TickTabs();
                if (ZInput.IsGamepadActive())
                {
                    EventSystem es = EventSystem.current;
                    GameObject current = es ? es.currentSelectedGameObject : null;
                    // With a gamepad, focus is pulled back to the first control of the current
                    // page if it was lost, moved outside the window, or left on a hidden control,
                    // such as one on another page.
                    if (es && (!current || !current.transform.IsChildOf(transform) || !current.activeInHierarchy)) Select(FirstOfPage());
                }
            }
            catch (Exception ex)
            {
                // Only the first failure in a session is logged, but every failure closes the
                // window.
                if (!s_failLogged) { s_failLogged = true; Logger.LogWarning("Olympian Arsenal window: " + ex); }
                Close();
            }
        }

        private static bool BackPressed()
        {
            return ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyMenu");
        }

        /// <summary>
        /// WaitRelease stops the press that clicked Change from being captured as the new key.
        /// Turning raycasts off keeps the mouse button being bound from also clicking a panel
        /// button. Deselecting stops a gamepad submit from re-triggering Change. The Refresh shows
        /// the "..." prompt on this row.
        /// </summary>
        private void StartCapture(int index)
        {
            if (!m_open || index < 0 || index >= m_rows.Count) return;
            m_capture = Capture.WaitRelease;
            m_captureRow = index;
            m_captureFrame = Time.frameCount;
            m_leftClickFrom = Time.unscaledTime + LeftClickGrace;
            if (m_panelGroup) m_panelGroup.blocksRaycasts = false;
            Select((GameObject)null);
            Refresh();
        }

        private void TickCapture()
        {
            // A back press cancels the capture at any stage, before Listen sees it, so that press
            // ends the capture instead of being bound.
            if (BackPressed())
            {
                EndCapture();
                return;
            }
            switch (m_capture)
            {
                case Capture.WaitRelease:
                    // At least one frame must pass after the Change click, and every capturable
                    // key must be up, before listening starts.
                    if (Time.frameCount > m_captureFrame && !AnyHeld()) m_capture = Capture.Listen;
                    break;
                case Capture.Listen:
                {
                    KeyCode k = FirstDown();
                    if (k == KeyCode.None) break;
                    // A left click is ignored for LeftClickGrace seconds. For example, a capture
                    // started at t = 10.0 ignores Mouse0 until t = 10.4, while other keys are
                    // taken at once.
                    if (k == KeyCode.Mouse0 && Time.unscaledTime < m_leftClickFrom) break;
                    Apply(m_rows[m_captureRow].Row, k);
                    // In Settle, Refresh already shows the new key, because only WaitRelease and
                    // Listen draw the prompt.
                    m_capture = Capture.Settle;
                    Refresh();
                    break;
                }
                case Capture.Settle:
                    // The capture ends only once the new key is released, so its press does not
                    // carry over into the game or the window.
                    if (!AnyHeld()) EndCapture();
                    break;
            }
        }

        private void EndCapture()
        {
            int row = m_captureRow;
            m_capture = Capture.None;
            m_captureRow = -1;
            if (m_panelGroup) m_panelGroup.blocksRaycasts = true;
            Refresh();
            // Gamepad focus goes back to the Change button of the row that was being edited.
            if (ZInput.IsGamepadActive() && row >= 0 && row < m_rows.Count) Select(m_rows[row].Change);
        }

        private static bool AnyHeld()
        {
            // Only keys in KeyRows.Capturable are checked, so a held key outside that list does
            // not delay the capture.
            foreach (KeyCode k in KeyRows.Capturable) if (ZInput.GetKey(k, false)) return true;
            return false;
        }

        private static KeyCode FirstDown()
        {
            // If several keys go down in the same frame, the one listed first in Capturable wins.
            foreach (KeyCode k in KeyRows.Capturable) if (ZInput.GetKeyDown(k, false)) return k;
            return KeyCode.None;
        }

        private static void Apply(KeyRow row, KeyCode k)
        {
            if (row == null) return;
            ConfigEntry<KeyCode> entry = row.Entry();
            // Setting the same value is skipped, so nothing is written or logged.
            if (entry == null || entry.Value == k) return;
            entry.Value = k;
            Logger.LogInfo("Olympian Arsenal: \"" + entry.Definition.Key + "\" = " + k);
        }

        private void OnChange(int index)
        {
            if (m_capture != Capture.None) return;
            StartCapture(index);
        }

        private void OnDefault(int index)
        {
            if (m_capture != Capture.None || index < 0 || index >= m_rows.Count) return;
            ConfigEntry<KeyCode> entry = m_rows[index].Row.Entry();
            // DefaultValue is typed as object, so it is cast back to KeyCode before being applied.
            if (entry != null) Apply(m_rows[index].Row, (KeyCode)entry.DefaultValue);
            Refresh();
        }

        private void OnClear(int index)
        {
            if (m_capture != Capture.None || index < 0 || index >= m_rows.Count) return;
            // KeyCode.None leaves the action unbound. Only rows marked Optional have the Clear
            // button that leads here.
            Apply(m_rows[index].Row, KeyCode.None);
            Refresh();
        }

        private void OnRadial()
        {
            if (m_capture != Capture.None) return;
            ConfigEntry<bool> overrides = Controls.ThrowKeyOverridesRadial;
            // A missing entry is left alone, but Refresh still runs so the label stays current.
            if (overrides != null) overrides.Value = !overrides.Value;
            Refresh();
        }

        /// <summary>
        /// Tab switches are ignored during a capture. The choice is stored statically, so it also
        /// survives a close and a rebuild.
        /// </summary>
        private void ShowPage(Page page)
        {
            if (m_capture != Capture.None) return;
            s_page = page;
            if (m_keysPage) m_keysPage.SetActive(page == Page.Keys);
            if (m_main != null)
            {
                if (page == Page.Main) m_main.Show();
                else m_main.Hide();
            }
            if (m_all != null)
            {
                if (page == Page.All) m_all.Show();
                else m_all.Hide();
            }
            // The Main and All pages share this bottom close button, because the Keys page has its
            // own close button below its rows.
            if (m_pageClose) m_pageClose.SetActive(page != Page.Keys);
            GUIManager gui = GUIManager.Instance;
            for (int i = 0; i < m_tabLabels.Count; i++)
            {
                // Tab labels were added in Page enum order (Main = 0, Keys = 1, All = 2), so the
                // label index matches the page value.
                if (m_tabLabels[i]) m_tabLabels[i].color = i == (int)page ? gui.ValheimOrange : gui.ValheimBeige;
            }
            Select(ZInput.IsGamepadActive() ? FirstOfPage() : null);
        }

        /// <summary>
        /// Returns the control that gamepad focus lands on when a page is shown or focus is lost.
        /// This can be null if the page is empty.
        /// </summary>
        private Selectable FirstOfPage()
        {
            switch (s_page)
            {
                case Page.Main:
                    return m_main != null ? m_main.First : null;
                case Page.Keys:
                    return m_rows.Count > 0 ? m_rows[0].Change : null;
                default:
                    return m_all != null ? m_all.First : null;
            }
        }

        private void TickTabs()
        {
            int step = ZInput.GetButtonDown("JoyTabLeft") ? -1 : ZInput.GetButtonDown("JoyTabRight") ? 1 : 0;
            // Adding 3 before the modulo wraps in both directions. For example, going left from
            // Main gives (0 − 1 + 3) % 3 = 2, which is All.
            if (step != 0) ShowPage((Page)(((int)s_page + step + 3) % 3));
        }

        /// <summary>
        /// Records the KeyRows version it draws, so Tick only refreshes again when that version
        /// moves on. It ends with Layout, because the clash notes may have changed height.
        /// </summary>
        private void Refresh()
        {
            m_seenVersion = KeyRows.Version;
            for (int i = 0; i < m_rows.Count; i++)
            {
                RowUi ui = m_rows[i];
                ConfigEntry<KeyCode> entry = ui.Row.Entry();
                // The row being captured shows a prompt instead of its key and notes until the
                // Settle stage.
                if (i == m_captureRow && m_capture != Capture.None && m_capture != Capture.Settle)
                {
                    ui.Key.text = "...";
                    ui.Note.text = KeyRows.T("$oly_keys_press");
                    ui.Note.color = Prompt;
                    continue;
                }
                ui.Key.text = entry != null ? Plain(SpecialKeys.KeyLabel(entry.Value)) : "-";
                List<string> clashes;
                // A failing clash check leaves the note empty instead of breaking the refresh.
                try { clashes = KeyRows.Clashes(ui.Row); }
                catch (Exception ex)
                {
                    clashes = new List<string>();
                    Logger.LogDebug("Olympian Arsenal: clash check skipped: " + ex.Message);
                }
                // Past the cap, the remaining clashes are folded into the last line.
                if (clashes.Count > MaxNotes)
                {
                    // For example, with MaxNotes = 3 and 5 clashes, the first 2 are kept and the
                    // other 3 are joined with spaces into a third line.
                    List<string> kept = clashes.GetRange(0, MaxNotes - 1);
                    kept.Add(string.Join(" ", clashes.GetRange(MaxNotes - 1, clashes.Count - MaxNotes + 1)));
                    clashes = kept;
                }
                ui.Note.text = string.Join("\n", clashes);
                ui.Note.color = Warn;
            }
            if (m_radialState)
            {
                ConfigEntry<bool> overrides = Controls.ThrowKeyOverridesRadial;
                // A missing entry is shown as on.
                m_radialState.text = KeyRows.T(overrides == null || overrides.Value ? "$oly_keys_on" : "$oly_keys_off");
            }
            Layout();
        }

        /// <summary>
        /// All positions below are unscaled pixels measured down from the top of their parent;
        /// Place negates y. Height is the minimum panel height, and Width is the width of the Keys
        /// page.
        /// </summary>
        private const float Width = 900;
        private const float Height = 876;
        private const float Pad = 30;
        private const float PanelWidth = 1100;
        private const float KeysX = 100;
        private const float TabTop = 72;
        private const float TabH = 40;
        private const float TabW = 230;
        private const float PageTop = 124;
        private const float PageBottom = 80;
        private const float RowTop = 178;
        /// <summary>
        /// RowHeight only sets the initial placement in Build; Layout restacks the rows from their
        /// measured text.
        /// </summary>
        private const float RowHeight = 110;
        private const float JobTop = 26;
        private const float NoteTop = 66;
        private const float NoteMin = 44;
        private const float NoteGap = 6;
        /// <summary>
        /// Tail is the space kept below the last row for the radial toggle, the footer and the
        /// close button.
        /// </summary>
        private const float Tail = 148;
        private const float ScreenMargin = 12;
        private const float MinScale = 0.35f;
        private const int MaxNotes = 3;
        /// <summary>
        /// The window's canvas overrides sorting with this order when it is shown.
        /// </summary>
        private const int SortingOrder = 5000;
        private const float LeftClickGrace = 0.4f;
        private static readonly Color Warn = new Color(1f, 0.52f, 0.4f, 1f);
        private static readonly Color Prompt = new Color(1f, 0.889f, 0.2f, 1f);
        private static KeysWindow s_instance;
        /// <summary>
        /// Starting at -1 means no real frame looks like a closing frame before the first close.
        /// </summary>
        private static int s_closedFrame = -1;
        private static bool s_blockHeld;
        private static bool s_failLogged;
        /// <summary>
        /// Static, so it outlives any single window instance.
        /// </summary>
        private static Page s_page = Page.Main;

        private float m_panelHeight = Height;
        /// <summary>
        /// List positions match KeyRows.All and the index captured by each row's button callbacks.
        /// </summary>
        private readonly List<RowUi> m_rows = new List<RowUi>();
        /// <summary>
        /// Everything below the rows, each with an offset measured from the end of the last row.
        /// </summary>
        private readonly List<Part> m_tail = new List<Part>();
        private readonly List<Text> m_tabLabels = new List<Text>();
        private bool m_open;
        private Canvas m_canvas;
        private CanvasGroup m_panelGroup;
        private RectTransform m_rootRect;
        private RectTransform m_panelRect;
        /// <summary>
        /// The root size that the last scale was computed for.
        /// </summary>
        private Vector2 m_fittedTo;
        private int m_seenVersion = -1;
        private int m_lastTick = -1;
        /// <summary>
        /// -1 whenever no capture is running.
        /// </summary>
        private int m_captureRow = -1;
        private Text m_radialState;
        private GameObject m_keysPage;
        private SettingsPage m_main;
        private SettingsPage m_all;
        private GameObject m_pageClose;
        /// <summary>
        /// Keeps the back key ignored for one more frame after the on-screen keyboard closes.
        /// </summary>
        private bool m_typedLastFrame;
        private GameObject m_returnTo;
        private Player m_player;
        private bool m_playerAlive;
        private Capture m_capture;
        /// <summary>
        /// The frame the capture started on, so WaitRelease waits at least until the next frame.
        /// </summary>
        private int m_captureFrame;
        private float m_leftClickFrom;

        private enum Page { Main, Keys, All }

        /// <summary>
        /// The capture stages in order: wait for all keys to be up, take the first key pressed,
        /// then wait for that key to be released.
        /// </summary>
        private enum Capture { None, WaitRelease, Listen, Settle }

        /// <summary>
        /// Parts holds everything that moves with a row, except Note, which Layout sizes and places
        /// separately. Clear is null for rows that are not optional.
        /// </summary>
        private sealed class RowUi
        {
            public KeyRow Row;
            public Text Job;
            public Text Key;
            public Text Note;
            public Button Change;
            public Button Default;
            public Button Clear;
            public readonly List<Part> Parts = new List<Part>();
        }

        /// <summary>
        /// Dy is an offset below the row's top, or below the end of the rows for tail parts. Rect
        /// is null when the component is missing, and SetTop ignores null.
        /// </summary>
        private struct Part
        {
            public RectTransform Rect;
            public float Dy;

            public Part(Component c, float dy)
            {
                Rect = c ? c.transform as RectTransform : null;
                Dy = dy;
            }
        }

        /// <summary>
        /// Builds the whole window once. The full-screen dimmed image catches clicks so they do not
        /// reach the UI behind it.
        /// </summary>
        private static KeysWindow Build(Transform parent)
        {
            GUIManager gui = GUIManager.Instance;
            Font heading = gui.AveriaSerifBold ? gui.AveriaSerifBold : gui.AveriaSerif;
            Font body = gui.AveriaSerif ? gui.AveriaSerif : heading;
            Font bold = gui.NorseBold ? gui.NorseBold : heading;
            if (!heading) Logger.LogWarning("Olympian Arsenal: Valheim's fonts were not found; the window's text may not show");

            GameObject root = new GameObject("OlympianKeys", typeof(RectTransform), typeof(Image));
            // Layer 5 is Unity's built-in UI layer.
            root.layer = 5;
            root.transform.SetParent(parent, false);
            RectTransform rootRect = (RectTransform)root.transform;
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;
            Image dim = root.GetComponent<Image>();
            dim.color = new Color(0f, 0f, 0f, 0.55f);
            dim.raycastTarget = true;
            // The root is deactivated before KeysWindow is added, so its Update does not run until
            // Show activates it.
            root.SetActive(false);
            Canvas canvas = root.AddComponent<Canvas>();
            Canvas enclosing = parent.GetComponentInParent<Canvas>();
            // The nested canvas gets the same extra vertex channels as the canvas it sits in.
            if (enclosing) canvas.additionalShaderChannels = enclosing.additionalShaderChannels;
            // A nested canvas that overrides sorting needs its own raycaster to receive clicks.
            root.AddComponent<GraphicRaycaster>();
            KeysWindow window = root.AddComponent<KeysWindow>();
            window.m_canvas = canvas;

            GameObject panel = gui.CreateWoodpanel(root.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, PanelWidth, Height, false);
            panel.name = "Panel";
            // This group is how capture mode turns panel clicks off and back on.
            window.m_panelGroup = panel.AddComponent<CanvasGroup>();
            Transform body2 = panel.transform;

            Label(body2, KeyRows.T("$oly_keys_title"), bold, 38, gui.ValheimOrange, TextAnchor.MiddleCenter, Pad, 18, 1040, 48);
            // Tabs start at x = 195 and step by 240, so they cover 195 to 905 on the 1100-wide
            // panel, centred on 550.
            float tabX = 195;
            string[] tabTokens = { "$oly_arsenal_tab_main", "$oly_arsenal_tab_keys", "$oly_arsenal_tab_all" };
            for (int i = 0; i < tabTokens.Length; i++)
            {
                // Each tab's callback needs its own copy of the loop index.
                int index = i;
                Button tab = MakeButton(body2, KeyRows.T(tabTokens[i]), tabX + i * (TabW + 10), TabTop, TabW, TabH, () => window.ShowPage((Page)index), 19);
                window.m_tabLabels.Add(tab.GetComponentInChildren<Text>(true));
            }

            GameObject keysPage = new GameObject("KeysPage", typeof(RectTransform));
            keysPage.layer = 5;
            keysPage.transform.SetParent(body2, false);
            RectTransform keysRect = (RectTransform)keysPage.transform;
            // The Keys page is anchored at the panel's top-left and shifted right by KeysX. Its
            // zero height is fine, because its children are placed from its top and drawn outside
            // its bounds.
            keysRect.anchorMax = keysRect.anchorMin = new Vector2(0f, 1f);
            keysRect.pivot = new Vector2(0f, 1f);
            keysRect.anchoredPosition = new Vector2(KeysX, 0f);
            keysRect.sizeDelta = new Vector2(Width, 0f);
            window.m_keysPage = keysPage;
            Transform host = keysPage.transform;

            Label(host, KeyRows.T("$oly_keys_intro"), body, 17, gui.ValheimBeige, TextAnchor.UpperCenter, Pad, PageTop, 840, 46);

            List<Button[]> grid = new List<Button[]>();
            float actionX = 595;
            // The action columns sit at 595, 688 and 781, each 88 wide. The third ends at 869,
            // inside the 900-wide page.
            float defaultX = actionX + 88 + 5;
            float clearX = defaultX + 88 + 5;
            for (int r = 0; r < KeyRows.All.Length; r++)
            {
                KeyRow row = KeyRows.All[r];
                // These are starting positions only; Layout moves each row to its measured place.
                float ry = RowTop + r * RowHeight;
                int index = r;
                RowUi ui = new RowUi { Row = row };

                ui.Parts.Add(new Part(Label(host, KeyRows.T(row.NameToken), heading, 21, gui.ValheimOrange, TextAnchor.UpperLeft, Pad, ry, 400, JobTop), 0));
                ui.Job = Label(host, KeyRows.T(row.JobToken), body, 16, gui.ValheimBeige, TextAnchor.UpperLeft, Pad, ry + JobTop, 400, 40);
                ui.Parts.Add(new Part(ui.Job, JobTop));
                ui.Key = Label(host, "", heading, 19, Color.white, TextAnchor.MiddleLeft, 440, ry, 150, 50);
                ui.Parts.Add(new Part(ui.Key, 0));

                ui.Change = MakeButton(host, KeyRows.T("$oly_keys_change"), actionX, ry + 6, 88, 38, () => window.OnChange(index), 17);
                ui.Default = MakeButton(host, KeyRows.T("$oly_keys_default"), defaultX, ry + 6, 88, 38, () => window.OnDefault(index), 17);
                ui.Parts.Add(new Part(ui.Change, 6));
                ui.Parts.Add(new Part(ui.Default, 6));
                if (row.Optional)
                {
                    ui.Clear = MakeButton(host, KeyRows.T("$oly_keys_clear"), clearX, ry + 6, 88, 38, () => window.OnClear(index), 17);
                    ui.Parts.Add(new Part(ui.Clear, 6));
                }
                // The note width spans the row, while its height is set by Layout.
                ui.Note = Label(host, "", body, 15, Warn, TextAnchor.UpperLeft, Pad, ry + NoteTop, 840, NoteMin);
                window.m_rows.Add(ui);
                // Each grid row is one line of gamepad navigation. Optional rows have three
                // columns, the rest two.
                grid.Add(ui.Clear ? new Button[] { ui.Change, ui.Default, ui.Clear } : new Button[] { ui.Change, ui.Default });
            }

            // Tail offsets are stored relative to this point, so Layout can shift the whole tail
            // when rows grow.
            float rowsEnd = RowTop + KeyRows.All.Length * RowHeight;
            float radialY = rowsEnd + 6;
            // The label stops 20 pixels short of the Clear column, where the toggle button sits.
            Text radialLabel = Label(host, KeyRows.T("$oly_keys_radial"), body, 17, Color.white, TextAnchor.MiddleLeft, Pad, radialY, clearX - Pad - 20, NoteMin);
            // The button starts blank; Refresh writes On or Off into it through m_radialState.
            Button radialBtn = MakeButton(host, "", clearX, radialY + 3, 88, 38, window.OnRadial, 17);
            window.m_radialState = radialBtn.GetComponentInChildren<Text>(true);
            grid.Add(new[] { radialBtn });

            float footerY = radialY + 56;
            Text footer = Label(host, KeyRows.T("$oly_keys_footer"), body, 15, gui.ValheimBeige, TextAnchor.UpperCenter, Pad, footerY, 840, 22);
            // (900 − 170) / 2 = 365 centres the button on the Keys page.
            Button close = MakeButton(host, KeyRows.T("$oly_keys_close"), (Width - 170) / 2f, footerY + Pad, 170, 42, () => window.Close(), 19);
            grid.Add(new[] { close });
            window.m_tail.Add(new Part(radialLabel, radialY - rowsEnd));
            window.m_tail.Add(new Part(radialBtn, radialY + 3 - rowsEnd));
            window.m_tail.Add(new Part(footer, footerY - rowsEnd));
            window.m_tail.Add(new Part(close, footerY + Pad - rowsEnd));
            window.m_rootRect = rootRect;
            window.m_panelRect = panel.transform as RectTransform;
            // Linking runs only after the grid is complete, because the wrap-around needs the last
            // row.
            Link(grid);

            // Each settings page is built whole so switching tabs never constructs anything.
            window.m_main = new SettingsPage(SettingsPage.Kind.Main, heading, body, bold, PanelWidth);
            window.m_main.Build(body2, PageTop, PageBottom, Pad);
            window.m_all = new SettingsPage(SettingsPage.Kind.All, heading, body, bold, PanelWidth);
            window.m_all.Build(body2, PageTop, PageBottom, Pad);
            // The button is anchored to the panel's bottom centre, 22 pixels up, so it follows the
            // panel as Layout changes its height.
            Button pageClose = MakeButton(body2, KeyRows.T("$oly_keys_close"), 0, 0, 170, 42, () => window.Close(), 19);
            RectTransform closeRect = (RectTransform)pageClose.transform;
            closeRect.anchorMin = closeRect.anchorMax = new Vector2(0.5f, 0f);
            closeRect.pivot = new Vector2(0.5f, 0f);
            closeRect.anchoredPosition = new Vector2(0, 22);
            window.m_pageClose = pageClose.gameObject;
            return window;
        }

        /// <summary>
        /// Place replaces the position CreateText gave. Rich text is off, so translated strings
        /// show literally. Labels don't catch raycasts, so they never swallow clicks. Overflowing
        /// vertically lets Measure read the full text height.
        /// </summary>
        internal static Text Label(Transform parent, string text, Font font, int size, Color color, TextAnchor align, float x, float y, float w, float h)
        {
            GameObject go = GUIManager.Instance.CreateText(text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, font, size, color, true, Color.black, w, h, false);
            Place(go, x, y, w, h);
            Text t = go.GetComponent<Text>();
            t.alignment = align;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.supportRichText = false;
            t.raycastTarget = false;
            return t;
        }

        internal static Button MakeButton(Transform parent, string text, float x, float y, float w, float h, UnityAction onClick, int fontSize = 17)
        {
            // The button is created at zero size and then sized by Place.
            GameObject go = GUIManager.Instance.CreateButton(text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, 0f, 0f);
            Place(go, x, y, w, h);
            Text label = go.GetComponentInChildren<Text>(true);
            if (label) label.fontSize = fontSize;
            Button button = go.GetComponent<Button>();
            button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>
        /// Uses top-left anchors and pivot with y measured downward. For example, (30, 178) becomes
        /// anchoredPosition (30, −178).
        /// </summary>
        internal static void Place(GameObject go, float x, float y, float w, float h)
        {
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Up and down wrap around, so up from the first row reaches the close button. The column
        /// is clamped to the target row's length, so moving down from Clear (column 2) into a
        /// two-button row lands on Default. Left and right stop at the row ends.
        /// </summary>
        private static void Link(List<Button[]> grid)
        {
            for (int r = 0; r < grid.Count; r++)
            {
                Button[] above = grid[(r - 1 + grid.Count) % grid.Count];
                Button[] below = grid[(r + 1) % grid.Count];
                for (int c = 0; c < grid[r].Length; c++)
                {
                    Navigation nav = new Navigation
                    {
                        mode = Navigation.Mode.Explicit,
                        selectOnLeft = c > 0 ? grid[r][c - 1] : null,
                        selectOnRight = c < grid[r].Length - 1 ? grid[r][c + 1] : null,
                        selectOnUp = above[Mathf.Min(c, above.Length - 1)],
                        selectOnDown = below[Mathf.Min(c, below.Length - 1)],
                    };
                    grid[r][c].navigation = nav;
                }
            }
        }

        // Rows are re-stacked from the measured height of their job line and note, so an overflowing note never sits on the row underneath,
        // and the panel grows to fit what follows them.
        private void Layout()
        {
            if (!m_panelRect) return;
            // Each row's height is job + face. job = max(66, 26 + job text height + 2); face =
            // max(44, note height + 6). A short job line and an empty note give 66 + 44 = 110, the
            // same as RowHeight. A 60-pixel note instead gives a face of 66.
            float y = RowTop;
            foreach (RowUi ui in m_rows)
            {
                foreach (Part p in ui.Parts) SetTop(p.Rect, y + p.Dy);
                float job = Mathf.Max(NoteTop, JobTop + Measure(ui.Job, TabH) + 2);
                float text = ui.Note && !string.IsNullOrEmpty(ui.Note.text) ? Measure(ui.Note, NoteMin) : 0f;
                float face = Mathf.Max(NoteMin, text + NoteGap);
                if (ui.Note)
                {
                    RectTransform nr = ui.Note.rectTransform;
                    nr.sizeDelta = new Vector2(nr.sizeDelta.x, face);
                    // The note is sized to face and placed directly under the job line.
                    SetTop(nr, y + job);
                }
                y += job + face;
            }
            foreach (Part p in m_tail) SetTop(p.Rect, y + p.Dy);
            // For example, four short rows end at y = 618, and 618 + 148 = 766, so the panel stays
            // at the 876 minimum.
            m_panelHeight = Mathf.Max(y + Tail, Height);
            m_panelRect.sizeDelta = new Vector2(PanelWidth, m_panelHeight);
            // The panel height has changed even though the screen has not, so the scale is
            // recomputed anyway.
            Fit(true);
        }

        // The window is scaled to the screen instead of scrolling. The floor keeps small resolutions usable.
        private void Fit(bool force = false)
        {
            if (!m_rootRect || !m_panelRect) return;
            Vector2 view = m_rootRect.rect.size;
            // m_fittedTo is updated even when the size is unusable, so the same bad size is not
            // retried every frame.
            if (!force && view == m_fittedTo) return;
            m_fittedTo = view;
            // A zero-sized rect would make the scale non-finite, so the last scale is kept until the rect is meaningful again.
            if (view.x < 1f || view.y < 1f) return;
            // At 1280×720 with an 876-high panel, the scale is min(1, 1256/1100, 696/876) ≈ 0.79.
            // It never goes above 1 or below MinScale.
            float k = Mathf.Min(1f, (view.x - 2 * ScreenMargin) / PanelWidth, (view.y - 2 * ScreenMargin) / m_panelHeight);
            k = Mathf.Max(MinScale, k);
            m_panelRect.localScale = new Vector3(k, k, 1f);
        }

        /// <summary>
        /// Only the vertical position changes; x stays where Build put it.
        /// </summary>
        private static void SetTop(RectTransform r, float y) { if (r) r.anchoredPosition = new Vector2(r.anchoredPosition.x, -y); }

        private static float Measure(Text t, float fallback)
        {
            // Empty text counts as zero height, not the fallback, so an empty note adds no text
            // height.
            if (!t || string.IsNullOrEmpty(t.text)) return 0f;
            try
            {
                float h = t.preferredHeight;
                // Heights that are zero, negative or implausibly large, and any exception, give
                // the fallback. Valid heights are rounded up, so 37.2 becomes 38.
                return h > 0 && h < 2000 ? Mathf.Ceil(h) : fallback;
            }
            catch (Exception) { return fallback; }
        }

        // Key labels may start with an article ("the ..."); it is dropped and the first letter capitalised.
        private static string Plain(string label)
        {
            if (string.IsNullOrEmpty(label)) return label;
            if (label.StartsWith("the ", StringComparison.OrdinalIgnoreCase)) label = label.Substring(4);
            // A label that was only "the " is now empty and is returned as is.
            if (label.Length <= 0) return label;
            return char.ToUpperInvariant(label[0]) + label.Substring(1);
        }
    }
}
