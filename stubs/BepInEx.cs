// Small working replacement for BepInEx, which is not served: the plug-in base class with its config
// file and logger, the plug-in attributes and the chainloader, written from their callers here.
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
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID) : Attribute
    {
        public string DependencyGUID { get; } = DependencyGUID;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new();
        public static GameObject ManagerObject;

        /// <summary>
        /// Adds every BepInPlugin type of the assembly to the manager object, so each one wakes.
        /// </summary>
        public static void LoadPlugins(Assembly assembly)
        {
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            // Plug-ins are added in the order GetTypes returns them, and BepInDependency is never
            // read. BepInEx sorts plug-ins by their dependencies and skips one whose hard
            // dependency is missing.
            foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                MethodInfo add = typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(type);
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = (BaseUnityPlugin)add.Invoke(ManagerObject, null) };
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { }

    /// <summary>
    /// acceptableValues is dropped, so no entry is held to a range or list. BepInEx keeps it as
    /// AcceptableValues and clamps values set on an entry.
    /// </summary>
    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public object[] Tags { get; } = tags;
    }

    public abstract class ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public string Section { get; } = section;
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T>(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        : ConfigEntryBase(file, section, key, description)
    {
        private T value = defaultValue;
        public T DefaultValue { get; } = defaultValue;

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override string GetSerializedValue() => Convert.ToString(value, CultureInfo.InvariantCulture);
        public override void SetSerializedValue(string text) => Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A .cfg file of "[Section]" headers and "Key = Value" lines. Bind reads the saved value of an
    /// entry, then writes every bound entry back with its description and default.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> saved = new();
        public readonly List<ConfigEntryBase> Entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and int at)
                    saved[section + "/" + line[..at].Trim()] = line[(at + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntry<T> entry = new(this, section, key, defaultValue, configDescription);
            Entries.Add(entry);
            if (saved.TryGetValue(section + "/" + key, out string text)) entry.SetSerializedValue(text);
            else Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using StreamWriter writer = new(path);
            foreach (IGrouping<string, ConfigEntryBase> section in Entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                    writer.WriteLine($"\n## {entry.Description?.Description}\n{entry.Key} = {entry.GetSerializedValue()}");
                writer.WriteLine();
            }
        }
    }
}
