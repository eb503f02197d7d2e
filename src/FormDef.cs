using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalvoTix
{
    /// <summary>
    /// One form a character can turn into (super saiyan, god form...). A character is defined by a list of
    /// these, in order: index 0 is base form, and index N+1 is reached from index N.
    /// </summary>
    public class FormDef
    {
        /// <summary>The game object that bursts out when you transform. Leave null for no burst at all.</summary>
        public GameObject transformEffect;

        /// <summary>
        /// Diameter of the crater left behind under the transform burst. 0 = none.
        /// </summary>
        public float transformCrater;

        /// <summary>The aura effect switched on around the body while in this form. Can just leave null.</summary>
        public GameObject auraEffect;

        /// <summary>Set true to leave this form with no aura at all.</summary>
        public bool noAura;

        /// <summary>Sound event played when switching into this form.</summary>
        public string transformSound;

        /// <summary>A voice line to play when switching into this form.</summary>
        public string transformVoice;

        /// <summary>
        /// Sound event looped for as long as this form's aura is on. Leave blank for none.
        /// </summary>
        public string auraLoopSound;

        // The full cutscene: the animation played when transforming the long way, how long it lasts, and
        // when the power-up actually lands.
        public string transformAnimationFull;
        /// <summary>
        /// Seconds the full cutscene lasts.
        /// </summary>
        public float transformDurationFull;
        /// <summary>
        /// Seconds into the full cutscene when the power-up takes effect; kept no later than the
        /// duration.
        /// </summary>
        public float transformReleaseTimeFull;
        public FighterCinematic transformCinematic;

        // Voice line for the full cutscene, and how far into it it plays
        public string transformVoiceFull;
        /// <summary>
        /// Seconds into the full cutscene when the voice line starts.
        /// </summary>
        public float transformVoiceFullTime;

        /// <summary>
        /// The entity state type this form uses as its ultimate skill. Leave null for no ultimate in this form.
        /// </summary>
        public Type ultimateState;

        /// <summary>Ki the ultimate costs when used.</summary>
        public float ultimateEnergyCost;

        /// <summary>Icon shown for the ultimate skill slot.</summary>
        public Sprite ultimateIcon;

        /// <summary>
        /// A special rule instead of (or on top of) the mastery threshold, e.g. "was already super saiyan".
        /// Leave null to unlock purely by mastery.
        /// </summary>
        public Func<CharacterBody, bool> unlockedBy;

        /// <summary>Position of this form in its character's list. (Index 0 is base form)</summary>
        public int index { get; internal set; }

        /// <summary>Is this form its character's base form?</summary>
        public bool IsBaseForm => index == 0;

        /// <summary>The buff that actually grants this transformation.</summary>
        public BuffDef buffDef { get; internal set; }

        /// <summary>The buff tracking the character's mastery of this form.</summary>
        public BuffDef masteryBuff { get; internal set; }

        /// <summary>The holdMastery needed, or 0 when forms don't need mastery.</summary>
        public int HoldMasteryNeeded => (CalvoTixPlugin.FormsNeedMastery != null && !CalvoTixPlugin.FormsNeedMastery.Value) ? 0 : holdMastery;

        /// <summary>Total mastery needed to unlock this form, or 0 when forms don't need mastery.</summary>
        public int MasteryNeeded => (CalvoTixPlugin.FormsNeedMastery != null && !CalvoTixPlugin.FormsNeedMastery.Value) ? 0 : masteryToUnlock;

        /// <summary>Whether this form is selectable yet, given the character's total mastery.</summary>
        public bool IsUnlocked(CharacterBody body, int totalMastery)
            => MasteryNeeded <= totalMastery || (unlockedBy != null && body && unlockedBy(body));


        // -- Identity --


        /// <summary>Shown in debug log messages.</summary>
        public string displayName = "Base Form";

        /// <summary>Short label for the HUD transformation display.</summary>
        public string abbreviation = "BASE";

        /// <summary>Colour used for this form in the UI.</summary>
        public Color color = Color.white;


        // -- Energy (ki) draining while this form is active --


        /// <summary>Ki drained per second while in this form. 0 = can hold forever.</summary>
        public float energyDrainPerSecond = 0f;

        /// <summary>Whether the form is left when ki runs out.</summary>
        public bool revertWhenEnergyEmpty = true;

        /// <summary>Form to drop to when ki runs out (a form's abbreviation, or empty for base form).</summary>
        public string energyEmptyForm = "";

        /// <summary>Mastery needed to hold this form (see HoldMasteryNeeded).</summary>
        public int holdMastery = 0;

        /// <summary>Extra ki regen (per second) while this form is active.</summary>
        public float energyRegenBonus = 0f;

        /// <summary>Damage dealt: +0.5 = +50% .</summary>
        public float damageBonus = 0f;

        /// <summary>Armour: +20 = +20 armour .</summary>
        public float armorBonus = 0f;

        /// <summary>Attack speed: +0.4 = 40% faster.</summary>
        public float attackSpeedBonus = 0f;

        /// <summary>How much faster the player runs: +0.2 = runs 20% faster.</summary>
        public float moveSpeedBonus = 0f;

        /// <summary>Health regen: +0.5 = +50% regen while in this form.</summary>
        public float regenBonus = 0f;
        
        /// <summary>How fast charging ki for a special move is compared to the base rate: ~1.4 charges roughly 40% faster.</summary>
        public float chargeSpeedMult = 1f;

        /// <summary>Grows (or shrinks) the character's model: 1.5 is 50% larger in this form.</summary>
        public float modelScale = 1f;

        /// <summary>Size of the character's body in this form.</summary>
        public float bodySize = 1f;

        /// <summary>Whether this form is part of the default lineup.</summary>
        public bool inDefaultLineup = true;

        /// <summary>Total mastery needed to unlock this form.</summary>
        public int masteryToUnlock = 0;

        /// <summary>Mastery experience cost of this form's levels.</summary>
        public float masteryExpCost = 1f;

        /// <summary>Adds to which animation we play while in this form (e.g. "SSJ"), for rigs with a pose per form.</summary>
        public string animationSuffix = "";

        /// <summary>Picks the animation pose to use (0..1), for rigs with a range of poses behind one variable.</summary>
        public float animationVariant = 0f;
        
        /// <summary>Adds to which voice lines we play while in this form (e.g. "SSJ")</summary>
        public string voiceSuffix = "";

        /// <summary>
        /// Shakes the screen as this form shows, as a multiplier on the camera shake that comes with the
        /// transformation burst.
        /// </summary>
        public float transformShake = 1f;

        /// <summary>
        /// Name shown for this form's ultimate skill (the HUD slot and the description below it).
        /// </summary>
        public string ultimateName = "";


        /// <summary>
        /// Text shown for this form's ultimate skill: what to press, the state it's in, what it costs.
        /// </summary>
        public string ultimateDescription = "";
        
        // Every registered form
        internal static readonly List<FormDef> AllForms = new List<FormDef>();
    }
}
