// Stand-in for Risk of Options (the mod-settings menu): per-mod pages of options bound to config entries. Not the real product.
using System.Collections.Generic;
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
        public string Description;
        public Sprite Icon;
        public readonly List<BaseOption> Options = new List<BaseOption>();
    }
    public static class ModSettingsManager
    {
        internal static readonly Dictionary<string, ModPage> pages = new Dictionary<string, ModPage>();
        static ModPage Page(string guid)
        {
            if (!pages.TryGetValue(guid, out var page)) pages[guid] = page = new ModPage();
            return page;
        }
        public static void SetModDescription(string description, string modGuid, string modName) => Page(modGuid).Description = description;
        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName) => Page(modGuid).Icon = iconSprite;
        /// <summary>
        /// This stub only stores the option on its mod's page, while Risk of Options also shows it
        /// as a control in the game's settings menu.
        /// </summary>
        public static void AddOption(BaseOption option, string modGuid, string modName) => Page(modGuid).Options.Add(option);
    }
    // The host's part: what the settings menu shows, read back by the example and tests.
    public static class StandIn
    {
        public static ModPage Page(string modGuid) => ModSettingsManager.pages.TryGetValue(modGuid, out var p) ? p : null;
    }
}
namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig { public bool restartRequired; }
    public class CheckBoxConfig : BaseOptionConfig { }
    public class IntSliderConfig : BaseOptionConfig { public int min, max; }
    public class StepSliderConfig : BaseOptionConfig { public float min, max, increment; public string formatString = "{0}"; }
}
namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public abstract ConfigEntryBase ConfigEntry { get; }
        public abstract BaseOptionConfig Config { get; }
        public string Name => ConfigEntry.Definition.Key;
        public string Description => ConfigEntry.Description.Description;
    }
    public class CheckBoxOption : BaseOption
    {
        readonly ConfigEntry<bool> entry; readonly CheckBoxConfig config;
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) { entry = configEntry; this.config = config; }
        public override ConfigEntryBase ConfigEntry => entry;
        public override BaseOptionConfig Config => config;
        public bool Value { get => entry.Value; set => entry.Value = value; }
    }
    public class IntSliderOption : BaseOption
    {
        readonly ConfigEntry<int> entry; readonly IntSliderConfig config;
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) { entry = configEntry; this.config = config; }
        public override ConfigEntryBase ConfigEntry => entry;
        public override BaseOptionConfig Config => config;
    }
    public class StepSliderOption : BaseOption
    {
        readonly ConfigEntry<float> entry; readonly StepSliderConfig config;
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) { entry = configEntry; this.config = config; }
        public override ConfigEntryBase ConfigEntry => entry;
        public override BaseOptionConfig Config => config;
    }
}
