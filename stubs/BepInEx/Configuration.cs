// Stand-in for BepInEx's configuration (BepInEx.Configuration): a config file of sections and
// keys, kept on disk in BepInEx's .cfg layout, whose entries clamp to their acceptable values and
// raise SettingChanged when a value is set.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// This stub accepts any pair of bounds, unlike BepInEx, which throws an ArgumentException
        /// unless minValue is below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + MinValue + " to " + MaxValue;
        }
    }

    /// <summary>A value outside the list becomes the list's first value.</summary>
    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        /// <summary>
        /// This stub takes a null or empty list without complaint, unlike BepInEx, which rejects
        /// both when the list is built; with an empty list here, the first Clamp of a value outside
        /// it throws IndexOutOfRangeException.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value)
        {
            return value is T item && AcceptableValues.Contains(item) ? value : AcceptableValues[0];
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues);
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

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        internal object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        internal string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        internal void SetSerializedValue(string text)
        {
            try
            {
                // A text that fails to convert is dropped here without a word, whereas BepInEx
                // logs a warning naming the setting and the value it could not parse.
                BoxedValue = TomlTypeConverter.ConvertToValue(text, SettingType);
            }
            catch (Exception)
            {
                // An unreadable value keeps the default, as BepInEx does.
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        /// <summary>Setting a new value clamps it, saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(_value, clamped))
                {
                    return;
                }
                _value = clamped;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    /// <summary>
    /// Carries no data in this stub, unlike BepInEx, whose arguments give the changed entry as
    /// ChangedSetting.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The file is read when it is opened and written whenever an entry is bound or changed, so
    /// edits made between runs take effect on the next start.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>Binding the same section and key again returns the entry already bound.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (_orphans.TryGetValue((section, key), out string text))
            {
                entry.SetSerializedValue(text);
                _orphans.Remove((section, key));
            }
            _entries[(section, key)] = entry;
            Save();
            return entry;
        }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0)
                {
                    continue;
                }
                string key = line.Substring(0, split).Trim();
                string value = line.Substring(split + 1).Trim();
                if (_entries.TryGetValue((section, key), out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    _orphans[(section, key)] = value;
                }
            }
        }

        public void Save()
        {
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            var text = new StringBuilder();
            foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in group)
                {
                    foreach (string line in entry.Description.Description.Split('\n'))
                    {
                        text.Append("## ").AppendLine(line);
                    }
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }
            }
            foreach (var orphan in _orphans)
            {
                text.Append('[').Append(orphan.Key.Item1).AppendLine("]");
                text.Append(orphan.Key.Item2).Append(" = ").AppendLine(orphan.Value).AppendLine();
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged()
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
        }
    }

    /// <summary>Writes and reads setting values as the .cfg file shows them.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Escape((string)value ?? "");
            }
            if (valueType == typeof(bool))
            {
                return ((bool)value) ? "true" : "false";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Unescape(value);
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }
            return TypeDescriptor.GetConverter(valueType).ConvertFromInvariantString(value);
        }

        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        private static string Unescape(string text)
        {
            return text.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\\", "\\");
        }
    }
}
