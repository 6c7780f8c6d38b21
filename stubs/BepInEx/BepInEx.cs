// Stand-in for BepInEx: loads plugins, config and logging as the mod loader would; written for this project, not BepInEx's code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            /// <summary>
            /// Only HardDependency exists here; BepInEx's DependencyFlags also has SoftDependency =
            /// 2.
            /// </summary>
            HardDependency = 1
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) =>
            (this.DependencyGUID, this.Flags) = (DependencyGUID, Flags);

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = Version.TryParse(MinimumDependencyVersion, out var v) ? v : null;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }

        public Version MinimumVersion { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();

        public string Location { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        internal Type Type { get; set; }

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";

        internal static PluginInfo For(Type type, string location) =>
            type.GetCustomAttribute<BepInPlugin>() is { } metadata
                ? new PluginInfo { Metadata = metadata, Type = type, Location = location,
                    Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray() }
                : null;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            var metadata = type.GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{type.FullName} has no BepInPlugin attribute");
            // The chainloader registers the info before AddComponent; a plugin made any other way gets its own.
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) && info.Type == type
                ? info : PluginInfo.For(type, type.Assembly.Location);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            // The game's folder is the program's own: BepInEx/config beside it.
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", metadata.GUID + ".cfg"), false);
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
        static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");

        // The stand-in is R2API, so R2API counts as loaded.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>
        {
            ["com.bepis.r2api"] = new PluginInfo
            {
                Metadata = new BepInPlugin("com.bepis.r2api", "R2API", "5.0.0"),
                Location = typeof(R2API.LanguageAPI).Assembly.Location
            }
        };

        static GameObject manager;

        public static List<BaseUnityPlugin> LoadPlugins(params string[] assemblyPaths)
        {
            var found = new List<PluginInfo>();
            foreach (string path in assemblyPaths)
            {
                try
                {
                    string location = Path.GetFullPath(path);
                    string name = AssemblyName.GetAssemblyName(location).FullName;
                    Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name)
                        ?? Assembly.LoadFrom(location);
                    foreach (Type type in assembly.GetTypes())
                        if (!type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && PluginInfo.For(type, location) is { } info)
                            found.Add(info);
                }
                catch (Exception e)
                {
                    log.LogError($"Could not load assembly {path}: {e.Message}");
                }
            }
            log.LogInfo($"{found.Count} plugins to load");

            var loaded = new List<BaseUnityPlugin>();
            foreach (PluginInfo info in Sort(found))
            {
                if (IsLoaded(info.Metadata.GUID))
                {
                    log.LogWarning($"Skipping [{info}] because a plugin with the same GUID is already loaded");
                    continue;
                }
                string[] missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !(IsLoaded(d.DependencyGUID)
                        && (d.MinimumVersion == null || PluginInfos[d.DependencyGUID].Metadata.Version >= d.MinimumVersion)))
                    .Select(d => d.MinimumVersion == null ? d.DependencyGUID : $"{d.DependencyGUID} (v{d.MinimumVersion} or newer)")
                    .ToArray();
                if (missing.Length > 0)
                {
                    log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                if (!manager)
                {
                    manager = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(manager);
                }
                log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(info.Type);
                    loaded.Add(info.Instance);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    log.LogError($"Error loading [{info}]: {(e is TargetInvocationException t ? t.InnerException : e)}");
                }
            }
            return loaded;
        }

        // A registered plugin counts while its instance lives (R2API has none).
        static bool IsLoaded(string guid) =>
            PluginInfos.TryGetValue(guid, out var info) && (info.Instance is null || info.Instance);

        // Depth first: each plugin comes after the plugins it depends on (hard or soft).
        static List<PluginInfo> Sort(List<PluginInfo> plugins)
        {
            var sorted = new List<PluginInfo>();
            var seen = new HashSet<PluginInfo>();
            void Visit(PluginInfo info)
            {
                if (!seen.Add(info)) return;
                foreach (var dependency in info.Dependencies)
                    plugins.Where(p => p.Metadata.GUID == dependency.DependencyGUID).ToList().ForEach(Visit);
                sorted.Add(info);
            }
            plugins.ForEach(Visit);
            return sorted;
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) => (Section, Key) = (section, key);

        public string Section { get; }

        public string Key { get; }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(ConfigDefinition definition, T defaultValue) =>
            (Definition, DefaultValue, Value) = (definition, defaultValue, defaultValue);

        public ConfigDefinition Definition { get; }

        public T DefaultValue { get; }

        /// <summary>
        /// Here Value is a plain property. BepInEx's ConfigEntry raises SettingChanged when Value
        /// is set, and its file can save on that change.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();

        // Read once when configPath exists: [Section] headers, Key = Value lines, # comments. Never written.
        public ConfigFile(string configPath, bool saveOnInit)
        {
            // saveOnInit is ignored here. BepInEx's ConfigFile writes the file at construction
            // when it is true, and it saves again on Bind.
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0)
                    saved[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        // The file's value, parsed as the entry's type (bool, float, an enum), else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // description is ignored here, whereas BepInEx keeps it on the entry as its
            // ConfigDescription.
            if (!entries.TryGetValue((section, key), out object entry))
            {
                var made = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue);
                if (saved.TryGetValue((section, key), out string text))
                {
                    try { made.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                    catch (Exception)
                    {
                        Logger.CreateLogSource("BepInEx").LogWarning($"Config {section}.{key} = {text} is not a {typeof(T).Name}; default used");
                    }
                }
                entries.Add((section, key), entry = made);
            }
            return entry as ConfigEntry<T> ?? throw new ArgumentException(
                $"The setting {section}.{key} is already bound with a type other than {typeof(T).Name}");
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue((section, key), out object found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        /// <summary>
        /// Only three levels exist here. BepInEx's LogLevel also has None, Fatal, Message, Debug
        /// and All.
        /// </summary>
        Error = 2,
        Warning = 4,
        Info = 16
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) =>
            (Data, Level, Source) = (data, level, source);

        public object Data { get; }

        public LogLevel Level { get; }

        public ManualLogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName}] {Data}";
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        /// <summary>
        /// This returns a new source without recording it. BepInEx also adds every created source
        /// to Logger.Sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            Console.Out.WriteLine(args.ToString());
            foreach (ILogListener listener in Logger.Listeners.ToArray())
                listener.LogEvent(this, args);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
