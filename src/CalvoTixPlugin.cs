/*
 * The mod's entry point. On startup it sets up logging, binds every setting into static config
 * entries that the rest of the mod reads directly, and then builds the mod's pieces. Logging has
 * to come first: until Log.Init runs, every Log call quietly drops its message. Binding has to
 * come before the setup steps, because the Transformations page step reads one of these entries.
 * Each setup step runs under its own guard, so an exception is logged and the steps after it still
 * run.
 */
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using R2API;
using UnityEngine;

namespace CalvoTix
{
    /// <summary>
    /// A soft dependency lets BepInEx load this plugin after Risk of Options when that mod is
    /// installed, without requiring it. Each hard dependency stops the plugin from loading if that
    /// R2API module is missing.
    /// </summary>
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.sound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class CalvoTixPlugin : BaseUnityPlugin
    {
        public const string PluginAuthor  = "Vellarix";
        public const string PluginName = "CalvoTix";
        /// <summary>
        /// The GUID is built from the author and name constants. Changing either one gives a new
        /// GUID, which BepInEx treats as a different plugin with its own config file.
        /// </summary>
        public const string PluginGUID = "com." + PluginAuthor + "." + PluginName;
        public const string PluginVersion = "0.3.0";

        /// <summary>
        /// These entries are static so any class can read them without a plugin reference. They
        /// stay null until BindConfig runs in Awake, which is why FormDef checks FormsNeedMastery
        /// for null before reading it.
        /// </summary>
        public static ConfigEntry<KeyCode> TransformKey;
        public static ConfigEntry<KeyCode> PowerDownKey;
        public static ConfigEntry<float> FullPowerDownHoldTime;
        public static ConfigEntry<KeyCode> UltimateKey;
        public static ConfigEntry<float> PowerUpHoldTime;
        public static ConfigEntry<float> FlightHoldTime;
        public static ConfigEntry<bool> KiDrain;
        public static ConfigEntry<bool> FormsNeedMastery;
        public static ConfigEntry<float> FlightEnergyDrainMult;
        public static ConfigEntry<float> FormEnergyDrainMult;
        public static ConfigEntry<float> MasteryExpMult;
        public static ConfigEntry<bool> ScaleMasteryInMultiplayer;
        public static ConfigEntry<bool> MasteryInBazaar;
        public static ConfigEntry<float> MaxKiPerBaseMasteryLevel;
        public static ConfigEntry<float> KiRegenPerMasteryLevel;
        public static ConfigEntry<float> FormBonusPerMasteryLevel;
        public static ConfigEntry<float> FormDrainReductionPerMasteryLevel;
        public static ConfigEntry<bool> VoiceEnabled;
        public static ConfigEntry<float> VoiceVolume;
        public static ConfigEntry<float> AuraVolume;
        public static ConfigEntry<float> AttackVolume;
        public static ConfigEntry<bool> ShowHud;
        public static ConfigEntry<float> HudScale;
        public static ConfigEntry<bool> ShowTransformationsPage;
        public static ConfigEntry<bool> FullCutscenes;
        public static ConfigEntry<bool> SkillCooldowns;
        public static ConfigEntry<float> CutsceneCameraDistance;

        void Awake()
        {
            // The logger goes first so the messages from the steps below are written instead of
            // dropped.
            Log.Init(Logger);
            // BindConfig must finish before the steps run. Otherwise ShowTransformationsPage is
            // still null, and the first step would throw and be logged as a failure.
            BindConfig();

            // Each piece is set up on its own, so a fault in one can't leave the others out.
            Step("Transformations page", delegate
            {
                // The option is read only once, here, so turning it on or off takes effect at the
                // next launch.
                if (ShowTransformationsPage.Value)
                    gameObject.AddComponent<TransformationsMenu>();
            });
            // Adds the handler once to the stat recalculation event, so FighterStats adds its
            // bonuses each time any body's stats are recalculated.
            Step("stat bonuses",  () => RecalculateStatsAPI.GetStatCoefficients += FighterStats.OnGetStatCoefficients);
            Step("content",       FighterContent.Init);

            Log.Info("CalvoTix loaded.");
        }

        /// <summary>
        /// Catches any exception, logs it along with the step's name, and returns. A step that
        /// fails partway may leave whatever it had set up before the throw.
        /// </summary>
        static void Step(string name, System.Action action)
        {
            try { action(); }
            catch (System.Exception e) { Log.Error($"Setting up {name} failed: {e}"); }
        }

        void BindConfig()
        {
            // Config.Bind returns the value saved in the config file when the section and key
            // already exist there, so the default is used only on first run. Renaming a section or
            // key drops the player's saved value.
            TransformKey      = Config.Bind("Input", "Transform Key", KeyCode.F,
                "Tap to transform into the next form.");
            PowerDownKey      = Config.Bind("Input", "Power Down Key", KeyCode.X,
                "Tap to drop one form, hold to return to base form. Either switches off power-ups.");
            // Measured in seconds. A shorter hold only drops one form.
            FullPowerDownHoldTime = Config.Bind("Input", "Full Power Down Hold Time", 2f,
                "Hold the Power Down key this long to go all the way back to base form.");
            UltimateKey       = Config.Bind("Input", "Ultimate Key", KeyCode.V,
                "Use your current form's ultimate skill.");
            PowerUpHoldTime   = Config.Bind("Input", "Power-Up Hold Time", 0.3f,
                "Hold the Transform key this long to activate a stackable power-up (Kaioken, Rage...) instead of transforming.");
            FlightHoldTime    = Config.Bind("Flight", "Hold Time", 0.4f,
                "Seconds you must hold Jump before you start flying.");

            KiDrain           = Config.Bind("Balance", "Ki Drain", true,
                "true = skills, forms and flying use up Ki as normal. false = Ki never goes down (infinite Ki, handy for testing).");
            SkillCooldowns    = Config.Bind("Balance", "Skill Cooldowns", true,
                "true = moves that have a cooldown (like Broly's Gigantic Nova) wait for it. false = no cooldowns, Ki is the only limit.");
            // Re-apply the cooldown setting whenever the option changes
            SkillCooldowns.SettingChanged += (_, __) => FighterSkillDef.ApplyCooldownSetting();
            FormsNeedMastery  = Config.Bind("Balance", "Forms Need Mastery", true,
                "true = forms unlock as total mastery goes up. false = every form is unlocked from the start.");
            FlightEnergyDrainMult = Config.Bind("Balance", "Flight Ki Drain Multiplier", 1f,
                "Lower = flying costs less Ki.");
            FormEnergyDrainMult = Config.Bind("Balance", "Form Ki Drain Multiplier", 1f,
                "Lower = staying transformed costs less Ki.");

            MasteryExpMult    = Config.Bind("Mastery", "Experience Multiplier", 1f,
                "Higher = forms level up faster.");
            // By its description, with three players XP would be multiplied by 0.8 × 0.8 = 0.64.
            ScaleMasteryInMultiplayer = Config.Bind("Mastery", "Scale In Multiplayer", true,
                "Reduce mastery XP by 20% (multiplicative) for each extra player.");
            MasteryInBazaar   = Config.Bind("Mastery", "Gain In Bazaar", false,
                "Earn mastery XP in the Bazaar Between Time.");
            MaxKiPerBaseMasteryLevel = Config.Bind("Mastery", "Max Ki Per Base Form Level", 20f,
                "Max Ki gained per Base Form mastery level.");
            KiRegenPerMasteryLevel = Config.Bind("Mastery", "Ki Regen Per Level", 0.1f,
                "Ki regen per second gained per mastery level in any form.");
            FormBonusPerMasteryLevel = Config.Bind("Mastery", "Form Bonus Per Level", 0.02f,
                "How much stronger a form's bonuses get per mastery level (0.02 = +2%).");
            FormDrainReductionPerMasteryLevel = Config.Bind("Mastery", "Ki Drain Reduction Per Level", 0.05f,
                "How much a form's Ki drain drops per mastery level (0.05 = -5%).");

            // This entry sits in the "Options" section while the volume entries sit in "Audio".
            // The section is part of how each saved value is found.
            VoiceEnabled      = Config.Bind("Options", "Character Voices", true,
                "Play character voice lines.");
            // The volume entries are percentages, so 100 is full volume.
            VoiceVolume       = Config.Bind("Audio", "Voice Volume", 100f,
                "Volume of character voice lines, in percent.");
            AuraVolume       = Config.Bind("Audio", "Aura Volume", 100f,
                "Volume of character auras, in percent: aura hums, transformations, charging Ki and power-ups like Rage.");
            AttackVolume     = Config.Bind("Audio", "Attack Volume", 100f,
                "Volume of character attacks, in percent: swings, hits, Ki blasts, beams, explosions, and other sound effects like footsteps and flight.");
            ShowHud           = Config.Bind("Options", "Show HUD", true,
                "Show the Ki bar and form display.");
            HudScale           = Config.Bind("Options", "HUD Scale", 1f,
                "Size of the Ki bar and form display.");
            ShowTransformationsPage = Config.Bind("Options", "Transformations Page", true,
                "Replace the Overview tab in character select with a Transformations page for these characters.");
            // Only the full version depends on this setting; the quick version plays regardless
            // when it is off.
            FullCutscenes          = Config.Bind("Options", "Transformation Cutscenes", true,
                "true = transformations (and power-ups like Rage) play their full cutscene the first time each run and after standing still. false = always the quick version.");
            CutsceneCameraDistance = Config.Bind("Options", "Cutscene Camera Distance", 1.4f,
                "How far the transformation cutscene cameras sit from the character (1 = Xenoverse 2's distance). Higher = further out.");
        }
    }
}
