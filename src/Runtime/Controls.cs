using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>
///     The keys for this mod's armor abilities (Spartan Rage, Power of Thor) and for throwing and
///     recalling its weapons.
///
///     <para>A key is any key or mouse button. Buttons are read with <c>ZInput</c>, the way the game
///     reads its own, and only while the local player takes input: not with the radial menu, build
///     menu, inventory, map or store open.</para>
///
///     <para>There are no gamepad bindings; with <b>Start the armor ability by itself when full</b> on,
///     the ability starts the moment its bar is full.</para>
///
///     <para>A key set from None while the game runs registers its button then.</para>
/// </summary>
internal static class Controls
{
    public const string Section = "Controls";

    // Appended to each key's description.
    internal const string KeyNote =
        " Any key or mouse button (Mouse2 = middle click; the side buttons: Mouse3 = Forward, "
        + "Mouse4 = Back); None turns it off. There is no gamepad binding. A change works at once "
        + "(the easy way: Esc > Olympian Arsenal).";

    private const string EpicLootGuid = "randyknapp.mods.epicloot";

    internal static ConfigEntry<KeyCode> RecallKey = null!;
    internal static ConfigEntry<KeyCode> MjolnirThrowKey = null!;
    internal static ConfigEntry<KeyCode> LeviathanThrowKey = null!;
    internal static ConfigEntry<bool> ThrowKeyOverridesRadial = null!;
    internal static ConfigEntry<KeyCode> RageKey = null!;
    internal static ConfigEntry<bool> RageAutoStart = null!;

    internal static ButtonConfig? RecallButton;
    internal static ButtonConfig? MjolnirThrowButton;
    internal static ButtonConfig? LeviathanThrowButton;
    internal static ButtonConfig? RageButton;

    // The game's own "may this character take input now" test (Character.TakeInput). Our buttons read
    // ZInput directly, so they use the same test. Bound once, by reflection, as it is not public.
    private static Func<Character, bool>? s_takeInput;

    private static bool s_takeInputBound;

    /// <summary>The English words for the keys' hint tokens.</summary>
    public static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        ["oly_recall"] = "Recall / detonate",
        ["oly_mjolnir_throw"] = "Throw Mjolnir or the Draupnir Spear",
        ["oly_leviathan_throw"] = "Throw the Leviathan Axe",
        ["oly_rage_key"] = "Set ability (Spartan Rage / Power of Thor)",
    };

    public static void BindConfig(ConfigFile cfg)
    {
        RecallKey = Cfg.Local(cfg, Section, "Recall key", KeyCode.H,
            "Calls a thrown Leviathan Axe or Mjolnir back to your hand (the Leviathan's secondary "
            + "attack also calls it back). With the Draupnir Spear drawn or put away, sets off your "
            + "planted spears." + KeyNote);
        MigrateOldRecallKey(cfg);

        MjolnirThrowKey = Cfg.Local(cfg, Section, "Mjolnir throw / pull key", KeyCode.G,
            "With Mjolnir or the Draupnir Spear drawn, throws it. While Mjolnir is away, pulls you "
            + "to it once that is unlocked, otherwise calls it back. With the Nemean Cestus drawn: "
            + "its Chain anchor." + KeyNote);
        ThrowKeyOverridesRadial = Cfg.Local(cfg, Section,
            "Throw key overrides radial menu while Mjolnir is drawn", true,
            "G also opens the radial menu. While Mjolnir or the Draupnir Spear is in your hand the "
            + "throw key only throws; with it sheathed or another weapon drawn, G opens the radial "
            + "menu as normal. Off: G always opens the radial menu (which then blocks the throw), "
            + "so pick another throw key.");

        LeviathanThrowKey = Cfg.Local(cfg, Section, "Leviathan throw key", KeyCode.None,
            "None: the Leviathan Axe is thrown with its secondary attack (middle mouse), as always. "
            + "Any other key also throws the drawn axe." + KeyNote);

        RageKey = Cfg.Local(cfg, Section, "Armor ability key", KeyCode.B,
            "Starts the armor ability of the full set you wear, with its bar at least half full: "
            + "Spartan Rage (Black Bear armor) or Power of Thor (Thor armor). Press it again to end "
            + "it early and keep what is left of the bar." + KeyNote);
        Cfg.Renamed(cfg, RageKey, "01 Controls", "Spartan Rage key", KeyCode.B);

        RageAutoStart = Cfg.Local(cfg, Section, "Start the armor ability by itself when full", false,
            "For gamepad players (the mod has no gamepad bindings): Spartan Rage or Power of Thor "
            + "starts by itself the moment its bar is full. The key still works as well.");
        Cfg.Renamed(cfg, RageAutoStart, "01 Controls", "Start Spartan Rage by itself when full", false);

        // Save only when the section was renamed from its old layout: a healthy config is left alone.
        Cfg.SaveIfTidied(cfg);
    }

    /// <summary>
    ///     Registers the input buttons at startup and watches each key, so that a key set later from
    ///     None registers its button then (see WatchForFirstKey).
    /// </summary>
    public static void AddInput()
    {
        RecallButton = Add("OlyRecall", RecallKey, "$oly_recall");
        MjolnirThrowButton = Add("OlyMjolnirThrow", MjolnirThrowKey, "$oly_mjolnir_throw");
        LeviathanThrowButton = Add("OlyLeviathanThrow", LeviathanThrowKey, "$oly_leviathan_throw");
        RageButton = Add("OlyRage", RageKey, "$oly_rage_key");

        WatchForFirstKey(RecallKey, () => RecallButton, b => RecallButton = b, "OlyRecall", "$oly_recall");
        WatchForFirstKey(MjolnirThrowKey, () => MjolnirThrowButton, b => MjolnirThrowButton = b,
            "OlyMjolnirThrow", "$oly_mjolnir_throw");
        WatchForFirstKey(LeviathanThrowKey, () => LeviathanThrowButton, b => LeviathanThrowButton = b,
            "OlyLeviathanThrow", "$oly_leviathan_throw");
        WatchForFirstKey(RageKey, () => RageButton, b => RageButton = b, "OlyRage", "$oly_rage_key");
    }

    /// <summary>
    ///     Register one input button for a key: None registers nothing, and the button is then dead.
    /// </summary>
    internal static ButtonConfig? Add(string name, ConfigEntry<KeyCode>? key, string hint)
    {
        if (key == null || key.Value == KeyCode.None)
        {
            return null;
        }

        var button = new ButtonConfig { Name = name, Config = key, HintToken = hint };
        InputManager.Instance.AddButton("com.olympianarsenal.valheim", button);
        return button;
    }

    /// <summary>
    ///     Registers the button once a key is set while the game is running and no button exists yet.
    ///     <paramref name="get" />/<paramref name="set" /> read and write the button field.
    /// </summary>
    internal static void WatchForFirstKey(ConfigEntry<KeyCode>? key, Func<ButtonConfig?> get,
        Action<ButtonConfig?> set, string name, string hint)
    {
        if (key == null)
        {
            return;
        }

        key.SettingChanged += (_, _) =>
        {
            if (get() != null || key.Value == KeyCode.None)
            {
                return;
            }

            try
            {
                set(Add(name, key, hint));
                Jotunn.Logger.LogInfo($"\"{key.Definition.Key}\" set to {key.Value}: its button is "
                    + "registered now");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"\"{key.Definition.Key}\" could not be registered "
                    + $"({e.Message}); it works after a restart");
            }
        };
    }

    /// <summary>True while the local player is playing and just pressed the key.</summary>
    public static bool Pressed(ButtonConfig? button)
    {
        return button != null && ZInput.GetButtonDown(button.Name) && CanTakeInput(Player.m_localPlayer);
    }

    /// <summary>True while the key is held and the player is playing.</summary>
    public static bool Held(ButtonConfig? button)
    {
        return button != null && ZInput.GetButton(button.Name) && CanTakeInput(Player.m_localPlayer);
    }

    /// <summary>True once the key is let go.</summary>
    public static bool Released(ButtonConfig? button)
    {
        return button != null && ZInput.GetButtonUp(button.Name);
    }

    /// <summary>The local player, taking input, with no radial menu, build menu, inventory, map or store open.</summary>
    public static bool CanTakeInput(Player p)
    {
        return p
            && p == Player.m_localPlayer
            && TakeInput(p)
            && !Hud.InRadial()
            && !Hud.IsPieceSelectionVisible()
            && !InventoryGui.IsVisible()
            && !Minimap.IsOpen()
            && !StoreGui.IsVisible();
    }

    // Character.TakeInput, when its reflection could bind it; true when it cannot (nothing is then
    // blocked beyond the checks CanTakeInput makes itself).
    private static bool TakeInput(Player p)
    {
        if (!s_takeInputBound)
        {
            s_takeInputBound = true;
            try
            {
                s_takeInput = AccessTools.MethodDelegate<Func<Character, bool>>(
                    AccessTools.Method(typeof(Character), "TakeInput"));
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Character.TakeInput not available: " + e.Message);
            }
        }

        return s_takeInput == null || s_takeInput(p);
    }

    /// <summary>
    ///     Looks for keys this mod shares with EpicLoot's ability hotkeys (G/H/J by default). A clash is
    ///     kept for a note shown ~8 s into the world and, when EpicLoot's own keys were read, logged.
    /// </summary>
    public static void WarnAboutKeyConflicts()
    {
        try
        {
            if (!Chainloader.PluginInfos.TryGetValue(EpicLootGuid, out var epicLoot))
            {
                return;
            }

            var theirs = EpicLootAbilityKeys(epicLoot);
            bool defaults = theirs == null;
            if (defaults)
            {
                // EpicLoot's keys could not be read: warn, and check against its defaults.
                Jotunn.Logger.LogWarning($"EpicLoot is installed: its ability hotkeys default to G, H and J. Olympian "
                    + $"Arsenal recalls thrown weapons (and sets off the Draupnir Spear's planted spears) with "
                    + $"{KeyName(RecallKey)} and throws Mjolnir and the Draupnir Spear with {KeyName(MjolnirThrowKey)}. If one key now does both, change it under Esc > Olympian "
                    + "Arsenal (or F1 > Controls), or EpicLoot's ability hotkeys.");
                theirs = EpicLootDefaults();
            }

            var clashes = new List<string>();
            Clash(clashes, theirs, RecallKey);
            Clash(clashes, theirs, MjolnirThrowKey);
            Clash(clashes, theirs, LeviathanThrowKey);
            Clash(clashes, theirs, SpecialKeys.Special1Key);
            Clash(clashes, theirs, SpecialKeys.Special2Key);
            Clash(clashes, theirs, RageKey);

            if (clashes.Count == 0)
            {
                return;
            }

            s_clashNote = "Olympian Arsenal: " + string.Join(", ", clashes)
                + (defaults ? " (EpicLoot's default)" : "") + ".\nOne press does both: change one under "
                + "Esc > Olympian Arsenal.";
            if (!defaults)
            {
                Jotunn.Logger.LogWarning("EpicLoot's ability hotkeys share keys with Olympian Arsenal: "
                    + string.Join("; ", clashes)
                    + ". One press will do both. Change it under Esc > Olympian Arsenal (or F1 > "
                    + "Controls), or EpicLoot's \"Ability Hotkey\" settings.");
            }
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogDebug("EpicLoot key check skipped: " + e.Message);
        }
    }

    private static float s_clashNoteAt = -1f;
    private static string? s_clashNote;

    /// <summary>Shows the key-clash note once, ~8 s after the local player and the message HUD are there.</summary>
    internal static void TickClashNote()
    {
        if (s_clashNote == null)
        {
            return;
        }

        var p = Player.m_localPlayer;
        if (!p || !MessageHud.instance)
        {
            s_clashNoteAt = -1f;
            return;
        }

        if (s_clashNoteAt < 0f)
        {
            s_clashNoteAt = Time.time + 8f;
            return;
        }

        if (!(Time.time >= s_clashNoteAt))
        {
            return;
        }

        string text = s_clashNote!;
        s_clashNote = null;
        try
        {
            p.Message(MessageHud.MessageType.Center, text);
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogDebug("key-clash note not shown: " + e.Message);
        }
    }

    /// <summary>EpicLoot's bound ability hotkeys: the keys in its config (null when unreadable or not yet bound).</summary>
    private static Dictionary<string, string>? EpicLootAbilityKeys(BepInEx.PluginInfo info)
    {
        ConfigFile? cfg = info?.Instance ? info.Instance.Config : null;
        if (cfg == null)
        {
            return null;
        }

        var keys = new Dictionary<string, string>();
        foreach (ConfigDefinition def in cfg.Keys)
        {
            if (def.Key == null || !def.Key.StartsWith("Ability Hotkey", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (cfg[def].BoxedValue is string s && s.Length > 0)
            {
                keys[s.Trim().ToLowerInvariant()] = def.Key;
            }
        }

        return keys.Count > 0 ? keys : null;
    }

    /// <summary>EpicLoot's defaults: Ability Hotkey 1 = G, 2 = H, 3 = J.</summary>
    private static Dictionary<string, string> EpicLootDefaults()
    {
        return new Dictionary<string, string>
        {
            ["g"] = "Ability Hotkey 1",
            ["h"] = "Ability Hotkey 2",
            ["j"] = "Ability Hotkey 3",
        };
    }

    /// <summary>
    ///     The EpicLoot ability hotkey entry bound to the key; null when none is, or EpicLoot is not
    ///     installed. <paramref name="guessed"/> is true when EpicLoot's own keys could not be read and
    ///     its defaults stand in.
    /// </summary>
    internal static string? EpicLootHotkeyFor(KeyCode k, out bool guessed)
    {
        guessed = false;
        if (k == KeyCode.None)
        {
            return null;
        }

        try
        {
            if (!Chainloader.PluginInfos.TryGetValue(EpicLootGuid, out var epicLoot))
            {
                return null;
            }

            var theirs = EpicLootAbilityKeys(epicLoot);
            if (theirs == null)
            {
                guessed = true;
                theirs = EpicLootDefaults();
            }

            return theirs.TryGetValue(UnityKeyName(k), out var entry) ? entry : null;
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogDebug("EpicLoot key check skipped: " + e.Message);
            return null;
        }
    }

    private static void Clash(List<string> clashes, Dictionary<string, string> theirs, ConfigEntry<KeyCode>? ours)
    {
        if (ours == null || ours.Value == KeyCode.None)
        {
            return;
        }

        if (theirs.TryGetValue(UnityKeyName(ours.Value), out var entry))
        {
            clashes.Add($"{ours.Definition.Key} {ours.Value} = EpicLoot {entry}");
        }
    }

    // A KeyCode value as an EpicLoot hotkey string writes it (letters and digits lower-cased, a mouse
    // button as "mouse 0".."mouse 6"); any other key is its name in lower case.
    private static string UnityKeyName(KeyCode k)
    {
        if (k >= KeyCode.A && k <= KeyCode.Z)
        {
            return ((char)('a' + (k - KeyCode.A))).ToString();
        }

        if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9)
        {
            return ((char)('0' + (k - KeyCode.Alpha0))).ToString();
        }

        if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6)
        {
            return "mouse " + (k - KeyCode.Mouse0);
        }

        return k.ToString().ToLowerInvariant();
    }

    private static string KeyName(ConfigEntry<KeyCode>? key) => key == null ? "-" : key.Value.ToString();

    /// <summary>
    ///     The recall key used to sit in the &quot;Leviathan Axe&quot; section; configs kept it as an
    ///     orphaned entry, so the value it held carries over to the moved key, unless the player changed
    ///     the new one, whose value then stands.
    /// </summary>
    private static void MigrateOldRecallKey(ConfigFile cfg)
    {
        try
        {
            var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?
                .GetValue(cfg, null) as Dictionary<ConfigDefinition, string>;
            var oldDef = new ConfigDefinition("Leviathan Axe", "Recall key");
            if (orphans == null || !orphans.TryGetValue(oldDef, out string? raw))
            {
                return;
            }

            orphans.Remove(oldDef);
            var old = (KeyCode)Enum.Parse(typeof(KeyCode), raw.Trim(), true);
            if (RecallKey.Value == (KeyCode)RecallKey.DefaultValue && old != RecallKey.Value)
            {
                RecallKey.Value = old;
                Jotunn.Logger.LogInfo($"Recall key {old} moved from \"Leviathan Axe\" to \"{Section}\"");
            }
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogDebug("old recall key not carried over: " + e.Message);
        }
    }
}
