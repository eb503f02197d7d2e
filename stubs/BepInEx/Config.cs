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
        public ConfigDefinition(string section, string key) { Section = section.Trim(); Key = key.Trim(); }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }
    public class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description ?? ""; }
        public string Description { get; }
    }
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }
    // Text form of values in the file: bool, numbers, string and enums.
    static class Toml
    {
        internal static bool Supports(Type t) => t.IsEnum || t == typeof(string) || t == typeof(bool) || (t.IsPrimitive && typeof(IConvertible).IsAssignableFrom(t)) || t == typeof(decimal);
        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        internal static object Read(string s, Type t) => t.IsEnum ? Enum.Parse(t, s, true) : t == typeof(string) ? s : Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
    }
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => Toml.Write(BoxedValue);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = Toml.Read(value, SettingType); }
            catch (Exception e) { ConfigFile.log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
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
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
    public class ConfigFile
    {
        internal static readonly Logging.ManualLogSource log = Logging.Logger.CreateLogSource("BepInEx");
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath); owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload(); else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key); var configDescription = new ConfigDescription(description);
            if (!Toml.Supports(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            if (entries.TryGetValue(definition, out var old))
                return old as ConfigEntry<T> ?? throw new InvalidOperationException($"{definition} is already bound as {old.SettingType.Name}.");
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out string text)) { orphans.Remove(definition); entry.SetSerializedValue(text); }
            if (SaveOnConfigSet) Save();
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
        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }
}
