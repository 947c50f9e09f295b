/*
 * Maps old section and key names onto numbered menu sections, binds each setting under the mapped
 * name with menu order and advanced or hidden flags, and pulls any value still saved under an
 * older name out of the file's orphaned entries. BindVersion must run first: it turns auto-save
 * off, reads the file's version and the list of finished migrations, and stores the file in shared
 * state. Settings are then bound through Synced, Baked, Local or Advanced, and adjusted by
 * Migrate, Renamed and Removed. StampVersion comes last: it raises the stored version, turns
 * saving back on, saves, and hooks SaveGuard. TakeOrphan sets s_dropped whenever it removes a
 * leftover value, and a successful save clears it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using OlympianArsenal.Runtime;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime
{
    using Version = System.Version;
    /// <summary>
    /// Config helpers: section numbering and ordering, carrying values over from
    /// old section/key names, one-time default migrations and saving.
    /// </summary>
    internal static class Cfg
    {
        /// <summary>
        /// Baked appends this to its description.
        /// </summary>
        public const string RestartNote = " (restart required, not enforced by the server)";

        // Menu entries are ordered by a descending sequence number.
        private static int s_order = 1000000;
        // Number prefix for each weapon's or armor's sections.
        private static readonly Dictionary<string, string> Numbers = new Dictionary<string, string>
        {
            { "Blade of Olympus", "10" },
            { "Blades of Chaos", "11" },
            { "Leviathan Axe", "12" },
            { "Mjolnir", "13" },
            { "Draupnir Spear", "14" },
            { "Talon Bow", "15" },
            { "Guardian Shield", "16" },
            { "Huldra Pick", "20" },
            { "Valkyrie Armor", "30" },
            { "Black Bear Armor", "31" },
            { "Thor Armor", "32" },
        };
        // Piece sets whose "Costs" pages are gathered onto the armor's "Upgrade costs" page.
        private static readonly string[] PieceCostSets = { "Valkyrie", "Black Bear", "Thor" };
        // Sections renamed before mapping.
        private static readonly Dictionary<string, string> Folded = new Dictionary<string, string>();
        // Sections that go into "00 General".
        private static readonly HashSet<string> General = new HashSet<string>
        {
            "Looks",
            "Effects",
            "Upgrades",
            "Safety",
            "Compatibility",
        };

        /// <summary>
        /// Internal entry holding the version string; BindVersion reads it into s_fileVersion and
        /// StampVersion raises it.
        /// </summary>
        private static ConfigEntry<string> s_configVersion;
        /// <summary>
        /// Semicolon-joined copy of s_done, so finished migration ids survive in the file between
        /// runs.
        /// </summary>
        private static ConfigEntry<string> s_migrationsDone;
        /// <summary>
        /// Version the file had when loaded, or 0.0.0 if it was empty or unparsable; Migrate
        /// compares against it.
        /// </summary>
        private static Version s_fileVersion = new Version(0, 0, 0);
        /// <summary>
        /// Ids of the form "Section/Key@version" for migrations already applied to this file.
        /// </summary>
        private static readonly HashSet<string> s_done = new HashSet<string>();
        // Migrations changed up to this version are skipped for files already at that version.
        private static readonly Version SeedUpTo = new Version(2, 1, 3);
        /// <summary>
        /// File stored by BindVersion and used by StampVersion, SaveGuard and SaveNow.
        /// </summary>
        private static ConfigFile s_cfg;
        /// <summary>
        /// Stops SaveGuard from queuing a second SaveNow before the first has run.
        /// </summary>
        private static bool s_savePending;
        /// <summary>
        /// Lets the auto-save-off warning in SaveNow appear once.
        /// </summary>
        private static bool s_saveOffLogged;
        /// <summary>
        /// Set when TakeOrphan removes a leftover value, meaning the file on disk still holds text
        /// that the next save will drop.
        /// </summary>
        private static bool s_dropped;

        internal static void Map(string section, string key, out string newSection, out string newKey)
        {
            Map(section, key, out newSection, out newKey, true);
        }

        // fold: also apply the Folded renames first.
        private static void Map(string section, string key, out string newSection, out string newKey, bool fold)
        {
            // Unmapped input comes back unchanged.
            newSection = section;
            newKey = key;
            // The version and migration entries keep their names. Null or empty sections also
            // return as they are.
            if (string.IsNullOrEmpty(section) || section == "Internal")
            {
                return;
            }

            if (fold && Folded.TryGetValue(section, out string folded))
            {
                section = folded;
            }
            // These fixed debug sections get names starting with "99 ", which Sort hides from the
            // menu.
            if (section == "Debug")
            {
                newSection = "99 Debug";
                return;
            }
            if (section == "Debug: model fit")
            {
                newSection = "99 Debug - model fit";
                return;
            }
            if (section == "Armor fit")
            {
                newSection = "99 Debug - Armor fit";
                return;
            }
            // Every section in General lands in "00 General" with its key unchanged.
            if (General.Contains(section))
            {
                newSection = "00 General";
                return;
            }
            if (section == "Controls")
            {
                newSection = "01 Controls";
                return;
            }
            if (section == "Armor stand display")
            {
                newSection = "02 Displays";
                return;
            }
            if (section == "Olympian HUD")
            {
                newSection = "03 Olympian HUD";
                return;
            }

            // A weapon's pages are "<weapon> - <page>".
            int dash = section.IndexOf(" - ", StringComparison.Ordinal);
            // Example: "Leviathan Axe - Damage" gives category "Leviathan Axe" and page "Damage".
            // "Mjolnir" gives category "Mjolnir" and a null page.
            string category = dash >= 0 ? section.Substring(0, dash) : section;
            string page = dash >= 0 ? section.Substring(dash + 3) : null;
            // Any page starting with "Debug" goes to a hidden debug section named after its
            // category. For example, "Talon Bow - Debug aim" becomes "99 Debug - Talon Bow fit",
            // with the key kept.
            if (page != null && page.StartsWith("Debug", StringComparison.Ordinal))
            {
                newSection = "99 Debug - " + category + " fit";
                return;
            }
            if (category == "Rage Armor")
            {
                // Pages under this category are numbered as Black Bear Armor, so they move onto
                // that armor's sections.
                category = "Black Bear Armor";
            }

            // A piece set's "Costs" page moves onto its armor's "Upgrade costs"
            // page, the piece kind leading the key.
            if (page == "Costs")
            {
                // A "Costs" page is renamed even when its category matches no piece set.
                page = "Upgrade costs";
                foreach (var set in PieceCostSets)
                {
                    // Example: "Thor Helmet - Costs" with key "Iron" becomes "32 Thor Armor -
                    // Upgrade costs" with key "Helmet: iron". "Thor Armor - Costs" fails the
                    // second test and keeps its key.
                    if (category.StartsWith(set + " ", StringComparison.Ordinal)
                        && category != set + " Armor")
                    {
                        string bonus = category.Substring(set.Length + 1);
                        category = set + " Armor";
                        // Lower-cases only the first letter of the key, and an empty key stays
                        // empty.
                        newKey = bonus + ": " + (key.Length > 0 ? char.ToLowerInvariant(key[0]) + key.Substring(1) : key);
                    }
                }
            }
            // Categories with no number keep the original, unfolded section and the original key,
            // even if the category or page was rewritten above.
            if (!Numbers.TryGetValue(category, out string number))
            {
                newKey = key;
                return;
            }
            // Example: "Leviathan Axe - Damage" becomes "12 Leviathan Axe - Damage", and "Mjolnir"
            // becomes "13 Mjolnir".
            newSection = number + " " + category + (page != null ? " - " + page : "");
        }

        /// <summary>A setting synchronized with the server.</summary>
        public static ConfigEntry<T> Synced<T>(ConfigFile cfg, string section, string key, T def,
            string desc, AcceptableValueBase range = null, bool advanced = false, bool synced = true)
        {
            Map(section, key, out string fileSection, out string fileKey);
            var attrs = new ConfigurationManagerAttributes();
            // Flags are filled in before binding, so the entry is created with them.
            Sort(attrs, typeof(T), fileSection, fileKey, advanced);
            var entry = cfg.BindConfig(fileSection, fileKey, def, desc, synced: synced,
                order: NextOrder(), acceptableValues: range, configAttributes: attrs);
            // Carry gets the names from before mapping, so it can find values saved under them.
            return Carry(cfg, entry, section, key);
        }

        /// <summary>A setting that is not synchronized and needs a restart.</summary>
        public static ConfigEntry<T> Baked<T>(ConfigFile cfg, string section, string key, T def,
            string desc, AcceptableValueBase range = null)
        {
            // Not synced, with the restart note added to the description.
            return Plain(cfg, section, key, def, desc + RestartNote, range, false);
        }

        /// <summary>A client-only setting.</summary>
        public static ConfigEntry<T> Local<T>(ConfigFile cfg, string section, string key, T def,
            string desc, AcceptableValueBase range = null)
        {
            return Plain(cfg, section, key, def, desc, range, false);
        }

        /// <summary>A client-only setting shown as advanced in the menu.</summary>
        public static ConfigEntry<T> Advanced<T>(ConfigFile cfg, string section, string key, T def,
            string desc, AcceptableValueBase range = null)
        {
            return Plain(cfg, section, key, def, desc, range, true);
        }

        private static ConfigEntry<T> Plain<T>(ConfigFile cfg, string section, string key, T def,
            string desc, AcceptableValueBase range, bool advanced)
        {
            Map(section, key, out string fileSection, out string fileKey);
            // Unlike Synced, which passes the order to BindConfig, the order here goes into the
            // attributes.
            var attrs = new ConfigurationManagerAttributes { Order = NextOrder() };
            Sort(attrs, typeof(T), fileSection, fileKey, advanced);
            var entry = cfg.Bind(fileSection, fileKey, def,
                new ConfigDescription(desc, range, attrs));
            return Carry(cfg, entry, section, key);
        }

        /// <summary>
        /// Menu flags: "99 ..." debug sections are hidden; settings that are not
        /// player settings, or asked to be, are marked advanced.
        /// </summary>
        private static void Sort(ConfigurationManagerAttributes attrs, Type type,
            string fileSection, string fileKey, bool advanced)
        {
            // A "99 " section is hidden and advanced whatever the advanced argument says.
            if (fileSection != null && fileSection.StartsWith("99 ", StringComparison.Ordinal))
            {
                attrs.Browsable = false;
                attrs.IsAdvanced = true;
            }
            else if (advanced || !IsPlayer(type, fileKey))
            {
                attrs.IsAdvanced = true;
            }
        }

        internal static bool IsPlayer(Type type, string key)
        {
            // Counts as a player setting if it is a bool, a KeyCode or another enum, or an int
            // whose key ends in " unlock level" or " from level". Floats, strings and other ints
            // are always advanced.
            return type == typeof(bool) || type == typeof(KeyCode) || type.IsEnum
                || (type == typeof(int) && key != null &&
                    (key.EndsWith(" unlock level", StringComparison.Ordinal) ||
                     key.EndsWith(" from level", StringComparison.Ordinal)));
        }

        private static int NextOrder()
        {
            // The first call returns 999999, then 999998, so entries bound earlier get higher
            // order values.
            return --s_order;
        }

        /// <summary>
        /// Puts back a value left in the file under the setting's old section and
        /// key (or the older names it may have been saved under).
        /// </summary>
        private static ConfigEntry<T> Carry<T>(ConfigFile cfg, ConfigEntry<T> entry, string oldSection, string oldKey)
        {
            // Returns at once when mapping changed neither name, since there is then no other
            // place to look.
            if (entry == null || (entry.Definition.Section == oldSection && entry.Definition.Key == oldKey))
            {
                return entry;
            }

            // Looks in turn for the exact old names, then the old names mapped without folding,
            // then the new section with "Fimbulwinter Armor" under the new key, then the old
            // section with "Fimbulwinter" in place of "Black Bear". The first match wins, and the
            // other places stay in the file.
            if (!TakeOrphan(cfg, oldSection, oldKey, out string text))
            {
                // Example: "31 Black Bear Armor - Upgrade costs" becomes "31 Fimbulwinter Armor -
                // Upgrade costs".
                string oldArmorSection = entry.Definition.Section.Replace("Black Bear Armor", "Fimbulwinter Armor");
                string oldSetSection = oldSection.Replace("Black Bear", "Fimbulwinter");
                Map(oldSection, oldKey, out string unfoldedSection, out string unfoldedKey, false);
                // Skipped when the unfolded mapping is the section just bound, because a bound
                // entry is not an orphan.
                if (unfoldedSection != entry.Definition.Section && TakeOrphan(cfg, unfoldedSection, unfoldedKey, out text))
                {
                    oldSection = unfoldedSection;
                    oldKey = unfoldedKey;
                }
                else if (oldArmorSection != entry.Definition.Section
                    && TakeOrphan(cfg, oldArmorSection, entry.Definition.Key, out text))
                {
                    oldSection = oldArmorSection;
                    oldKey = entry.Definition.Key;
                }
                else if (oldSetSection != oldSection && TakeOrphan(cfg, oldSetSection, oldKey, out text))
                {
                    oldSection = oldSetSection;
                }
                else
                {
                    return entry;
                }
            }

            try
            {
                // The text is parsed the way BepInEx reads its TOML values. The orphan is already
                // removed, so a failed conversion leaves the entry at its bound value and the old
                // text is gone after the next save.
                entry.Value = (T)TomlTypeConverter.ConvertToValue(text.Trim(), typeof(T));
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogDebug("\"" + oldSection + " / " + oldKey + "\" not carried over to its new place: " + e.Message);
            }
            return entry;
        }

        private static void MarkDone(string id)
        {
            // An id already present changes nothing. Before BindVersion, the id is kept in memory
            // only.
            if (!s_done.Add(id) || s_migrationsDone == null)
            {
                return;
            }
            s_migrationsDone.Value = string.Join(";", s_done);
        }

        /// <summary>
        /// Binds the internal version and migration entries; saving stays off
        /// until <see cref="StampVersion"/>.
        /// </summary>
        public static void BindVersion(ConfigFile cfg)
        {
            // Auto-save stays off so carry-overs and migrations do not each write the file.
            // StampVersion turns it back on.
            cfg.SaveOnConfigSet = false;
            s_cfg = cfg;
            s_configVersion = cfg.Bind("Internal", "Config version", "",
                new ConfigDescription("The mod version that last loaded this file; one-time setting migrations use it. Leave it alone.",
                    null, new ConfigurationManagerAttributes { Browsable = false }));
            // A new or blank file reads as 0.0.0, so every migration in Migrate is allowed to run
            // on it.
            s_fileVersion = ParseVersion(s_configVersion.Value);
            s_migrationsDone = cfg.Bind("Internal", "Migrations done", "",
                new ConfigDescription("The one-time setting migrations that already looked at this file. Leave it alone.",
                    null, new ConfigurationManagerAttributes { Browsable = false }));
            // Cleared so ids from an earlier bind do not leak into this file.
            s_done.Clear();
            foreach (string id in s_migrationsDone.Value.Split(';'))
            {
                // Blank pieces are skipped: an empty value splits into one empty piece.
                if (id.Trim().Length > 0)
                {
                    s_done.Add(id.Trim());
                }
            }
        }

        /// <summary>Records the current version, turns saving back on and saves.</summary>
        public static void StampVersion()
        {
            if (s_configVersion != null)
            {
                // Only raises the stored version. "2.1.3" becomes "2.2.3", while "2.3.0" is left
                // as it is.
                Version current = ParseVersion("2.2.3");
                if (ParseVersion(s_configVersion.Value) < current)
                {
                    s_configVersion.Value = current.ToString(3);
                }
            }
            // Without BindVersion there is no file to save.
            if (s_cfg == null)
            {
                return;
            }
            s_cfg.SaveOnConfigSet = true;
            try
            {
                // The save writes out the carried and migrated values and leaves out orphans that
                // were removed. s_dropped is cleared only if the save succeeds.
                s_cfg.Save();
                if (s_dropped)
                {
                    Jotunn.Logger.LogInfo("config: settings saved under old section names moved to their new places");
                }
                s_dropped = false;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("config not saved after loading: " + e.Message);
            }
            // From now on, SaveGuard covers changes made while another party has turned auto-save
            // off.
            s_cfg.SettingChanged += SaveGuard;
        }

        // Saves changed settings when auto-save was turned off.
        private static void SaveGuard(object sender, SettingChangedEventArgs e)
        {
            // Returns when BepInEx saves by itself, or when a save is already queued.
            if (s_cfg == null || s_cfg.SaveOnConfigSet || s_savePending)
            {
                return;
            }
            s_savePending = true;
            try
            {
                // Queues SaveNow through BepInEx's threading helper, so changes made before it
                // runs lead to one save.
                ThreadingHelper.Instance.StartSyncInvoke(SaveNow);
            }
            catch (Exception ex)
            {
                // Cleared so a later change can try to queue again.
                s_savePending = false;
                Jotunn.Logger.LogDebug("config save not queued: " + ex.Message);
            }
        }

        public static void SaveNow()
        {
            // Cleared first, so a change made during this save can queue another one.
            s_savePending = false;
            if (s_cfg == null)
            {
                return;
            }
            try
            {
                if (!s_cfg.SaveOnConfigSet && !s_saveOffLogged)
                {
                    s_saveOffLogged = true;
                    Jotunn.Logger.LogWarning("config: auto-save of this mod's settings was turned off (by another mod?); saving changed settings ourselves");
                }
                s_cfg.Save();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("config not saved: " + e.Message);
            }
        }

        private static Version ParseVersion(string text)
        {
            try
            {
                Version version = string.IsNullOrWhiteSpace(text) ? null : new Version(text.Trim());
                return version == null
                    ? new Version(0, 0, 0)
                    : new Version(version.Major, version.Minor, Math.Max(0, version.Build));
            }
            catch (Exception)
            {
                return new Version(0, 0, 0);
            }
        }

        /// <summary>
        /// One-time move of a setting still at its old default to the new default.
        /// </summary>
        public static void Migrate<T>(ConfigEntry<T> entry, T oldDefault, T newDefault, string changedIn)
        {
            if (entry == null)
            {
                return;
            }
            string id = entry.Definition.Section + "/" + entry.Definition.Key + "@" + changedIn;
            Version changed = ParseVersion(changedIn);
            // A change made at or before SeedUpTo is skipped, without being marked, for files
            // already at that version. For example, "2.1.0" on a file at "2.1.3" is skipped but
            // runs on "2.0.0". Later changes such as "2.2.0" rely on s_done alone.
            if (s_done.Contains(id) || (changed <= SeedUpTo && s_fileVersion >= changed))
            {
                return;
            }
            // Marked before the value check, so a setting moved back to the old default later on
            // is not moved again.
            MarkDone(id);
            if (!EqualityComparer<T>.Default.Equals(entry.Value, oldDefault))
            {
                return;
            }
            entry.Value = newDefault;
            Jotunn.Logger.LogInfo(
                string.Format("setting \"{0} / {1}\" moved from {2} ", entry.Definition.Section, entry.Definition.Key, oldDefault) +
                string.Format("(the default before {0}) to the new default {1}", changedIn, newDefault));
        }

        /// <summary>
        /// Carries a non-default value saved under an old section and key over to
        /// a setting that is still at its default.
        /// </summary>
        public static bool Renamed<T>(ConfigFile cfg, ConfigEntry<T> entry, string oldSection, string oldKey, T oldDefault)
        {
            // Failing to find the old entry returns false. When it is found, it is removed from
            // the file even if its value is not used below.
            if (entry == null || !TakeOrphan(cfg, oldSection, oldKey, out string text))
            {
                return false;
            }
            try
            {
                T value = (T)TomlTypeConverter.ConvertToValue(text.Trim(), typeof(T));
                var comparer = EqualityComparer<T>.Default;
                // Example: with oldDefault 5, an old value of 5 is dropped. An old value of 8 is
                // carried over only while the entry is still at its own default.
                if (comparer.Equals(value, oldDefault) || !comparer.Equals(entry.Value, (T)entry.DefaultValue))
                {
                    return false;
                }
                entry.Value = value;
                Jotunn.Logger.LogInfo("setting \"" + oldSection + " / " + oldKey + "\" = " + text.Trim() +
                    " carried over to \"" + entry.Definition.Section + " / " + entry.Definition.Key + "\"");
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogDebug("\"" + oldSection + " / " + oldKey + "\" not carried over: " + e.Message);
                return false;
            }
        }

        /// <summary>Drops old settings that no longer exist from the file.</summary>
        public static void Removed(ConfigFile cfg, string section, params string[] keys)
        {
            // Each key found is removed from the orphans and sets s_dropped. Keys not found are
            // ignored.
            foreach (string key in keys)
            {
                TakeOrphan(cfg, section, key, out string _);
            }
        }

        public static void SaveIfTidied(ConfigFile cfg)
        {
            if (!s_dropped)
            {
                return;
            }
            // Cleared before saving, so a failed save is not tried again here.
            s_dropped = false;
            try
            {
                cfg.Save();
                Jotunn.Logger.LogInfo("old settings that no longer do anything were removed from the config file");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("config tidy-up not saved: " + e.Message);
            }
        }

        // Removes and returns a value the file holds for a setting that is no longer bound.
        private static bool TakeOrphan(ConfigFile cfg, string section, string key, out string text)
        {
            text = null;
            try
            {
                // Reads BepInEx's orphaned-entries dictionary, which holds the raw text of file
                // entries that no setting has bound, by reflection. If the property is missing or
                // of another type, the result is null and nothing is taken.
                var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(cfg, null)
                    as Dictionary<ConfigDefinition, string>;
                var definition = new ConfigDefinition(section, key);
                if (orphans == null || !orphans.TryGetValue(definition, out text))
                {
                    return false;
                }
                // Once removed from this dictionary, the entry is no longer written by the next
                // Save.
                orphans.Remove(definition);
                s_dropped = true;
                return true;
            }
            catch (Exception e)
            {
                // On any failure, the value stays in the orphans and so in the file.
                Jotunn.Logger.LogDebug("old setting \"" + section + " / " + key + "\" left in the file: " + e.Message);
                return false;
            }
        }
    }
}
