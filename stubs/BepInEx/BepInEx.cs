// Stand-in for the BepInEx plug-in loader's library: plug-in base class and attribute, config file with entries, log source, paths.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    /// <summary>
    /// The folder comes from the working directory in this stub, while BepInEx builds ConfigPath
    /// from the game's root folder, so the two agree only when the game is started from its own
    /// folder.
    /// </summary>
    public static class Paths
    {
        /// BepInEx/config under the game's working folder.
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;

        private BepInPlugin Info => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        /// <summary>
        /// Config is made here on first use from the BepInPlugin attribute, while BepInEx's
        /// BaseUnityPlugin makes it in its constructor.
        /// </summary>
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true);
        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Name);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Write(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal ConfigFile File;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public T Value
        {
            get => _value;
            set
            {
                // No SettingChanged event is raised here and no acceptable-value range clamps the
                // value, unlike BepInEx's ConfigEntry.
                if (Equals(_value, value)) return;
                _value = value;
                File.Save();
            }
        }

        public override object BoxedValue { get => _value; set => Value = (T)value; }
    }

    /// Settings kept in a plain text file: [Section] headers, `# ` comment lines, `Key = Value` lines.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string, string), string> _read = new();

        /// <summary>
        /// saveOnInit is ignored in this stub: a missing file is first written by Bind or a value
        /// change, whereas BepInEx writes it at once when the flag is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (!System.IO.File.Exists(_path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Section and key are not checked for characters such as '=', '[', ']' or line breaks,
        /// which BepInEx rejects with an ArgumentException.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var found = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (found != null) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, File = this };
            entry.BoxedValue = _read.TryGetValue((section, key), out string text) && TryParse(text, out T parsed) ? parsed : defaultValue;
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static bool TryParse<T>(string text, out T value)
        {
            try
            {
                value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                value = default;
                return false;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in group)
                {
                    text.Append("## ").Append(entry.Description).Append('\n');
                    text.Append("# Default value: ").Append(Format(entry.DefaultValue)).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(Format(entry.BoxedValue)).Append("\n\n");
                }
            }
            // Entries read from the file but not bound (yet) are kept, so nothing is lost between versions.
            foreach (var left in _read.Where(r => !_entries.Any(e => e.Section == r.Key.Item1 && e.Key == r.Key.Item2)).GroupBy(r => r.Key.Item1))
            {
                text.Append('[').Append(left.Key).Append("]\n\n");
                foreach (var pair in left) text.Append(pair.Key.Item2).Append(" = ").Append(pair.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            System.IO.File.WriteAllText(_path, text.ToString());
        }

        private static string Format(object value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();
    }
}
