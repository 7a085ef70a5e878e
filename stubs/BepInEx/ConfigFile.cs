// Working replacement for the loader's config file: binds settings and reads/writes them as a .cfg text file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => Section.GetHashCode() ^ (Key.GetHashCode() * 397);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }

        public ConfigDescription(string description)
        {
            Description = description ?? "";
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        // Values read from the file for keys nothing has bound yet, kept so a later Bind picks them up and Save keeps them.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            }
            if (entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same)
                {
                    return same;
                }
                throw new ArgumentException("The setting " + definition + " is already bound with type " + existing.SettingType);
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? ConfigDescription.Empty);
            entries[definition] = entry;
            order.Add(definition);
            if (orphans.TryGetValue(definition, out string text))
            {
                entry.SetSerializedValue(text);
                orphans.Remove(definition);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(configDefinition, out ConfigEntryBase found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
            => TryGetEntry(new ConfigDefinition(section, key), out entry);

        /// <summary>
        /// Unlike BepInEx, this stub raises no ConfigReloaded event after reading the file.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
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
                if (eq < 0)
                {
                    continue;
                }
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    orphans[definition] = value;
                }
            }
        }

        /// <summary>
        /// Unlike BepInEx, this stub writes no opening lines naming the owning plug-in, its version
        /// and its GUID, because its file has no owner.
        /// </summary>
        public void Save()
        {
            var sections = new SortedDictionary<string, StringBuilder>(StringComparer.Ordinal);
            StringBuilder Section(string name)
            {
                if (!sections.TryGetValue(name, out StringBuilder sb))
                {
                    sections[name] = sb = new StringBuilder();
                }
                return sb;
            }
            foreach (ConfigDefinition definition in order)
            {
                ConfigEntryBase entry = entries[definition];
                Section(definition.Section).Append(entry.Header).Append(definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
            }
            foreach (KeyValuePair<ConfigDefinition, string> orphan in orphans)
            {
                Section(orphan.Key.Section).Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append("\n\n");
            }
            var text = new StringBuilder();
            foreach (KeyValuePair<string, StringBuilder> section in sections)
            {
                text.Append('[').Append(section.Key).Append("]\n\n").Append(section.Value);
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>
        /// Unlike BepInEx, no file-wide SettingChanged event is raised before the save; only the
        /// entry's own event fires.
        /// </summary>
        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }

    // Text form of the setting types the plug-in binds; floats use the invariant culture.
    internal static class TomlConverter
    {
        /// <summary>
        /// BepInEx's converter also handles the other integer widths, decimal and Unity's colour,
        /// vector and quaternion types; this stub accepts only the listed types, so binding any
        /// other type throws.
        /// </summary>
        public static bool CanConvert(Type type)
            => type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float)
                || type == typeof(double) || type == typeof(long) || type.IsEnum || type == typeof(KeyboardShortcut);

        public static string ToText(object value, Type type)
        {
            switch (value)
            {
                case string s:
                    // Only backslash, newline, carriage return and tab are escaped here; BepInEx
                    // also escapes quotes and the other control characters.
                    return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case bool b:
                    return b ? "true" : "false";
                case float f:
                    return f.ToString(CultureInfo.InvariantCulture);
                case double d:
                    return d.ToString(CultureInfo.InvariantCulture);
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value?.ToString() ?? "";
            }
        }

        public static object FromText(string text, Type type)
        {
            if (type == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\\' && i + 1 < text.Length)
                    {
                        char n = text[++i];
                        sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                return sb.ToString();
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type == typeof(int))
            {
                return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(long))
            {
                return long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(float))
            {
                return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (type == typeof(double))
            {
                return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            throw new ArgumentException("Type " + type + " is not supported by the config system.");
        }
    }
}
