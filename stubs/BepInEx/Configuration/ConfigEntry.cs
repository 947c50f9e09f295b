// Stand-in for BepInEx's ConfigEntry<T>: one typed setting with its value and change event.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        /// <summary>Raised after Value changed (through this entry or its file).</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            // The file's event is the one source: the entry passes on what concerns it.
            configFile.SettingChanged += (sender, args) =>
            {
                if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args);
            };
            m_value = ClampValue(defaultValue);
        }

        public T Value
        {
            get => m_value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
