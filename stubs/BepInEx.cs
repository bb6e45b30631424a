// Stand-in for the BepInEx mod loader: plug-in attributes and base class, the chainloader's list
// of loaded plug-ins, console logging, and a ConfigFile that reads and writes a real file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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
    public sealed class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;

        public string IncompatibilityGUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>A loaded plug-in as the chainloader lists it.</summary>
    public class PluginInfo
    {
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Config lives at BepInEx/config/&lt;guid&gt;.cfg under the working folder.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            // The path is built from the working folder, whereas BepInEx builds it from its own
            // config folder, Paths.ConfigPath.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", meta.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Nothing fills this dictionary in the stub, so it stays empty unless code adds to it. In
        /// BepInEx, the chainloader lists every loaded plug-in here by GUID.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Messages go straight to the console, whereas a BepInEx log source hands each message to
        /// the registered log listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();

        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description) => _value = defaultValue;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                // AcceptableValues are never applied here, so a value outside an
                // AcceptableValueList is stored as given. BepInEx clamps the value to an
                // acceptable one before this check and also raises the file's own SettingChanged
                // event.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override string GetSerializedValue() =>
            _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);

        /// <summary>Text that does not parse as T leaves the value as it was.</summary>
        public override void SetSerializedValue(string value)
        {
            try
            {
                // Only FormatException is caught here. Text that overflows T, or a T that
                // Convert.ChangeType cannot produce from a string (such as an enum), throws
                // instead. BepInEx logs a warning in those cases and keeps the old value.
                Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }
        }
    }

    /// <summary>
    /// Settings bound to one file: "[Section]", "# description" and "Key = value" lines. Values
    /// that no Bind has claimed are kept as orphans and written back on Save.
    /// </summary>
    public class ConfigFile
    {
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        private Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>Raised once a Reload has read the whole file.</summary>
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>Binding a definition again returns its entry; an orphan's text becomes its value.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (Entries.TryGetValue(configDefinition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription ?? new ConfigDescription(""));
            Entries[configDefinition] = entry;
            if (OrphanedEntries.Remove(configDefinition, out string text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Re-reads the file: bound entries take its values, the rest become orphans.</summary>
        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (Entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[definition] = value;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes sections in the order they were first bound, orphans after them.</summary>
        public void Save()
        {
            var sections = new List<string>();
            var lines = new Dictionary<string, StringBuilder>();
            void Add(ConfigDefinition definition, string description, string value)
            {
                if (!lines.TryGetValue(definition.Section, out StringBuilder text))
                {
                    sections.Add(definition.Section);
                    lines[definition.Section] = text = new StringBuilder();
                }
                if (!string.IsNullOrEmpty(description)) text.Append("# ").Append(description.Replace("\n", "\n# ")).AppendLine();
                text.Append(definition.Key).Append(" = ").Append(value).AppendLine().AppendLine();
            }
            foreach (ConfigEntryBase entry in Entries.Values) Add(entry.Definition, entry.Description.Description, entry.GetSerializedValue());
            foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries) Add(orphan.Key, null, orphan.Value);
            var file = new StringBuilder();
            // Sections are written in first-bound order, with only the description above each key.
            // BepInEx sorts sections by name and also writes the setting's type and default value.
            foreach (string section in sections) file.Append('[').Append(section).Append(']').AppendLine().AppendLine().Append(lines[section]);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, file.ToString());
        }
    }
}
