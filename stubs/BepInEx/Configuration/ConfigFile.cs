// Stand-in for BepInEx's ConfigFile: the settings of one plugin, bound by section and key, written
// to and read from a .cfg text file (sections, "## description", "# Setting type:", "# Default
// value:", "# Acceptable values/range", "Key = Value"). A value in the file that nothing has bound
// yet is kept, handed to the Bind that asks for it, and written back by Save.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly BepInPlugin owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private bool binding;
        private bool reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When true (the default), every change of a value and every Bind saves the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        /// <summary>The entry holds the value saved in the file, else the default; a second Bind returns the same entry.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // Any T is accepted and later converted through ConfigValueText; BepInEx throws
            // ArgumentException when Bind asks for a type its converter does not support.
            if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"{configDefinition} is already bound as {existing.SettingType}.");
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries.Add(configDefinition, entry);
            if (orphans.TryGetValue(configDefinition, out string text))
            {
                orphans.Remove(configDefinition);
                binding = true;
                try { entry.SerializedValue = text; }
                catch (Exception) { /* an unreadable value keeps the default */ }
                finally { binding = false; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values, the others are kept for their Bind.</summary>
        public void Reload()
        {
            // Values kept from an earlier read are not cleared first, and no event follows the
            // read, unlike BepInEx, which clears its orphaned entries and then raises
            // ConfigReloaded.
            reloading = true;
            try
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (equals <= 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                    string value = line.Substring(equals + 1).Trim();
                    if (!entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        orphans[definition] = value;
                        continue;
                    }
                    try { entry.SerializedValue = value; }
                    catch (Exception) { /* an unreadable value leaves the entry as it is */ }
                }
            }
            finally
            {
                reloading = false;
            }
        }

        /// <summary>Writes every entry, and the values read for entries not bound yet, by section.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                text.AppendLine($"## Plugin GUID: {owner.GUID}");
                text.AppendLine();
            }
            var lines = entries.Values.Select(entry => (entry.Definition, Text: Describe(entry)))
                .Concat(orphans.Select(orphan => (Definition: orphan.Key, Text: $"{orphan.Key.Key} = {orphan.Value}")));
            foreach (var section in lines.GroupBy(line => line.Definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]");
                text.AppendLine();
                foreach (var line in section)
                {
                    text.AppendLine(line.Text);
                    text.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static string Describe(ConfigEntryBase entry)
        {
            var text = new StringBuilder();
            if (!string.IsNullOrEmpty(entry.Description.Description))
                foreach (string line in entry.Description.Description.Split('\n')) text.AppendLine("## " + line.TrimEnd('\r'));
            text.AppendLine("# Setting type: " + entry.SettingType.Name);
            text.AppendLine("# Default value: " + ConfigValueText.Write(entry.DefaultValue, entry.SettingType));
            if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
            else if (entry.SettingType.IsEnum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
            text.Append($"{entry.Definition.Key} = {entry.SerializedValue}");
            return text.ToString();
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            if (binding) return;
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !reloading) Save();
        }
    }

    /// <summary>Turns setting values into the text of a .cfg file and back.</summary>
    internal static class ConfigValueText
    {
        internal static string Write(object value, Type type)
        {
            // Only backslash, line feed and carriage return are escaped; BepInEx escapes more
            // characters, such as tabs and quotes.
            if (type == typeof(string)) return ((string)value ?? string.Empty).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            // Any other type goes through Convert.ChangeType; BepInEx reads only the types
            // registered with its converter.
            return Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { result.Append(c); continue; }
                char next = text[++i];
                result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
            }
            return result.ToString();
        }
    }
}
