// Stand-in for BepInEx's configuration file, written for this project; it is not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file of [Section] blocks with "Key = value" lines. Values already in the file are
    /// read when their entry is bound; every bind or change writes the file back.
    /// </summary>
    public class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath))
                Read();
            if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase existing in entries)
            {
                if (existing.Section == section && existing.Key == key)
                    return (ConfigEntry<T>)existing;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (fileValues.TryGetValue((section, key), out string text))
                entry.SetSerialized(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Read()
        {
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                    fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        internal void Save()
        {
            StringBuilder text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                text.AppendLine("## Plugin GUID: " + owner.GUID);
                text.AppendLine();
            }
            // Only bound entries are written, unlike BepInEx, which also keeps the values of keys
            // no plug-in has bound; here such values drop out of the file at the next save, even
            // though later binds still find them among the values read at construction.
            List<ConfigEntryBase> sorted = new List<ConfigEntryBase>(entries);
            sorted.Sort((a, b) => string.CompareOrdinal(a.Section, b.Section));
            string section = null;
            foreach (ConfigEntryBase entry in sorted)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    text.AppendLine("[" + section + "]");
                    text.AppendLine();
                }
                text.AppendLine("## " + entry.Description);
                text.AppendLine("# Setting type: " + entry.SettingType.Name);
                text.AppendLine("# Default value: " + entry.Serialize(entry.BoxedDefault));
                text.AppendLine(entry.Key + " = " + entry.Serialize(entry.BoxedValue));
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public string Section { get; }

        public string Key { get; }

        public string Description { get; }

        public abstract Type SettingType { get; }

        public abstract object BoxedValue { get; }

        public abstract object BoxedDefault { get; }

        internal string Serialize(object value)
        {
            if (value is bool flag)
                return flag ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A value that does not parse as the setting's type leaves the entry at its current value.
        /// </summary>
        internal abstract void SetSerialized(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public T DefaultValue { get; }

        public T Value
        {
            get { return value; }
            // This stub saves on every set, even when the value is unchanged, and raises no
            // SettingChanged event, unlike BepInEx, which skips an unchanged value and raises that
            // event.
            set
            {
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override Type SettingType => typeof(T);

        public override object BoxedValue => value;

        public override object BoxedDefault => DefaultValue;

        internal override void SetSerialized(string text)
        {
            // A text that does not convert is ignored silently here, and only these three
            // exception types are caught, unlike BepInEx, which catches any parse failure and logs
            // a warning.
            try
            {
                value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception exception) when (exception is FormatException || exception is InvalidCastException || exception is OverflowException)
            {
            }
        }
    }
}
