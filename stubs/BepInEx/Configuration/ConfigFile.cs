// Stand-in for BepInEx's ConfigFile: a plug-in's settings, kept in and read back from a real .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// BepInEx's ConfigFile implements IDictionary of these pairs, with Count, Values and the like;
    /// this stub only enumerates them and offers the members below.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly object m_ioLock = new object();
        private readonly BepInPlugin m_owner;
        private bool m_reloading;

        /// <summary>The bound settings, in the order they were bound.</summary>
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values read from the file for settings that are not bound (yet); Bind takes them.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>Full path of the .cfg file.</summary>
        public string ConfigFilePath { get; }

        /// <summary>When true (the default) every change of a setting saves the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised after any setting of this file changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (m_ioLock) return Entries.Keys.ToList(); }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (m_ioLock) return Entries[key]; }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (m_ioLock) return Entries.ContainsKey(key);
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (m_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase e))
                {
                    entry = (ConfigEntry<T>)e;
                    return true;
                }
                entry = null;
                return false;
            }
        }

        /// <summary>Forgets a bound setting (its value leaves the file at the next save).</summary>
        public bool Remove(ConfigDefinition key)
        {
            lock (m_ioLock) return Entries.Remove(key);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> copy;
            lock (m_ioLock) copy = Entries.ToList();
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Binds a setting: the first call creates it (taking a value the file holds for it), later
        /// calls with the same section and key return the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // BepInEx's Bind also throws ArgumentException when TomlTypeConverter cannot convert
            // T; this stub binds a setting of any type.
            if (configDefinition == null) throw new ArgumentNullException(nameof(configDefinition));
            ConfigEntry<T> entry;
            lock (m_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;

                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;

                if (OrphanedEntries.TryGetValue(configDefinition, out string text))
                {
                    // Reading the stored value is not a change anyone asked to save.
                    bool saveOn = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    try { entry.SetSerializedValue(text); }
                    finally { SaveOnConfigSet = saveOn; }
                    OrphanedEntries.Remove(configDefinition);
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: bound settings take its values, the rest become orphans.</summary>
        public void Reload()
        {
            // BepInEx's Reload ends by raising a ConfigReloaded event. This stub has no such
            // event, so only SettingChanged fires, and only for bound settings whose value
            // changed.
            lock (m_ioLock)
            {
                OrphanedEntries.Clear();
                m_reloading = true;
                try
                {
                    string section = "";
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        string key = line.Substring(0, eq).Trim();
                        string value = line.Substring(eq + 1).Trim();
                        ConfigDefinition def;
                        try { def = new ConfigDefinition(section, key); }
                        catch (ArgumentException) { continue; }
                        if (Entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[def] = value;
                    }
                }
                finally
                {
                    m_reloading = false;
                }
            }
        }

        /// <summary>Writes every bound setting (with its description) and every orphan to the file.</summary>
        public void Save()
        {
            lock (m_ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (m_owner != null)
                    {
                        writer.WriteLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
                        writer.WriteLine($"## Plugin GUID: {m_owner.GUID}");
                        writer.WriteLine();
                    }

                    var all = Entries.Select(kv => (def: kv.Key, entry: kv.Value, value: kv.Value.GetSerializedValue()))
                        .Concat(OrphanedEntries.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, value: kv.Value)));
                    // Sections are sorted ordinally here. BepInEx's OrderBy uses the default
                    // culture-aware string comparer, which can order some section names
                    // differently.
                    foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var item in section)
                        {
                            writer.WriteLine();
                            item.entry?.WriteDescription(writer);
                            writer.WriteLine(item.def.Key + " = " + item.value);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            if (changedEntryBase == null) throw new ArgumentNullException(nameof(changedEntryBase));
            EventHandler<SettingChangedEventArgs> handlers = SettingChanged;
            if (handlers != null)
            {
                var args = new SettingChangedEventArgs(changedEntryBase);
                foreach (EventHandler<SettingChangedEventArgs> h in handlers.GetInvocationList())
                {
                    // A handler that throws is caught and written to the console, so later
                    // handlers still run. BepInEx logs it through its Logger instead.
                    try { h(sender, args); }
                    catch (Exception e) { Console.WriteLine("[Error  :     Config] " + e); }
                }
            }
            if (SaveOnConfigSet && !m_reloading) Save();
        }
    }
}
