/*
 * Stand-in for the BepInEx mod loader: the plug-in attributes and base class, the chain loader that
 * creates plug-ins, the game paths, a config file in BepInEx's "key = value" format, and log
 * sources that print. Only what the plug-in, the other stand-ins and the example call.
 */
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
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, DependencyFlags Flags) : Attribute
    {
        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Creates every plug-in class of the assembly on the loader's game object; Awake runs.</summary>
        public static void Load(Assembly assembly)
        {
            // Each call makes its own manager object, whereas BepInEx loads every plug-in onto
            // one.
            var manager = new GameObject("BepInEx_Manager");
            // BepInDependency is neither checked nor used for ordering here; BepInEx sorts
            // plug-ins by their dependencies and skips one whose hard dependency is missing.
            foreach (var type in assembly.GetTypes().Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type)
                && type.GetCustomAttribute<BepInPlugin>() != null))
            {
                var plugin = (BaseUnityPlugin)manager.AddComponent(type);
                PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        /// <summary>
        /// Prints straight to standard output, whereas BepInEx hands log events to its registered
        /// listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,10}] {data}");
        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, string description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public ConfigDefinition Definition { get; } = definition;
        public string Description { get; } = description;
        public abstract object BoxedValue { get; set; }
        public event EventHandler SettingChanged;

        public string GetSerializedValue() => BoxedValue is bool value
            ? value ? "true" : "false" : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string value) =>
            BoxedValue = TypeDescriptor.GetConverter(settingType).ConvertFromInvariantString(value);

        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }
    }

    public sealed class ConfigEntry<T>(ConfigFile file, ConfigDefinition definition, T value, string description)
        : ConfigEntryBase(file, definition, typeof(T), description)
    {
        T value = value;

        public T Value
        {
            get => value;
            set { this.value = value; OnSettingChanged(); }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// Keeps the values of a loaded file that nobody has bound yet and writes them back on Save.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        readonly Dictionary<ConfigDefinition, string> orphans = new();

        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigEntryBase> Entries => entries.Values;

        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            if (File.Exists(path))
            {
                string section = "";
                foreach (var line in File.ReadAllLines(path).Select(line => line.Trim()))
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var split)
                        orphans[new(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
            T value = defaultValue;
            if (orphans.Remove(definition, out var loaded))
                try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(loaded); }
                catch (Exception exception) when (exception is FormatException or NotSupportedException
                    or ArgumentException) { }
            var entry = new ConfigEntry<T>(this, definition, value, description);
            entries[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) => entries.Remove(key) | orphans.Remove(key);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes only a description line above each entry, without the file header and the
            // setting-type and default-value lines that BepInEx writes.
            var values = entries.Values.Select(entry => (entry.Definition, text: $"## {entry.Description}\n"
                + $"{entry.Definition.Key} = {entry.GetSerializedValue()}"))
                .Concat(orphans.Select(orphan => (Definition: orphan.Key, text: $"{orphan.Key.Key} = {orphan.Value}")));
            File.WriteAllLines(path, values.GroupBy(value => value.Definition.Section).Select(section =>
                $"[{section.Key}]\n\n" + string.Join("\n\n", section.Select(value => value.text)) + "\n"));
        }
    }
}
