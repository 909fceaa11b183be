/*
 * Stand-in for BepInEx's settings files (BepInEx.Configuration). A ConfigFile reads the .cfg text
 * file's [sections] and "key = value" lines; Bind claims a stored value, converted to the entry's
 * type, and any key no entry has claimed stays in the non-public OrphanedEntries map. Save writes
 * every bound entry and every orphan back, section by section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Section and key go unchecked here, whereas BepInEx's ConfigDefinition throws on names with
    /// leading or trailing whitespace or with characters such as the equals sign or brackets.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here, whereas BepInEx keeps them in the description's Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any pair of bounds is accepted here, while BepInEx throws when the minimum is not below
        /// the maximum.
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
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue);

        /// <summary>
        /// Text that does not convert throws here, so a bad stored value for an already bound entry
        /// stops Reload, whereas BepInEx logs a warning and keeps the current value.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = Clamp(defaultValue);
        }

        /// <summary>
        /// Kept within the entry's acceptable values; a change is saved when the file saves on set.
        /// </summary>
        public T Value
        {
            get => m_value;
            // Unlike BepInEx, a change raises no SettingChanged event on the entry or the file; it
            // only saves.
            set
            {
                value = Clamp(value);
                if (Equals(value, m_value))
                {
                    return;
                }
                m_value = value;
                if (ConfigFile.SaveOnConfigSet)
                {
                    ConfigFile.Save();
                }
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value) => Description?.AcceptableValues is AcceptableValueBase range ? (T)range.Clamp(value) : value;
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// Text values read from the file that no Bind has claimed yet.
        /// </summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>
        /// Reads the file again: values of bound entries are set, all others kept as orphans.
        /// </summary>
        public void Reload()
        {
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int split = line.IndexOf('=');
                if (line.StartsWith("#") || split < 0)
                {
                    continue;
                }

                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (m_entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    OrphanedEntries[definition] = value;
                }
            }
        }

        /// <summary>
        /// Returns the entry for section and key, creating it with the stored value when the file
        /// holds one that converts, else with the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            m_entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out string stored))
            {
                OrphanedEntries.Remove(definition);
                try
                {
                    entry.SetSerializedValue(stored);
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                    Console.WriteLine($"[Warning:BepInEx] {section}.{key}: bad value '{stored}', default kept");
                }
            }

            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            var sections = m_entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine($"[{section}]").AppendLine();
                foreach (ConfigEntryBase entry in m_entries.Values.Where(e => e.Definition.Section == section))
                {
                    foreach (string line in (entry.Description?.Description ?? string.Empty).Split('\n'))
                    {
                        text.AppendLine("## " + line);
                    }
                    // Each entry gets its description and default but none of the setting-type or
                    // acceptable-value lines that BepInEx writes above it.
                    text.AppendLine($"# Default value: {TomlTypeConverter.ConvertToString(entry.DefaultValue)}");
                    text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                {
                    text.AppendLine($"{orphan.Key.Key} = {orphan.Value}").AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public static class TomlTypeConverter
    {
        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        /// <summary>
        /// Parses the text of a bool, int, float (invariant culture), string or enum (name or
        /// number); throws on text that is none of the type's values.
        /// </summary>
        public static object ConvertToValue(string value, Type valueType)
        {
            // Only these five kinds of type convert here, whereas BepInEx also converts types such
            // as double, long and Unity's Vector3 and Color.
            if (valueType == typeof(string))
            {
                return value;
            }
            if (valueType == typeof(bool))
            {
                return bool.Parse(value);
            }
            if (valueType == typeof(int))
            {
                return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (valueType == typeof(float))
            {
                return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }
            throw new NotSupportedException($"No converter for {valueType}");
        }

        public static string ConvertToString(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f when !(value is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? string.Empty
        };
    }
}
