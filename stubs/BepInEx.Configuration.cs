// Stand-in for the BepInEx loader's configuration (a small working replacement). The file is a
// plain "[Section]" / "Key = value" text that a user can edit: Bind takes the value already in the
// file, else the default, and writes the file with every setting bound so far.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file, by "section/key", that no Bind has claimed yet.</summary>
        private readonly Dictionary<string, string> m_orphans = new Dictionary<string, string>();

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            ConfigFilePath = configPath;
            m_owner = owner;
            if (!File.Exists(configPath))
                return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    m_orphans[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            string id = section + "/" + key;
            if (m_orphans.TryGetValue(id, out string text))
            {
                m_orphans.Remove(id);
                entry.SetSerializedValue(text);
            }
            // Binding a section and key again here replaces the old entry with a new one. BepInEx
            // instead returns the entry already bound for that section and key.
            m_entries.RemoveAll(e => e.Section == section && e.Key == key);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Writes every bound setting, by section, with its description as a comment, then
        /// the values from the file that nothing has bound, so none is lost.</summary>
        public void Save()
        {
            List<string> lines = new List<string>
            {
                $"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}",
                $"## Plugin GUID: {m_owner.GUID}",
            };
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add(string.Empty);
                lines.Add($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add(string.Empty);
                    lines.Add("## " + entry.Description.Description);
                    lines.Add($"# Default value: {ConfigEntryBase.Serialize(entry.DefaultValue)}");
                    lines.Add($"{entry.Key} = {entry.GetSerializedValue()}");
                }
            }
            foreach (KeyValuePair<string, string> orphan in m_orphans)
            {
                int slash = orphan.Key.IndexOf('/');
                lines.Add(string.Empty);
                lines.Add($"[{orphan.Key.Substring(0, slash)}]");
                lines.Add($"{orphan.Key.Substring(slash + 1)} = {orphan.Value}");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>Takes the value from its text in the file; text that does not parse leaves the
        /// value as it is.</summary>
        public void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = DefaultValue is KeyboardShortcut
                    ? new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true))
                    : Convert.ChangeType(text, DefaultValue.GetType(), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                System.Console.WriteLine($"[Warning:BepInEx] Config value of {Section}/{Key} could not be read: {text}");
            }
        }

        internal static string Serialize(object value)
        {
            if (value is bool b)
                return b ? "true" : "false";
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? string.Empty;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description)
        {
            Value = defaultValue;
        }

        /// <summary>A value outside the setting's acceptable range is brought into it.</summary>
        public T Value
        {
            get => m_value;
            // Setting Value in this stub only clamps and stores it: it raises no change event and
            // never writes the file. BepInEx raises SettingChanged and, with its default
            // save-on-set, saves the file.
            set => m_value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            if (MaxValue.CompareTo(value) < 0)
                return MaxValue;
            return value;
        }
    }

    /// <summary>A hotkey; written to the file as its key's name, e.g. "Y".</summary>
    public struct KeyboardShortcut
    {
        /// <summary>
        /// This stub keeps and checks one key only. The BepInEx shortcut also holds modifier keys,
        /// which IsDown requires to be held and which are written into the saved text.
        /// </summary>
        public KeyboardShortcut(KeyCode mainKey)
        {
            MainKey = mainKey;
        }

        public KeyCode MainKey { get; }

        /// <summary>True in the frame in which the key went down.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);

        public override string ToString() => MainKey.ToString();
    }
}
