// Stand-in for the BepInEx loader (BepInEx.dll): a plug-in's settings file, <GUID>.cfg under the
// config folder, with its entries read back, written when missing and clamped to their ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        // Entry values as written in the file, by "section\nkey"; entries no plug-in binds are kept.
        private readonly SortedDictionary<string, string> values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            path = configPath;
            owner = ownerMetadata;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Section and key are not checked here for characters such as '=', square brackets or
            // line breaks, whereas BepInEx throws an ArgumentException on them.
            string id = section + "\n" + key;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            // Binding the same section and key again builds a new entry that replaces the old one
            // in this stub, whereas BepInEx hands back the entry already bound.
            entries[id] = entry;
            string text;
            if (values.TryGetValue(id, out text))
            {
                try { entry.SetFromFile(text); }
                catch (Exception) { /* an unreadable value keeps the default */ }
            }
            else Save();
            return entry;
        }

        internal static string Write(object value) { return Convert.ToString(value, CultureInfo.InvariantCulture); }

        internal static object Read(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal void Save()
        {
            foreach (KeyValuePair<string, ConfigEntryBase> entry in entries) values[entry.Key] = Write(entry.Value.BoxedValue);
            var text = new StringBuilder();
            text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n');
            text.Append("## Plugin GUID: ").Append(owner.GUID).Append('\n');
            string section = null;
            foreach (KeyValuePair<string, string> value in values)
            {
                string[] id = value.Key.Split('\n');
                if (id[0] != section) text.Append('\n').Append('[').Append(section = id[0]).Append("]\n");
                ConfigEntryBase entry;
                if (entries.TryGetValue(value.Key, out entry))
                {
                    text.Append("\n## ").Append(entry.Description.Description).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(Write(entry.DefaultValue)).Append('\n');
                    if (entry.Description.AcceptableValues != null) text.Append("# Acceptable value range: ").Append(entry.Description.AcceptableValues).Append('\n');
                }
                text.Append(id[1]).Append(" = ").Append(value.Value).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; private set; }
        public Type SettingType { get; private set; }
        public object DefaultValue { get; private set; }
        public ConfigDescription Description { get; private set; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        public override object BoxedValue { get { return value; } }

        // A changed value is clamped and saved to the file.
        public T Value
        {
            get { return value; }
            // Unlike BepInEx, no SettingChanged event is raised when the value changes; the stub
            // only clamps the value and saves the file.
            set
            {
                T clamped = Clamp(value);
                if (Equals(clamped, this.value)) return;
                this.value = clamped;
                ConfigFile.Save();
            }
        }

        internal void SetFromFile(string text) { value = Clamp((T)ConfigFile.Read(text, typeof(T))); }

        private T Clamp(T candidate)
        {
            AcceptableValueBase range = Description.AcceptableValues;
            return range == null ? candidate : (T)range.Clamp(candidate);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any pair of bounds, unlike BepInEx, which throws when the minimum is
        /// not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; private set; }
        public T MaxValue { get; private set; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToString() { return "From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue); }
    }
}
