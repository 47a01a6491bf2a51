/*
 * Stand-in for the BepInEx 6 IL2CPP loader, which only runs inside the game: the plugin attribute,
 * BasePlugin with its Log and Config, the chainloader's AddUnityComponent, Paths.ConfigPath, the
 * console log source, and a config file that really reads and writes a plain INI-style file with
 * each entry's description, default and acceptable values.
 */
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
    /// <summary>
    /// Imitates the BepInEx pieces the plugin touches so that it loads outside the game; the
    /// comments below mark only where this stub does less than, or differently from, BepInEx.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// The version argument is ignored here, while BepInEx parses it into the attribute's
        /// Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    /// <summary>
    /// ConfigPath here follows the current directory, while BepInEx derives it from its own root
    /// folder.
    /// </summary>
    public static class Paths
    {
        /// <summary>BepInEx/config under the current directory.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        /// <summary>Log and Config are named after the plugin's own BepInPlugin attribute.</summary>
        protected BasePlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public abstract void Load();
    }

    public static class IL2CPPChainloader
    {
        static UnityEngine.GameObject _manager;

        /// <summary>Adds a component of type t to the loader's own manager GameObject.</summary>
        public static UnityEngine.Component AddUnityComponent(Type t)
        {
            // The type is added without first registering it with the IL2CPP runtime, a step
            // BepInEx's AddUnityComponent takes.
            if (_manager == null) _manager = new UnityEngine.GameObject("BepInEx_Manager");
            return _manager.AddComponent(t);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        /// <summary>The value itself when accepted, else its replacement; null when the default should stand in.</summary>
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }

        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : null;

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigFile.Write(v)));
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedDefault { get; }
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
            _value = defaultValue;
        }

        public T DefaultValue { get; }
        public override object BoxedDefault => DefaultValue;
        public override object BoxedValue => Value;

        /// <summary>Setting a value keeps it within the acceptable values and saves the file.</summary>
        public T Value
        {
            get => _value;
            // Every set saves the file here and raises no SettingChanged event, while BepInEx
            // returns early when the clamped value is unchanged.
            set
            {
                _value = Accept(value);
                _file.Save();
            }
        }

        internal void SetFromFile(T value) => _value = Accept(value);

        T Accept(T value)
        {
            if (Description.AcceptableValues == null) return value;
            object v = Description.AcceptableValues.Clamp(value);
            return v == null ? DefaultValue : (T)v;
        }
    }

    /// <summary>
    /// A plain INI-style file: [Section] headers, "Key = value" lines, "#" comments. Values saved
    /// in the file are read when it is opened and win over the defaults at Bind.
    /// </summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (!line.StartsWith("#") && line.Contains('='))
                    {
                        int eq = line.IndexOf('=');
                        _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice makes a second entry here, while BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_saved.TryGetValue((section, key), out string text))
            {
                try { entry.SetFromFile((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Writes every bound entry, grouped by section, each under its description.</summary>
        public void Save()
        {
            // Only bound entries are written, so keys read from the file but never bound are
            // dropped, while BepInEx keeps them as orphaned entries.
            var sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in group)
                {
                    sb.Append("## ").Append(e.Description.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.BoxedDefault.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(e.BoxedDefault)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Write(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
