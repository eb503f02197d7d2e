/*
 * Builds a Risk of Options settings page for a character mod: that mod's own config entries first,
 * then one list of entries shared by all characters. AddModMenu checks the BepInEx chainloader for
 * the Risk of Options plugin before touching the nested class, which holds every reference to that
 * library's types. Each Entry pairs a config with its slider range, step, restart flag and
 * optional display format. AddOne chooses a checkbox, int slider or step slider from the config's
 * value type.
 */
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CalvoTix
{
    /// <summary>
    /// Risk of Options settings menu, shared by every Dragon Ball fighter.
    /// </summary>
    public static class FighterSettings
    {
        /// <summary>
        /// Looked up in the chainloader's plugin table. If it does not match the key Risk of
        /// Options registers under, every menu is skipped without a message.
        /// </summary>
        public const string RiskOfOptionsGUID = "com.rune580.riskofoptions";

        /// <summary>Registers a settings page for a character mod: its own entries, then the
        /// shared ones. Does nothing when Risk of Options isn't installed.</summary>
        public static void AddModMenu(string modGuid, string modName, string description,
            Sprite icon, params Entry[] characterEntries)
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(RiskOfOptionsGUID))
                return;
            // Any exception while building the page is logged with the mod name and not rethrown,
            // so a menu failure does not stop the character mod loading.
            try
            {
                RiskOfOptionsMenu.Add(modGuid, modName, description, icon, characterEntries);
            }
            catch (System.Exception exception)
            {
                Log.Error(string.Format("Adding {0} to the mod settings menu failed: {1}", modName, exception));
            }
        }

        // One set for every character. Put in order.
        static Entry[] SharedEntries()
        {
            // Built anew on each call. This order is the order shown on every mod's page, after
            // that mod's own entries. Arguments left out fall back to the Entry defaults (min 0,
            // max 1, step 0.05), so HudScale gets the range 0.5 to 2 in steps of 0.05.
            return new Entry[]
            {
                new Entry(CalvoTixPlugin.FullCutscenes),
                new Entry(CalvoTixPlugin.CutsceneCameraDistance, 1f, 3f, 0.1f),
                new Entry(CalvoTixPlugin.VoiceEnabled),
                new Entry(CalvoTixPlugin.VoiceVolume, 0f, 150f, 5f, false, "{0}%"),
                new Entry(CalvoTixPlugin.AuraVolume, 0f, 150f, 5f, false, "{0}%"),
                new Entry(CalvoTixPlugin.AttackVolume, 0f, 150f, 5f, false, "{0}%"),
                new Entry(CalvoTixPlugin.ShowHud),
                new Entry(CalvoTixPlugin.HudScale, 0.5f, 2f),
                new Entry(CalvoTixPlugin.ShowTransformationsPage, 0f, 1f, 0.05f, true),
                new Entry(CalvoTixPlugin.KiDrain),
                new Entry(CalvoTixPlugin.SkillCooldowns),
                new Entry(CalvoTixPlugin.FormsNeedMastery),
                new Entry(CalvoTixPlugin.FormEnergyDrainMult, 0f, 3f),
                new Entry(CalvoTixPlugin.FlightEnergyDrainMult, 0f, 3f),
                new Entry(CalvoTixPlugin.MasteryExpMult, 0.1f, 5f, 0.1f),
                new Entry(CalvoTixPlugin.ScaleMasteryInMultiplayer),
                new Entry(CalvoTixPlugin.MasteryInBazaar),
                new Entry(CalvoTixPlugin.MaxKiPerBaseMasteryLevel, 0f, 100f, 1f),
                new Entry(CalvoTixPlugin.KiRegenPerMasteryLevel, 0f, 1f, 0.01f),
                new Entry(CalvoTixPlugin.FormBonusPerMasteryLevel, 0f, 0.1f, 0.005f),
                new Entry(CalvoTixPlugin.FormDrainReductionPerMasteryLevel, 0f, 0.2f, 0.01f),
                new Entry(CalvoTixPlugin.FlightHoldTime, 0.1f, 1.5f, 0.05f),
                new Entry(CalvoTixPlugin.PowerUpHoldTime, 0.1f, 1.5f, 0.05f),
                new Entry(CalvoTixPlugin.FullPowerDownHoldTime, 0.5f, 5f, 0.1f),
            };
        }

        /// <summary>
        /// Only sliders use min, max and step. A bool config reads only restart. An int config
        /// rounds min and max and ignores step.
        /// </summary>
        public struct Entry
        {
            public ConfigEntryBase config;
            public float min;
            public float max;
            public float step;
            public bool restart;
            public string format;

            public Entry(ConfigEntryBase config, float min = 0f, float max = 1f, float step = 0.05f,
                bool restart = false, string format = null)
            {
                this.config = config;
                this.min = min;
                this.max = max;
                this.step = step;
                this.restart = restart;
                this.format = format;
            }
        }

        /// <summary>Everything that names a type from RiskOfOptions, so those types are only
        /// resolved when the mod is installed.</summary>
        static class RiskOfOptionsMenu
        {
            /// <summary>
            /// With inlining off, this body stays its own method. Its Risk of Options types are
            /// then resolved only when it is first called, which happens after the install check.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
            public static void Add(string guid, string name, string description, Sprite icon,
                Entry[] characterEntries)
            {
                ModSettingsManager.SetModDescription(description, guid, name);
                if (icon)
                    ModSettingsManager.SetModIcon(icon, guid, name);

                // Character entries go in before the shared ones, so each mod's own settings sit
                // at the top of its page.
                foreach (Entry entry in characterEntries)
                    AddOne(entry, guid, name);
                foreach (Entry entry in SharedEntries())
                    AddOne(entry, guid, name);
            }

            static void AddOne(Entry entry, string guid, string name)
            {
                BaseOption option = null;
                // A config whose value type is not bool, int or float matches no case. It leaves
                // option null and is skipped without a log.
                switch (entry.config)
                {
                    case ConfigEntry<bool> boolConfig:
                        option = new CheckBoxOption(boolConfig, new CheckBoxConfig { restartRequired = entry.restart });
                        break;
                    case ConfigEntry<int> intConfig:
                        // The float bounds are rounded to whole numbers, so a min of 2.4 becomes
                        // 2.
                        option = new IntSliderOption(intConfig, new IntSliderConfig
                        {
                            min = Mathf.RoundToInt(entry.min),
                            max = Mathf.RoundToInt(entry.max),
                            restartRequired = entry.restart
                        });
                        break;
                    case ConfigEntry<float> floatConfig:
                        StepSliderConfig slider = new StepSliderConfig
                        {
                            min = entry.min,
                            max = entry.max,
                            increment = entry.step,
                            restartRequired = entry.restart
                        };
                        // With no format, the library's default label stays. "{0}%" shows a value
                        // of 100 as "100%".
                        if (entry.format != null)
                            slider.formatString = entry.format;
                        option = new StepSliderOption(floatConfig, slider);
                        break;
                }
                if (option != null)
                    ModSettingsManager.AddOption(option, guid, name);
            }
        }
    }
}
