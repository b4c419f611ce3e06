// Stand-in for BepInEx, the plugin loader, which no registry serves: the plugin attribute, the base class
// that gives a plugin its logger and its config file, and a config file that reads and writes
// BepInEx/config/<guid>.cfg under the working folder. Keys in the file that nothing binds are orphaned
// entries, written back on Save unless cleared.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Engine.Write($"[{level,-7}:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) OrphanedEntries[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        protected Dictionary<(string Section, string Key), string> OrphanedEntries { get; } = new Dictionary<(string, string), string>();

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, where BepInEx gives
        /// back the existing one. This Bind also writes nothing, while BepInEx by default saves the
        /// file on each new binding.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (OrphanedEntries.TryGetValue((section, key), out string text))
            {
                // Text that does not convert throws here. BepInEx logs a warning and keeps the
                // default.
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                OrphanedEntries.Remove((section, key));
            }
            entries.Add(entry);
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var file = new StringBuilder();
            foreach (string section in entries.Select(e => e.Section).Concat(OrphanedEntries.Keys.Select(k => k.Section)).Distinct())
            {
                file.AppendLine($"[{section}]").AppendLine();
                foreach (ConfigEntryBase e in entries.Where(e => e.Section == section))
                    file.AppendLine("## " + e.Description).AppendLine($"{e.Key} = {e.Text}").AppendLine();
                foreach (var o in OrphanedEntries.Where(o => o.Key.Section == section))
                    file.AppendLine($"{o.Key.Key} = {o.Value}").AppendLine();
            }
            File.WriteAllText(path, file.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, string description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue, string description) : base(section, key, defaultValue, description)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// A plain property. Setting it raises no SettingChanged event and saves nothing, unlike
        /// BepInEx.
        /// </summary>
        public T Value { get; set; }
        internal override string Text => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }
}
