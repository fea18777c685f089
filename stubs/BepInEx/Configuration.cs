// Plain stand-in for the BepInEx mod loader's settings (BepInEx.Configuration), written from the
// plug-in's callers: a plain-text file of [Section] blocks and "Key = value" lines, each with its
// description as a "##" comment. A value already in the file wins over the default at Bind.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; they are written back as they were.
        readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            // Section and key are used as given; BepInEx itself throws an ArgumentException for
            // ones with characters such as '=', '[' or ']', or with leading or trailing spaces.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_orphans.TryGetValue((section, key), out string text))
            {
                _orphans.Remove((section, key));
                // A value that fails to parse is dropped without a message and the entry keeps its
                // default; BepInEx logs a warning for it.
                try { entry.SetFromFile(ConfigEntryBase.Parse(text, typeof(T))); }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException) { }
            }
            _entries[(section, key)] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var sections = _entries.Values.Select(e => e.Section).Concat(_orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            var text = new StringBuilder();
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description.Description)) text.Append("## ").Append(entry.Description.Description).Append('\n');
                    // Entries get only the description and default lines here; BepInEx also writes
                    // the setting type and, for a range, its bounds.
                    text.Append("# Default value: ").Append(ConfigEntryBase.Format(entry.DefaultValue)).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(ConfigEntryBase.Format(entry.BoxedValue)).Append("\n\n");
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Item1 == section))
                    text.Append(orphan.Key.Item2).Append(" = ").Append(orphan.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split > 0) _orphans[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }

        internal static string Format(object value)
        {
            // Bools come out as True or False and strings are not escaped; BepInEx writes bools in
            // lower case and escapes strings.
            return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
        }

        internal static object Parse(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(string)) return text;
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue => _value;

        internal void SetFromFile(object value) { _value = Clamp((T)value); }

        T Clamp(T value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable == null ? value : (T)acceptable.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are accepted but not kept, while BepInEx stores them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }
}
