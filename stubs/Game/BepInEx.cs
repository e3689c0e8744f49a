// Stand-in for the BepInEx mod loader: plug-in attributes, the plug-in base class, config files
// under BepInEx/config, log sources and the chainloader.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// The config folder is taken from the working directory here, whereas BepInEx places it
        /// under its own root folder beside the game.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>A plug-in: its Config and Logger are ready before its Awake.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
            Logger = new ManualLogSource(meta.Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        /// <summary>
        /// Registers every plug-in type by GUID, then gives each one a GameObject of its own
        /// (its Awake runs); a GUID already loaded is skipped.
        /// </summary>
        public static void Load(params Type[] pluginTypes)
        {
            var fresh = new List<(Type type, PluginInfo info)>();
            foreach (var t in pluginTypes)
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (PluginInfos.ContainsKey(meta.GUID)) continue;
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                fresh.Add((t, info));
            }
            // Plug-ins are awakened in the order given and BepInDependency attributes are not
            // consulted, whereas BepInEx sorts plug-ins by their dependencies and skips one whose
            // hard dependency is missing.
            foreach (var (type, info) in fresh)
            {
                log.LogInfo("Loading [" + info.Metadata.Name + " " + info.Metadata.Version + "]");
                var go = new GameObject(info.Metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                info.Instance = (BaseUnityPlugin)go.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; }
        internal ConfigFile File;

        internal static string Serialize(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public override object BoxedValue => value;

        public T Value
        {
            get => value;
            // Setting Value here only saves the file; BepInEx also raises the SettingChanged
            // event.
            set { this.value = value; File.Save(); }
        }

        internal void Load(string text) => value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
    }

    /// <summary>
    /// One plug-in's .cfg file: values found in it win over the defaults, and every bound entry is
    /// written back with its description and default.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>
        /// saveOnInit is ignored in this stub; in BepInEx a true value writes the file as soon as
        /// it is created.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            path = configPath;
            owner = ownerMetadata;
            if (!System.IO.File.Exists(path)) return;
            var section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    var at = line.IndexOf('=');
                    fileValues[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, File = this };
            try
            {
                if (fileValues.TryGetValue((section, key), out var text)) entry.Load(text);
                else entry.Load(ConfigEntryBase.Serialize(defaultValue));
            }
            catch (Exception) { entry.Load(ConfigEntryBase.Serialize(defaultValue)); }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Each Save rewrites the file from the bound entries alone, so keys read from it that no
        /// Bind asked for are dropped, whereas BepInEx keeps such orphaned entries and writes them
        /// back.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var w = new StreamWriter(path);
            if (owner != null) w.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version + "\n## Plugin GUID: " + owner.GUID);
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                w.WriteLine("\n[" + group.Key + "]");
                foreach (var e in group)
                {
                    w.WriteLine("\n## " + e.Description);
                    w.WriteLine("# Setting type: " + e.DefaultValue.GetType().Name);
                    w.WriteLine("# Default value: " + ConfigEntryBase.Serialize(e.DefaultValue));
                    w.WriteLine(e.Key + " = " + ConfigEntryBase.Serialize(e.BoxedValue));
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each line as "[Level  : Source] text".</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ": " + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
