/*
 * Keeps one table of this mod's six rebindable key rows and uses it to list, for any row,
 * everything else its current key already does. Each row reaches its BepInEx setting and its
 * Jotunn button through delegates, so every lookup reads the live binding. Clashes checks the
 * row's key against the other rows, then against a fixed list of Valheim controls, and finally
 * against EpicLoot's hotkeys. The Valheim check compares input paths, normalised by SpecialKeys,
 * as ZInput reports them. Watch bumps Version whenever a key setting or the Mjolnir radial switch
 * changes, so an open list can redraw its notes. Capturable lists the keyboard keys and mouse
 * buttons a row may be given.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>
/// The keys this mod uses (its six own Valheim key bindings that take a key)
/// as one table: the names they are shown and rebound under, by the key list and
/// by F1 > Controls on the key page, plus the vanilla controls their presets are compared against. One table, so the two views
/// cannot disagree about a name.
/// </summary>
internal static class KeyRows
{
    /// <summary>Bumped by the setting watches below, so a list that is already on screen knows a key has changed.</summary>
    internal static int Version { get; private set; }

    /// <summary>Count a key change so an open list notices.</summary>
    internal static void Watch()
    {
        // Each call adds one more handler per entry, so after two calls a single change bumps
        // Version twice; readers only compare against a value they saved, so the size of the step
        // carries no meaning.
        foreach (var row in All)
        {
            // The delegate is read at call time, so a row whose setting is not yet bound returns
            // null here and gets no handler.
            ConfigEntry<KeyCode> entry = row.Entry();
            if (entry != null)
            {
                // The handler ignores sender and arguments: any change, including one back to the
                // same key, counts.
                entry.SettingChanged += (s, e) => Version++;
            }
        }
        // The Mjolnir throw key's radial conflict is decided by this switch, so a change of it updates an open list too.
        if (Controls.ThrowKeyOverridesRadial != null)
        {
            // A null switch is skipped here; Clashes treats that same null as the switch being on.
            Controls.ThrowKeyOverridesRadial.SettingChanged += (s, e) => Version++;
        }
    }

    /// <summary>The rows, in the order their names and buttons and clash notes are worked out.</summary>
    public static readonly KeyRow[] All =
    {
        new()
        {
            // SpecialSlot 1 or 2 marks the two special rows; the number fills {1} in the "Special
            // {1} does nothing" notes, and a slot of 0 marks every other row.
            NameToken = "$oly_keys_special1",
            JobToken  = "$oly_keys_special1_job",
            SpecialSlot = 1,
            Entry  = () => SpecialKeys.Special1Key,
            Button = () => SpecialKeys.Special1Button,
        },
        new()
        {
            NameToken = "$oly_keys_special2",
            JobToken  = "$oly_keys_special2_job",
            SpecialSlot = 2,
            Entry  = () => SpecialKeys.Special2Key,
            Button = () => SpecialKeys.Special2Button,
        },
        new()
        {
            NameToken = "$oly_keys_mjolnir",
            JobToken  = "$oly_keys_mjolnir_job",
            IsMjolnirThrow = true,
            Entry  = () => Controls.MjolnirThrowKey,
            Button = () => Controls.MjolnirThrowButton,
        },
        new()
        {
            NameToken = "$oly_keys_recall",
            JobToken  = "$oly_keys_recall_job",
            Entry  = () => Controls.RecallKey,
            Button = () => Controls.RecallButton,
        },
        new()
        {
            NameToken  = "$oly_keys_leviathan",
            JobToken   = "$oly_keys_leviathan_job",
            Optional   = true,
            ShortToken = "$oly_keys_leviathan_short",
            Entry  = () => Controls.LeviathanThrowKey,
            Button = () => Controls.LeviathanThrowButton,
        },
        new()
        {
            NameToken = "$oly_keys_rage",
            JobToken  = "$oly_keys_rage_job",
            Entry  = () => Controls.RageKey,
            Button = () => Controls.RageButton,
        },
    };

    /// <summary>The English texts of this mod's tokens.</summary>
    public static readonly Dictionary<string, string> English = new()
    {
        ["oly_keys_menu_button"]    = "Olympian Arsenal",
        ["oly_keys_title"]          = "Olympian Arsenal",
        ["oly_arsenal_tab_main"]    = "Main switches",
        ["oly_arsenal_tab_keys"]    = "Keys",
        ["oly_arsenal_tab_all"]     = "All settings",
        ["oly_arsenal_main_intro"]  = "The switches most players want. A click changes it and saves at once. Everything else is under All settings.",
        ["oly_arsenal_all_intro"]   = "Pick an item on the left. Numbers, costs and fine-tuning are under Show advanced. Type a value and press Enter.",
        ["oly_arsenal_side_mod"]     = "Mod",
        ["oly_arsenal_side_weapons"] = "Weapons",
        ["oly_arsenal_side_tools"]   = "Tools",
        ["oly_arsenal_side_armor"]   = "Armor",
        ["oly_arsenal_side_other"]   = "Other",
        ["oly_arsenal_level"]        = "Level {0}",
        ["oly_arsenal_group_window"]            = "This window",
        ["oly_arsenal_menu_button"]             = "Olympian Arsenal button in the Esc menu",
        ["oly_arsenal_menu_button_desc"]        = "On: this window opens from the Olympian Arsenal button in the Esc (pause) menu. Off: the button leaves the Esc menu. To bring it back, turn this on in F1 (with a Configuration Manager mod) under Olympian Arsenal > 00 General > Esc menu button, or set \"Esc menu button = true\" in BepInEx/config/com.olympianarsenal.valheim.cfg.",
        ["oly_arsenal_group_looks"] = "Looks",
        ["oly_arsenal_group_play"]  = "Gameplay",
        ["oly_arsenal_group_hud"]   = "Olympian HUD",
        ["oly_arsenal_group_safety"] = "Building safety and other mods",
        ["oly_arsenal_ability"]     = "Armor abilities",
        ["oly_arsenal_ability_desc"] = "Spartan Rage (Black Bear armor) and Power of Thor (Thor armor): fighting in the full set fills a bar, and the armor ability key turns it into a few seconds of power. Off: no bar and no ability for either set. Each set also has its own switch in All settings.",
        ["oly_arsenal_ability_bar"] = "Show the armor ability bar",
        ["oly_arsenal_ability_bar_desc"] = "The slim Spartan Rage or Power of Thor bar just above the game's adrenaline bar, while you wear the full set and it holds points. The Olympian HUD shows its own circle instead while its armor ability part is on.",
        ["oly_arsenal_advanced_on"]  = "Show advanced: On",
        ["oly_arsenal_advanced_off"] = "Show advanced: Off",
        ["oly_arsenal_locked"]      = "Set by the server: only an admin can change it.",
    ["oly_arsenal_server"]      = "Server setting: in multiplayer the server's value counts.",
    ["oly_arsenal_restart"]     = "Takes effect after a restart.",
    ["oly_arsenal_bad_value"]   = "That isn't a valid value, so the old one stays.",
        ["oly_arsenal_welcome_title"] = "Olympian Arsenal",
        ["oly_arsenal_welcome_text"]  = "Thanks for installing Olympian Arsenal! All of its settings are in the Esc menu under Olympian Arsenal: the main switches, the keys and the full list. Open it now?",
        ["oly_keys_intro"]          = "Click Change, then press the new key or mouse button. It works at once and is saved. Keyboard and mouse only.",
        ["oly_keys_special1"]       = "Special 1",
        ["oly_keys_special1_job"]   = "the drawn weapon's level 2 special",
        ["oly_keys_special2"]       = "Special 2",
        ["oly_keys_special2_job"]   = "the drawn weapon's level 4 special",
        ["oly_keys_mjolnir"]        = "Throw (Mjolnir, Draupnir)",
        ["oly_keys_mjolnir_job"]    = "throws Mjolnir or the Draupnir Spear; while Mjolnir is away, pulls you to it (once unlocked) or calls it back",
        ["oly_keys_recall"]         = "Recall / Detonate",
        ["oly_keys_recall_job"]     = "calls a thrown Leviathan Axe or Mjolnir back; with the Draupnir Spear drawn or put away, sets off your planted spears",
        ["oly_keys_leviathan"]        = "Leviathan throw (optional)",
        ["oly_keys_leviathan_short"]  = "Leviathan throw",
        ["oly_keys_leviathan_job"]    = "an extra key that throws the drawn Leviathan Axe (Secondary attack throws it too)",
        ["oly_keys_rage"]            = "Armor ability",
        ["oly_keys_rage_job"]        = "starts Spartan Rage (Black Bear set) or Power of Thor (Thor set) with half a bar or more; press again to end it and keep the rest",
        ["oly_keys_change"]         = "Change",
        ["oly_keys_default"]        = "Default",
        ["oly_keys_clear"]          = "Clear",
        ["oly_keys_close"]          = "Close",
        ["oly_keys_on"]             = "On",
        ["oly_keys_off"]            = "Off",
        ["oly_keys_press"]          = "Press a key or mouse button... (Esc, or B on a gamepad, cancels)",
        ["oly_keys_radial"]         = "With Mjolnir or the Draupnir Spear drawn, the throw key only throws (it does not also open Valheim's radial menu)",
        ["oly_keys_footer"]         = "The same keys are also under F1 > Controls (with a Configuration Manager mod).",
        ["oly_keys_clash_ours"]        = "Also your Olympian {0} key: one press does both.",
        ["oly_keys_clash_ours_special"]  = "Also your Olympian {0} key, so Special {1} does nothing. Pick another button.",
        ["oly_keys_clash_ours_both"]     = "Also your Olympian {0} key, so neither special works. Pick another button.",
        ["oly_keys_clash_game"]        = "Also Valheim's {0}: one press does both.",
        ["oly_keys_clash_game_special"]  = "Also Valheim's {0}, so Special {1} does nothing. Pick a free button, or move {0} in Valheim's settings.",
        ["oly_keys_clash_radial_on"]   = "Also Valheim's radial menu: with Mjolnir drawn it only throws (the switch below).",
        ["oly_keys_clash_radial_off"]  = "Also Valheim's radial menu, which opens instead of the throw. Pick another key or turn the switch below on.",
        ["oly_keys_clash_epicloot"]        = "Also EpicLoot's {0}: one press does both.",
        ["oly_keys_clash_epicloot_default"]    = "Probably also EpicLoot's {0} (its default): one press does both.",
        ["oly_keys_game_attack"]      = "Attack",
        ["oly_keys_game_secondary"]   = "Secondary attack",
        ["oly_keys_game_block"]       = "Block",
        ["oly_keys_game_use"]         = "Use",
        ["oly_keys_game_hide"]        = "Hide weapons",
        ["oly_keys_game_jump"]        = "Jump",
        ["oly_keys_game_crouch"]      = "Crouch",
        ["oly_keys_game_dodge"]       = "Dodge",
        ["oly_keys_game_run"]         = "Run",
        ["oly_keys_game_walk"]        = "Walk",
        ["oly_keys_game_autorun"]     = "Auto-run",
        ["oly_keys_game_sit"]         = "Sit",
        ["oly_keys_game_power"]       = "Forsaken power",
        ["oly_keys_game_forward"]     = "Move forward",
        ["oly_keys_game_left"]        = "Move left",
        ["oly_keys_game_backward"]    = "Move backward",
        ["oly_keys_game_right"]       = "Move right",
        ["oly_keys_game_inventory"]   = "Inventory",
        ["oly_keys_game_map"]         = "Map",
        ["oly_keys_game_emote"]       = "Emotes",
        ["oly_keys_radial_name"]      = "radial menu",
        ["oly_keys_game_autopickup"]  = "Auto pickup",
        ["oly_keys_game_console"]     = "Console",
        ["oly_keys_game_chat"]        = "Chat",
        ["oly_keys_game_hotbar"]      = "Hotbar {0}",
        ["oly_keys_game_hotbaralt"]   = "Hotbar {0} (second key)",
    };

    // ---- the vanilla controls the presets are compared against ----

    /// One Valheim control this mod's keys are checked against. Number fills the token's {0} for the hotbar rows,
    /// so one token serves all eight of them.
    private sealed class GameControl
    {
        /// <summary>
        /// The name passed to ZInput.GetButtonDef to read the control's current input path.
        /// </summary>
        public string Button;
        /// <summary>
        /// Null only for OpenRadial, which Clashes handles on a branch of its own.
        /// </summary>
        public string Token;
        /// <summary>
        /// Text that replaces {0} in the translated token; left null for controls whose text has no
        /// placeholder.
        /// </summary>
        public string Number;
        /// <summary>
        /// True only for Attack, SecondaryAttack and Block, and only then does a special row get
        /// the "Special N does nothing" wording.
        /// </summary>
        public bool BlocksSpecials;
    }

    /// <summary>
    /// Built once when the class is first used; the list order is the order in which Valheim clash
    /// notes appear under a row.
    /// </summary>
    private static readonly List<GameControl> GameControls = BuildGameControls();

    private static List<GameControl> BuildGameControls()
    {
        var list = new List<GameControl>();
        // The local helper closes over list, so each call appends to the list returned below.
        void Add(string button, string token, bool blocksSpecials = false, string number = null)
            => list.Add(new GameControl { Button = button, Token = token, BlocksSpecials = blocksSpecials, Number = number });

        // Button names must match Valheim's own button definitions; a name the game lacks gives a
        // null path later and is simply never matched.
        Add("Attack",          "$oly_keys_game_attack", blocksSpecials: true);
        Add("SecondaryAttack", "$oly_keys_game_secondary", blocksSpecials: true);
        Add("Block",           "$oly_keys_game_block", blocksSpecials: true);
        Add("Use",             "$oly_keys_game_use");
        Add("Hide",            "$oly_keys_game_hide");
        Add("Jump",            "$oly_keys_game_jump");
        Add("Crouch",          "$oly_keys_game_crouch");
        Add("AltDodge",        "$oly_keys_game_dodge");
        Add("Run",             "$oly_keys_game_run");
        Add("ToggleWalk",      "$oly_keys_game_walk");
        Add("AutoRun",         "$oly_keys_game_autorun");
        Add("Sit",             "$oly_keys_game_sit");
        // GP is used here exactly as the game's button name reads.
        Add("GP",              "$oly_keys_game_power");
        Add("Forward",         "$oly_keys_game_forward");
        Add("Left",            "$oly_keys_game_left");
        Add("Backward",        "$oly_keys_game_backward");
        Add("Right",           "$oly_keys_game_right");
        Add("Inventory",       "$oly_keys_game_inventory");
        Add("Map",             "$oly_keys_game_map");
        // The radial menu has no token: its clash note is worked out on its own and, for the throw key, reads the Mjolnir switch.
        Add("OpenRadial",      null);
        Add("OpenEmote",       "$oly_keys_game_emote");
        Add("AutoPickup",      "$oly_keys_game_autopickup");
        Add("Console",         "$oly_keys_game_console");
        Add("Chat",            "$oly_keys_game_chat");
        // Adds sixteen entries, a main and an Alt binding for each slot; for n = 3 this gives
        // Hotbar3 and Hotbar3Alt, both carrying Number "3", so the note reads "Hotbar 3" or
        // "Hotbar 3 (second key)".
        for (int n = 1; n <= 8; n++)
        {
            Add("Hotbar" + n, "$oly_keys_game_hotbar", number: n.ToString());
            Add($"Hotbar{n}Alt", "$oly_keys_game_hotbaralt", number: n.ToString());
        }

        return list;
    }

    // ---- which keys can be bound ----

    /// <summary>
    /// The keys a row can be bound to: letters, digits, the twelve function keys, the numpad, space,
    /// tab, enter, the editing and arrow keys, the modifiers, the punctuation keys, Pause, Scroll Lock, Num Lock,
    /// Print Screen and the first five mouse buttons. Gamepad buttons are not offered.
    /// </summary>
    internal static readonly KeyCode[] Capturable = BuildCapturable();

    /// <summary>
    /// The four loops step through ranges of the KeyCode enum and rely on A to Z, Alpha0 to Alpha9,
    /// F1 to F12 and Keypad0 to Keypad9 being consecutive members, which is how Unity numbers them.
    /// </summary>
    private static KeyCode[] BuildCapturable()
    {
        var list = new List<KeyCode>();
        for (KeyCode k = KeyCode.A; k <= KeyCode.Z; k++) list.Add(k);
        for (KeyCode k = KeyCode.Alpha0; k <= KeyCode.Alpha9; k++) list.Add(k);
        for (KeyCode k = KeyCode.F1; k <= KeyCode.F12; k++) list.Add(k);
        for (KeyCode k = KeyCode.Keypad0; k <= KeyCode.Keypad9; k++) list.Add(k);
        // The remaining keys do not form clean consecutive ranges, so they are listed one by one;
        // the mouse buttons stop at Mouse4, so Mouse5 and Mouse6 cannot be captured.
        list.AddRange(new[]
        {
            KeyCode.KeypadPeriod, KeyCode.KeypadDivide, KeyCode.KeypadMultiply,
            KeyCode.KeypadMinus, KeyCode.KeypadPlus, KeyCode.KeypadEnter, KeyCode.KeypadEquals,
            KeyCode.Space, KeyCode.Tab, KeyCode.Return, KeyCode.Backspace, KeyCode.Delete,
            KeyCode.Insert, KeyCode.Home, KeyCode.End, KeyCode.PageUp, KeyCode.PageDown,
            KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow,
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.CapsLock,
            KeyCode.BackQuote,
            KeyCode.Minus, KeyCode.Equals, KeyCode.LeftBracket, KeyCode.RightBracket,
            KeyCode.Backslash, KeyCode.Semicolon, KeyCode.Quote,
            KeyCode.Comma, KeyCode.Period, KeyCode.Slash,
            KeyCode.Pause, KeyCode.ScrollLock, KeyCode.Numlock, KeyCode.Print,
            KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2, KeyCode.Mouse3, KeyCode.Mouse4,
        });
        // Returned as an array, so the set is fixed once the class is initialised.
        return list.ToArray();
    }

    // ---- clashes ----

    /// <summary>
    /// What else the row's key does: this mod's other keys, Valheim's controls and EpicLoot's hotkeys,
    /// each as a line to show under the row. An unbound key clashes with nothing.
    /// </summary>
    public static List<string> Clashes(KeyRow row)
    {
        // The list may come back empty; callers get a list in every case, never null.
        var notes = new List<string>();
        ConfigEntry<KeyCode> entry = row?.Entry();
        // A null row, a row without a bound setting, or a row set to None all return no notes.
        if (entry == null || entry.Value == KeyCode.None)
        {
            return notes;
        }
        KeyCode key = entry.Value;

        // Every pair of rows sharing a key is reported on both rows, once from each side.
        foreach (var other in All)
        {
            if (other == row)
            {
                // Without this skip every row would report a clash with itself.
                continue;
            }
            ConfigEntry<KeyCode> otherEntry = other.Entry();
            if (otherEntry == null || otherEntry.Value != key)
            {
                continue;
            }
            // The short name is preferred, so the Leviathan row is named without its "(optional)"
            // suffix.
            string name = T(other.ShortToken ?? other.NameToken);
            // Both rows are specials, for example Special 1 and Special 2 both on Q: each row gets
            // "so neither special works".
            if (row.SpecialSlot > 0 && other.SpecialSlot > 0)
            {
                notes.Add(T("$oly_keys_clash_ours_both").Replace("{0}", name));
            }
            else if (row.SpecialSlot > 0 || other.SpecialSlot > 0)
            {
                // Whichever side is the special gives the slot: Recall sharing a key with Special
                // 1 gets "so Special 1 does nothing", and Special 1 gets the same note naming
                // Recall.
                var slot = row.SpecialSlot > 0 ? row.SpecialSlot : other.SpecialSlot;
                notes.Add(T("$oly_keys_clash_ours_special").Replace("{0}", name).Replace("{1}", slot.ToString()));
            }
            else
            {
                // Two non-special rows on one key both fire, so the note only says that one press
                // does both.
                notes.Add(T("$oly_keys_clash_ours").Replace("{0}", name));
            }
        }

        // The key is turned into an input path and normalised the same way as each control path
        // below, so the string comparison matches like bindings.
        string path = SpecialKeys.Normalise(PathOf(key, row.Button()));
        ZInput zi = ZInput.instance;
        // Without a ZInput instance the Valheim checks are skipped, while the mod-row and EpicLoot
        // checks still run.
        if (path != null && zi != null)
        {
            foreach (GameControl control in GameControls)
            {
                // Any control whose definition is missing or whose lookup fails gives null and is
                // passed over.
                string controlPath = SpecialKeys.Normalise(ActionPath(zi, control.Button));
                if (controlPath == null || controlPath != path)
                {
                    continue;
                }
                if (control.Token == null)
                {
                    if (row.IsMjolnirThrow)
                    {
                        // A missing switch counts as on, so the throw row then gets the note
                        // saying it only throws.
                        bool overrides = Controls.ThrowKeyOverridesRadial == null || Controls.ThrowKeyOverridesRadial.Value;
                        notes.Add(T(overrides ? "$oly_keys_clash_radial_on" : "$oly_keys_clash_radial_off"));
                    }
                    else
                    {
                        // Rows other than the Mjolnir throw get the plain "one press does both"
                        // note, with the radial menu named through its own token.
                        notes.Add(T("$oly_keys_clash_game").Replace("{0}", T("$oly_keys_radial_name")));
                    }
                    continue;
                }
                string controlName = T(control.Token);
                if (control.Number != null)
                {
                    // Fills the hotbar number before the name goes into the clash text's own {0}.
                    controlName = controlName.Replace("{0}", control.Number);
                }
                // Special 2 on the same button as Attack gives "Also Valheim's Attack, so Special
                // 2 does nothing"; Recall on that button gives only the plain note.
                if (row.SpecialSlot > 0 && control.BlocksSpecials)
                {
                    notes.Add(T("$oly_keys_clash_game_special").Replace("{0}", controlName).Replace("{1}", row.SpecialSlot.ToString()));
                }
                else
                {
                    notes.Add(T("$oly_keys_clash_game").Replace("{0}", controlName));
                }
            }
        }

        // Returns EpicLoot's hotkey name, or null when none uses this key; isDefault selects the
        // "Probably ... (its default)" wording.
        string hotkey = Controls.EpicLootHotkeyFor(key, out bool isDefault);
        if (hotkey != null)
        {
            notes.Add(T(isDefault ? "$oly_keys_clash_epicloot_default" : "$oly_keys_clash_epicloot").Replace("{0}", hotkey));
        }
        return notes;
    }

    /// <summary>The input path of a key as Valheim's bindings write it; the registered button's path when the game's converter is missing.</summary>
    internal static string PathOf(KeyCode k, ButtonConfig button)
    {
        // The lookup happens once per session; the flag is set before trying, so a failed lookup
        // is not repeated and the delegate stays null.
        if (!s_pathBound)
        {
            s_pathBound = true;
            try
            {
                // Looks up a static ZInput.KeyCodeToPath taking a KeyCode and a bool; a method
                // that is not static or does not return string is rejected instead of being bound.
                MethodInfo resolved = AccessTools.Method(typeof(ZInput), "KeyCodeToPath", new[] { typeof(KeyCode), typeof(bool) });
                if (resolved is { IsStatic: true } && resolved.ReturnType == typeof(string))
                {
                    // Binding the method to a typed delegate lets later calls skip reflection.
                    s_keyCodeToPath = AccessTools.MethodDelegate<Func<KeyCode, bool, string>>(resolved);
                }
                else
                {
                    Jotunn.Logger.LogInfo("ZInput.KeyCodeToPath not found (game update?): Olympian Arsenal compares the registered buttons only");
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogInfo($"ZInput.KeyCodeToPath not available ({ex.Message}): Olympian Arsenal compares the registered buttons only");
            }
        }
        try
        {
            if (s_keyCodeToPath != null)
            {
                // With the converter bound, the key's path comes from the game itself, whatever
                // the mod's button is set to.
                return s_keyCodeToPath(k, false);
            }
        }
        catch (Exception ex)
        {
            // A throw from the converter is logged at debug level and falls through to the
            // registered button's path.
            Jotunn.Logger.LogDebug($"key path for {k} not read: {ex.Message}");
        }
        ZInput zi = ZInput.instance;
        // The fallback reads the path of the mod's registered button, not of k, so it matches k
        // only as far as that button is bound to the same key; with no button or no ZInput it
        // returns null and no Valheim clash is found.
        return button != null && zi != null ? ActionPath(zi, button.Name) : null;
    }

    private static string ActionPath(ZInput zi, string name)
    {
        // A missing definition or any exception gives null, which callers read as "no match".
        try { return zi.GetButtonDef(name)?.GetActionPath(true); }
        catch (Exception) { return null; }
    }

    /// <summary>A text from this mod's translations, in the language Valheim is running in.</summary>
    internal static string T(string token) => LocalizationManager.Instance.TryTranslate(token);

    /// <summary>
    /// Null until PathOf binds it, and it stays null for good if the game offers no matching
    /// method.
    /// </summary>
    private static Func<KeyCode, bool, string> s_keyCodeToPath;
    /// <summary>
    /// Set on the first PathOf call, whether or not the binding succeeds.
    /// </summary>
    private static bool s_pathBound;
}
