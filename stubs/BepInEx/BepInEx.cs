// Stand-in for BepInEx (BepInEx, BepInEx.Logging, BepInEx.Configuration, BepInEx.Bootstrap): the
// plug-in attributes, its logger and its config file, and the chainloader's list of loaded
// plug-ins. Not BepInEx's code; written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
    public sealed class BepInPlugin : Attribute
    {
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// This stub drops the GUID and flags. BepInEx keeps them as DependencyGUID and Flags, and
        /// its chainloader uses them to order plug-ins and to refuse one whose hard dependency is
        /// missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = "BepInEx";
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public sealed class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata) => Metadata = metadata;
        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; set; }
    }

    // Logger and Config are made from the plug-in's BepInPlugin attribute.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Nothing in this stub adds to this dictionary, so a lookup by GUID finds nothing unless a
        /// caller fills it. BepInEx's chainloader adds every plug-in it loads.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        // Every line any source logs, as printed.
        public static event Action<string> LineLogged;

        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}: {SourceName}] {data}";
            Console.WriteLine(line);
            LineLogged?.Invoke(line);
        }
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
        /// <summary>
        /// This stub does not check the bounds. BepInEx throws an ArgumentException when minValue
        /// is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string Describe() => $"From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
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
        internal ConfigDescription Description;
        internal object Default;
        internal abstract object Boxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public T Value
        {
            get => value;
            // Here a set only clamps and stores the value. BepInEx's entry also raises
            // SettingChanged and, since SaveOnConfigSet is on by default, saves the file.
            set => this.value = Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
        }
        internal override object Boxed => value;
    }

    // BepInEx's .cfg format: [Section], "## description" and "# ..." comments, "Key = value".
    // Bind takes the value saved in the file, else the default, and writes the file back.
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> saved = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line[1..^1];
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    saved[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Default = defaultValue };
            entry.Value = defaultValue;
            if (saved.TryGetValue((section, key), out var text))
            {
                try
                {
                    entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                }
                catch (Exception)
                {
                    // A value that doesn't read as the entry's type leaves the default.
                }
            }
            // A second Bind of the same section and key replaces the earlier entry here, so the
            // two callers hold separate entries. BepInEx instead returns the entry that is already
            // bound.
            entries.RemoveAll(e => e.Section == section && e.Key == key);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        private void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    sb.Append("## ").Append(e.Description.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.Boxed?.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(e.Default)).Append('\n');
                    if (e.Description.AcceptableValues is { } range)
                        sb.Append("# Acceptable value range: ").Append(range.Describe()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Write(e.Boxed)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
