// Stand-in for BepInEx, the mod loader: a small working replacement of the plug-in base class, its
// config file, its log and the chainloader's part that registers and creates plug-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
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
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        // BepInEx/config under the folder the game runs from; the host may point it elsewhere.
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            // A plug-in type that is not yet registered in PluginInfos throws KeyNotFoundException
            // here; BepInEx makes a PluginInfo for it instead.
            Info = Chainloader.PluginInfos[metadata.GUID];
            Logger = new ManualLogSource(metadata.Name);
            // saveOnInit is true here, so the file is written as soon as the plug-in is created;
            // BepInEx passes false.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Registers the plug-in's PluginInfo (Location: its assembly file unless given), then
        // creates it on a GameObject of its own, so that its Awake sees every plug-in loaded so far.
        public static BaseUnityPlugin Load(Type pluginType, string location = null)
        {
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = metadata, Location = location ?? pluginType.Assembly.Location };
            PluginInfos[metadata.GUID] = info;
            return (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// The bounds are not checked: BepInEx throws ArgumentException unless minValue is lower
        /// than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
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
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string Serialized { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get => _value;
            // Only clamps and stores: BepInEx also raises SettingChanged and by default saves the
            // file, while here the file changes only through Bind or Save.
            set => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        // A value the file can't parse as T keeps the entry as it is.
        internal override string Serialized
        {
            get => Convert.ToString(_value, CultureInfo.InvariantCulture);
            set
            {
                try { Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
        }
    }

    // The plain .cfg form: "[Section]", "## description" and "Key = value" lines.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphaned = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Gives the value in the file, else the default, and saves.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription };
            entry.Value = defaultValue;
            if (_orphaned.Remove((section, key), out string value)) entry.Serialized = value;
            _entries.Add(entry);
            Save();
            return entry;
        }

        // Reads the file again into every bound entry; values not bound yet are kept for later.
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    string key = line.Substring(0, line.IndexOf('=')).Trim(), value = line.Substring(line.IndexOf('=') + 1).Trim();
                    var entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                    if (entry != null) entry.Serialized = value;
                    else _orphaned[(section, key)] = value;
                }
            }
        }

        /// <summary>
        /// Writes sections, descriptions and key = value lines only; BepInEx also writes a header
        /// naming the plug-in and each setting's type and default value.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            var all = _entries.Select(e => (e.Section, e.Key, Value: e.Serialized, e.Description.Description))
                .Concat(_orphaned.Select(o => (Section: o.Key.Item1, Key: o.Key.Item2, o.Value, Description: (string)null)));
            foreach (var group in all.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var e in group)
                {
                    if (e.Description != null) lines.Add("## " + e.Description);
                    lines.Add(e.Key + " = " + e.Value);
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
