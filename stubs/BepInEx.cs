// Stand-in for the BepInEx IL2CPP mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging,
// BepInEx.Unity.IL2CPP): the plug-in attribute, the plug-in base with its log and settings file, and the loader's
// start of a plug-in (StandIn.Loader).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPluginAttribute : Attribute
    {
        public BepInPluginAttribute(string guid, string name, string version) => (GUID, Name, Version) = (guid, name, version);

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>The log and the settings file, named after the plug-in's own attribute.</summary>
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPluginAttribute>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Info = 16 }

    /// <summary>Writes "[Level: Source] message" lines to the console.</summary>
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) => _source = source;

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level}: {_source}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A settings file: each section, each entry's description as a comment, and "Key = value".</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _saved = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : Enumerable.Empty<string>())
            {
                var equals = line.IndexOf('=');
                if (line.StartsWith('['))
                {
                    section = line.Trim('[', ']');
                }
                else if (!line.StartsWith('#') && equals > 0)
                {
                    _saved[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
                }
            }
        }

        public event EventHandler SettingChanged;

        /// <summary>The value already in the file, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = _saved.TryGetValue((section, key), out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            var entry = new ConfigEntry<T>(this, section, key, description, value);
            // Binding a section and key that are already bound adds a second entry here, and both
            // are written to the file. BepInEx instead returns the entry that is already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            return entry != null;
        }

        internal void Changed()
        {
            Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only bound entries are written, so a key that was read from the file but never bound is
        /// dropped. BepInEx writes such orphaned entries back to the file.
        /// </summary>
        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                text.Append($"[{section.Key}]\n\n");
                foreach (var e in section)
                {
                    text.Append($"# {e.Description}\n{e.Key} = {e.Text}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value) =>
            (_file, Section, Key, Description, _value) = (file, section, key, description, value);

        /// <summary>Setting it saves the file and raises the file's SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // This saves the file and raises SettingChanged even when the new value equals the
                // old one. BepInEx skips both when the value is unchanged.
                _value = value;
                _file.Changed();
            }
        }

        internal override string Text => _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);
    }
}

namespace StandIn
{
    using BepInEx;
    using BepInEx.Unity.IL2CPP;

    public static class Loader
    {
        /// <summary>As the loader starts a plug-in: made from its BepInPlugin class, then Load.</summary>
        public static BasePlugin Load(Assembly assembly)
        {
            var type = assembly.GetTypes().Single(t => t.GetCustomAttribute<BepInPluginAttribute>() != null);
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            plugin.Load();
            return plugin;
        }
    }
}
