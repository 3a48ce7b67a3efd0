// Stand-in for the BepInEx plug-in loader: plug-in attribute and base class, config files, logging, chainloader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version stays a raw string here; BepInEx parses it into a System.Version on the
        /// attribute.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource _logger;
        private ConfigFile _config;

        /// <summary>
        /// Gives the attribute itself, while BepInEx's Info is a PluginInfo that carries the
        /// attribute as its Metadata.
        /// </summary>
        public BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();

        public ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Name);

        /// <summary>
        /// The path here is built from the process's current directory, while BepInEx puts plug-in
        /// config files under its own config folder, found from the game's root.
        /// </summary>
        public ConfigFile Config => _config ??= new ConfigFile(
            Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", Info.GUID + ".cfg"), Info);
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public static class Logger
    {
        // Every line written by any log source, in order.
        public static readonly List<string> Lines = new List<string>();

        internal static void Write(string line)
        {
            lock (Lines)
            {
                Lines.Add(line);
                Console.Out.WriteLine(line);
            }
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            Logger.Write($"[{level,-7}:{SourceName,10}] {data}");
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are not checked here, while BepInEx throws ArgumentException for
        /// characters such as '=', '[', ']' or line breaks in them.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any pair is accepted here, while BepInEx throws ArgumentException when minValue is not
        /// lower than maxValue.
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
            T v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString() => "# Acceptable value range: From "
            + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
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

        internal object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            Load(defaultValue);
        }

        // Setting clamps through the range and saves the file at once when SaveOnConfigSet.
        public T Value
        {
            get => _value;
            // No SettingChanged event is raised here, while BepInEx raises one on the entry and on
            // the file when the value changes.
            set
            {
                T v = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        internal void Load(T value) => _value = (T)ClampValue(value);

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _fileValues = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        // Reads the file's values now when it exists; they are used as entries get bound.
        public ConfigFile(string configPath, BepInPlugin owner = null)
        {
            ConfigFilePath = configPath;
            _owner = owner;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _fileValues[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // Takes the file's value when it has one that parses, clamps it, then writes the whole file.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            ConfigDefinition def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, def, defaultValue, description);
            if (_fileValues.TryGetValue(def, out string text) && TryParse(text, typeof(T), out object parsed))
            {
                entry.Load((T)parsed);
            }
            _entries[def] = entry;
            Save();
            return entry;
        }

        // Sections sorted by name, entries in bind order.
        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine($"## Settings file of {_owner.Name} v{_owner.Version} ({_owner.GUID})").AppendLine();
            }
            List<string> sections = new List<string>();
            // Only bound entries are written, so a value read from the file for a key that was
            // never bound is lost on save, while BepInEx keeps such orphaned entries and writes
            // them back.
            foreach (ConfigDefinition def in _entries.Keys)
            {
                if (!sections.Contains(def.Section)) sections.Add(def.Section);
            }
            sections.Sort(StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in _entries.Values)
                {
                    if (e.Definition.Section != section) continue;
                    if (e.Description.Description.Length > 0)
                    {
                        sb.Append("## ").AppendLine(e.Description.Description.Replace("\n", "\n## "));
                    }
                    sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    sb.Append("# Default value: ").AppendLine(Format(e.DefaultValue));
                    if (e.Description.AcceptableValues != null)
                    {
                        sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    }
                    sb.Append(e.Definition.Key).Append(" = ").AppendLine(Format(e.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Format(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static readonly List<BaseUnityPlugin> Loaded = new List<BaseUnityPlugin>();

        // The object every plug-in lives on; it survives scene loads.
        public static GameObject ManagerObject { get; private set; }

        public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath) => LoadPlugins(Assembly.LoadFrom(assemblyPath));

        // Adds each [BepInPlugin] class in the assembly to the manager object (which runs its Awake).
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            List<BaseUnityPlugin> result = new List<BaseUnityPlugin>();
            // Plug-ins load in the order GetTypes returns them here, while BepInEx sorts plug-ins
            // by their BepInDependency and incompatibility attributes before it loads them.
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                if (Loaded.Exists(p => p != null && p.Info.GUID == info.GUID))
                {
                    Log.LogWarning($"Skipping [{info.Name} {info.Version}]: a plug-in with GUID {info.GUID} is already loaded");
                    continue;
                }
                if (ManagerObject == null)
                {
                    ManagerObject = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                }
                Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                BaseUnityPlugin plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                Loaded.Add(plugin);
                result.Add(plugin);
            }
            return result;
        }
    }
}
