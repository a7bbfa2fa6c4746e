// A plain stand-in for the BepInEx plug-in loader, written for this project (not BepInEx's code):
// the plug-in attributes, BaseUnityPlugin, a config file reader, a console log source and a
// chainloader that loads plug-in classes from the assemblies the host hands it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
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
        public Version MinimumVersion { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags; MinimumVersion = new Version(0, 0);
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = Version.Parse(MinimumDependencyVersion);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Folder of the plug-ins' .cfg files; the host may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>
        /// Loads every plug-in class of the given assemblies onto one manager object, each after
        /// the plug-ins it depends on; a plug-in whose hard dependency is missing or too old is
        /// skipped.
        /// </summary>
        public static void Start(IEnumerable<Assembly> assemblies)
        {
            // Plug-ins come only from the assemblies the caller passes; BepInEx itself scans the
            // DLLs in its plugins folder.
            List<Type> pending = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            HashSet<string> present = new HashSet<string>(pending.Select(t => t.GetCustomAttribute<BepInPlugin>().GUID).Concat(PluginInfos.Keys));
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            while (pending.Count > 0)
            {
                // Next is the first plug-in whose present dependencies are all loaded.
                Type next = pending.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>()
                    .All(d => PluginInfos.ContainsKey(d.DependencyGUID) || !present.Contains(d.DependencyGUID))) ?? pending[0];
                pending.Remove(next);
                BepInPlugin metadata = next.GetCustomAttribute<BepInPlugin>();
                BepInDependency missing = next.GetCustomAttributes<BepInDependency>().FirstOrDefault(d => d.Flags == BepInDependency.DependencyFlags.HardDependency
                    && (!PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo loaded) || loaded.Metadata.Version < d.MinimumVersion));
                if (missing != null)
                {
                    Log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has a missing dependency: {missing.DependencyGUID} (v{missing.MinimumVersion} or newer)");
                    present.Remove(metadata.GUID);
                    continue;
                }
                Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                PluginInfo info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(next);
            }
            Log.LogInfo("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { }

    public class ConfigDescription
    {
        public string Description { get; }

        /// <summary>
        /// The acceptable values and tags are dropped, so no entry here is held to a range or list,
        /// unlike BepInEx, which clamps a set value to them.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) => Description = description;
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here raises no SettingChanged event and saves nothing, unlike BepInEx's
        /// ConfigEntry.
        /// </summary>
        public T Value { get; set; }

        internal ConfigEntry(T value) => Value = value;
    }

    /// <summary>Reads the [Section] / Key = Value lines of a plug-in's .cfg file, when it exists.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), object> _entries = new Dictionary<(string, string), object>();

        /// <summary>
        /// saveOnInit is ignored and the file is only ever read; BepInEx writes the .cfg, adding
        /// bound entries with their default values.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split > 0) _values[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out object existing)) return (ConfigEntry<T>)existing;
            T value = _values.TryGetValue((section, key), out string text) ? Convert(text, defaultValue) : defaultValue;
            ConfigEntry<T> entry = new ConfigEntry<T>(value);
            _entries[(section, key)] = entry;
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue((section, key), out object found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        private static T Convert<T>(string text, T fallback)
        {
            try
            {
                object value = typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                    : typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                    : System.Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                return (T)value;
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is InvalidCastException)
            {
                return fallback;
            }
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        private readonly KeyCode[] _modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey; _modifiers = modifiers ?? Array.Empty<KeyCode>();
        }

        /// <summary>"MainKey + Modifier + ..."; "None", empty or an unknown key name give Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] keys = new KeyCode[0];
            try { keys = str.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray(); }
            catch (ArgumentException) { return Empty; }
            return keys.Length == 0 || keys[0] == KeyCode.None ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }

        public LogEventArgs(object data, LogLevel level) { Data = data; Level = level; }
    }

    /// <summary>Writes each line to the console, as BepInEx's console does, and raises LogEvent.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName,16}] {data}");
            LogEvent?.Invoke(this, new LogEventArgs(data, level));
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
