/*
 * Tracks which form the body is in and drives what belongs to it. The form is read from buffs, so
 * the server decides it through ServerSetForm and every peer sees the change through
 * CurrentFormIndex. Update compares that index with the last applied one and, when they differ,
 * rebuilds the aura, its loop sound and the model; it then grows or shrinks the aura toward the
 * flag set by SetAuraCharging. Only the body with authority drains form energy and reads the
 * transform, power-down and ultimate keys, which start TransformState, PowerDownState or the
 * form's ultimate on the Body or Weapon state machine.
 */
using EntityStates;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace CalvoTix
{
    public class FormController : MonoBehaviour
    {
        private CharacterBody body;
        private EnergyController energy;
        private FighterModelController modelController;
        private EntityStateMachine bodyMachine;
        private EntityStateMachine weaponMachine;
        private FighterSurvivor survivor;
        private IReadOnlyList<FormDef> forms;
        private GameObject auraInstance;
        private GameObject chargeAura;
        private ParticleSystem[] auraChargeEffects;
        private ParticleSystem[] auraGroundEffects;
        private bool auraCharging;
        private float auraCharge;
        private uint auraSoundId;
        private float lockedMessageCooldown;
        private float transformKeyHeldTime;
        private bool holdTriggered;
        private float powerDownKeyHeldTime;
        private bool powerDownHoldTriggered;
        private bool deathSoundPlayed;
        /// <summary>
        /// Seconds the body has stood grounded with almost no move input and under 1 m/s horizontal
        /// speed; any other frame resets it, and it only advances on the authority side.
        /// </summary>
        public float StillTime { get; private set; }
        /// <summary>Aura shape at full charge.</summary>
        public static readonly Vector3 ChargedAuraScale = new Vector3(1.6f, 1.08f, 1.6f);
        /// <summary>How fast the aura grows and shrinks: the charge reaches full size in about a third of a second.</summary>
        private const float AuraChangePerSecond = 3f;

        public FormDef CurrentForm => forms != null && forms.Count > 0 ? forms[CurrentFormIndex] : null;
        /// <summary>Full voice-sound suffix: the skin's language/variant plus the current form's.</summary>
        public string VoiceSuffix => (survivor != null ? survivor.SkinVoiceSuffix(body) : "") + CurrentForm?.voiceSuffix;
        public IReadOnlyList<FormDef> Forms => forms;

        public int CurrentFormIndex
        {
            // Scans from the last form down to 1 and returns the first whose buff the body has, so
            // if buffs for forms 1 and 3 are both present the result is 3; base form 0 needs no
            // buff.
            get
            {
                if (forms == null || !body) return 0;
                for (int i = forms.Count - 1; i >= 1; i--)
                    if (forms[i].buffDef && body.HasBuff(forms[i].buffDef)) return i;
                return 0;
            }
        }

        /// <summary>The current form's lineup step.</summary>
        public int CurrentStep => FormLineup.GetStep(survivor, CurrentFormIndex);

        /// <summary>True while any of the character's power-ups is on.</summary>
        public bool AnyPowerUpActive
        {
            get
            {
                foreach (IStackablePowerUp p in powerUps)
                    if (p != null && p.IsActive) return true;
                return false;
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            energy = GetComponent<EnergyController>();
            modelController = GetComponent<FighterModelController>();
            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
        }

        private void Start()
        {
            FighterIdentity id = GetComponent<FighterIdentity>();
            survivor = id ? id.Survivor : null;
            forms = survivor?.Forms;
            // Until this runs, the empty array leaves AnyPowerUpActive false and gives the
            // power-up loops nothing to do.
            powerUps = GetComponents<IStackablePowerUp>();
        }

        private void OnDestroy()
        {
            FighterUtil.StopSound(ref auraSoundId, 120);
            if (auraInstance) Destroy(auraInstance);
            if (chargeAura) Destroy(chargeAura);
        }

        private IStackablePowerUp[] powerUps = new IStackablePowerUp[0];

        private void Update()
        {
            if (forms == null || !body) return;
            PlayDeathSound();
            int index = CurrentFormIndex;
            // appliedFormIndex starts at -1, so the first frame always builds the visuals,
            // including those for base form 0.
            if (index != appliedFormIndex) ApplyFormVisuals(index);
            UpdateAuraSize();
            // Visuals and the death line run on every peer; energy drain and key input run only
            // where this body has authority.
            if (body.hasEffectiveAuthority) AuthorityUpdate(index);
        }

        /// <summary>
        /// Plays the survivor's death line once, with the skin's and current form's voice suffix,
        /// when the body dies.
        /// </summary>
        private void PlayDeathSound()
        {
            if (deathSoundPlayed || survivor == null || string.IsNullOrEmpty(survivor.DeathSound)) return;
            // Needs a health component that reports death; deathSoundPlayed keeps it to one play
            // per body.
            if (!body.healthComponent || body.healthComponent.alive) return;
            deathSoundPlayed = true;
            FighterUtil.PlayVoice(survivor.DeathSound, gameObject);
        }

        private int appliedFormIndex = -1;

        private void ApplyFormVisuals(int index)
        {
            appliedFormIndex = index;
            FormDef form = forms[index];
            // The previous form's aura, charge aura and loop sound are removed first, so a form
            // change does not leave the old effects running.
            if (auraInstance) Destroy(auraInstance);
            if (chargeAura) Destroy(chargeAura);
            FighterUtil.StopSound(ref auraSoundId, 120);
            if (form.auraEffect && !form.noAura)
            {
                auraInstance = Instantiate(form.auraEffect, transform.position, transform.rotation, transform);
                auraInstance.transform.localPosition = Vector3.zero;
                auraChargeEffects = FindChargeEffects(auraInstance, out auraGroundEffects);
            }
            auraSoundId = FighterUtil.PlaySound(form.auraLoopSound, gameObject, FighterSoundKind.Aura);
            // the death line is played by PlayDeathSound instead
            SfxLocator sfx = GetComponent<SfxLocator>();
            if (sfx && survivor != null && !string.IsNullOrEmpty(survivor.DeathSound)) sfx.deathSound = "";
            if (modelController) modelController.SetForm(form);
        }

        public void SetAuraCharging(bool charging) => auraCharging = charging;
        public bool IsChargingKi => auraCharging;

        private void UpdateAuraSize()
        {
            // auraCharge moves at 3 per second, toward 1 while charging and toward 0 otherwise, so
            // a full swing takes a third of a second. SmoothStep eases it: a charge of 0.25 gives
            // 3×0.0625 − 2×0.015625 = 0.15625.
            auraCharge = Mathf.MoveTowards(auraCharge, auraCharging ? 1f : 0f, Time.deltaTime * AuraChangePerSecond);
            float factor = Mathf.SmoothStep(0f, 1f, auraCharge);

            if (auraInstance)
            {
                // A form aura keeps its normal size at rest and widens toward ChargedAuraScale;
                // factor 0.5 gives (1.3, 1.04, 1.3).
                SetAuraSize(auraInstance, Vector3.Lerp(Vector3.one, ChargedAuraScale, factor));
                SetChargeEffects(auraCharging);
                return;
            }

            FormDef form = CurrentForm;
            // With no form aura, the survivor's base charge aura is created on the first frame the
            // charge is above zero, unless the form hides auras.
            if (auraCharge > 0f && !chargeAura && survivor != null && survivor.BaseChargeAura && (form == null || !form.noAura))
            {
                chargeAura = Instantiate(survivor.BaseChargeAura, transform.position, transform.rotation, transform);
                auraChargeEffects = FindChargeEffects(chargeAura, out auraGroundEffects);
            }
            if (!chargeAura) return;
            // When the charge falls back to zero the aura is destroyed; Unity's null check then
            // reads false, so a later charge builds a new one that grows from almost zero scale.
            if (auraCharge <= 0f) Destroy(chargeAura);
            else
            {
                SetAuraSize(chargeAura, factor * ChargedAuraScale);
                SetChargeEffects(auraCharging);
            }
        }

        /// <summary>Finds the 'auraCharge' effects and the 'auraCharge/ground' effects of an aura instance.</summary>
        private static ParticleSystem[] FindChargeEffects(GameObject aura, out ParticleSystem[] ground)
        {
            Transform charge = aura.transform.Find("auraCharge");
            Transform groundTransform = charge ? charge.Find("ground") : null;
            ground = groundTransform ? groundTransform.GetComponentsInChildren<ParticleSystem>() : new ParticleSystem[0];
            return charge ? charge.GetComponentsInChildren<ParticleSystem>() : new ParticleSystem[0];
        }

        /// <summary>
        /// The charge effects run while charging; the ground effects only when a raycast from
        /// half a metre above the feet hits the world.
        /// </summary>
        private void SetChargeEffects(bool on)
        {
            // The ray starts 0.5 m above the feet and runs 3 m down, so ground up to 2.5 m below
            // the feet counts; when not charging, no ray is cast.
            bool atGround = on && Physics.Raycast(
                body.footPosition + Vector3.up * 0.5f, Vector3.down, 3f, LayerIndex.world.mask);
            Switch(auraChargeEffects, on);
            Switch(auraGroundEffects, atGround);
        }

        private static void Switch(ParticleSystem[] effects, bool on)
        {
            if (effects == null) return;
            foreach (ParticleSystem effect in effects)
            {
                if (!effect) continue;
                // EmissionModule is a handle to the particle system, so setting enabled on this
                // copy changes the effect; particles already emitted live out their lifetime.
                ParticleSystem.EmissionModule emission = effect.emission;
                emission.enabled = on;
            }
        }

        /// <summary>Scale an aura and shift it so it stays planted on the ground.</summary>
        private void SetAuraSize(GameObject aura, Vector3 scale)
        {
            Vector3 feet = transform.InverseTransformPoint(body.footPosition);
            aura.transform.localScale = scale;
            // Scales about the feet, because the offset feet − feet·scale keeps the foot point
            // fixed. Example: feet at y = −1 and scale y 1.08 give position y 0.08, and −1 × 1.08
            // + 0.08 = −1.
            aura.transform.localPosition = feet - Vector3.Scale(feet, scale);
        }

        private void AuthorityUpdate(int index)
        {
            FormDef form = forms[index];
            lockedMessageCooldown -= Time.deltaTime;

            CharacterMotor motor = body.characterMotor;
            bool grounded = motor && motor.isGrounded;
            bool noInput = body.inputBank && body.inputBank.moveVector.sqrMagnitude < 0.01f;
            bool noMotion = motor && new Vector3(motor.velocity.x, 0f, motor.velocity.z).sqrMagnitude < 1f;
            StillTime = grounded && noInput && noMotion ? StillTime + Time.deltaTime : 0f;

            bool transforming = bodyMachine && bodyMachine.state is TransformState;
            // No drain in the base form, during TransformState, or while energy is charging.
            if (!form.IsBaseForm && !transforming && energy && !energy.Charging && form.energyDrainPerSecond > 0f)
            {
                // Example: 5 per second, a mastery multiplier of 0.8 and a config multiplier of 1
                // drain 4 energy per second.
                float drain = form.energyDrainPerSecond * MasteryController.GetDrainMult(body, form)
                    * CalvoTixPlugin.FormEnergyDrainMult.Value;
                energy.Add(-drain * Time.deltaTime);
                // At zero energy the form falls back if it is set to revert or the player's
                // mastery does not hold it; otherwise it stays on. Power-ups end only when the
                // fallback is the base form.
                if (energy.Current <= 0f && (form.revertWhenEnergyEmpty || !Holds(form)))
                {
                    int target = EnergyEmptyTarget(index);
                    RequestPowerDown(target, target == 0);
                }
            }

            // Form keys are locked while the game is paused - otherwise a key press aimed at a menu also transforms.
            if (IsGamePaused()) return;

            // The hold timers below run even when inputs are not allowed, so a hold that completes
            // in another state is spent without effect.
            bool allowed = CanUseFormInputs();

            KeyCode upKey = CalvoTixPlugin.TransformKey.Value;
            if (Input.GetKey(upKey))
            {
                transformKeyHeldTime += Time.deltaTime;
                // holdTriggered marks the press as a long hold, so its release does not also
                // transform up.
                if (!holdTriggered && transformKeyHeldTime >= CalvoTixPlugin.PowerUpHoldTime.Value)
                {
                    holdTriggered = true;
                    if (allowed) TryActivatePowerUps();
                }
            }
            if (Input.GetKeyUp(upKey))
            {
                if (!holdTriggered && allowed) TryTransformUp(index);
                transformKeyHeldTime = 0f;
                holdTriggered = false;
            }

            KeyCode powerDownKey = CalvoTixPlugin.PowerDownKey.Value;
            if (Input.GetKey(powerDownKey))
            {
                powerDownKeyHeldTime += Time.deltaTime;
                if (!powerDownHoldTriggered && allowed
                    && powerDownKeyHeldTime >= CalvoTixPlugin.FullPowerDownHoldTime.Value)
                {
                    powerDownHoldTriggered = true;
                    RequestPowerDown(0, true);
                }
            }
            if (Input.GetKeyUp(powerDownKey))
            {
                // A short press steps one form down; the long hold above has already powered down
                // fully and set powerDownHoldTriggered, so its release does nothing.
                if (!powerDownHoldTriggered && allowed
                    && powerDownKeyHeldTime < CalvoTixPlugin.FullPowerDownHoldTime.Value)
                    StepDown(index);
                powerDownKeyHeldTime = 0f;
                powerDownHoldTriggered = false;
            }

            if (!allowed) return;
            if (Input.GetKeyDown(CalvoTixPlugin.UltimateKey.Value)) TryUltimate(form);
        }

        /// <summary>Form keys only register in the main state or while flying.</summary>
        private bool CanUseFormInputs()
        {
            if (!bodyMachine) return false;
            return bodyMachine.state is FighterMainState || bodyMachine.state is FlightState;
        }

        /// <summary>True while the game is paused, which runs at Time.timeScale == 0.</summary>
        private static bool IsGamePaused() => Time.timeScale <= 0f;

        /// <summary>The next form up the lineup, if it is unlocked and there is energy for it.</summary>
        private void TryTransformUp(int index)
        {
            int target = FormLineup.GetNextForm(survivor, index);
            // Rejects targets below 1 and past the end of the list.
            if (target < 1 || target >= forms.Count) return;
            FormDef form = forms[target];
            // Mastery is totalled over all forms, and the message shows the gap: 10 needed with 7
            // gained reads "3 more mastery levels".
            int masteryGained = MasteryController.GetTotalMastery(body, forms);
            if (!form.IsUnlocked(body, masteryGained))
            {
                ShowLockedMessage(form.displayName + " needs " + (form.MasteryNeeded - masteryGained) + " more mastery levels.");
                return;
            }
            if (form.energyDrainPerSecond > 0f && energy && energy.Current <= 0f)
            {
                ShowLockedMessage("Not enough " + survivor.EnergyName + " to transform.");
                return;
            }
            // The TransformState is told whether the body was flying, and it interrupts at Skill
            // priority.
            bodyMachine.SetInterruptState(
                TransformState.Create(body, target, form, bodyMachine.state is FlightState),
                InterruptPriority.Skill);
        }

        /// <summary>Activate every power-up that is not already active.</summary>
        private void TryActivatePowerUps()
        {
            foreach (IStackablePowerUp p in powerUps)
                if (p != null && !p.IsActive) p.AuthorityTryActivate();
        }

        /// <summary>
        /// Asks to return to a lower form (base if the target is not below the current form),
        /// optionally ending the power-ups too.
        /// </summary>
        public void RequestPowerDown(int targetForm, bool powerUpsOff)
        {
            // A power-down already running on either machine makes this call do nothing.
            if (!bodyMachine || bodyMachine.state is PowerDownState
                || weaponMachine && weaponMachine.state is PowerDownState) return;
            int current = CurrentFormIndex;
            // Example: in form 3, a target of 3 or 5 becomes 0, and a target of 1 is kept.
            if (targetForm < 0 || targetForm >= current) targetForm = 0;   // forward is not a power-down
            // In base form there is nothing to do unless power-ups are to end and at least one is
            // active.
            if (current == 0 && (!powerUpsOff || !AnyPowerUpActive)) return;
            // From the main state the power-down runs on the Weapon machine; otherwise it runs on
            // Body, which also records whether the body was flying.
            if (weaponMachine && bodyMachine.state is FighterMainState)
                weaponMachine.SetInterruptState(
                    new PowerDownState { targetForm = targetForm, powerUpsOff = powerUpsOff },
                    InterruptPriority.Skill);
            else
                bodyMachine.SetInterruptState(
                    new PowerDownState { targetForm = targetForm, powerUpsOff = powerUpsOff, flying = bodyMachine.state is FlightState },
                    InterruptPriority.Skill);
        }

        /// <summary>One step down the lineup (from base: power-ups off).</summary>
        private void StepDown(int index) => RequestPowerDown(index == 0 ? 0 : FormLineup.GetPreviousForm(survivor, index), index == 0);

        /// <summary>Where an empty energy bar sends the form: the form's "energy empty" target if both are held, else base.</summary>
        private int EnergyEmptyTarget(int index)
        {
            string abbreviation = forms[index].energyEmptyForm;
            if (string.IsNullOrEmpty(abbreviation) || !Holds(forms[index])) return 0;
            // Only forms below the current one are searched, and the first matching abbreviation
            // wins if mastery holds it. Example: from form 4 with a target matching form 2, a held
            // form 2 gives 2 and an unheld one gives base.
            for (int i = 1; i < index; i++)
                if (forms[i].abbreviation == abbreviation) return Holds(forms[i]) ? i : 0;
            return 0;
        }

        /// <summary>
        /// A form is held when the mastery level for it reaches its HoldMasteryNeeded.
        /// </summary>
        private bool Holds(FormDef form) => MasteryController.GetLevel(body, form) >= form.HoldMasteryNeeded;

        private void TryUltimate(FormDef form)
        {
            if (form.ultimateState == null) return;
            float cost = form.ultimateEnergyCost;
            SkillLocator skills = body.skillLocator;
            // The cost scales with the special skill's cooldownScale and has a floor of 1: a cost
            // of 40 at scale 0.5 becomes 20, while 1 at scale 0.5 stays 1.
            if (skills && skills.special) cost = Mathf.Max(1f, cost * skills.special.cooldownScale);
            if (!energy || energy.Current < cost)
            {
                ShowLockedMessage("Not enough " + survivor.EnergyName + " for " + form.ultimateName + ".");
                return;
            }
            // Energy is spent only after the state instance is created, so a type that is not an
            // EntityState costs nothing.
            if (!(System.Activator.CreateInstance(form.ultimateState) is EntityStates.EntityState next)) return;
            energy.Add(-cost);
            bodyMachine.SetInterruptState(next, InterruptPriority.Skill);
        }

        /// <summary>Log a message, throttled to once every 2 seconds.</summary>
        public void ShowLockedMessage(string message)
        {
            if (lockedMessageCooldown > 0f || string.IsNullOrEmpty(message)) return;
            lockedMessageCooldown = 2f;
            Log.Info(message);
        }

        /// <summary>Server-side only: which form buff this character should have.</summary>
        public void ServerSetForm(int index)
        {
            if (!NetworkServer.active || forms == null) return;
            // The chosen form's buff count becomes 1 and every other form buff becomes 0; an index
            // of 0 or one past the list clears them all, which reads back as the base form.
            for (int i = 1; i < forms.Count; i++)
                if (forms[i].buffDef) body.SetBuffCount(forms[i].buffDef.buffIndex, i == index ? 1 : 0);
        }

        /// <summary>Server-side only: end every power-up.</summary>
        public void ServerDeactivatePowerUps()
        {
            if (!NetworkServer.active) return;
            foreach (IStackablePowerUp p in powerUps)
            {
                if (p == null) continue;
                p.ServerDeactivate();
            }
        }
    }
}
