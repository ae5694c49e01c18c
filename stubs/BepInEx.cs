/*
 * Stands in for BepInEx, the game's plug-in loader; no registry serves it. A plug-in reads its
 * metadata from its own BepInPlugin attribute, logs to the console, and keeps its settings in a
 * real <GUID>.cfg file under Paths.ConfigPath.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// This attribute carries only the three values the stub uses, and nothing outside the stub
    /// reads them.
    /// </summary>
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx/config under the game's folder, which here is the running program's folder;
        /// the tests point it elsewhere.
        /// </summary>
        public static string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels here. BepInEx's LogLevel is a flags enum with more, such as Fatal, Message
    /// and Debug.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
    }

    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }

        public void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }

        public void LogError(object data)
        {
            Log(LogLevel.Error, data);
        }

        private void Log(LogLevel level, object data)
        {
            Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// The file's lines: "[Section]", "## description", "Key = value".
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> readValues = new Dictionary<string, string>();
        private readonly List<(string section, string key, string description, Func<object> value)> bound = new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']');
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    readValues[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// A value in the file wins over the default (an unreadable one is replaced by it), and the
        /// file is written back with every bound entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call makes a new entry, so binding the same section and key twice writes that
            // key twice in the file. BepInEx instead returns the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            if (readValues.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    entry.Value = defaultValue;
                }
            }
            bound.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            List<string> lines = new List<string>();
            foreach (var group in bound.GroupBy(setting => setting.section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var setting in group)
                {
                    lines.Add("");
                    // Only the description is written above the key. BepInEx also writes the
                    // setting's type and default value as comments.
                    lines.Add($"## {setting.description}");
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "{0} = {1}", setting.key, setting.value()));
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here neither saves the file nor raises an event. BepInEx's ConfigEntry
        /// saves on set by default and raises SettingChanged.
        /// </summary>
        public T Value { get; set; }
    }
}
