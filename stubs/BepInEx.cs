/*
 * Stand-in for the mod loader: the plug-in attributes, BaseUnityPlugin with its Logger and Config,
 * a log source whose "[Level: Source] message" lines the host can read and listen to, a config
 * file in the loader's .cfg format, and a chainloader member that creates a plug-in on a host
 * object. Also the one HarmonyX call that Lib.Harmony lacks, handed on to Lib.Harmony.
 */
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
        public string GUID { get; } public string Name { get; } public string Version { get; }
        /// <summary>
        /// Version is kept as the raw string here, while BepInEx parses it into a System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped here, so nothing orders or blocks loading. BepInEx records
        /// the GUID and flags, and its chainloader uses them to load plug-ins in dependency order
        /// and to skip any plug-in whose hard dependency is absent.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        /// <summary>Where each plug-in's &lt;GUID&gt;.cfg lives.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("missing BepInPlugin attribute on " + GetType());
            Logger = BepInEx.Logging.Logger.CreateLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        /// <summary>Creates the plug-in component on the loader's persistent object, which runs its Awake.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (!ManagerObject) { ManagerObject = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
            var info = pluginType.GetCustomAttribute<BepInPlugin>();
            Logging.Logger.CreateLogSource("BepInEx").LogInfo($"Loading [{info?.Name} {info?.Version}]");
            return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// The values run from 0 to 5 here. In BepInEx, LogLevel is a flags enum with None, powers of
    /// two from Fatal = 1 to Debug = 32, and All.
    /// </summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public static class Logger
    {
        /// <summary>Every line logged so far, in order.</summary>
        public static readonly List<string> Lines = new();
        /// <summary>Raised with each line as it is logged.</summary>
        public static event Action<string> LineLogged;
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void Write(string line) { lock (Lines) Lines.Add(line); LineLogged?.Invoke(line); }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write($"[{level}: {SourceName}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value only stores it here. In BepInEx the setter raises SettingChanged and, by
        /// default, saves the file.
        /// </summary>
        public T Value { get; set; }
        internal ConfigEntry(T value) { Value = value; }
    }

    /// <summary>A .cfg file: "[Section]" headers, "Key = value" lines, "#" comments.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly Dictionary<(string, string), string> read = new();
        readonly Dictionary<(string, string), (object entry, string description, string type, string def, Func<string> value)> bound = new();
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) { if (saveOnInit) Save(); return; }
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        /// <summary>The file's value when it has one that parses, else the default; the file is then written back.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (bound.TryGetValue((section, key), out var b)) return (ConfigEntry<T>)b.entry;
            T value = defaultValue;
            if (read.TryGetValue((section, key), out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch { }
            var e = new ConfigEntry<T>(value);
            bound[(section, key)] = (e, description, typeof(T) == typeof(bool) ? "Boolean" : typeof(T) == typeof(int) ? "Int32" : typeof(T) == typeof(float) ? "Single" : typeof(T).Name,
                Text(defaultValue), () => Text(e.Value));
            Save();
            return e;
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = bound.TryGetValue((section, key), out var b) ? b.entry as ConfigEntry<T> : null;
            return entry != null;
        }
        static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var w = new List<string>();
            var keys = bound.Keys.Concat(read.Keys).Distinct();
            foreach (var sec in keys.GroupBy(k => k.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.Add("[" + sec.Key + "]"); w.Add("");
                foreach (var k in sec.OrderBy(k => k.Item2, StringComparer.Ordinal))
                {
                    if (bound.TryGetValue(k, out var b))
                    {
                        w.Add("## " + b.description.Replace("\n", "\n## "));
                        w.Add("# Setting type: " + b.type); w.Add("# Default value: " + b.def);
                        w.Add(k.Item2 + " = " + b.value());
                    }
                    else w.Add(k.Item2 + " = " + read[k]);
                    w.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, w);
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's PatchAll(Type), handed on to Lib.Harmony's class processor.</summary>
    public static class HarmonyPatchAllExtension
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
