// A small working replacement for the parts of the BepInEx 6 (IL2CPP) loader that the plug-in
// calls: plug-in metadata, paths, logging and the config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        // The version only labels the plug-in in the loader's own log.
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        // The host sets this; BepInEx/config under the working folder by default.
        public static string ConfigPath { get; set; } = Path.GetFullPath(Path.Combine("BepInEx", "config"));
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class AcceptableValueRange<T> where T : IComparable<T>
    {
        readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public object Clamp(object value) =>
            value is T v ? (v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v) : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueRange<int> acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueRange<int> AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;

        internal abstract object BoxedValue { get; }
        internal abstract void SetSerializedValue(string text);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here neither clamps nor raises a change event, unlike BepInEx, whose
        /// setter clamps to AcceptableValues and raises SettingChanged.
        /// </summary>
        public T Value { get; set; }

        internal override object BoxedValue => Value;

        // Throws on text that isn't a T, as a half-written file gives.
        internal override void SetSerializedValue(string text)
        {
            // A parse failure throws out of Reload and Bind here, unlike BepInEx, which catches it
            // and logs a warning, keeping the old value.
            object value = typeof(T).IsEnum
                ? Enum.Parse(typeof(T), text)
                : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            Value = (T)(Description.AcceptableValues?.Clamp(value) ?? value);
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        // The file's values by section and key, kept for entries that are bound later.
        Dictionary<(string, string), string> fileValues = new();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry here, unlike BepInEx,
            // which returns the entry already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, Value = defaultValue };
            if (fileValues.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            var values = new Dictionary<(string, string), string>();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Split('=', 2) is [var key, var value])
                    values[(section, key.Trim())] = value.Trim();
            }
            foreach (var entry in entries)
                if (values.TryGetValue((entry.Section, entry.Key), out var text)) entry.SetSerializedValue(text);
            fileValues = values;
        }

        void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var entry in section)
                {
                    foreach (var line in entry.Description.Description.Split('\n')) text.AppendLine("## " + line);
                    text.AppendLine($"{entry.Key} = {entry.BoxedValue}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}
