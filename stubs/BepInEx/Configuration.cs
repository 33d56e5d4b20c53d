// Stand-in for BepInEx.Configuration: a small working replacement written from its callers. A ConfigFile
// reads an existing .cfg ([Section], "Key = Value", "#" comments), keeps the keys nobody bound yet as
// orphans whose text a later Bind takes, binds each key once, removes bound entries, and saves every entry
// and orphan with its description. Values are written in the invariant culture: bools as true/false,
// enums by name, keyboard shortcuts by key name ("E", "None").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Unlike BepInEx, which throws an ArgumentException for a section or key holding
        /// characters such as '=' or line breaks, this stub stores both as given.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object other) => Equals(other as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that the minimum lies below the maximum here, while BepInEx throws an
        /// ArgumentException in that case.
        /// </summary>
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
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() => "# Acceptable value range: From "
            + TypeConverter.ToText(MinValue) + " to " + TypeConverter.ToText(MaxValue);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TypeConverter.ToText(BoxedValue);

        /// <summary>Text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            // Only these three exception kinds are caught, and silently, while BepInEx catches any
            // parse failure and logs a warning naming the setting before ignoring the value.
            try { BoxedValue = TypeConverter.FromText(value, SettingType); }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is OverflowException) { }
        }

        protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _typedValue = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _typedValue;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _ownerMetadata;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _ownerMetadata = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>A key bound before returns its entry; an orphan of the same key gives the new entry its text.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // Bind accepts any type here, while BepInEx throws an ArgumentException when T has no
            // registered type converter.
            if (_entries.TryGetValue(configDefinition, out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription ?? new ConfigDescription(null));
            _entries.Add(configDefinition, entry);
            if (_orphans.TryGetValue(configDefinition, out var text))
            {
                _orphans.Remove(configDefinition);
                entry.SetSerializedValue(text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Removes a bound entry; the next Save leaves it out.</summary>
        public bool Remove(ConfigDefinition key) => _entries.Remove(key);

        /// <summary>
        /// Unlike BepInEx, no ConfigReloaded event is raised after the file has been read.
        /// </summary>
        public void Reload()
        {
            var section = string.Empty;
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2) continue;
                var definition = new ConfigDefinition(section, split[0].Trim());
                var value = split[1].Trim();
                if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else _orphans[definition] = value;
            }
        }

        public void Save()
        {
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            using (var writer = new StreamWriter(ConfigFilePath, false))
            {
                if (_ownerMetadata != null)
                {
                    writer.WriteLine("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version);
                    writer.WriteLine("## Plugin GUID: " + _ownerMetadata.GUID);
                    writer.WriteLine();
                }
                var lines = _entries.Select(pair => (pair.Key, Entry: pair.Value, Text: pair.Value.GetSerializedValue()))
                    .Concat(_orphans.Select(pair => (pair.Key, Entry: (ConfigEntryBase)null, Text: pair.Value)));
                foreach (var section in lines.GroupBy(line => line.Key.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var (definition, entry, text) in section)
                    {
                        writer.WriteLine();
                        if (entry != null)
                        {
                            if (entry.Description.Description.Length != 0) writer.WriteLine("## " + entry.Description.Description);
                            writer.WriteLine("# Setting type: " + entry.SettingType.Name);
                            writer.WriteLine("# Default value: " + TypeConverter.ToText(entry.DefaultValue));
                            if (entry.Description.AcceptableValues != null)
                                writer.WriteLine(entry.Description.AcceptableValues.ToDescriptionString());
                        }
                        writer.WriteLine(definition.Key + " = " + text);
                    }
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }

    /// <summary>
    /// Holds only a main key, while a BepInEx shortcut also carries modifier keys that IsDown
    /// checks.
    /// </summary>
    public readonly struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;

        public KeyCode MainKey { get; }

        /// <summary>True in the frame in which the key went down; None never is.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);

        public override string ToString() => MainKey.ToString();

        /// <summary>
        /// Text that names no key throws here, and SetSerializedValue then keeps the old value,
        /// while BepInEx logs an error and returns an empty shortcut.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
            => new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text.Trim(), true));
    }

    internal static class TypeConverter
    {
        internal static string ToText(object value)
        {
            switch (value)
            {
                case bool flag: return flag ? "true" : "false";
                case IFormattable number when !(value is Enum): return number.ToString(null, CultureInfo.InvariantCulture);
                // Any other type falls back to ToString here, while BepInEx throws for a type it
                // has no converter for.
                default: return value?.ToString() ?? string.Empty;
            }
        }

        internal static object FromText(string text, Type type)
        {
            // Strings pass through as written, while BepInEx escapes characters such as
            // backslashes and line breaks on save and unescapes them on load.
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
