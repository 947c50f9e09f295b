using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>
/// The running mod's own configuration, as discovered through BepInEx - the same objects the Esc menu
/// shows. Reading and writing happens through ConfigEntry itself so the file, the server sync, and Jotunn's
/// settings events stay exactly what they are when the manager edits them.
/// </summary>
internal static class SettingsEntries
{
    private static ConfigFile s_file;

    private const string SyncedTag = "[Synced with Server]";

    internal static ConfigFile File
    {
        get
        {
            if (s_file == null) Attach();
            return s_file;
        }
    }

    // Bumped whenever a setting in the file changes - see Attach.
    internal static int Version { get; private set; }

    private static void Attach()
    {
        try
        {
            if (Chainloader.PluginInfos.TryGetValue("com.olympianarsenal.valheim", out BepInEx.PluginInfo info) &&
                info.Instance)
            {
                s_file = info.Instance.Config;

                // Any change to a setting (including a reload off disk) lets the window rebuild its tabs.
                s_file.SettingChanged += (_, __) => Version++;
            }
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogDebug("Olympian Arsenal window: config not found (" + e.Message + ")");
        }
    }

    internal static ConfigEntryBase Find(string section, string key)
    {
        if (File == null) return null;
        ConfigDefinition d = new(section, key);
        return File.ContainsKey(d) ? File[d] : null;
    }

    internal static ConfigurationManagerAttributes Attrs(ConfigEntryBase e)
    {
        foreach (object tag in e?.Description?.Tags ?? Array.Empty<object>())
            if (tag is ConfigurationManagerAttributes a) return a;
        return null;
    }

    internal static bool Hidden(ConfigEntryBase e)
        => e == null || e.Definition.Section == "Internal" || Attrs(e)?.Browsable == false;

    internal static bool IsAdvanced(ConfigEntryBase e)
        => (Attrs(e)?.IsAdvanced == true) || e.Definition.Section.StartsWith("99 ",
           StringComparison.Ordinal);

    internal static bool IsSynced(ConfigEntryBase e) => Attrs(e)?.IsAdminOnly == true;

    internal static bool IsLocked(ConfigEntryBase e)
        => Attrs(e) is { } a && ((a.IsAdminOnly && !a.IsUnlocked) || a.ReadOnly == true);

    internal static bool NeedsRestart(ConfigEntryBase e)
        => e != null && e.Description?.Description?.IndexOf(
               " (restart required, not enforced by the server)".Trim(),
               StringComparison.Ordinal) >= 0;

    /// <summary>
    /// What one setting does, in a sentence or two. The descriptions carry longer notes -
    /// method lists, examples, the synced-tag boilerplate - which read as noise in a panel; the first
    /// sentence or two is the actual answer to "what does this do".
    /// </summary>
    internal static string Describe(ConfigEntryBase e)
    {
        string s = (e?.Description?.Description ?? "")
            .Replace(SyncedTag, "")
            .Replace(" (restart required, not enforced by the server)", "")
            .Trim();
        int end = SentenceEnd(s, 0);
        if (end > 0 && end < s.Length)
        {
            int next = SentenceEnd(s, end);
            if (next > 0 && next <= 240) end = next;
            s = s.Substring(0, end).Trim();
        }
        if (s.Length > 260) s = s.Substring(0, 257).TrimEnd() + "...";
        return s;
    }

    // A sentence is "Heat level 3." - a period, question mark or exclamation and then the space.
    private static int SentenceEnd(string s, int from)
    {
        for (int i = from; i < s.Length - 1; i++)
            if ((s[i] == '.' || s[i] == '!' || s[i] == '?') && s[i + 1] == ' ' && i > from + 2)
                return i + 1;
        return s.Length;
    }

    /// <summary>Every visible section name, including advanced ones when advanced is on (like the manager's Advanced switch).</summary>
    internal static List<string> Sections(bool advanced)
    {
        List<string> sections = new();
        if (File == null) return sections;
        foreach (ConfigDefinition d in File.Keys)
        {
            ConfigEntryBase e = File[d];
            if (Hidden(e) || (!advanced && IsAdvanced(e))) continue;
            if (!sections.Contains(d.Section)) sections.Add(d.Section);
        }
        sections.Sort(StringComparer.Ordinal);
        return sections;
    }

    internal static List<ConfigEntryBase> InSection(string section, bool advanced)
    {
        List<ConfigEntryBase> entries = new();
        if (File == null) return entries;
        foreach (ConfigDefinition d in File.Keys)
        {
            if (d.Section != section) continue;
            ConfigEntryBase e = File[d];
            if (Hidden(e) || (!advanced && IsAdvanced(e))) continue;
            entries.Add(e);
        }
        return entries.OrderByDescending(e => Attrs(e)?.Order ?? 0)
            .ThenBy(e => e.Definition.Key, StringComparer.Ordinal).ToList();
    }

    // "10 Krull Crossbow - Aoe Arrows" -> "10 Krull Crossbow"; "Z Unarmed" -> itself.
    internal static string ItemOf(string section)
    {
        if (string.IsNullOrEmpty(section)) return section;
        int dash = section.IndexOf(" - ", StringComparison.Ordinal);
        return dash > 0 ? section.Substring(0, dash) : section;
    }

    internal static string PartOf(string section)
    {
        int dash = section?.IndexOf(" - ", StringComparison.Ordinal) ?? -1;
        return dash > 0 ? section.Substring(dash + 3) : null;
    }

    // "37 Storm Lantern" -> the first digit of the number picks a bucket.
    internal static string GroupOf(string section)
    {
        if (section is { Length: > 2 } && char.IsDigit(section[0]) && char.IsDigit(section[1]) &&
            section[2] == ' ')
        {
            switch (section[0])
            {
                case '0': return "$oly_arsenal_side_mod";
                case '1': return "$oly_arsenal_side_weapons";
                case '2': return "$oly_arsenal_side_tools";
                case '3': return "$oly_arsenal_side_armor";
            }
        }
        return "$oly_arsenal_side_other";
    }

    internal static List<string> Items(bool advanced)
    {
        List<string> items = new();
        foreach (string s in Sections(advanced))
        {
            string item = ItemOf(s);
            if (!items.Contains(item)) items.Add(item);
        }
        return items;
    }

    internal static List<string> SectionsOf(string item, bool advanced)
        => Sections(advanced).Where(s => ItemOf(s) == item).ToList();

    // "10 Krull Crossbow" -> "Krull Crossbow"
    internal static string SectionTitle(string section)
    {
        if (string.IsNullOrEmpty(section)) return section;
        int space = section.IndexOf(' ');
        return space > 0 && space <= 3 && char.IsDigit(section[0])
            ? section.Substring(space + 1)
            : section;
    }

    internal static string ToText(ConfigEntryBase e)
    {
        try { return TomlTypeConverter.ConvertToString(e.BoxedValue, e.SettingType); }
        catch (Exception) { return e.BoxedValue?.ToString() ?? ""; }
    }

    internal static bool TrySet(ConfigEntryBase e, string text)
    {
        try
        {
            object value = TomlTypeConverter.ConvertToValue((text ?? "").Trim(), e.SettingType);
            if (e.Description?.AcceptableValues is { } a) value = a.Clamp(value);
            if (!Equals(value, e.BoxedValue)) e.BoxedValue = value;
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Discrete values to step through, mirroring BepInEx's own ConfigurationManager.GetAcceptableValues.</summary>
    internal static object[] Choices(ConfigEntryBase e)
    {
        if (e == null) return null;
        if (e.SettingType == typeof(bool)) return new object[] { false, true };
        if (e.Description?.AcceptableValues is { } a)
        {
            if (AccessTools.Property(a.GetType(), "AcceptableValues")?.GetValue(a, null)
                    is Array list && list.Length > 0 && list.Length <= 24)
                return list.Cast<object>().ToArray();
            if (a is AcceptableValueRange<int> ir)
            {
                int span = ir.MaxValue - ir.MinValue;
                if (span >= 1 && span <= 9)
                    return Enumerable.Range(ir.MinValue, span + 1).Cast<object>().ToArray();
            }
        }
        if (e.SettingType.IsEnum && e.SettingType != typeof(KeyCode) &&
            e.SettingType.GetCustomAttributes(typeof(FlagsAttribute), false).Length == 0)
        {
            Array names = Enum.GetValues(e.SettingType);
            if (names.Length <= 24) return names.Cast<object>().ToArray();
        }
        return null;
    }

    internal static void StepChoice(ConfigEntryBase e)
    {
        object[] c = Choices(e);
        if (c == null || c.Length == 0) return;
        int i = Array.FindIndex(c, v => Equals(v, e.BoxedValue));
        e.BoxedValue = c[(i + 1) % c.Length];
    }

    internal static void SetDefault(ConfigEntryBase e)
    {
        if (e != null && !Equals(e.BoxedValue, e.DefaultValue)) e.BoxedValue = e.DefaultValue;
    }

    // -----------------------------------------------------------------
    // server settings
    //
    // Before an edit Jotunn's sync manager caches the current values; after it, the changed
    // settings are sent on through the same manager.
    // -----------------------------------------------------------------
    private static MethodInfo s_cache, s_sync;
    private static bool s_lookedUp, s_syncWarned;

    private static void LookUp()
    {
        if (s_lookedUp) return;
        s_lookedUp = true;
        Type t = typeof(SynchronizationManager);
        s_cache = AccessTools.Method(t, "CacheConfigurationValues");
        s_sync = AccessTools.Method(t, "SynchronizeChangedConfig");
        if (s_cache == null || s_sync == null)
            Jotunn.Logger.LogWarning("Olympian Arsenal window: Jotunn's settings sync was not found; an admin's server setting changes made here stay local (F1 still sends them)");
    }

    internal static void BeginEdit()
    {
        try
        {
            LookUp();
            if (s_cache != null && ZNet.instance)
                s_cache.Invoke(SynchronizationManager.Instance, null);
        }
        catch (Exception e) { Jotunn.Logger.LogDebug("settings cache: " + e.Message); }
    }

    internal static void EndEdit()
    {
        try
        {
            LookUp();
            if (s_sync != null && ZNet.instance)
                s_sync.Invoke(SynchronizationManager.Instance, null);
        }
        catch (Exception e)
        {
            if (s_syncWarned) return;
            s_syncWarned = true;
            Jotunn.Logger.LogWarning("Olympian Arsenal window: server settings not sent (" + e.Message + ")");
        }
    }

    // -----------------------------------------------------------------
    // the first-time guide's main switches
    //
    // Each one is a single setting, the same ConfigEntry the In-Game Configuration Manager
    // window edits, so the two always agree.
    // -----------------------------------------------------------------
    internal struct MainSwitch
    {
        // Group, section and key of the setting; NameToken/DescToken give an explicit name and
        // description, or null when none is set.
        public string Group, Section, Key, NameToken, DescToken;
        // Further "section|key" settings that share this switch.
        public string[] Also;
        public MainSwitch(string group, string section, string key)
            { Group = group; Section = section; Key = key; NameToken = DescToken = null; Also = null; }
        public MainSwitch(string group, string nameToken, string descToken, string section, string key, params string[] also)
            : this(group, section, key) { NameToken = nameToken; DescToken = descToken; Also = also; }
    }

    internal static readonly MainSwitch[] Main = new[]
    {
        // Esc-menu window button.
        new MainSwitch("$oly_arsenal_group_window", "$oly_arsenal_menu_button",
            "$oly_arsenal_menu_button_desc", "00 General", "Esc menu button"),
        new MainSwitch("$oly_arsenal_group_looks", "00 General", "Upgrade looks"),
        new MainSwitch("$oly_arsenal_group_looks", "02 Displays", "Display poses"),
        new MainSwitch("$oly_arsenal_group_looks", "11 Blades of Chaos", "Show chains"),
        new MainSwitch("$oly_arsenal_group_looks", "11 Blades of Chaos", "Flames only when fighting"),
        // The armor ability bars share one switch.
        new MainSwitch("$oly_arsenal_group_looks", "$oly_arsenal_ability_bar", "$oly_arsenal_ability_bar_desc",
            "31 Black Bear Armor", "Show the Rage bar", "32 Thor Armor|Show the Power of Thor bar"),
        new MainSwitch("$oly_arsenal_group_hud", "03 Olympian HUD", "Olympian HUD"),
        new MainSwitch("$oly_arsenal_group_hud", "03 Olympian HUD", "Health, stamina and guardian power"),
        new MainSwitch("$oly_arsenal_group_hud", "03 Olympian HUD", "Runic attacks and armor ability"),
        new MainSwitch("$oly_arsenal_group_hud", "03 Olympian HUD", "Compass"),
        new MainSwitch("$oly_arsenal_group_hud", "03 Olympian HUD", "Clock"),
        new MainSwitch("$oly_arsenal_group_hud", "03 Olympian HUD", "Minimap border"),
        new MainSwitch("$oly_arsenal_group_hud", "03 Olympian HUD", "Hide key hints"),
        new MainSwitch("$oly_arsenal_group_hud", "03 Olympian HUD", "Lower the HUD"),
        new MainSwitch("$oly_arsenal_group_hud", "03 Olympian HUD", "HUD size"),
        new MainSwitch("$oly_arsenal_group_hud", "03 Olympian HUD", "Compass size"),
        new MainSwitch("$oly_arsenal_group_hud", "03 Olympian HUD", "Fade when idle"),
        new MainSwitch("$oly_arsenal_group_play", "20 Huldra Pick", "Silver sense"),
        // The armor ability - one switch for both armor sets.
        new MainSwitch("$oly_arsenal_group_play", "$oly_arsenal_ability", "$oly_arsenal_ability_desc",
            "31 Black Bear Armor - Spartan Rage", "Spartan Rage",
            "32 Thor Armor - Power of Thor|Power of Thor"),
        new MainSwitch("$oly_arsenal_group_play", "01 Controls",
            "Start the armor ability by itself when full"),
        new MainSwitch("$oly_arsenal_group_safety", "00 General", "Leviathan throw spares structures"),
        new MainSwitch("$oly_arsenal_group_safety", "00 General", "Talon Bow arrows spare structures"),
        new MainSwitch("$oly_arsenal_group_safety", "00 General", "Own names on EpicLoot items"),
        new MainSwitch("$oly_arsenal_group_safety", "00 General", "No EpicLoot unique legendaries"),
    };
}
