// Stand-in for BepInEx 5: the plug-in attributes, BaseUnityPlugin with its Logger and Config,
// a config file kept at BepInEx/config/<GUID>.cfg under the working folder, and a console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped here, whereas BepInEx's attribute keeps the GUID and flags
        /// for its chain loader to check.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        /// <summary>
        /// The path is built from the working folder here, whereas BepInEx puts the plugins folder
        /// under its own root in the game's folder.
        /// </summary>
        public static string PluginPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string name;
        public ManualLogSource(string name) { this.name = name; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string section, key, description;
        internal abstract object Boxed { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
        internal override object Boxed { get => value; set => this.value = (T)value; }

        // Every set is saved at once, as BepInEx does by default.
        public T Value
        {
            get => value;
            set { this.value = value; file.Save(); }
        }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> e = new ConfigEntry<T>(this, defaultValue) { section = section, key = key, description = description };
            // A value that doesn't parse keeps the default.
            if (read.TryGetValue(section + "." + key, out string text))
                try { e.Boxed = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            entries.Add(e);
            Save();
            return e;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group)
                {
                    string v = e.Boxed is bool b ? (b ? "true" : "false") : Convert.ToString(e.Boxed, CultureInfo.InvariantCulture);
                    // Only the description is written above each key, whereas BepInEx also writes
                    // the setting's type and default value as comment lines.
                    lines.AddRange(new[] { "", "## " + e.description, e.key + " = " + v });
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }
}
