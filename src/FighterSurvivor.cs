/*
 * Builds one playable character from a subclass and registers it with the game. The subclass
 * supplies the abstract identity, model, portrait, stats, skills and forms, and can override the
 * virtual defaults. Initialize records it in a static registry by SurvivorId and builds the body
 * and menu prefabs. It then fills in names, skins and voice suffixes, the framework components,
 * forms and skill families, and last creates the SurvivorDef and adds body and def as content.
 * FighterIdentity on a body maps back to the survivor through Get.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Skills;
using EntityStates;
using UnityEngine;

namespace CalvoTix
{
    // Everything a fighter needs, gathered in one place - identity, model, portrait, stats,
    // skills, skins, outro lines and forms.
    // Subclass this and call Initialize.
    public abstract class FighterSurvivor
    {
        public abstract string SurvivorId { get; } // unique, e.g. "Goku" - part of token and buff names
        public abstract string BodyName { get; } // e.g. "GokuBody"
        public abstract string DisplayName { get; }
        public abstract string Subtitle { get; }
        public abstract string Description { get; }

        protected abstract GameObject LoadModel(); // the character's model
        protected abstract Texture LoadPortrait();
        protected abstract void SetupStats(CharacterBody body);
        protected abstract void SetupSkills(SkillLocator locator,
            SkillFamily primary, SkillFamily secondary,
            SkillFamily utility, SkillFamily special);
        protected abstract List<FormDef> CreateForms();

        /// <summary>
        /// Keyed by SurvivorId. Initializing a second survivor with the same id replaces the
        /// earlier entry.
        /// </summary>
        private static readonly Dictionary<string, FighterSurvivor> registry = new Dictionary<string, FighterSurvivor>();

        public static FighterSurvivor Get(string survivorId)
        {
            FighterSurvivor survivor;
            // A null id gives null here, because Dictionary.TryGetValue would throw on a null key.
            return (survivorId != null && registry.TryGetValue(survivorId, out survivor)) ? survivor : null;
        }

        /// <summary>
        /// Does a linear search of the registered survivors. It gives null for a null def, and for
        /// a def not built by an Initialize that ran to its end.
        /// </summary>
        public static FighterSurvivor FindBySurvivorDef(SurvivorDef survivorDef)
        {
            if (!survivorDef)
                return null;
            foreach (FighterSurvivor f in registry.Values)
                if (f.SurvivorDef == survivorDef)
                    return f;
            return null;
        }

        /// <summary>
        /// Indexed like skinIndex, with entry 0 as the default skin and no suffix. Until Initialize
        /// runs, it holds only that entry.
        /// </summary>
        private string[] skinVoiceSuffixes = { "" };
        private List<FormDef> forms = new List<FormDef>();

        public virtual string OutroText { get { return "...and so they left."; } }
        public virtual string OutroFailureText { get { return "...and so they vanished."; } }

        public virtual Color SurvivorColor { get { return new Color(0.4f, 0.9f, 0.4f); } }
        public virtual Color MenuAccentColor { get { return SurvivorColor; } }
        public virtual float SortPosition { get { return 100f; } } // select screen order, lower comes first

        // model placement, so a styled character doesn't have to match the stock survivors' size and shape
        public virtual float ModelOffsetY { get { return -0.9f; } }
        public virtual float ModelHeight { get { return 1.8f; } }
        /// <summary>
        /// Pulls the camera back by half as much as the height grows. A height of 1.8 gives 1, and
        /// a height of 3.6 gives 1 + (2 - 1) * 0.5 = 1.5.
        /// </summary>
        public virtual float CameraZoom { get { return 1f + (ModelHeight / 1.8f - 1f) * 0.5f; } } // 1 = standard camera distance

        // shrink the select screen model down for models that are taller than average
        public virtual float MenuScale { get { return Mathf.Min(1f, 1.8f / ModelHeight * 1.15f); } }

        public virtual string DefaultSkinName { get { return "Default"; } }
        public virtual string DefaultSkinId { get { return "Default"; } }
        public virtual FighterSkin[] ExtraSkins { get { return new FighterSkin[0]; } }
        public virtual string DeathSound { get { return ""; } } // played when this character dies

        public virtual string MenuIntroAnimation { get { return "SurvivorSelect"; } }
        public virtual string MenuIntroVoice { get { return ""; } }

        public virtual string EnergyName { get { return "Ki"; } }
        public virtual Color EnergyColor { get { return new Color(0.2f, 0.75f, 1f); } }
        public virtual FighterAudio Audio { get; } = new FighterAudio();
        public virtual float BaseMaxEnergy { get { return 100f; } } // at level 1
        public virtual float MaxEnergyPerLevel { get { return 5f; } } // meter size per level after level 1
        public virtual float EnergyRegenPerSecond { get { return 1f; } }

        public virtual GameObject HoverEffect { get { return null; } }
        public virtual GameObject FlightBoostEffect { get { return null; } }
        public virtual GameObject BaseChargeAura { get { return null; } }
        public virtual GameObject MeleeHitEffect { get { return null; } }
        public virtual GameObject MeleeSwingEffect { get { return null; } }
        public virtual FighterCrater.Style Crater { get { return null; } }

        public virtual string PassiveName { get { return "Saiyan Blood"; } } // appears as the passive skill in the skills screen
        public virtual string PassiveDescription { get { return DefaultPassiveDescription(); } }
        public virtual Sprite PassiveIcon { get { return null; } }

        // for anything else built into this body
        protected virtual void AddExtraComponents(GameObject body) { }

        public GameObject BodyPrefab { get; private set; }
        public GameObject DisplayPrefab { get; private set; }
        public SurvivorDef SurvivorDef { get; private set; }
        public IReadOnlyList<FormDef> Forms { get { return forms; } }

        public string TokenPrefix { get { return "FIGHTER_" + SurvivorId + "_"; } }

        /// <summary>
        /// Registers the text under the prefixed token and returns the token for assigning. For
        /// example, key NAME on id Goku gives FIGHTER_Goku_NAME.
        /// </summary>
        public string AddToken(string key, string text)
        {
            string token = TokenPrefix + key;
            LanguageAPI.Add(token, text);
            return token;
        }

        public void Initialize()
        {
            // The registry entry is made before the model check, so a survivor whose model fails
            // to load is still returned by Get. Its BodyPrefab, DisplayPrefab and SurvivorDef then
            // stay null.
            registry[SurvivorId] = this;

            GameObject model = LoadModel();
            if (!model)
            {
                Log.Error(DisplayName + ": no model was provided; the character can't be created.");
                // Returning here adds nothing to the game, neither the body nor the SurvivorDef.
                return;
            }

            Log.Info("[" + DisplayName + "] Model found (" + model.name + "). Building body...");
            BodyPrefab = FighterBodyBuilder.CreateBody(BodyName, model, ModelOffsetY, ModelHeight);
            DisplayPrefab = FighterBodyBuilder.CreateDisplay(BodyName, model);
            Log.Info("[" + DisplayName + "] Body and menu model built.");

            CharacterBody body = BodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = AddToken("NAME", DisplayName);
            body.subtitleNameToken = AddToken("SUBTITLE", Subtitle);
            body.portraitIcon = LoadPortrait();
            body.bodyColor = SurvivorColor;

            SetupStats(body);
            // Multiplies the scale that CreateDisplay left, rather than setting it.
            DisplayPrefab.transform.localScale *= MenuScale;
            FighterMenuIntro intro = DisplayPrefab.AddComponent<FighterMenuIntro>();
            intro.animationState = MenuIntroAnimation;

            // skins: a voice suffix and a menu intro voice per skin
            FighterSkin[] extras = ExtraSkins;
            // Both arrays hold one more slot than the extras. The default skin sits at 0 and extra
            // i at i + 1, matching the order of skinIcons below, which is handed to AddSkins.
            skinVoiceSuffixes = new string[extras.Length + 1];
            skinVoiceSuffixes[0] = "";
            intro.skinVoiceEvents = new string[extras.Length + 1];
            intro.skinVoiceEvents[0] = MenuIntroVoice;
            for (int i = 0; i < extras.Length; i++)
            {
                skinVoiceSuffixes[i + 1] = extras[i].voiceSuffix ?? "";
                // An extra skin with no intro voice of its own reuses the default intro voice with
                // its suffix appended to each line. A null suffix is stored as "", which leaves
                // the lines unchanged.
                intro.skinVoiceEvents[i + 1] = extras[i].menuIntroVoice ?? WithSuffix(MenuIntroVoice, skinVoiceSuffixes[i + 1]);
            }

            // the default skin's icon is the character's portrait
            Texture2D texture2D = body.portraitIcon as Texture2D;
            // A sprite is made only when the portrait is a Texture2D. Otherwise the default skin,
            // and any extra skin without its own icon, gets a null icon.
            Sprite defaultIcon = texture2D
                ? Sprite.Create(texture2D, new Rect(0f, 0f, texture2D.width, texture2D.height), new Vector2(0.5f, 0.5f))
                : null;
            var skinIcons = new List<(string, string, Sprite)>
            {
                (DefaultSkinId, AddToken("DEFAULT_SKIN", DefaultSkinName), defaultIcon),
            };
            foreach (FighterSkin skin in extras)
            {
                // The token key upper-cases the skin id, so id "Blue" becomes SKIN_BLUE.
                skinIcons.Add((skin.id, AddToken("SKIN_" + skin.id.ToUpperInvariant(), skin.name),
                    skin.icon ? skin.icon : defaultIcon));
            }
            // The skins go onto the model object under the body's ModelLocator and onto the
            // display prefab. The list's order sets each skin's index.
            FighterBodyBuilder.AddSkins(BodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject,
                DisplayPrefab, skinIcons.ToArray());

            SfxLocator sfx = BodyPrefab.GetComponent<SfxLocator>();
            // The death sound is only replaced when one is set and the body has an SfxLocator.
            if (sfx && !string.IsNullOrEmpty(DeathSound))
                sfx.deathSound = DeathSound;

            // Forms and skills come after the framework components, and AddExtraComponents runs
            // last, so the subclass adds its extras to a body that already has all of them.
            AddFrameworkComponents();
            SetupFormsInternal();
            Log.Info("[" + DisplayName + "] " + forms.Count + " forms set up.");

            SetupSkillsInternal();
            Log.Info("[" + DisplayName + "] Skills set up.");

            AddExtraComponents(BodyPrefab);

            SurvivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            // Replace removes every "Body" in the name, not just a trailing one. "GokuBody"
            // becomes "Goku".
            SurvivorDef.cachedName = BodyName.Replace("Body", ""); // must not end in "Body"
            SurvivorDef.bodyPrefab = BodyPrefab;
            SurvivorDef.displayPrefab = DisplayPrefab;
            SurvivorDef.primaryColor = SurvivorColor;
            SurvivorDef.displayNameToken = body.baseNameToken;
            SurvivorDef.descriptionToken = AddToken("DESCRIPTION", Description);
            SurvivorDef.outroFlavorToken = AddToken("OUTRO", OutroText);
            SurvivorDef.mainEndingEscapeFailureFlavorToken = AddToken("OUTRO_FAILURE", OutroFailureText);
            SurvivorDef.desiredSortPosition = SortPosition;

            ContentAddition.AddBody(BodyPrefab);
            ContentAddition.AddSurvivorDef(SurvivorDef);
            Log.Info("[" + DisplayName + "] Registered with the game.");
        }

        // the voice suffix of the body's current skin
        public string SkinVoiceSuffix(CharacterBody body)
        {
            // A null body counts as skin 0. Any index outside the array yields no suffix.
            int index = body ? (int)body.skinIndex : 0;
            return (index >= 0 && index < skinVoiceSuffixes.Length) ? skinVoiceSuffixes[index] : "";
        }

        // "W10|W12|W13" becomes "W10_R|W12_R|W13_R"
        private static string WithSuffix(string lines, string suffix)
        {
            if (string.IsNullOrEmpty(lines) || string.IsNullOrEmpty(suffix))
                return lines;
            // Each piece between pipes gets the suffix, including empty ones, so "A||B" with "_R"
            // becomes "A|_R|B" with "_R" on both ends: "A_R|_R|B_R".
            return string.Join("|", Array.ConvertAll(lines.Split('|'), l => l + suffix));
        }

        // the framework's components every fighter body gets
        private void AddFrameworkComponents()
        {
            // This id is how code on the body finds this survivor again through the registry.
            var identity = BodyPrefab.AddComponent<FighterIdentity>();
            identity.survivorId = SurvivorId;

            // Before EnergyController, whose Start fills the pool from a Max that counts mastery.
            BodyPrefab.AddComponent<MasteryController>();
            BodyPrefab.AddComponent<EnergyController>();
            BodyPrefab.AddComponent<FormController>();
            BodyPrefab.AddComponent<FlightController>();

            // The height and zoom are copied onto the prefab's controller at build time.
            FighterModelController model = BodyPrefab.AddComponent<FighterModelController>();
            model.modelHeight = ModelHeight;
            model.cameraZoom = CameraZoom;
            BodyPrefab.AddComponent<FighterTargetTracker>();

            BodyPrefab.AddComponent<FighterHud>();
        }

        private void SetupFormsInternal()
        {
            // A null or empty list becomes one default FormDef, so index 0 always exists as the
            // base form.
            forms = CreateForms() ?? new List<FormDef>();
            if (forms.Count == 0)
                forms.Add(new FormDef());

            for (int i = 0; i < forms.Count; i++)
            {
                FormDef form = forms[i];
                form.index = i;
                // The base form gets no form buff, while every form gets a mastery buff. Buff
                // names combine the id and the abbreviation, for example Goku_Form_SSJ.
                if (i > 0)
                    form.buffDef = FighterContent.CreateBuff(SurvivorId + "_Form_" + form.abbreviation,
                        form.color, false, true);
                form.masteryBuff = FighterContent.CreateBuff(SurvivorId + "_Mastery_" + form.abbreviation,
                    form.color, true, true);
                if (form.ultimateState != null)
                    FighterContent.RegisterState(form.ultimateState);
                // AllForms is a static list shared by every survivor. Each form's index is its
                // place in this survivor's list, not in AllForms.
                FormDef.AllForms.Add(form);
            }
        }

        private void SetupSkillsInternal()
        {
            SkillLocator locator = BodyPrefab.GetComponent<SkillLocator>();

            // one skill family per slot
            SkillFamily primary = FighterBodyBuilder.CreateSkillFamily(locator.primary, BodyName + "Primary");
            SkillFamily secondary = FighterBodyBuilder.CreateSkillFamily(locator.secondary, BodyName + "Secondary");
            SkillFamily utility = FighterBodyBuilder.CreateSkillFamily(locator.utility, BodyName + "Utility");
            SkillFamily special = FighterBodyBuilder.CreateSkillFamily(locator.special, BodyName + "Special");

            // PassiveDescription is read here, once, so the key names it shows are the ones
            // configured when Initialize ran.
            locator.passiveSkill.enabled = true;
            locator.passiveSkill.skillNameToken = AddToken("PASSIVE_NAME", PassiveName);
            locator.passiveSkill.skillDescriptionToken = AddToken("PASSIVE_DESCRIPTION", PassiveDescription);
            locator.passiveSkill.icon = PassiveIcon;

            // The subclass receives families that are already attached to the locator's four
            // slots.
            SetupSkills(locator, primary, secondary, utility, special);
        }

        protected string DefaultPassiveDescription()
        {
            return "Skills have no cooldowns and cost " + FighterUtil.Utility(EnergyName) + " instead.\n" +
                "Hold " + FighterUtil.Utility("Jump") + " to fly. Hold Jump while falling during skills to hover.\n" +
                "Tap " + FighterUtil.Utility(CalvoTixPlugin.TransformKey.Value.ToString())
                + " to transform, hold it to power up, " + FighterUtil.Utility(CalvoTixPlugin.PowerDownKey.Value.ToString())
                + " to power down, and " + FighterUtil.Utility(CalvoTixPlugin.UltimateKey.Value.ToString())
                + " to use your form's ultimate.\n" +
                "Forms earn " + FighterUtil.Utility("mastery") + " as you use them, getting stronger and cheaper, " +
                "and total mastery unlocks new forms.";
        }

        /// <summary>
        /// Each key makes the def's name, its tokens and, through SurvivorId, a name unique to the
        /// survivor. The state type is registered along with the def.
        /// </summary>
        protected FighterSkillDef CreateSkill(string key, Type stateType, string name, string description,
            Sprite icon, float energyCost, bool mustKeyPress, bool agile = false,
            InterruptPriority interruptPriority = InterruptPriority.Any,
            float cooldown = 0f)
        {
            var def = ScriptableObject.CreateInstance<FighterSkillDef>();
            def.name = SurvivorId + "_" + key;
            def.skillName = SurvivorId + "_" + key;
            def.skillNameToken = AddToken("SKILL_" + key + "_NAME", name);
            def.skillDescriptionToken = AddToken("SKILL_" + key + "_DESCRIPTION",
                agile ? FighterUtil.Utility("Agile.") + " " + description : description);
            if (agile)
                def.keywordTokens = new[] { "KEYWORD_AGILE" };
            def.icon = icon;
            def.activationState = new SerializableEntityStateType(stateType);
            def.activationStateMachineName = "Body";
            def.interruptPriority = interruptPriority;
            def.baseMaxStock = 1;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            // With the default cooldown of 0 this spends no stock, so the skill is limited only by
            // energyCost.
            def.SetCooldown(cooldown);
            def.fullRestockOnAssign = true;
            def.beginSkillCooldownOnSkillEnd = false;
            def.resetCooldownTimerOnUse = false;
            def.isCombatSkill = true;
            def.canceledFromSprinting = false;
            def.cancelSprintingOnActivation = !agile;
            def.mustKeyPress = mustKeyPress;
            def.energyCost = energyCost;
            FighterContent.RegisterState(stateType);
            ContentAddition.AddSkillDef(def);
            return def;
        }
    }

    /// <summary>
    /// Sound event names for a fighter. Only footstep and melee swing start with a value; the rest
    /// are empty.
    /// </summary>
    public class FighterAudio
    {
        public string flightStart = "";
        public string flightLoop = "";
        public string flightBoostStart = "";
        public string footstep = "Play_player_footstep";
        public string jump = "";
        public string kiChargeStart = "";
        public string kiChargeLoop = "";
        public string powerDown = "";
        public string meleeSwing = "Play_merc_sword_swing";
        public string meleeHit = "";
    }

    // which Fighter this body is, so anything hanging off it (skill states, forms) can find its own set of settings
    public class FighterIdentity : MonoBehaviour
    {
        public string survivorId;

        private FighterSurvivor cached;
        /// <summary>
        /// The survivor is looked up on first access. A null result isn't kept, so the lookup runs
        /// again until the id is registered.
        /// </summary>
        public FighterSurvivor Survivor { get { return cached ?? (cached = FighterSurvivor.Get(survivorId)); } }
    }
}
