// Stand-in for the BepInEx mod loader: the settings file (.cfg) a plug-in binds its options to.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>A section and key naming one setting; compared ordinally.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Only null is rejected here; BepInEx's ConfigDefinition also throws ArgumentException for
        /// a section or key with leading or trailing whitespace, or with characters such as =, [,
        /// ], quotes, backslash, tab or newline, so names this stub accepts may fail there.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        internal static readonly ConfigDescription Empty = new ConfigDescription("");
    }

    /// <summary>Limits the values a setting can take.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        internal Type ValueType { get; }
        internal abstract object Clamp(object value);
        /// <summary>The comment line written above the setting in the file.</summary>
        internal abstract string ToDescriptionString();
    }

    /// <summary>Values between MinValue and MaxValue; others are clamped to the nearest bound.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }

        internal override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(_min, typeof(T))
            + " to " + TomlTypeConverter.ConvertToString(_max, typeof(T));
    }

    /// <summary>One bound setting, whatever its type.</summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues has a different type than the setting");
            DefaultValue = defaultValue;
        }

        internal ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value from its text form; text that does not parse is logged and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        internal object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        internal abstract void RaiseSettingChanged(object sender);

        internal void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // For a flags enum, BepInEx also writes a line saying that several values can be set
            // at once by separating them with commas; this stub writes only the list of names.
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = (T)ClampValue(defaultValue);
        }

        /// <summary>Raised after Value changed (not when set to the value it already has).</summary>
        public event EventHandler SettingChanged;

        /// <summary>Clamped to the acceptable values; a change saves the file when SaveOnConfigSet is on.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this, this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void RaiseSettingChanged(object sender) => SettingChanged?.Invoke(sender, EventArgs.Empty);
    }

    /// <summary>A settings file: bound entries plus the file's other lines (orphans), saved as text.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Settings found in the file that nothing has bound yet (section and key to raw text).</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        /// <summary>When on (the default), every Bind and every changed value rewrites the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            _owner = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// Returns the entry for section and key, creating it on the first call. A new entry takes
        /// its value from the file (its orphan), else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Host-facing (as a config manager finds entries): the bound entries by section and key.
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        /// <summary>
        /// Only lookup, ContainsKey and enumeration are offered; BepInEx's ConfigFile implements
        /// IDictionary over the bound entries, with Keys, Values, Count and the other members.
        /// </summary>
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Reads the file: values of bound entries are set, the rest become orphans.</summary>
        private void Reload()
        {
            // Private and called only from the constructor here, so edits made to the file later
            // are never read back; BepInEx's Reload is public and raises the ConfigReloaded event
            // when it is done.
            OrphanedEntries.Clear();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[definition] = value;
            }
        }

        /// <summary>Writes every entry (with its description comments) and every orphan, by section.</summary>
        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (dir != null) Directory.CreateDirectory(dir);
            var lines = _entries.Select(kv => (def: kv.Key, entry: kv.Value, value: kv.Value.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, value: kv.Value)));
            using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
            {
                if (_owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    writer.WriteLine($"## Plugin GUID: {_owner.GUID}");
                    writer.WriteLine();
                }
                foreach (var section in lines.GroupBy(l => l.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var l in section)
                    {
                        writer.WriteLine();
                        l.entry?.WriteDescription(writer);
                        writer.WriteLine(l.def.Key + " = " + l.value);
                    }
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// BepInEx also raises a file-wide SettingChanged event at this point; this stub's
        /// ConfigFile has no such event, so only the entry's own SettingChanged fires.
        /// </summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            if (SaveOnConfigSet) Save();
            changed.RaiseSettingChanged(sender);
        }
    }

    /// <summary>Setting values to and from their text form in the file (invariant culture).</summary>
    internal static class TomlTypeConverter
    {
        /// <summary>
        /// Only bool, int, float, string, Vector3 and enums pass here, so Bind throws for types
        /// such as double, long or Quaternion, which BepInEx's converter accepts.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string)
            || type == typeof(Vector3) || type.IsEnum;

        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(bool)) return ((bool)value).ToString().ToLowerInvariant();
            if (type == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(Vector3))
            {
                var v = (Vector3)value;
                return "{\"x\":" + Json(v.x) + ",\"y\":" + Json(v.y) + ",\"z\":" + Json(v.z) + "}";
            }
            if (type.IsEnum) return value.ToString();
            throw new NotSupportedException("Cannot convert from type " + type);
        }

        public static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(Vector3)) return ParseVector3(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            throw new NotSupportedException("Cannot convert to type " + type);
        }

        private static string Json(float f)
        {
            string s = f.ToString("R", CultureInfo.InvariantCulture);
            return s.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? s + ".0" : s;
        }

        /// <summary>Reads {"x":1.0,"y":2.0,"z":3.0}; missing components are 0, unknown names ignored.</summary>
        private static Vector3 ParseVector3(string text)
        {
            string t = text.Trim();
            if (!t.StartsWith("{") || !t.EndsWith("}")) throw new FormatException("Not a JSON object: " + text);
            float x = 0f, y = 0f, z = 0f;
            foreach (string part in t.Substring(1, t.Length - 2).Split(','))
            {
                if (part.Trim().Length == 0) continue;
                int colon = part.IndexOf(':');
                if (colon < 0) throw new FormatException("Not a JSON object: " + text);
                string name = part.Substring(0, colon).Trim().Trim('"');
                float f = float.Parse(part.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                if (name == "x") x = f;
                else if (name == "y") y = f;
                else if (name == "z") z = f;
            }
            return new Vector3(x, y, z);
        }

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Escapes only backslash, newline, carriage return, tab and double quote; BepInEx's
            // converter also escapes other control characters, such as the null character, and
            // single quotes.
            return s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\"", "\\\"");
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // An escape sequence this code does not know keeps just the character after the
                // backslash; BepInEx's Unescape throws on an unrecognised escape sequence.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
