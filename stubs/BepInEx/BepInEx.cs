/*
 * Stand-in for the BepInEx 6 mod loader (Unity Mono). Chainloader does the loader's part: it
 * takes the plugin assemblies, orders their [BepInPlugin] classes by dependency, refuses a plugin
 * whose hard dependency is missing (an error line, no Awake) and adds the others to one manager
 * GameObject. BaseUnityPlugin gives each plugin its Logger and its ConfigFile at
 * ROOT/config/GUID.cfg. ManualLogSource writes each line with its level and source to the console
 * and ROOT/LogOutput.log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using BepInEx.Unity.Mono;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version stays a raw string in this stub; BepInEx parses it into a version object.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; } = "BepInEx";
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    /// <summary>The loader's part: starts the plugins found in the given assemblies.</summary>
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        public static void Load(string root, params Assembly[] assemblies)
        {
            Paths.BepInExRootPath = Path.GetFullPath(root);
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ManualLogSource.LogPath, "");
            var log = new ManualLogSource("BepInEx");
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");

            var types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            var byGuid = types.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var loaded = new HashSet<string>();
            var visiting = new HashSet<string>();
            log.LogInfo($"{types.Count} plugin(s) to load");

            void Start(string guid)
            {
                if (loaded.Contains(guid) || !visiting.Add(guid)) return;
                Type type = byGuid[guid];
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                var deps = type.GetCustomAttributes<BepInDependency>().ToList();
                foreach (BepInDependency d in deps)
                    if (byGuid.ContainsKey(d.DependencyGUID)) Start(d.DependencyGUID);
                var missing = deps.Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !loaded.Contains(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    log.LogError($"Could not load [{info.Name} {info.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    return;
                }
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                ManagerObject.AddComponent(type);
                loaded.Add(guid);
            }

            foreach (string guid in byGuid.Keys) Start(guid);
            log.LogInfo("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Unity.Mono
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true, Info);
        }

        /// <summary>
        /// In this stub Info is the plugin's attribute itself, whereas BepInEx gives a PluginInfo
        /// that wraps the metadata.
        /// </summary>
        public BepInPlugin Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only Error, Warning and Info exist here; BepInEx also defines None, Fatal, Message, Debug
    /// and All.
    /// </summary>
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
    }

    public sealed class ManualLogSource
    {
        private static readonly object Gate = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        internal static string LogPath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");

        public void Log(LogLevel level, object data)
        {
            string line = LogLine.Format(level, SourceName, data);
            lock (Gate)
            {
                Console.WriteLine(line);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }

        /// <summary>
        /// This stub has no LogFatal, LogMessage or LogDebug, which BepInEx's ManualLogSource
        /// offers. It also writes straight to the console and the file rather than through log
        /// listeners.
        /// </summary>
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>How a log line reads: "[Level  :Source] message".</summary>
    public static class LogLine
    {
        public static string Format(LogLevel level, string source, object data) => $"[{level,-7}:{source,10}] {data}";
    }
}
