// Stand-in for the mod loader BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in
// base class with its logger and config file, the plug-in attribute and the config folder.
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

    public static class Paths
    {
        // BepInEx's folders sit under the game's folder; the host names that folder.
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in class without the attribute fails here with a NullReferenceException,
            // where BepInEx throws an InvalidOperationException naming the missing attribute.
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;

        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// A plain property here: setting Value neither saves the file nor raises an event, where
        /// BepInEx's entry raises SettingChanged and saves.
        /// </summary>
        public T Value { get; set; }

        internal override string Serialized =>
            Value is bool flag ? (flag ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
                return;
            string section = string.Empty;
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        // The value in the file wins over the default; a new entry is written out at once.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (stored.TryGetValue((section, key), out var text))
            {
                try
                {
                    entry.Value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
                {
                    entry.Value = defaultValue;
                }
            }
            // A second Bind of the same section and key adds another entry and writes the key
            // twice, where BepInEx returns the entry already bound.
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).Append("]\n");
                foreach (var entry in group)
                    text.Append("\n## ").Append(entry.Description).Append('\n').Append(entry.Key).Append(" = ").Append(entry.Serialized).Append('\n');
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }
    }
}
