// Stand-in for BepInEx, the plug-in loader: plug-in attributes, the chainloader that fills
// PluginInfos from them and starts each plug-in, config files read from <config dir>/<GUID>.cfg,
// and the log printed to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
            this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version);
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
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath = "BepInEx/config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Lists every plug-in from its attributes, then starts each one (its Awake runs).
        public static void Load(params Type[] plugins)
        {
            foreach (Type t in plugins)
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Dependencies = t.GetCustomAttributes<BepInDependency>().ToList() };
            }
            // Plug-ins start in the order given, with no check for missing hard dependencies,
            // unlike BepInEx, which sorts them by dependency and skips any whose hard dependency
            // is absent.
            foreach (Type t in plugins)
                PluginInfos[t.GetCustomAttribute<BepInPlugin>().GUID].Instance =
                    (BaseUnityPlugin)new GameObject(t.Name).AddComponent(t);
        }

        // A plug-in whose code is not here: listed with its metadata and dependencies only.
        public static void Add(string guid, string name, string version, params string[] dependencies) =>
            PluginInfos[guid] = new PluginInfo
            {
                Metadata = new BepInPlugin(guid, name, version),
                Dependencies = dependencies.Select(d => new BepInDependency(d)).ToList()
            };
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();

        // Reads "[Section]" and "Key = value" lines when the file exists.
        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#")) _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same key again replaces the entry with a new one, and the file is never
        /// written, unlike BepInEx, which returns the existing entry and saves the file on bind.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_read.TryGetValue(section + "." + key, out string text)) entry.SetSerializedValue(text);
            _entries[section + "." + key] = entry;
            return entry;
        }

        public ConfigEntryBase this[string section, string key] => _entries[section + "." + key];
    }

    public abstract class ConfigEntryBase
    {
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        /// <summary>
        /// Convert.ChangeType cannot produce enums, so an enum setting read from the file throws
        /// here, unlike BepInEx, whose converter reads enum names.
        /// </summary>
        public override void SetSerializedValue(string value) =>
            Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
