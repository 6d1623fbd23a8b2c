// Stand-in for BepInEx 6 (IL2CPP): the plugin base class, its settings file and its log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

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

    public static class Paths
    {
        // Set by the host before any plugin is created.
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Configuration;
    using BepInEx.Logging;

    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().Name} has no [BepInPlugin]");
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    // DestinationDialog imports this namespace; in BepInEx it holds the coroutine helpers, which
    // nothing here calls.
    public static class MonoBehaviourExtensions { }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Every line any source wrote, for the host and the tests to read back.
        public static readonly List<string> History = new();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            var line = $"[{level}:{SourceName}] {data}";
            lock (History) History.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue)
        {
            _file = file;
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        internal T DefaultValue { get; }

        public T Value
        {
            get => _value;
            // Every set rewrites the file here, even when the value is unchanged. BepInEx skips an
            // unchanged value and saves only while SaveOnConfigSet is on.
            set { _value = value; _file.Save(); }
        }

        internal void SetSerialized(string text)
        {
            try { _value = (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { _value = DefaultValue; }
        }

        internal string Serialized() => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    // A settings file of [Section] blocks and "Key = Value" lines. It is read when created and
    // on Reload, and written on each Bind; it does not exist on disk before the first Bind.
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _raw = new();
        private readonly List<(string Section, string Key, Action<string> Set, Func<string> Get, string Description, string Default)> _entries = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            Read();
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Binding the same section and key a second time adds a second entry and writes the key
        /// twice here. BepInEx instead hands back the entry already bound to that section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue);
            if (_raw.TryGetValue((section, key), out var text)) entry.SetSerialized(text);
            _entries.Add((section, key, entry.SetSerialized, entry.Serialized, description,
                Convert.ToString(defaultValue, CultureInfo.InvariantCulture)));
            Save();
            return entry;
        }

        public void Reload()
        {
            Read();
            foreach (var e in _entries)
                if (_raw.TryGetValue((e.Section, e.Key), out var text)) e.Set(text);
        }

        /// <summary>
        /// This writes entries in bind order, starting a new section header whenever the section
        /// changes. It omits the file header and the "# Setting type" line. BepInEx writes both and
        /// groups the entries by section.
        /// </summary>
        internal void Save()
        {
            var text = new StringBuilder();
            string section = null;
            foreach (var e in _entries)
            {
                if (e.Section != section) { section = e.Section; text.Append($"[{section}]\n\n"); }
                text.Append($"## {e.Description}\n# Default value: {e.Default}\n{e.Key} = {e.Get()}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private void Read()
        {
            _raw.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath))
            {
                var t = line.Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                if (t.StartsWith("[") && t.EndsWith("]")) { section = t.Substring(1, t.Length - 2); continue; }
                int eq = t.IndexOf('=');
                if (eq > 0) _raw[(section, t.Substring(0, eq).Trim())] = t.Substring(eq + 1).Trim();
            }
        }
    }
}
