// Stand-in for the BepInEx 5 loader: plugin attributes, BaseUnityPlugin with its Logger and
// Config, the config files under BepInEx/config, and the chainloader that puts each plugin on a
// GameObject.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Only the GUID is taken here, and every dependency counts as hard. BepInEx's own
        /// attribute also takes flags that can make a dependency soft, and a minimum version.
        /// </summary>
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx/config under the working folder unless the host side points it elsewhere.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true);
        }

        /// <summary>
        /// Info is the BepInPlugin attribute itself here. BepInEx gives a PluginInfo instead, which
        /// holds the attribute as its Metadata.
        /// </summary>
        public BepInPlugin Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        private static GameObject manager;

        /// <summary>
        /// Puts every [BepInPlugin] class of the assemblies on the manager object, each after the
        /// plugins it depends on; one whose dependency is missing is skipped.
        /// </summary>
        public static void Load(params Assembly[] assemblies)
        {
            var pending = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin)))
                .ToList();
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }

            for (bool progress = true; progress;)
            {
                progress = false;
                foreach (var type in pending.ToArray())
                {
                    var needs = type.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).ToList();
                    if (!needs.All(Plugins.ContainsKey)) continue;
                    pending.Remove(type);
                    progress = true;
                    log.LogInfo("Loading [" + type.GetCustomAttribute<BepInPlugin>().Name + "]");
                    var plugin = (BaseUnityPlugin)manager.AddComponent(type);
                    Plugins[plugin.Info.GUID] = plugin;
                }
            }

            foreach (var type in pending)
            {
                log.LogError("Could not load [" + type.GetCustomAttribute<BepInPlugin>().Name + "]: a dependency is missing");
            }
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>
        /// Every line logged so far, as printed.
        /// </summary>
        public static readonly List<string> Lines = new List<string>();
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        private void Log(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            lock (Logger.Lines) Logger.Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log("Info", data);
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
        /// <summary>
        /// No check is made on the bounds here. BepInEx throws an ArgumentException when minValue
        /// is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class ConfigDescription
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
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description, string saved)
        {
            this.file = file;
            Section = section;
            Key = key;
            Default = defaultValue;
            Description = description;
            this.value = Clamp(defaultValue);
            if (saved != null)
            {
                try
                {
                    this.value = Clamp((T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (FormatException)
                {
                }
            }
        }

        internal override object Boxed => value;

        /// <summary>
        /// Setting a value clamps it and saves the file, as BepInEx does by default.
        /// </summary>
        public T Value
        {
            get { return value; }
            set
            {
                this.value = Clamp(value);
                file.Save();
            }
        }

        private T Clamp(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (File.Exists(configPath))
            {
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                    {
                        int eq = line.IndexOf('=');
                        saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }

            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// The entry takes the value saved in the file, clamped to its range, and the file is
        /// written back with every bound entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            saved.TryGetValue(section + "." + key, out var text);
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription, text);
            // Binding a section and key that is already bound makes a new entry here and drops the
            // old one. BepInEx instead gives back the entry that is already bound.
            entries.RemoveAll(e => e.Section == section && e.Key == key);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public void Save()
        {
            // Only bound entries are written here, so a saved value whose key no plugin has bound
            // yet is lost on the next save. BepInEx keeps such values as orphaned entries and
            // writes them back.
            var text = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                text.Append("[").Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    text.Append("## ").Append(e.Description?.Description).Append('\n');
                    text.Append("# Setting type: ").Append(e.Default.GetType().Name).Append('\n');
                    text.Append("# Default value: ").Append(Write(e.Default)).Append('\n');
                    if (e.Description?.AcceptableValues != null) text.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append(e.Key).Append(" = ").Append(Write(e.Boxed)).Append("\n\n");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
