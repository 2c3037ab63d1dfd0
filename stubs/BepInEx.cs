// Stand-in for the BepInEx mod loader that loads the plug-in into the host game: plug-in attributes
// and base class, the plug-in registry, the console log and the .cfg settings files, with only the
// members that the plug-in calls. It also holds the one HarmonyX member that Lib.Harmony lacks.
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// The stand-in starts plug-ins in the order the host adds them, so it keeps no dependencies.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>
    /// Takes its name, log source and settings file from its BepInPlugin attribute, and enters itself
    /// in Chainloader.PluginInfos as the loader does for each plug-in it starts.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
            Chainloader.PluginInfos[info.GUID] = new PluginInfo { Instance = this };
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes each message to the console on a line of its own, with its level and source.
    /// </summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        internal override string Describe() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal object DefaultValue;
        internal ConfigDescription Description;
        internal abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        /// <summary>
        /// Kept within the entry's acceptable values.
        /// </summary>
        public T Value
        {
            get => value;
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        internal override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// Reads the plug-in's .cfg file where it exists, and writes it again with every entry bound so far.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    stored[section + "\n" + line.Split('=')[0].Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new() { Section = section, Key = key, DefaultValue = defaultValue, Description = configDescription };
            entry.BoxedValue = stored.TryGetValue(section + "\n" + key, out string text)
                ? Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using StreamWriter writer = new(path);
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    writer.WriteLine();
                    writer.WriteLine($"## {entry.Description.Description}");
                    writer.WriteLine($"# Setting type: {entry.BoxedValue.GetType().Name}");
                    writer.WriteLine($"# Default value: {entry.DefaultValue}");
                    if (entry.Description.AcceptableValues != null) writer.WriteLine(entry.Description.AcceptableValues.Describe());
                    writer.WriteLine($"{entry.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}");
                }
                writer.WriteLine();
            }
        }
    }
}

namespace HarmonyLib
{
    /// <summary>
    /// HarmonyX, which the loader ships, has Harmony.UnpatchSelf; Lib.Harmony names it UnpatchAll(id).
    /// </summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
