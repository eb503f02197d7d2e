// Stand-in for Risk of Options (the mod-settings menu): per-mod pages of options bound to config entries. Not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;
namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.0.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin { }
    public class ModPage
    {
        public string Guid, Name, Description;
        public Sprite Icon;
        public readonly List<BaseOption> Options = new List<BaseOption>();
    }
    public static class ModSettingsManager
    {
        internal static readonly Dictionary<string, ModPage> pages = new Dictionary<string, ModPage>();
        static ModPage Page(string guid, string name)
        {
            if (!pages.TryGetValue(guid, out var page)) pages[guid] = page = new ModPage { Guid = guid };
            page.Name = name;
            return page;
        }
        public static void SetModDescription(string description, string modGuid, string modName) => Page(modGuid, modName).Description = description;
        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName) => Page(modGuid, modName).Icon = iconSprite;
        public static void AddOption(BaseOption option, string modGuid, string modName)
        {
            var page = Page(modGuid, modName);
            if (page.Options.Exists(o => o.ConfigEntry == option.ConfigEntry)) return;
            option.ModGuid = modGuid; option.ModName = modName;
            page.Options.Add(option);
        }
    }
    // The host's part: what the settings menu shows, read back by the example and tests.
    public static class StandIn
    {
        public static bool RestartRequired { get; internal set; }
        public static ModPage Page(string modGuid) => ModSettingsManager.pages.TryGetValue(modGuid, out var p) ? p : null;
        public static void Reset() { ModSettingsManager.pages.Clear(); RestartRequired = false; }
    }
}
namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig { public bool restartRequired; }
    public class CheckBoxConfig : BaseOptionConfig { }
    public class IntSliderConfig : BaseOptionConfig { public int min = 0, max = 100; public string formatString = "{0}"; }
    public class StepSliderConfig : BaseOptionConfig { public float min = 0f, max = 100f, increment = 1f; public string formatString = "{0}"; }
}
namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public string ModGuid { get; internal set; }
        public string ModName { get; internal set; }
        public abstract ConfigEntryBase ConfigEntry { get; }
        public abstract BaseOptionConfig Config { get; }
        public string Name => ConfigEntry.Definition.Key;
        public string Description => ConfigEntry.Description.Description;
        // What the control shows for the entry's current value.
        public abstract string Text { get; }
        // The menu writes a value the player picked into the entry.
        protected void Write<T>(ConfigEntry<T> entry, T value)
        {
            if (EqualityComparer<T>.Default.Equals(entry.Value, value)) return;
            entry.Value = value;
            if (Config.restartRequired) StandIn.RestartRequired = true;
        }
    }
    public class CheckBoxOption : BaseOption
    {
        readonly ConfigEntry<bool> entry; readonly CheckBoxConfig config;
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) { entry = configEntry; this.config = config ?? new CheckBoxConfig(); }
        public override ConfigEntryBase ConfigEntry => entry;
        public override BaseOptionConfig Config => config;
        public bool Value { get => entry.Value; set => Write(entry, value); }
        public override string Text => Value ? "On" : "Off";
    }
    public class IntSliderOption : BaseOption
    {
        readonly ConfigEntry<int> entry; readonly IntSliderConfig config;
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) { entry = configEntry; this.config = config ?? new IntSliderConfig(); }
        public override ConfigEntryBase ConfigEntry => entry;
        public override BaseOptionConfig Config => config;
        public int Value { get => entry.Value; set => Write(entry, Math.Max(config.min, Math.Min(config.max, value))); }
        public override string Text => string.Format(CultureInfo.InvariantCulture, config.formatString, Value);
    }
    public class StepSliderOption : BaseOption
    {
        readonly ConfigEntry<float> entry; readonly StepSliderConfig config;
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) { entry = configEntry; this.config = config ?? new StepSliderConfig(); }
        public override ConfigEntryBase ConfigEntry => entry;
        public override BaseOptionConfig Config => config;
        // The slider snaps to min + n × increment within min..max.
        public float Value
        {
            get => entry.Value;
            set
            {
                float v = Mathf.Clamp(value, config.min, config.max);
                if (config.increment > 0f) v = Mathf.Min(config.max, config.min + Mathf.Round((v - config.min) / config.increment) * config.increment);
                Write(entry, (float)Math.Round(v, 6));
            }
        }
        public override string Text => string.Format(CultureInfo.InvariantCulture, config.formatString, Value);
    }
}
