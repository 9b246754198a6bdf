// Stand-in for the plugin loader's API (BepInEx, BepInEx.Configuration, BepInEx.Logging): plugin
// attributes, the base plugin class with its Logger and Config, settings files under
// BepInEx/config and the log written to the console and BepInEx/LogOutput.log.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    /// <summary>The game folder is where the Host runs from.</summary>
    public static class Paths
    {
        public static string BepInExRootPath => Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true, info);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            try
            {
                Directory.CreateDirectory(Paths.BepInExRootPath);
                // Lines are appended across runs here, while BepInEx's disk log starts the file
                // anew at each launch.
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
            catch (IOException) { }
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description ?? ""; }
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
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        /// <summary>
        /// Parse errors from Read escape here, so one unreadable value in the file makes Reload
        /// throw. BepInEx instead catches the error, logs a warning and keeps the current value.
        /// </summary>
        public void SetSerializedValue(string text) { BoxedValue = ConfigFile.Read(text, SettingType); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }

        public T Value
        {
            get => value;
            // Every assignment saves the file, even one that sets an equal value. BepInEx skips
            // equal values, clamps to the description's acceptable values and raises
            // SettingChanged events, and this stub does none of that.
            set { this.value = value; ConfigFile.OnSettingChanged(); }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>(new DefinitionEq());
        /// <summary>Values read from the file whose entries are not bound yet.</summary>
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>(new DefinitionEq());

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            path = configPath; owner = ownerMetadata;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, new ConfigDescription(description));
            entries[def] = entry;
            if (orphans.TryGetValue(def, out string text))
            {
                orphans.Remove(def);
                try { entry.SetSerializedValue(text); } catch (Exception) { entry.Value = defaultValue; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out ConfigEntryBase e)) e.SetSerializedValue(text);
                else orphans[def] = text;
            }
        }

        public void Save()
        {
            var lines = new List<string>();
            if (owner != null) { lines.Add("## Settings file was created by plugin " + owner.Name + " v" + owner.Version); lines.Add("## Plugin GUID: " + owner.GUID); lines.Add(""); }
            var all = entries.Values.Select(e => (e.Definition.Section, e.Definition.Key, Text: e.GetSerializedValue(), e))
                .Concat(orphans.Select(o => (o.Key.Section, o.Key.Key, Text: o.Value, e: (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(x => x.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var x in group)
                {
                    if (x.e != null)
                    {
                        lines.Add("## " + x.e.Description.Description);
                        lines.Add("# Setting type: " + x.e.SettingType.Name);
                        lines.Add("# Default value: " + Write(x.e.DefaultValue));
                    }
                    lines.Add(x.Key + " = " + x.Text);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        internal static string Write(object v) =>
            v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        /// <summary>
        /// Enum settings fail here, because Convert.ChangeType cannot turn a string into an enum,
        /// while BepInEx parses enums. Strings are also read and written without the escaping
        /// BepInEx applies.
        /// </summary>
        internal static object Read(string text, Type t) =>
            t == typeof(string) ? text : t == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);

        sealed class DefinitionEq : IEqualityComparer<ConfigDefinition>
        {
            public bool Equals(ConfigDefinition a, ConfigDefinition b) => a.Section == b.Section && a.Key == b.Key;
            public int GetHashCode(ConfigDefinition d) => (d.Section + "\n" + d.Key).GetHashCode();
        }
    }
}
