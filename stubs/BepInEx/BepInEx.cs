// Stand-in for BepInEx 5 (not BepInEx itself): the plug-in attribute, the base class, a plain
// config file and log sources, with only the members the plug-in and its host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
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
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = Logging.Logger.CreateLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string section, key, description;
        internal abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        internal override object BoxedValue => Value;
    }

    // Keeps "Key = value" lines per [Section]; each Bind reads the user's value and rewrites the file.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> written = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = Path.GetFullPath(path);
            if (!File.Exists(this.path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(this.path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    written[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { section = section, key = key, description = description, Value = defaultValue };
            if (written.TryGetValue(section + "." + key, out var text))
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            entries.Add(entry);
            Save();
            return entry;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            var sections = new List<string>();
            foreach (var e in entries) if (!sections.Contains(e.section)) sections.Add(e.section);
            foreach (var s in sections)
            {
                lines.Add("[" + s + "]");
                lines.Add("");
                foreach (var e in entries)
                {
                    if (e.section != s) continue;
                    string value = Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture);
                    // Each entry gets only a ## description line and its key line. BepInEx also
                    // writes a header naming the plug-in and "# Setting type" and "# Default
                    // value" lines under each description.
                    lines.Add("## " + e.description);
                    lines.Add(e.key + " = " + (e.BoxedValue is bool ? value.ToLowerInvariant() : value));
                    lines.Add("");
                }
            }
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    // Writes each line to the console and appends it to BepInEx/LogOutput.log.
    public class ManualLogSource
    {
        readonly string name;
        public ManualLogSource(string sourceName) => name = sourceName;

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);

        void Write(string level, object data)
        {
            var line = "[" + level + ": " + name + "] " + data;
            Console.WriteLine(line);
            Directory.CreateDirectory("BepInEx");
            File.AppendAllText(Path.Combine("BepInEx", "LogOutput.log"), line + Environment.NewLine);
        }
    }
}
