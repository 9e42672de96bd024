// Stand-in for the BepInEx 6 IL2CPP loader: the plug-in attribute, BasePlugin, Paths, the settings file
// (ConfigFile/ConfigEntry, really kept in a .cfg file) and the console log (ManualLogSource).
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using SG = System.Collections.Generic;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPluginAttribute : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Keeps Version as the raw string; the BepInEx attribute parses it into a version object.
        /// </summary>
        public string Version { get; }
        public BepInPluginAttribute(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    /// <summary>The loader's folders; the host sets ConfigPath to a folder of its own.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Configuration;
    using BepInEx.Logging;

    /// <summary>Base of a plug-in: the host creates it and calls Load.</summary>
    public abstract class BasePlugin
    {
        private static UnityEngine.GameObject _holder;

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPluginAttribute>()
                ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public abstract void Load();

        /// <summary>Adds a component to the loader's own object, which survives scene loads.</summary>
        public T AddComponent<T>() where T : UnityEngine.Component
        {
            if (_holder == null)
            {
                _holder = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            // Adds the component as it is, while the BepInEx loader first registers T with the
            // Il2Cpp runtime when it is not registered yet.
            return _holder.AddComponent<T>();
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal ConfigEntryBase(string section, string key, string description) { Section = section; Key = key; Description = description; }
        internal abstract string Raw { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        public T DefaultValue { get; }

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, description) { _file = file; DefaultValue = defaultValue; _value = defaultValue; }

        public T Value
        {
            get => _value;
            // Saves the file on every assignment, even of an equal value, and raises no
            // SettingChanged event; BepInEx ignores an equal value and saves through that event
            // only when SaveOnConfigSet is on.
            set { _value = value; _file.Save(); }
        }

        internal void SetRaw(string raw)
        {
            try
            {
                // A value that won't parse falls back to the default silently; BepInEx logs a
                // warning and ignores the value.
                _value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), raw, true)
                    : (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception) { _value = DefaultValue; }
        }

        internal override string Raw => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A settings file: [Section] headers, "# description" comments and "key = value" lines. Read
    /// when created; written on every Bind and every change of a value. Values in the file that
    /// nothing has bound yet are kept.
    /// </summary>
    public class ConfigFile
    {
        private readonly SG.List<ConfigEntryBase> _entries = new();
        private readonly SG.Dictionary<(string, string), string> _unbound = new();
        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line0 in File.ReadAllLines(path))
            {
                var line = line0.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _unbound[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (var e in _entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_unbound.Remove((section, key), out var raw)) entry.SetRaw(raw);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sections = new SG.SortedDictionary<string, StringBuilder>(StringComparer.Ordinal);
            StringBuilder Sec(string s) => sections.TryGetValue(s, out var sb) ? sb : sections[s] = new StringBuilder();
            foreach (var e in _entries)
            {
                var sb = Sec(e.Section);
                foreach (var d in (e.Description ?? "").Split('\n')) if (d.Trim().Length > 0) sb.Append("# ").AppendLine(d.TrimEnd());
                sb.Append(e.Key).Append(" = ").AppendLine(e.Raw).AppendLine();
            }
            foreach (var kv in _unbound) Sec(kv.Key.Item1).Append(kv.Key.Item2).Append(" = ").AppendLine(kv.Value).AppendLine();
            var all = new StringBuilder();
            foreach (var kv in sections) all.Append('[').Append(kv.Key).AppendLine("]").AppendLine().Append(kv.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, all.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    using BepInEx.Core.Logging.Interpolation;

    /// <summary>A named log that prints "[Level:Source] message" lines to the console.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Prints straight to the console, where BepInEx passes each entry to its registered log
        /// listeners.
        /// </summary>
        public void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
        public void LogFatal(object data) => Log("Fatal", data);
        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogError(BepInExLogInterpolatedStringHandler h) => Log("Error", h.ToString());
        public void LogWarning(BepInExLogInterpolatedStringHandler h) => Log("Warning", h.ToString());
        public void LogMessage(BepInExLogInterpolatedStringHandler h) => Log("Message", h.ToString());
        public void LogInfo(BepInExLogInterpolatedStringHandler h) => Log("Info", h.ToString());
        public void LogDebug(BepInExLogInterpolatedStringHandler h) => Log("Debug", h.ToString());
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>Builds a log line from an interpolated string.</summary>
    [InterpolatedStringHandler]
    public struct BepInExLogInterpolatedStringHandler
    {
        private readonly StringBuilder _sb;
        /// <summary>
        /// Always builds the text; the BepInEx handler also takes the log level and skips
        /// formatting when that level is not enabled.
        /// </summary>
        public BepInExLogInterpolatedStringHandler(int literalLength, int formattedCount) { _sb = new StringBuilder(literalLength + formattedCount * 8); }
        public void AppendLiteral(string s) => _sb.Append(s);
        public void AppendFormatted<T>(T value, int alignment = 0, string format = null)
            => _sb.AppendFormat("{0," + alignment + (format == null ? "" : ":" + format) + "}", value);
        public override string ToString() => _sb.ToString();
    }
}
