// Stands in for BepInEx 5's ConfigFile and ConfigEntry (BepInEx.Configuration): settings bound by
// section and key, read from and written to BepInEx's .cfg text format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            // Unlike BepInEx, which throws when a description's AcceptableValues are for a
            // different type than the setting, this stub accepts such a description, and the
            // mismatch only shows when Clamp casts its result.
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        internal string GetSerializedValue() => ConfigText.Write(BoxedValue, SettingType);

        /// <summary>Takes a value from the file; text that doesn't parse is ignored with a warning.</summary>
        internal void SetSerializedValue(string text)
        {
            try { BoxedValue = ConfigText.Read(text, SettingType); }
            catch (Exception ex)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + ex.Message + "; Value: " + text);
            }
        }

        /// <summary>The comment lines above "Key = Value".</summary>
        internal void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Split('\n'))
                    writer.WriteLine("## " + line.TrimEnd('\r'));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + ConfigText.Write(DefaultValue, SettingType));
            // For an enum marked [Flags], BepInEx also writes a line saying that several values
            // can be set at once, separated by commas; this stub writes only the list of names.
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }

        protected T Clamp<T>(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>Setting clamps to the acceptable values; a change raises SettingChanged and saves when SaveOnConfigSet.</summary>
        public T Value
        {
            get => value;
            set
            {
                T next = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, next)) return;
                this.value = next;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        readonly BepInPlugin owner;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        // Values read from the file for settings not bound yet, kept as raw text.
        readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            this.owner = owner;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Whether setting a value writes the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// The entry for section/key: the same one when bound before, else a new one that takes the
        /// value the file holds for it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigText.Supports(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            var definition = new ConfigDefinition(section, key);
            lock (entries)
            {
                if (entries.TryGetValue(definition, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                        "Setting " + definition + " is already bound as " + existing.SettingType.Name + ", not " + typeof(T).Name);
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                entries.Add(definition, entry);
                order.Add(definition);
                if (orphaned.TryGetValue(definition, out string text))
                {
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    try { entry.SetSerializedValue(text); }
                    finally { SaveOnConfigSet = save; }
                    orphaned.Remove(definition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Writes every setting, bound or orphaned, grouped by section in sorted order.</summary>
        public void Save()
        {
            lock (entries)
            {
                var lines = order.Select(d => (d, entries[d], entries[d].GetSerializedValue()))
                    .Concat(orphaned.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (owner != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                        writer.WriteLine("## Plugin GUID: " + owner.GUID);
                        writer.WriteLine();
                    }
                    foreach (var section in lines.GroupBy(l => l.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        writer.WriteLine();
                        foreach (var (definition, entry, text) in section)
                        {
                            entry?.WriteDescription(writer);
                            writer.WriteLine(definition.Key + " = " + text);
                            writer.WriteLine();
                        }
                    }
                }
            }
        }

        /// <summary>Reads "[Section]" and "Key = Value" lines; '#' lines are comments.</summary>
        void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0 || section.Length == 0) continue;
                ConfigDefinition definition;
                try { definition = new ConfigDefinition(section, line.Substring(0, eq).Trim()); }
                catch (ArgumentException) { continue; }
                string text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(text);
                else orphaned[definition] = text;
            }
        }
    }

    /// <summary>The .cfg text form of each supported setting type.</summary>
    static class ConfigText
    {
        /// <summary>
        /// BepInEx's converter also handles the other integer types, double, decimal and Unity's
        /// Color, Vector2, Vector3, Vector4 and Quaternion; this stub accepts only bool, int,
        /// float, string, KeyboardShortcut and enums, so Bind throws here for settings the library
        /// would take.
        /// </summary>
        internal static bool Supports(Type type) =>
            type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string)
            || type == typeof(KeyboardShortcut) || type.IsEnum;

        internal static string Write(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (type.IsEnum) return value.ToString();
            throw new ArgumentException("Unsupported setting type " + type);
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            throw new ArgumentException("Unsupported setting type " + type);
        }

        // Strings keep to one line: backslash, tab and line breaks are written as escapes.
        static string Escape(string text) =>
            text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");

        /// <summary>
        /// BepInEx also escapes and unescapes quote marks and more control characters, such as \0,
        /// \a, \b, \f and \v. Here only \t, \r and \n are turned back into control characters. Any
        /// other escaped character is kept without its backslash, so \" reads as a plain quote, and
        /// a backslash at the very end stays as it is.
        /// </summary>
        static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { sb.Append(c); continue; }
                char n = text[++i];
                sb.Append(n == 't' ? '\t' : n == 'r' ? '\r' : n == 'n' ? '\n' : n);
            }
            return sb.ToString();
        }
    }
}
