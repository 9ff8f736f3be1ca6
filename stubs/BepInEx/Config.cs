// Stand-in for BepInEx's settings (BepInEx.Configuration): ConfigFile reads the `[Section]` and
// `Key = Value` lines of an existing settings file, and each bound entry starts at the file's value
// (or its default where the file lacks the key), kept within its acceptable values.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>Returns the value itself when acceptable, else the nearest acceptable one.</summary>
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }

        /// <summary>A value outside the list falls back to the first choice, which callers make the default.</summary>
        public override object Clamp(object value) =>
            AcceptableValues.Any(v => v.Equals((T)value)) ? value : AcceptableValues[0];
    }

    public class ConfigEntry<T>
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description ?? new ConfigDescription("");
            Value = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }

        public T Value
        {
            get => value;
            // Setting a value here only clamps and stores it, while BepInEx's ConfigEntry also
            // raises SettingChanged and, with the default save-on-set, writes the settings file.
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, object> entries = new Dictionary<ConfigDefinition, object>();
        /// <summary>Values read from the file that no entry has taken yet.</summary>
        private readonly Dictionary<ConfigDefinition, string> unread = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            // When the file is missing, this stub reads nothing and never creates it, so every
            // entry keeps its default, while BepInEx's ConfigFile writes the file with the bound
            // entries' values once entries are bound.
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    unread[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>An entry bound twice is the same entry; a file value that doesn't parse leaves the default.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            if (unread.Remove(configDefinition, out var text))
            {
                try { entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is NotSupportedException) { }
            }
            entries[configDefinition] = entry;
            return entry;
        }

        public bool Remove(ConfigDefinition key) => entries.Remove(key);
    }
}
