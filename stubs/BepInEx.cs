// Stand-in for the BepInEx mod loader: the plug-in base class with its logger and config file, and a
// working config file (read at creation, bound entries, orphaned values, save) in a plain INI layout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is kept as the given string here, while BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The folder of plug-in config files; the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public sealed class ManualLogSource
    {
        /// <summary>Every line logged by any source, for the host and the tests (stand-in only).</summary>
        public static readonly List<string> History = new List<string>();
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            History.Add(line);
            // Each line is written straight to the console and to History, while a BepInEx log
            // source raises a log event that its listeners write out.
            Console.WriteLine(line);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) => AcceptableValues.Any(v => v.Equals((T)value)) ? value : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);
        // Throws when the text does not parse as the setting's type; the value then stays as it was.
        public void SetSerializedValue(string value) => BoxedValue = Parse(value.Trim(), SettingType);

        internal static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        /// <summary>
        /// Handles fewer types than BepInEx's converter, which also covers types such as double and
        /// long. A failed parse throws out of SetSerializedValue here, while BepInEx catches it and
        /// logs a warning.
        /// </summary>
        static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            throw new NotSupportedException("No converter for " + type.Name);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                T clamped = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        // Bound entries and the values the file holds for keys nothing has bound yet.
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler SettingChanged;

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                string value = line.Substring(equals + 1).Trim();
                if (Entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[definition] = value;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (Entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            Entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out string saved))
            {
                // A saved value that does not parse leaves the default in place.
                try { entry.SetSerializedValue(saved); }
                catch (Exception) { }
                OrphanedEntries.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            // The file's SettingChanged receives EventArgs.Empty here, while BepInEx passes
            // SettingChangedEventArgs naming the changed entry.
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (SaveOnConfigSet) Save();
        }

        // Every section in order, each bound key with its description and the orphans kept as they were.
        public void Save()
        {
            // No header is written, while a BepInEx plug-in's file starts with the plug-in's name,
            // version and GUID.
            StringBuilder text = new StringBuilder();
            IEnumerable<(ConfigDefinition Definition, string Value, ConfigEntryBase Entry)> all =
                Entries.Select(p => (p.Key, p.Value.GetSerializedValue(), p.Value))
                    .Concat(OrphanedEntries.Select(p => (p.Key, p.Value, (ConfigEntryBase)null)));
            foreach (var section in all.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var e in section)
                {
                    if (e.Entry != null)
                    {
                        text.Append("## ").AppendLine(e.Entry.Description.Description);
                        text.Append("# Setting type: ").AppendLine(e.Entry.SettingType.Name);
                        text.Append("# Default value: ").AppendLine(ConfigEntryBase.Serialize(e.Entry.DefaultValue));
                        if (e.Entry.Description.AcceptableValues != null) text.AppendLine(e.Entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    text.Append(e.Definition.Key).Append(" = ").AppendLine(e.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }
    }
}
