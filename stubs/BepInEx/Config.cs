// Stand-in for BepInEx configuration (BepInEx.Configuration): entries bound to a .cfg file that is saved and read back. Not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are only trimmed here; BepInEx also rejects names containing characters
        /// such as '=' or a newline, which this stub accepts.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section.Trim(); Key = key.Trim(); }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }
    public class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description; }
        public string Description { get; }
    }
    // Text form of values in the file: bool, numbers, string and enums.
    static class Toml
    {
        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        internal static object Read(string s, Type t) => t.IsEnum ? Enum.Parse(t, s, true) : Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
    }
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = configDescription;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => Toml.Write(BoxedValue);
        // A value that can't be read as the setting's type is ignored with a warning; the entry keeps its value.
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = Toml.Read(value, SettingType); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            { StandIn.log.LogWarning($"Setting [{Definition.Section}] {Definition.Key}: \"{value}\" can't be read as {SettingType.Name} and is ignored"); }
        }
        internal void Write(TextWriter w)
        {
            foreach (var line in Description.Description.Split('\n')) if (line.Trim().Length > 0) w.WriteLine("## " + line.TrimEnd());
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + Toml.Write(DefaultValue));
            w.WriteLine($"{Definition.Key} = {GetSerializedValue()}");
        }
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(file, definition, typeof(T), defaultValue, description)
        { value = defaultValue; }
        T value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath); owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload(); else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T>(this, definition, defaultValue, new ConfigDescription(description));
            // Binding a key that is already bound replaces the entry here, whereas BepInEx returns
            // the existing entry instead.
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out string text)) { orphans.Remove(definition); entry.SetSerializedValue(text); }
            Save();
            return entry;
        }
        // Reads the file: bound entries take its values, the rest wait for their Bind.
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq));
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out var e)) e.SetSerializedValue(value); else orphans[def] = value;
            }
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var w = new StreamWriter(ConfigFilePath, false))
            {
                if (owner != null) { w.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}"); w.WriteLine($"## Plugin GUID: {owner.GUID}"); w.WriteLine(); }
                foreach (var section in entries.Keys.Concat(orphans.Keys).GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine($"[{section.Key}]"); w.WriteLine();
                    foreach (var def in section.OrderBy(d => d.Key, StringComparer.Ordinal))
                    {
                        if (entries.TryGetValue(def, out var e)) e.Write(w); else w.WriteLine($"{def.Key} = {orphans[def]}");
                        w.WriteLine();
                    }
                }
            }
        }
    }
}
