// Stand-in for BepInEx's ConfigFile: binds settings to a BepInEx-style .cfg file ("[Section]"
// headers, "## description" comments, "Key = value" lines). Bind takes a value that a user wrote in
// the file (parsed with the invariant culture, clamped to the setting's range) and writes the file
// back with every setting, keeping the lines of settings that nobody bound.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string Section, string Key), string> _orphanedEntries = new Dictionary<(string, string), string>();
        private readonly BepInPlugin _ownerMetadata;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        private string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase existing))
            {
                return existing as ConfigEntry<T> ?? throw new ArgumentException($"{section}.{key} is bound as {existing.SettingType.Name}.");
            }

            var entry = new ConfigEntry<T>(this, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_orphanedEntries.Remove((section, key), out string text))
            {
                entry.SetSerializedValue(text);
            }

            _entries[(section, key)] = entry;
            Save();
            return entry;
        }

        // Reads the file again: bound settings take its values, other lines are kept for saving.
        private void Reload()
        {
            _orphanedEntries.Clear();
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#", StringComparison.Ordinal) && equals > 0)
                {
                    (string, string) definition = (section, line.Substring(0, equals).Trim());
                    string value = line.Substring(equals + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        _orphanedEntries[definition] = value;
                    }
                }
            }
        }

        // Writes every setting, sections and keys in order, creating the folder when missing.
        internal void Save()
        {
            var text = new StringBuilder();
            if (_ownerMetadata != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                text.AppendLine($"## Plugin GUID: {_ownerMetadata.GUID}").AppendLine();
            }

            var lines = _entries.Select(e => (Definition: e.Key, Entry: e.Value, Value: e.Value.GetSerializedValue()))
                .Concat(_orphanedEntries.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, o.Value)));
            foreach (var section in lines.GroupBy(l => l.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                if (section.Key.Length > 0)
                {
                    text.AppendLine($"[{section.Key}]").AppendLine();
                }

                foreach (var line in section.OrderBy(l => l.Definition.Key, StringComparer.Ordinal))
                {
                    line.Entry?.WriteDescription(text);
                    text.AppendLine($"{line.Definition.Key} = {line.Value}").AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Serialize(object value) => value switch
        {
            null => "",
            bool flag => flag ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static bool TryDeserialize(string text, Type type, out object value)
        {
            try
            {
                value = type == typeof(string) ? text
                    : type == typeof(bool) ? (bool.TryParse(text, out bool flag) ? flag : null)
                    : type.IsEnum ? (Enum.TryParse(type, text, true, out object parsed) ? parsed : null)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
            {
                value = null;
            }

            return value != null;
        }
    }
}
