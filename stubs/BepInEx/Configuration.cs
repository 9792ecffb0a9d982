// Stand-in for BepInEx 5's configuration (see README): a .cfg file of [Section] blocks with
// "## description" and "Key = value" lines, loaded when created and written by Save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly Dictionary<(string Section, string Key), string> _savedValues = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string rawLine in File.ReadAllLines(configPath))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    _savedValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The value saved in the file, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase existing = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (_savedValues.TryGetValue((section, key), out string saved))
                entry.SetSerializedValue(saved);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var writer = new StreamWriter(ConfigFilePath))
            {
                foreach (IGrouping<string, ConfigEntryBase> section in _entries.OrderBy(e => e.Definition.Section, StringComparer.Ordinal).ThenBy(e => e.Definition.Key, StringComparer.Ordinal).GroupBy(e => e.Definition.Section))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    writer.WriteLine();
                    foreach (ConfigEntryBase entry in section)
                    {
                        foreach (string line in entry.Description.Description.Split('\n'))
                            writer.WriteLine("## " + line.TrimEnd());
                        if (entry.Description.AcceptableValues != null)
                            writer.WriteLine(entry.Description.AcceptableValues.ToDescriptionString());
                        writer.WriteLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest acceptable value.</summary>
        public virtual object Clamp(object value) => value;

        /// <summary>The "# ..." line that the file shows above the setting.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Listed in the file; a stored value outside the list reaches the plugin as it is.</summary>
    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues) => _values = acceptableValues;

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", _values);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T _min;
        readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value) => _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;

        public override string ToDescriptionString()
            => FormattableString.Invariant($"# Acceptable value range: From {_min} to {_max}");
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        // Floats in invariant culture; a keyboard shortcut as its key name.
        public string GetSerializedValue() => BoxedValue switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            object v => v.ToString(),
            _ => ""
        };

        /// <summary>A value that does not parse leaves the entry as it is.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                Type type = BoxedValue.GetType();
                if (type == typeof(string)) BoxedValue = value;
                else if (type == typeof(bool)) BoxedValue = bool.Parse(value);
                else if (type == typeof(float)) BoxedValue = float.Parse(value, CultureInfo.InvariantCulture);
                else if (type == typeof(KeyboardShortcut)) BoxedValue = new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), value, true));
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description) => _value = defaultValue;

        /// <summary>Setting another value raises the file's SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    public readonly struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;

        public KeyCode MainKey { get; }

        public bool IsDown() => Input.GetKeyDown(MainKey);

        public override string ToString() => MainKey.ToString();
    }
}
