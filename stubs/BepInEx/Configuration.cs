// Stand-in for BepInEx.Configuration (mod loader): settings bound in code and kept in a .cfg INI file.
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// BepInEx's ConfigDefinition throws on a null section or key, on surrounding whitespace,
        /// and on characters such as '=', '[' or a line break. This stub checks nothing, so such
        /// keys are accepted and can produce lines that Reload reads back differently.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>(); }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds pass this check. BepInEx requires the minimum to be strictly lower than
            // the maximum and rejects equal values.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigConvert.ToText(MinValue, typeof(T)) + " to " + ConfigConvert.ToText(MaxValue, typeof(T));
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
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            // BepInEx throws ArgumentException when the acceptable values are for a different type
            // than the setting. This stub keeps such a description and only skips clamping and the
            // range line in Save.
            Description = description ?? new ConfigDescription("");
        }
        public string GetSerializedValue() => ConfigConvert.ToText(BoxedValue, SettingType);
        /// <summary>An unreadable value is reported and the current value kept, as the loader does.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = ConfigConvert.FromText(value, SettingType); }
            catch (Exception e) { Console.WriteLine($"[Warning:BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        /// <summary>Clamps to the acceptable values when they are of this setting's type.</summary>
        protected object ClampValue(object value) =>
            Description.AcceptableValues is { } a && a.ValueType == SettingType ? a.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;
        T current;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) { current = (T)ClampValue(defaultValue); }
        /// <summary>Setting a different value raises SettingChanged and saves the file when SaveOnConfigSet.</summary>
        public T Value
        {
            get => current;
            set
            {
                value = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(current, value)) return;
                current = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnValueSet();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// A settings file: [Section] headers, "## description" / "# ..." comment lines and "Key = value" lines.
    /// Values read for keys not yet bound are kept as orphans, applied on Bind and written back by Save.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        readonly Dictionary<ConfigDefinition, string> orphans = new();
        readonly object sync = new();
        bool reloading;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (sync) return entries[key]; } }
        public ICollection<ConfigDefinition> Keys { get { lock (sync) return entries.Keys.ToList(); } }
        public int Count { get { lock (sync) return entries.Count; } }
        public bool ContainsKey(ConfigDefinition key) { lock (sync) return entries.ContainsKey(key); }
        public bool Remove(ConfigDefinition key) { lock (sync) return entries.Remove(key); }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { lock (sync) return entries.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>Returns the existing entry for the definition, or a new one holding the file's value when it has one.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigConvert.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            lock (sync)
            {
                if (entries.TryGetValue(configDefinition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException("The setting " + configDefinition + " is already bound with type " + existing.SettingType);
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                if (orphans.Remove(configDefinition, out var text)) { reloading = true; try { entry.SetSerializedValue(text); } finally { reloading = false; } }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        internal void OnValueSet() { if (SaveOnConfigSet && !reloading) Save(); }

        /// <summary>Reads the file again; bound entries take its values, other keys become orphans.</summary>
        public void Reload()
        {
            lock (sync)
            {
                string section = "";
                reloading = true;
                try
                {
                    orphans.Clear();
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        if (entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                        else orphans[def] = value;
                    }
                }
                finally { reloading = false; }
            }
        }

        /// <summary>Writes every bound entry (with its description, type and default) plus the orphaned values.</summary>
        public void Save()
        {
            lock (sync)
            {
                var text = new StringBuilder();
                var all = entries.Keys.Concat(orphans.Keys).GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal);
                foreach (var group in all)
                {
                    text.Append('[').Append(group.Key).Append("]\n\n");
                    foreach (var def in group.OrderBy(d => d.Key, StringComparer.Ordinal))
                    {
                        if (entries.TryGetValue(def, out var e))
                        {
                            foreach (string line in e.Description.Description.Split('\n'))
                                if (line.Trim().Length > 0) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                            text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                            text.Append("# Default value: ").Append(ConfigConvert.ToText(e.DefaultValue, e.SettingType)).Append('\n');
                            if (e.Description.AcceptableValues is { } a && a.ValueType == e.SettingType) text.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                            text.Append(def.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                        }
                        else text.Append(def.Key).Append(" = ").Append(orphans[def]).Append("\n\n");
                    }
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }
    }

    /// <summary>Invariant-culture text form of setting values; strings escape \ and line breaks.</summary>
    static class ConfigConvert
    {
        /// <summary>
        /// Only strings, booleans, enums, primitives and decimal pass here. BepInEx's converter
        /// also handles Unity vectors, quaternions and colours, which make Bind throw in this stub.
        /// </summary>
        public static bool CanConvert(Type t) => t == typeof(string) || t == typeof(bool) || t.IsEnum || t.IsPrimitive || t == typeof(decimal);
        public static string ToText(object value, Type t) =>
            t == typeof(string) ? ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t")
            : t == typeof(bool) ? ((bool)value ? "true" : "false")
            : Convert.ToString(value, CultureInfo.InvariantCulture);
        public static object FromText(string text, Type t)
        {
            if (t == typeof(string)) return Unescape(text);
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
        static string Unescape(string s)
        {
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { b.Append(s[i]); continue; }
                char c = s[++i];
                b.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => c });
            }
            return b.ToString();
        }
    }
}
