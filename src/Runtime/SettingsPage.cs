using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime;

// One settings layout, to draw inside the window's panel: the main switches page, or the full
// browser (sections on the left, that section's settings on the right). The config entries
// hold the values; this only draws rows for them.
internal sealed class SettingsPage
{
    // Height the text needs at its font: 0 for no text, the fallback when it can't be read.
    private static float Measure(Text t, float fallback)
    {
        if (!t || string.IsNullOrEmpty(t.text)) return 0f;
        try
        {
            var h = t.preferredHeight;
            return h > 0f && h < 2000f ? Mathf.Ceil(h) : fallback;
        }
        catch (Exception)
        {
            return fallback;
        }
    }
    internal enum Kind { Main, All }

    private const float RowGap = 14;
    private const float NameH = 26;    // the setting's name, first line of a row
    private const float CtrlW = 190;   // the toggle / field / step button
    private const float CtrlH = 34;
    private const float DefW = 92;    // the "Default" button, beside it
    private const float DescTop = 36;     // the description, below the control
    private const float SectionListW = 290;  // the page browser's left list
    
    private const float SectionRowH = 32;

    private readonly Kind m_kind;
    private readonly Font m_bold, m_plain, m_title;
    private readonly float m_width;

    private GameObject m_root;
    private RectTransform m_rows;          // the scrolling area the rows live in
    private ScrollRect m_rowsScroll;
    private RectTransform m_sections;      // the page browser's section list
    private float m_rowsWidth;
    private string m_section;              // the section shown on the browser's page
    private bool m_advanced;               // the page's Advanced toggle
    private Text m_advancedState;          // that toggle's "On"/"Off"
    private Selectable m_first;

    // Room the rows leave for the scrollbar.
    
    private const float ScrollBarRoom = 22f;
    internal GameObject Root { get { return m_root; } }
    internal Selectable First { get { return m_first; } }

    // What to draw, and the widgets for it.
    private readonly List<Row> m_live = new List<Row>();
    private readonly List<Text> m_sectionLabels = new List<Text>();   // the section list, per entry
    private readonly List<string> m_sectionNames = new List<string>();
    private int m_seenVersion = -1;

    
    // The heading and intro rows are not Rows, so they only survive until the next build.
    private readonly List<GameObject> m_extra = new List<GameObject>();
    internal SettingsPage(Kind kind, Font bold, Font plain, Font title, float panelWidth)
    {
        m_kind = kind; m_bold = bold; m_plain = plain; m_title = title; m_width = panelWidth;
    }

    // Lays the page out inside the panel, below its title: an intro line, then the rows, in a
    // scroll box under it.
    internal void Build(Transform panel, float top, float bottom, float pad)
    {
        m_root = new GameObject(m_kind == Kind.Main ? "MainSwitches" : "AllSettings", typeof(RectTransform));
        m_root.layer = 5;
        m_root.transform.SetParent(panel, false);
        var root = (RectTransform)m_root.transform;
        root.anchorMin = Vector2.zero; root.offsetMin = new Vector2(0, bottom);
        root.anchorMax = Vector2.one;  root.offsetMax = new Vector2(0, -top);

        if (m_kind == Kind.Main)
        {
            KeysWindow.Label(m_root.transform, KeyRows.T("$oly_arsenal_main_intro"), m_plain, 17,
                GUIManager.Instance.ValheimBeige, TextAnchor.UpperCenter, pad, 0, m_width - 2 * pad, 44)
                .raycastTarget = false;
            m_rows = Scroll(m_root.transform, pad, pad, 48, 0, out m_rowsScroll);
            m_rowsWidth = m_width - 2 * pad - ScrollBarRoom;
            BuildMain();
        }
        else
        {
            KeysWindow.Label(m_root.transform, KeyRows.T("$oly_arsenal_all_intro"), m_plain, 17,
                GUIManager.Instance.ValheimBeige, TextAnchor.UpperCenter, pad, 0, m_width - 2 * pad, 44)
                .raycastTarget = false;
            // The browser: sections on the left, the chosen one's settings on the right.
            m_sections = Scroll(m_root.transform, pad, m_width - pad - SectionListW, 48, 50, out _);

            // Under the section list: the Advanced toggle, which adds the rarely touched
            // settings to the browser.
            var adv = KeysWindow.MakeButton(m_root.transform, "", pad, 0, SectionListW, 38, ToggleAdvanced, 16);
            var ar = (RectTransform)adv.transform;
            ar.anchorMin = ar.anchorMax = ar.pivot = new Vector2(0, 0);

            // And it sits at the bottom of the section column.
            ar.anchoredPosition = new Vector2(pad, 4);
            m_advancedState = adv.GetComponentInChildren<Text>(true);

            var rightPad = pad + SectionListW + 16;
            m_rows = Scroll(m_root.transform, rightPad, pad, 48, 0, out m_rowsScroll);
            m_rowsWidth = m_width - rightPad - pad - ScrollBarRoom;
            BuildSectionList();
        }
    }

    // ---------------------------------------------------------------------- layout

    // A scrollable box: its own scrollbar, so a long list scrolls inside the panel.
    private static RectTransform Scroll(Transform parent, float left, float right, float top, float bottom, out ScrollRect sr)
    {
        var go = new GameObject("Scroll", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
        go.layer = 5;
        go.transform.SetParent(parent, false);
        var box = (RectTransform)go.transform;
        box.anchorMin = Vector2.zero; box.anchorMax = Vector2.one;
        box.offsetMin = new Vector2(left, bottom); box.offsetMax = new Vector2(-right, -top);
        var img = go.GetComponent<Image>();
        img.color = new Color(0, 0, 0, 0.28f);
        img.raycastTarget = true;    // so the wheel over the page, not only over a row, scrolls it

        var content = new GameObject("Content", typeof(RectTransform)) { layer = 5 };
        content.transform.SetParent(go.transform, false);
        var rt = (RectTransform)content.transform;
        rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(1, 1);
        rt.pivot = new Vector2(0, 1); rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = new Vector2(-22, 0);

        // The scrollbar.
        var bar = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
        bar.layer = 5;
        bar.transform.SetParent(go.transform, false);
        var bt = (RectTransform)bar.transform;
        bt.anchorMin = new Vector2(1, 0); bt.anchorMax = new Vector2(1, 1);
        bt.pivot = new Vector2(1, 0.5f);
        bt.anchoredPosition = new Vector2(-4, 0);
        bt.sizeDelta = new Vector2(10, -8);

        var grip = new GameObject("Area", typeof(RectTransform)) { layer = 5 };
        grip.transform.SetParent(bar.transform, false);
        var gr = (RectTransform)grip.transform;
        gr.anchorMin = Vector2.zero; gr.anchorMax = Vector2.one;
        gr.offsetMin = gr.offsetMax = Vector2.zero;
        var slide = new GameObject("Handle", typeof(RectTransform), typeof(Image)) { layer = 5 };
        slide.transform.SetParent(grip.transform, false);
        var hr = (RectTransform)slide.transform;
        hr.anchorMin = Vector2.zero; hr.anchorMax = Vector2.one;
        hr.offsetMin = hr.offsetMax = Vector2.zero;
        var scroll = bar.GetComponent<Scrollbar>();
        scroll.handleRect = hr;
        scroll.targetGraphic = slide.GetComponent<Image>();
        scroll.direction = Scrollbar.Direction.BottomToTop;

        // Jotunn styles the bar like the game's own; the plain bar above is only the fallback
        // when that fails.
        try { GUIManager.Instance.ApplyScrollbarStyle(scroll); }
        catch (Exception e) { Jotunn.Logger.LogDebug("scrollbar style: " + e.Message); }
        sr = go.GetComponent<ScrollRect>();
        sr.viewport = box; sr.content = rt;
        sr.horizontal = false; sr.vertical = true;
        sr.movementType = ScrollRect.MovementType.Clamped;
        sr.inertia = false;
        sr.scrollSensitivity = 40f;
        sr.verticalScrollbar = scroll;
        sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        return rt;
    }

    // ---------------------------------------------------------------- the main page

    // The main switches, grouped under their headings. Entries that are not found are
    // skipped.
    private void BuildMain()
    {
        Clear();

        float y = 6;
        string group = null;
        foreach (var item in SettingsEntries.Main)
        {
            var entry = SettingsEntries.Find(item.Section, item.Key);
            if (entry == null)
            {
                Jotunn.Logger.LogDebug("Olympian Arsenal window: main switch \"" + item.Section + " / " + item.Key + "\" not found");
                continue;
            }

            if (item.Group != group)
            {
                group = item.Group;
                var g = KeysWindow.Label(m_rows, KeyRows.T(group), m_title, 24, GUIManager.Instance.ValheimOrange,
                    TextAnchor.MiddleLeft, 10, y, m_rowsWidth - 20, CtrlH);
                m_extra.Add(g.gameObject);
                y += 40;
            }

            // Other settings this switch keeps in step with, given as "section|key"; only
            // those of the same type are kept.
            List<ConfigEntryBase> also = null;
            if (item.Also != null)
            {
                also = new List<ConfigEntryBase>();
                foreach (var part in item.Also)
                {
                    var bar = part.IndexOf('|');
                    var other = bar > 0 ? SettingsEntries.Find(part.Substring(0, bar), part.Substring(bar + 1)) : null;
                    if (other != null && other.SettingType == entry.SettingType) also.Add(other);
                    else Jotunn.Logger.LogDebug("Olympian Arsenal window: combined switch part \"" + part + "\" not found");
                }
            }

            // The switch's own wording where it has some; otherwise the entry's key and
            // description.
            y += AddRow(entry, y,
                item.NameToken != null ? KeyRows.T(item.NameToken) : null,
                item.DescToken != null ? KeyRows.T(item.DescToken) : null,
                also);
        }

        m_rows.sizeDelta = new Vector2(m_rows.sizeDelta.x, y + 10);
    }

    // ---------------------------------------------------------------- the full browser

    // The browser's left column: the sections, grouped, following the Advanced toggle. The
    // shown section stays if it is still listed, otherwise the first one is shown.
    private void BuildSectionList()
    {
        foreach (Transform child in m_sections) UnityEngine.Object.Destroy(child.gameObject);
        m_sectionLabels.Clear();
        m_sectionNames.Clear();

        var items = SettingsEntries.Items(m_advanced);
        float y = 4;
        string group = null;
        foreach (var item in items)
        {
            var item2 = item;
            var g = SettingsEntries.GroupOf(item);
            if (g != group)
            {
                group = g;
                if (y > 4) y += 6;
                KeysWindow.Label(m_sections, KeyRows.T(g), m_title, 20, GUIManager.Instance.ValheimOrange,
                    TextAnchor.MiddleLeft, 8, y, 256, 30);
                y += SectionRowH;
            }
            var title = SettingsEntries.SectionTitle(item);
            var btn = KeysWindow.MakeButton(m_sections, title, 4, y, 260, 29, () => ShowSection(item2), 16);
            var lab = btn.GetComponentInChildren<Text>(true);
            if (lab) lab.alignment = TextAnchor.MiddleLeft;
            m_sectionLabels.Add(lab);
            m_sectionNames.Add(item);
            y += SectionRowH;
        }
        m_sections.sizeDelta = new Vector2(m_sections.sizeDelta.x, y + 6);

        if (m_advancedState) m_advancedState.text = KeyRows.T(m_advanced ? "$oly_arsenal_advanced_on" : "$oly_arsenal_advanced_off");

        if (m_section == null || !items.Contains(m_section))
            m_section = items.Count > 0 ? items[0] : null;
        ShowSection(m_section);
    }

    private void ToggleAdvanced()
    {
        m_advanced = !m_advanced;
        BuildSectionList();
    }

    // The right column: a heading, then each part heading with that section's rows (or rows
    // only, where the section has one part). Selection shows on the section button's text.
    private void ShowSection(string item)
    {
        m_section = item;
        for (int i = 0; i < m_sectionLabels.Count; i++)
            if (m_sectionLabels[i])
                m_sectionLabels[i].color = m_sectionNames[i] == item ? GUIManager.Instance.ValheimOrange : GUIManager.Instance.ValheimBeige;

        Clear();
        float y = 6;

        if (item != null)
        {
            var h = KeysWindow.Label(m_rows, SettingsEntries.SectionTitle(item), m_title, 26,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft, 10, y, m_rowsWidth - 20, DescTop);
            m_extra.Add(h.gameObject);
            y += 44;

            foreach (var sec in SettingsEntries.SectionsOf(item, m_advanced))
            {
                var part = SettingsEntries.PartOf(sec);
                if (part != null)
                {
                    y += 6;
                    var ph = KeysWindow.Label(m_rows, part, m_title, 21, GUIManager.Instance.ValheimBeige,
                        TextAnchor.MiddleLeft, 10, y, m_rowsWidth - 20, 30);
                    m_extra.Add(ph.gameObject);
                    y += DescTop;
                }
                foreach (var e in SettingsEntries.InSection(sec, m_advanced))
                    y += AddRow(e, y);
            }
        }

        m_rows.sizeDelta = new Vector2(m_rows.sizeDelta.x, y + 10);
        m_rows.anchoredPosition = Vector2.zero;

        if (m_rowsScroll) m_rowsScroll.verticalNormalizedPosition = 1f;
    }

    private void Clear()
    {
        foreach (var r in m_live)
        {
            if (r.Step) UnityEngine.Object.Destroy(r.Step.gameObject);
            if (r.Field) UnityEngine.Object.Destroy(r.Field.gameObject);
            if (r.Default) UnityEngine.Object.Destroy(r.Default.gameObject);
            if (r.Note) UnityEngine.Object.Destroy(r.Note.gameObject);
        }
        m_live.Clear();
        foreach (var go in m_extra) if (go) UnityEngine.Object.Destroy(go);
        m_extra.Clear();
        m_first = null;
    }

    // One setting, at height y below the box's top. Returns the height the row took.
    private float AddRow(ConfigEntryBase e, float y, string label = null, string description = null, List<ConfigEntryBase> also = null)
    {
        var gui = GUIManager.Instance;
        float rowW = m_rowsWidth;
        float cw = rowW - DefW - 8 - CtrlW;   // the control, left of the Default button
        float dw = rowW - DefW;               // the Default button, at the row's right

        float dispW = rowW - 20;     // the description: its own line(s), below the control
        // The setting's name, on its own left-aligned line.
        var title = KeysWindow.Label(m_rows, label ?? e.Definition.Key, m_bold, 18, gui.ValheimOrange,
            TextAnchor.MiddleLeft, 10, y, cw - 20, SectionRowH);
        m_extra.Add(title.gameObject);

        var row = new Row { Entry = e, Also = also };
        if (SettingsEntries.Choices(e) != null)
        {
            row.Step = KeysWindow.MakeButton(m_rows, "", cw, y, CtrlW, CtrlH, () => OnStep(row), 17);
            row.StepText = row.Step.GetComponentInChildren<Text>(true);
            if (!m_first) m_first = row.Step;
        }
        else
        {
            row.Field = Field(m_rows, cw, y, CtrlW, CtrlH);
            row.Field.onEndEdit.AddListener((string text) => OnEdit(row, text));
            if (!m_first) m_first = row.Field;
        }
        row.Default = KeysWindow.MakeButton(m_rows, KeyRows.T("$oly_keys_default"), dw, y, DefW, CtrlH, () => OnDefault(row), 15);

        // The description, as its own text below the control, wrapping into however many
        // lines it needs.
        String summary = description ?? SettingsEntries.Describe(e);
        var desc = KeysWindow.Label(m_rows, summary, m_plain, 15, gui.ValheimBeige,
            TextAnchor.UpperLeft, 10, y + DescTop, dispW, 20);
        m_extra.Add(desc.gameObject);
        // The height is asked of the text itself; 20 when that can't be read.
        float dispH = Measure(desc, 20);
        desc.rectTransform.sizeDelta = new Vector2(dispW, dispH);

        // Lock / server / restart notes, under the description (empty for most settings).
        row.Note = KeysWindow.Label(m_rows, "", m_plain, 14, Note,
            TextAnchor.UpperLeft, 10, y + DescTop + dispH + 2, dispW, 18);

        m_live.Add(row);
        Refresh(row);
        float noteH = string.IsNullOrEmpty(row.Note.text) ? 0f : 20f;
        return DescTop + dispH + noteH + RowGap;
    }

    // Text field for the settings that do not step through choices.
    private InputField Field(Transform parent, float x, float y, float w, float h)
    {
        var go = GUIManager.Instance.CreateInputField(parent, new Vector2(0, 1), new Vector2(0, 1),
            Vector2.zero, InputField.ContentType.Standard, null, 16, w, h);
        KeysWindow.Place(go, x, y, w, h);
        var field = go.GetComponent<InputField>();
        field.lineType = InputField.LineType.SingleLine;
        return field;
    }

    // -------------------------------------------------------------------- input

    private void OnStep(Row row)
    {
        if (row.Entry == null || SettingsEntries.IsLocked(row.Entry)) return;
        SettingsEntries.StepChoice(row.Entry);
        Follow(row);
        Refresh(row);
    }

    // Sets the settings the row keeps in step with to the row's value, where they are not
    // locked.
    private static void Follow(Row row)
    {
        if (row.Also == null) return;
        foreach (var other in row.Also)
            if (other != null && !SettingsEntries.IsLocked(other) && !Equals(other.BoxedValue, row.Entry.BoxedValue))
                other.BoxedValue = row.Entry.BoxedValue;
    }

    private void OnEdit(Row row, string text)
    {
        if (row.Entry == null || SettingsEntries.IsLocked(row.Entry)) return;
        bool ok = SettingsEntries.TrySet(row.Entry, text);
        if (ok) Follow(row);
        Refresh(row);
        if (!ok && row.Note) { row.Note.text = KeyRows.T("$oly_arsenal_bad_value"); row.Note.color = Bad; }
    }

    private void OnDefault(Row row)
    {
        if (row.Entry == null || SettingsEntries.IsLocked(row.Entry)) return;
        SettingsEntries.SetDefault(row.Entry);
        if (row.Also != null)
            foreach (var other in row.Also)
                if (other != null && !SettingsEntries.IsLocked(other)) SettingsEntries.SetDefault(other);
        Refresh(row);
    }

    // -------------------------------------------------------------------- painting

    private void Refresh(Row row)
    {
        var e = row.Entry;
        if (e == null) return;
        bool locked = SettingsEntries.IsLocked(e);

        if (row.Step)
        {
            row.Step.interactable = !locked;
            if (row.StepText)
            {
                if (e.SettingType == typeof(bool))
                {
                    bool on = (bool)e.BoxedValue;
                    row.StepText.text = KeyRows.T(on ? "$oly_keys_on" : "$oly_keys_off");
                    row.StepText.color = on ? On : Off;
                }
                else if (e.SettingType == typeof(int) && e.Definition.Key.EndsWith("level", StringComparison.Ordinal))
                {
                    row.StepText.text = string.Format(KeyRows.T("$oly_arsenal_level"), e.BoxedValue);
                    row.StepText.color = Color.white;
                }
                else
                {
                    row.StepText.text = SettingsEntries.ToText(e);
                    row.StepText.color = Color.white;
                }
            }
        }
        if (row.Field)
        {
            row.Field.interactable = !locked;
            if (!row.Field.isFocused) row.Field.text = SettingsEntries.ToText(e);
        }
        if (row.Default) row.Default.interactable = !locked;
        if (row.Note)
        {
            var parts = new List<string>();
            if (locked) parts.Add(KeyRows.T("$oly_arsenal_locked"));
            else if (SettingsEntries.IsSynced(e)) parts.Add(KeyRows.T("$oly_arsenal_server"));
            if (SettingsEntries.NeedsRestart(e)) parts.Add(KeyRows.T("$oly_arsenal_restart"));
            row.Note.text = string.Join("  ", parts);
            row.Note.color = Note;
        }
    }

    // -------------------------------------------------------------------- polling

    internal void Show()
    {
        if (!m_root) return;
        m_root.SetActive(true);
        RefreshAll();
    }

    internal void Hide()
    {
        if (m_root) m_root.SetActive(false);
    }

    // Notices a config edit made elsewhere while open.
    internal void Tick()
    {
        if (!m_root || !m_root.activeSelf) return;
        if (m_seenVersion != SettingsEntries.Version) RefreshAll();
    }

    private void RefreshAll()
    {
        m_seenVersion = SettingsEntries.Version;
        foreach (var r in m_live) Refresh(r);
    }

    // True while a text field has the keyboard, so the window does not close under an edit.
    internal bool Typing()
    {
        if (!m_root || !m_root.activeSelf) return false;
        foreach (var r in m_live)
            if (r.Field && r.Field.isFocused) return true;
        return false;
    }

    // One row's widgets.
    private sealed class Row
    {
        public ConfigEntryBase Entry;
        public List<ConfigEntryBase> Also;    // entries the toggle keeps in step with
        public Button Step;
        public Text StepText;
        public InputField Field;
        public Button Default;
        public Text Note;
    }

    private static readonly Color On = new Color(0.55f, 0.95f, 0.45f);
    private static readonly Color Off = new Color(0.75f, 0.75f, 0.75f);
    private static readonly Color Note = new Color(1f, 0.75f, 0.35f);
    private static readonly Color Bad = new Color(1f, 0.45f, 0.40f);
}
