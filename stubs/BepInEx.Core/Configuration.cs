// Stand-in for BepInEx.Configuration: a .cfg file of [Section] blocks and "Key = value" lines.
// Values found in the file wait until a Bind claims them; Save writes every bound entry with its
// description, type, default and (for enums) acceptable values, plus the unclaimed values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Here surrounding whitespace is trimmed away; BepInEx instead throws an ArgumentException
        /// for a section or key that starts or ends with whitespace or holds characters such as =,
        /// [ or ], which this stub does not check.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section.Trim();
            Key = key.Trim();
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>
    /// This stub holds only the text; BepInEx's ConfigDescription also carries acceptable values
    /// and tags, and its saved file lists the acceptable values or range taken from them.
    /// </summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description ?? string.Empty; }

        public string Description { get; }

        public static ConfigDescription Empty { get; } = new(string.Empty);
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
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TypeConverter.Serialize(BoxedValue, SettingType);

        /// <summary>Takes a value read from the file; one that does not parse is reported and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TypeConverter.Parse(value, SettingType);
            }
            catch (Exception error) when (error is FormatException or OverflowException or ArgumentException)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {error.Message}; Value: {value}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _typedValue = defaultValue;
        }

        /// <summary>Raised after a change (and after the file is saved when SaveOnConfigSet is on).</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                ConfigFile.OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly object _ioLock = new();
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<ConfigDefinition, string> _orphaned = new();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Each set of a Value saves the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            TypeConverter.Check(typeof(T));
            var definition = new ConfigDefinition(section, key);
            lock (_ioLock)
            {
                ConfigEntryBase existing = _entries.Find(entry => entry.Definition.Equals(definition));
                if (existing != null)
                    return existing as ConfigEntry<T> ?? throw new ArgumentException($"{definition} is already bound with type {existing.SettingType.Name}");
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries.Add(entry);
                if (_orphaned.Remove(definition, out string stored)) entry.SetSerializedValue(stored);
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool Remove(ConfigDefinition key)
        {
            lock (_ioLock)
            {
                _orphaned.Remove(key);
                return _entries.RemoveAll(entry => entry.Definition.Equals(key)) > 0;
            }
        }

        /// <summary>Reads the file: bound entries take their stored values, others wait for a Bind.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                _orphaned.Clear();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, split));
                    string value = line.Substring(split + 1).Trim();
                    ConfigEntryBase entry = _entries.Find(e => e.Definition.Equals(definition));
                    if (entry != null) entry.SetSerializedValue(value);
                    else _orphaned[definition] = value;
                }
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                var text = new StringBuilder();
                if (_owner != null)
                {
                    text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                    text.AppendLine();
                }
                var sections = _entries.Select(e => e.Definition.Section)
                    .Concat(_orphaned.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    text.AppendLine($"[{section}]").AppendLine();
                    foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                    {
                        foreach (string line in entry.Description.Description.Split('\n'))
                            if (line.Trim().Length > 0) text.AppendLine("## " + line.Trim());
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + TypeConverter.Serialize(entry.DefaultValue, entry.SettingType));
                        if (entry.SettingType.IsEnum)
                        {
                            text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                            if (entry.SettingType.IsDefined(typeof(FlagsAttribute), false))
                                text.AppendLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
                        }
                        text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
                    }
                    foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphaned.Where(o => o.Key.Section == section))
                        text.AppendLine($"{orphan.Key.Key} = {orphan.Value}").AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }
    }

    /// <summary>Text form of the supported setting types: bool, int, float, string and enums.</summary>
    internal static class TypeConverter
    {
        /// <summary>
        /// BepInEx's converter accepts many more types (other numeric types, and Unity types such
        /// as colors and vectors); here any other type makes Bind throw before anything is stored.
        /// </summary>
        internal static void Check(Type type)
        {
            if (type != typeof(bool) && type != typeof(int) && type != typeof(float) && type != typeof(string) && !type.IsEnum)
                throw new ArgumentException($"Type {type} is not supported by the config system.");
        }

        /// <summary>
        /// Strings are written as they stand and read back unchanged by Parse; BepInEx escapes
        /// special characters such as newlines and backslashes when saving and unescapes them on
        /// load.
        /// </summary>
        internal static string Serialize(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            return value?.ToString() ?? string.Empty;
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return text;
        }
    }
}
