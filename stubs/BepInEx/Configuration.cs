// Small working replacement for BepInEx.Configuration: ConfigFile, its entries and the .cfg format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The settings of one plug-in, kept in one .cfg file: "[Section]" headers, "## description"
    /// comments and "Key = value" lines.
    /// </summary>
    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values read from the file whose setting is not bound (yet); kept so a save does not lose them.</summary>
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        /// <summary>Whether every change of a value, and every Bind, writes the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised after any bound setting's value changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// The entry for section/key: the one already bound, or a new one holding the file's value
        /// for it when the file has one, else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Any type T is bound here without a check. BepInEx's own Bind throws an
            // ArgumentException when its type converter has no conversion for T, but this stub
            // goes through ConfigValueText and falls back to Convert.ChangeType or ToString.
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> typed)
                {
                    return typed;
                }
                throw new ArgumentException("The setting " + definition + " is already bound as " + existing.SettingType.Name + ".");
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (OrphanedEntries.TryGetValue(definition, out string saved))
            {
                entry.SetSerializedValue(saved);
                OrphanedEntries.Remove(definition);
            }
            _entries[definition] = entry;

            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>Reads the file again: bound settings take its values, the rest are kept as orphans.</summary>
        public void Reload()
        {
            OrphanedEntries.Clear();
            bool saveOnSet = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                ReadFile();
            }
            finally
            {
                SaveOnConfigSet = saveOnSet;
            }
        }

        private void ReadFile()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                string value = line.Substring(equals + 1).Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    OrphanedEntries[definition] = value;
                }
            }
        }

        /// <summary>Writes every bound setting (with its description) and every orphaned value to the file.</summary>
        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                text.AppendLine("## Plugin GUID: " + _owner.GUID);
                text.AppendLine();
            }

            var all = _entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Key, e.Value))
                .Concat(OrphanedEntries.Select(o => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(o.Key, null)));
            foreach (var section in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + section.Key + "]");
                text.AppendLine();
                foreach (var pair in section)
                {
                    if (pair.Value == null)
                    {
                        text.AppendLine(pair.Key.Key + " = " + OrphanedEntries[pair.Key]);
                        text.AppendLine();
                        continue;
                    }
                    pair.Value.WriteDescription(text);
                    text.AppendLine(pair.Key.Key + " = " + pair.Value.GetSerializedValue());
                    text.AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (!_entries.ContainsKey(entry.Definition))
            {
                return;
            }
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section ?? string.Empty;
            Key = key ?? string.Empty;
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    /// <summary>What values a setting accepts; a value set on the entry is clamped to them.</summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public string GetSerializedValue()
        {
            return ConfigValueText.Write(BoxedValue, SettingType);
        }

        /// <summary>Takes a value as written in the file; a value that does not parse leaves the setting as it was.</summary>
        public void SetSerializedValue(string value)
        {
            if (ConfigValueText.TryRead(value, SettingType, out object parsed))
            {
                BoxedValue = parsed;
            }
        }

        /// <summary>
        /// Writes only the description, the setting type and the default value. BepInEx's own
        /// ConfigFile also writes a line that lists the acceptable values or range, and the names
        /// of an enum setting's values; this stub never writes those lines, so the .cfg files it
        /// saves lack them.
        /// </summary>
        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Replace("\r", "").Split('\n'))
                {
                    text.AppendLine("## " + line);
                }
            }
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + ConfigValueText.Write(DefaultValue, SettingType));
        }

        protected void OnSettingChanged()
        {
            ConfigFile?.OnSettingChanged(this);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        /// <summary>Raised after this setting's value changed.</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Clamped(defaultValue);
        }

        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                T clamped = Clamped(value);
                if (EqualityComparer<T>.Default.Equals(_value, clamped))
                {
                    return;
                }
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get
            {
                return _value;
            }
            set
            {
                Value = (T)ConfigValueText.Coerce(value, typeof(T));
            }
        }

        private T Clamped(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    /// <summary>How a setting's value is written in the .cfg file and read back: invariant culture,
    /// strings escaped onto one line.</summary>
    internal static class ConfigValueText
    {
        internal static string Write(object value, Type type)
        {
            if (value == null)
            {
                return string.Empty;
            }
            if (type == typeof(string))
            {
                return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            }
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (value is IFormattable formattable && !type.IsEnum)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            return value.ToString();
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string))
                {
                    value = Unescape(text);
                }
                else if (type.IsEnum)
                {
                    value = Enum.Parse(type, text, true);
                }
                else if (type == typeof(bool))
                {
                    value = bool.Parse(text);
                }
                else
                {
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }

        /// <summary>A boxed value of a near type (an int for a float setting, say) made into the setting's type.</summary>
        internal static object Coerce(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type.IsEnum)
            {
                return value is string name ? Enum.Parse(type, name, true) : Enum.ToObject(type, value);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    result.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case 'n':
                        result.Append('\n');
                        break;
                    case 'r':
                        result.Append('\r');
                        break;
                    case 't':
                        result.Append('\t');
                        break;
                    default:
                        result.Append(next);
                        break;
                }
            }
            return result.ToString();
        }
    }
}
