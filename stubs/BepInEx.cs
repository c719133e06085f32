// Stand-in for BepInEx 5 (plug-in loader, config files, logging): what the plug-in and the start use.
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public string MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; MinimumVersion = MinimumDependencyVersion; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        // The start points this at its BepInEx folder; the default mirrors <game>/BepInEx.
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // The loader creates the component, so everything is ready before Awake.
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " lacks [BepInPlugin]");
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", meta.GUID + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        // Stand-in-only: loads a plug-in type onto the persistent manager object as BepInEx does.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (!ManagerObject) { ManagerObject = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
            return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

    /// <summary>
    /// Each call writes one line straight to the console. BepInEx instead passes the event to its
    /// log listeners, such as the console, the disk log and Unity's log.
    /// </summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        // BepInEx's console line: "[Level  :    Source] message".
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key)
        {
            // BepInEx rejects names its file format cannot hold.
            foreach (var s in new[] { section, key })
                if (string.IsNullOrWhiteSpace(s) || s != s.Trim() || s.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                    throw new ArgumentException("Invalid config section or key: " + s);
            Section = section; Key = key;
        }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be higher than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags argument is dropped here, while BepInEx keeps it as the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? new ConfigDescription(""); }
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T current;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => current = (T)ClampValue(defaultValue);
        public T Value
        {
            get => current;
            set
            {
                var v = (T)ClampValue(value);
                if (Equals(current, v)) return;
                current = v;
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        // Loading from the file neither saves nor raises SettingChanged.
        internal void Load(T loaded) => current = (T)ClampValue(loaded);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }

    // A plug-in's .cfg file in BepInEx's text format, saved whenever a setting is bound or set.
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        // Values read from the file for settings not bound (yet); kept so a save does not drop them.
        readonly Dictionary<ConfigDefinition, string> orphans = new();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath); owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload(); else if (saveOnInit) Save();
        }

        // Read at construction, before anything is bound: every saved value waits for its Bind.
        void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any T can be bound here. BepInEx throws ArgumentException at Bind for a type its TOML
        /// converter does not support.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var existing))
                return existing as ConfigEntry<T> ?? throw new ArgumentException("The setting " + def + " is already bound with type " + existing.SettingType.Name);
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = entry;
            // A value saved in the file wins over the default (an unreadable one is ignored).
            if (orphans.TryGetValue(def, out var saved))
            {
                orphans.Remove(def);
                try { entry.Load((T)Read(saved, typeof(T))); } catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException) { }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null) sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n')
                .Append("## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
            var all = entries.Keys.Select(d => (d, (ConfigEntryBase)entries[d], (string)null)).Concat(orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
            foreach (var section in all.GroupBy(x => x.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var (def, entry, text) in section.OrderBy(x => x.Item1.Key, StringComparer.Ordinal))
                {
                    if (entry != null)
                    {
                        foreach (var line in entry.Description.Description.Split('\n')) if (line.Trim().Length > 0) sb.Append("## ").Append(line.Trim()).Append('\n');
                        sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(Write(entry.DefaultValue)).Append('\n');
                        if (entry.Description.AcceptableValues != null) sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    sb.Append(def.Key).Append(" = ").Append(entry != null ? Write(entry.BoxedValue) : text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // BepInEx's text form: invariant numbers, lower-case booleans.
        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        /// <summary>
        /// Values pass only through Convert and Enum.Parse. BepInEx's converter escapes strings,
        /// but here a string holding a newline is written as it stands and splits across lines of
        /// the file.
        /// </summary>
        static object Read(string text, Type type) =>
            type == typeof(bool) ? bool.Parse(text) : type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
