/*
 * Stand-in for BepInEx.Configuration: a ConfigFile at a path whose Bind returns the value saved in
 * the file, or the default, and writes every bound setting with its description, type, default
 * and acceptable values; Reload re-reads the file into the bound entries. Enum, float, bool and
 * string values; AcceptableValueRange clamps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub does not check that minValue is below maxValue; BepInEx throws an
        /// ArgumentException for a range that is not increasing.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        internal override string Describe()
            => $"From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultBoxed;
        internal abstract Type SettingType { get; }
        internal abstract object Boxed { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file)
        {
            _file = file;
        }

        public T Value
        {
            get => _value;
            // Setting Value saves at once but raises no SettingChanged event, which BepInEx's
            // ConfigEntry raises when the value changes.
            set
            {
                Boxed = value;
                _file.Save();
            }
        }

        internal override Type SettingType => typeof(T);

        internal override object Boxed
        {
            get => _value;
            set => _value = (T)(Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value);
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly BepInPlugin _owner;
        /// <summary>The values the file held when it was first bound or last reloaded.</summary>
        private Dictionary<(string, string), string> _saved;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = configDescription, DefaultBoxed = defaultValue };
            _saved ??= ReadFile();
            entry.Boxed = _saved.TryGetValue((section, key), out string text) && TryRead(text, typeof(T), out object v) ? v : defaultValue;
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file again: each bound entry takes the value the file holds now.</summary>
        public void Reload()
        {
            // Unlike BepInEx, Reload raises no ConfigReloaded event here.
            _saved = ReadFile();
            foreach (ConfigEntryBase e in _entries)
                if (_saved.TryGetValue((e.Section, e.Key), out string text) && TryRead(text, e.SettingType, out object v))
                    e.Boxed = v;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}")
                  .AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase e in section)
                {
                    sb.AppendLine($"## {e.Description.Description}");
                    sb.AppendLine($"# Setting type: {e.SettingType.Name}");
                    sb.AppendLine($"# Default value: {Write(e.DefaultBoxed)}");
                    if (e.Description.AcceptableValues != null) sb.AppendLine($"# Acceptable value range: {e.Description.AcceptableValues.Describe()}");
                    else if (e.SettingType.IsEnum) sb.AppendLine($"# Acceptable values: {string.Join(", ", Enum.GetNames(e.SettingType))}");
                    sb.AppendLine($"{e.Key} = {Write(e.Boxed)}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object value)
            => value is float f ? f.ToString(CultureInfo.InvariantCulture) : value is bool b ? (b ? "true" : "false") : value?.ToString() ?? "";

        /// <summary>
        /// Only string, enum, float and bool text is read here. Any other setting type, such as
        /// int, never parses, so its entry keeps its default or current value, whereas BepInEx
        /// converts many more types, int and double among them.
        /// </summary>
        private static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string)) value = text;
            else if (type.IsEnum && Enum.TryParse(type, text, true, out object e)) value = e;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            else if (type == typeof(bool) && bool.TryParse(text, out bool b)) value = b;
            return value != null;
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.IndexOf('=') is int eq && eq > 0)
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }
}
