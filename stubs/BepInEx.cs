// Stand-in for BepInEx, the plug-in loader (not served here): the plug-in base class with its logger
// and its config file at <config path>/<GUID>.cfg, which reads the saved values and saves on every
// bind and set. Only the members that RuneTraps and the example host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is thrown away in this stub; BepInEx keeps it to order plug-ins and to skip one
        /// whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "BepInEx/config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly string _section, _key;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key)
        {
            _file = file;
            _section = section;
            _key = key;
        }

        public T Value
        {
            get => _value;
            // Saves on every set, even of the same value, and raises no SettingChanged event;
            // BepInEx skips an unchanged value and saves only when SaveOnConfigSet is on.
            set
            {
                _value = value;
                _file.Set(_section, _key, value);
            }
        }
    }

    public class ConfigFile
    {
        // Section, then key, then the value as saved; sections in order, keys in the order first seen.
        private readonly SortedDictionary<string, Dictionary<string, string>> _values = new SortedDictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _descriptions = new Dictionary<string, string>();

        /// <summary>
        /// saveOnInit is ignored here, so a missing file is first written at the first bind;
        /// BepInEx writes it at once.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) Section(section)[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // A saved value wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var value = defaultValue;
            if (Section(section).TryGetValue(key, out var saved))
            {
                // A saved value that does not parse throws here, while BepInEx logs it and keeps
                // the default. Binding a key again also makes a new entry, where BepInEx returns
                // the existing one.
                value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), saved) : Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture));
            }
            _descriptions[section + "\n" + key] = configDescription?.Description;
            return new ConfigEntry<T>(this, section, key) { Value = value };
        }

        internal void Set(string section, string key, object value)
        {
            Section(section)[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            Save();
        }

        private Dictionary<string, string> Section(string name)
        {
            if (!_values.TryGetValue(name, out var keys)) _values[name] = keys = new Dictionary<string, string>();
            return keys;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _values)
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var kv in section.Value)
                {
                    if (_descriptions.TryGetValue(section.Key + "\n" + kv.Key, out var d) && d != null) text.AppendLine("## " + d);
                    text.AppendLine(kv.Key + " = " + kv.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
