// Stand-in for the BepInEx mod loader: the chainloader that finds [BepInPlugin] classes in plugin
// files, honours hard dependencies and adds each plugin to a GameObject; ConfigFile writing and
// reading a real .cfg under BepInEx/config; log sources that print their lines.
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
using Object = UnityEngine.Object;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public static class Paths
    {
        /// <summary>The game's folder; BepInEx keeps its config below it.</summary>
        public static string GameRootPath { get; internal set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        /// <summary>GUIDs present before any plugin loads: the stand-in's modding libraries.</summary>
        public static readonly HashSet<string> Loaded = new HashSet<string>(R2API.R2APIModules.Guids);
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every [BepInPlugin] class of these plugin files, in the order given.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(params string[] files)
        {
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                Object.DontDestroyOnLoad(ManagerObject);
            }
            var plugins = new List<BaseUnityPlugin>();
            // Plugins load in file and type order and soft dependencies are ignored here; BepInEx
            // sorts plugins by their dependencies before loading them.
            foreach (string file in files)
                foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                {
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    string missing = type.GetCustomAttributes<BepInDependency>()
                        .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !Loaded.Contains(d.DependencyGUID))
                        .Select(d => d.DependencyGUID).FirstOrDefault();
                    if (missing != null)
                    {
                        Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {missing}");
                        continue;
                    }
                    Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
                    Loaded.Add(meta.GUID);
                }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Log(string level, object data) => StandIn.Output.Print($"{level,-7}:{SourceName,10}", data?.ToString());
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }
        public object DefaultValue { get; internal set; }
        internal ConfigFile File;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public override Type SettingType => typeof(T);
        public override object BoxedValue => _value;
        /// <summary>Setting a value saves the file, as BepInEx does by default.</summary>
        public T Value { get => _value; set { _value = value; File.Save(); } }
        internal void Load(T value) => _value = value;
    }

    /// <summary>A BepInEx .cfg file: "[Section]", "## description", "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            _path = configPath;
            _owner = ownerMetadata;
            if (System.IO.File.Exists(_path)) Read();
            if (saveOnInit) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key again adds a second entry here, where BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, File = this };
            entry.Load(_saved.TryGetValue(section + "." + key, out string text) ? (T)FromText(text, typeof(T), defaultValue) : defaultValue);
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static object FromText(string text, Type type, object fallback)
        {
            try
            {
                if (type == typeof(string)) return text;
                if (type.IsEnum) return Enum.Parse(type, text, true);
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception) { return fallback; }
        }

        private static string ToText(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n");
            // Only bound entries are written, so keys read from the file but never bound are lost
            // on save; BepInEx keeps such orphaned entries and writes them back.
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append($"\n[{group.Key}]\n");
                foreach (ConfigEntryBase e in group)
                    sb.Append($"\n## {e.Description}\n# Setting type: {e.SettingType.Name}\n# Default value: {ToText(e.DefaultValue)}\n{e.Key} = {ToText(e.BoxedValue)}\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            System.IO.File.WriteAllText(_path, sb.ToString());
        }
    }
}
