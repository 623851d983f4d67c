// Stand-in for BepInEx: the plug-in attributes and base class, a console log
// and the .cfg config file with its entries and keyboard shortcuts.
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
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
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
        /// <summary>
        /// Version is kept as the string given, whereas BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// DependencyFlags here has only HardDependency; the BepInEx enum also has SoftDependency.
        /// </summary>
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1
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
        /// <summary>
        /// Only Location is kept here; the BepInEx PluginInfo also carries the plug-in's metadata
        /// and its instance.
        /// </summary>
        public string Location;
    }

    public static class Paths
    {
        // The host (example, tests) points this elsewhere.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Each message goes straight to standard output, while BepInEx hands it to its registered log
    /// listeners; this stub also offers only the Info, Warning and Error levels, not LogDebug,
    /// LogMessage or LogFatal.
    /// </summary>
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        // One line as BepInEx's console shows it: the level padded to 7.
        private void Write(string level, object data)
        {
            Console.Out.WriteLine($"[{level,-7}:{_sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    // What the file needs of an entry of any type to write it.
    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        string Description { get; }
        string TypeName { get; }
        string DefaultText { get; }
        string ValueText { get; }
    }

    public class ConfigFile
    {
        // A value the file held for a key nothing has bound (yet); kept on save.
        private class Unbound
        {
            public string Section;
            public string Key;
            public string Value;
        }

        private readonly string _path;
        private readonly List<IConfigEntry> _entries = new List<IConfigEntry>();
        private readonly List<Unbound> _unbound = new List<Unbound>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(_path))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var bound = _entries.Find(e => e.Section == section && e.Key == key);
            if (bound != null)
            {
                return (ConfigEntry<T>)bound;
            }
            T value = defaultValue;
            var held = _unbound.Find(u => u.Section == section && u.Key == key);
            if (held != null)
            {
                _unbound.Remove(held);
                if (ConfigConvert.TryParse(held.Value, out T parsed))
                {
                    value = parsed;
                }
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, value, description);
            _entries.Add(entry);
            Save();
            return entry;
        }

        // Lines are [Section], # comments and Key = value (the key may hold spaces).
        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(_path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    _unbound.Add(new Unbound { Section = section, Key = line.Substring(0, eq).Trim(), Value = line.Substring(eq + 1).Trim() });
                }
            }
        }

        // Writes every bound entry, then the unbound values, grouped by section.
        internal void Save()
        {
            var sections = _entries.Select(e => e.Section).Concat(_unbound.Select(u => u.Section)).Distinct();
            using (var w = new StringWriter(CultureInfo.InvariantCulture))
            {
                foreach (var section in sections)
                {
                    w.WriteLine($"[{section}]");
                    w.WriteLine();
                    foreach (var e in _entries.Where(e => e.Section == section))
                    {
                        w.WriteLine("## " + (e.Description ?? "").Replace("\n", "\n## "));
                        w.WriteLine("# Setting type: " + e.TypeName);
                        w.WriteLine("# Default value: " + e.DefaultText);
                        w.WriteLine($"{e.Key} = {e.ValueText}");
                        w.WriteLine();
                    }
                    foreach (var u in _unbound.Where(u => u.Section == section))
                    {
                        w.WriteLine($"{u.Key} = {u.Value}");
                        w.WriteLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                File.WriteAllText(_path, w.ToString());
            }
        }
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile _file;
        private readonly string _section;
        private readonly string _key;
        private readonly T _default;
        private readonly string _description;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, T value, string description)
        {
            _file = file;
            _section = section;
            _key = key;
            _default = defaultValue;
            _value = value;
            _description = description;
        }

        // BepInEx saves the whole file on every set.
        public T Value
        {
            get { return _value; }
            set
            {
                // Unlike BepInEx, setting the value raises no SettingChanged event.
                _value = value;
                _file.Save();
            }
        }

        string IConfigEntry.Section => _section;
        string IConfigEntry.Key => _key;
        string IConfigEntry.Description => _description;
        string IConfigEntry.TypeName => typeof(T).Name;
        string IConfigEntry.DefaultText => ConfigConvert.ToText(_default);
        string IConfigEntry.ValueText => ConfigConvert.ToText(_value);
    }

    // Values to and from the file's text: invariant numbers, enums by name.
    internal static class ConfigConvert
    {
        public static string ToText(object value)
        {
            switch (value)
            {
                case KeyboardShortcut shortcut:
                    return shortcut.Serialize();
                case bool b:
                    return b ? "true" : "false";
                case float f:
                    return f.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value?.ToString() ?? "";
            }
        }

        public static bool TryParse<T>(string text, out T value)
        {
            value = default(T);
            try
            {
                object parsed;
                if (typeof(T) == typeof(string))
                {
                    parsed = text;
                }
                else if (typeof(T) == typeof(KeyboardShortcut))
                {
                    parsed = KeyboardShortcut.Deserialize(text);
                }
                else if (typeof(T).IsEnum)
                {
                    parsed = Enum.Parse(typeof(T), text, true);
                }
                else
                {
                    parsed = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                value = (T)parsed;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        // Keys that must not be held unless the shortcut names them.
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand
        };

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        // "T + LeftAlt": the main key first; Empty is "".
        public string Serialize()
        {
            if (MainKey == KeyCode.None)
            {
                return "";
            }
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var keys = str.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
                return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception)
            {
                return Empty;
            }
        }

        // True in the frame the main key goes down while exactly the named modifiers are held.
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey))
            {
                return false;
            }
            var modifiers = Modifiers;
            var mainKey = MainKey;
            return modifiers.All(Input.GetKey)
                && !ModifierKeys.Any(k => k != mainKey && !modifiers.Contains(k) && Input.GetKey(k));
        }
    }
}
