// A small working replacement of BepInEx, the plug-in loader: the plug-in attributes, the
// BaseUnityPlugin base class with Info, Config and Logger, a ConfigFile that reads and writes the
// plug-in's .cfg file (BepInEx/config/<guid>.cfg under the working folder), ConfigEntry,
// ConfigDescription, AcceptableValueRange, and a ManualLogSource that prints to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
    }

    public class PluginInfo
    {
        /// <summary>The path of the plug-in's assembly.</summary>
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// The root lies under the working folder in this stub, unlike BepInEx, which places it
        /// under the game's folder.
        /// </summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    /// <summary>The base of every plug-in: its metadata, its config file and its log, set up before Awake.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>
        /// Messages go straight to the console in this stub, unlike BepInEx, which hands them to
        /// its log listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : (MaxValue.CompareTo(value) < 0 ? MaxValue : value);
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; protected init; }
        public string Section { get; protected init; }
        public string Key { get; protected init; }
        public ConfigDescription Description { get; protected init; }
        public abstract object BoxedValue { get; set; }
        public object DefaultValue { get; protected init; }
        public Type SettingType { get; protected init; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description;
            DefaultValue = defaultValue; SettingType = typeof(T);
            m_value = Clamped(defaultValue);
        }

        T Clamped(T v) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;

        /// <summary>Kept in its acceptable range; a change is written to the file.</summary>
        public T Value
        {
            get => m_value;
            set
            {
                T v = Clamped(value);
                if (EqualityComparer<T>.Default.Equals(v, m_value)) return;
                m_value = v;
                // A change saves the file but raises no SettingChanged event in this stub, unlike
                // BepInEx, where subscribers are told of each change.
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal void Load(T value) => m_value = Clamped(value);
    }

    /// <summary>A plug-in's settings file: "[Section]" headers and "Key = Value" lines, "#" comments.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly BepInPlugin m_owner;
        readonly Dictionary<(string, string), string> m_written = new();
        readonly List<ConfigEntryBase> m_entries = new();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
            Read();
            if (saveOnInit) Save();
        }

        void Read()
        {
            m_written.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) m_written[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        /// <summary>The entry for that key: the value written in the file when it can be read, else the default.
        /// A setting missing from the file is written to it with its description and default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding a key that is already bound with another type adds a second entry in this
            // stub, unlike BepInEx, which throws.
            if (m_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            m_entries.Add(entry);
            if (m_written.TryGetValue((section, key), out string text) && TryRead(text, typeof(T), out object v)) entry.Load((T)v);
            else Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (m_owner != null)
                sb.AppendLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}").AppendLine($"## Plugin GUID: {m_owner.GUID}").AppendLine();
            foreach (IGrouping<string, ConfigEntryBase> group in m_entries.GroupBy(e => e.Section))
            {
                sb.AppendLine($"[{group.Key}]").AppendLine();
                foreach (ConfigEntryBase e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) sb.AppendLine("## " + e.Description.Description);
                    sb.AppendLine($"# Setting type: {e.SettingType.Name}").AppendLine($"# Default value: {Write(e.DefaultValue)}");
                    if (e.Description?.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine($"{e.Key} = {Write(e.BoxedValue)}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object v) => v switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v?.ToString() ?? "",
        };

        static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            // Only types that Convert.ChangeType handles are read in this stub, so an enum setting
            // in the file falls back to its default, unlike BepInEx, whose converter reads enums.
            try { value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture); return true; }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return false; }
        }
    }
}
