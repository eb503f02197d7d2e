using EntityStates;
using RoR2;
using UnityEngine;

namespace CalvoTix
{
    // every beam number there is to tweak lives here, so a character changes a number and its beams are
    // still only built the one way.
    public class BeamSettings
    {
        // charging
        public GameObject chargeEffect;
        public string chargeSound;
        public string chargeStartSound;
        public string chargeVoice;
        public string chargeAnimLayer = "Gesture";
        public string chargeAnimation = "Beam_Charge";
        public float minChargeTime = 0.75f; // no charge builds and no release happens before this
        public float maxChargeMult = 4f;
        public float energyDrainPerSecond = 15f;
        public float extraDrainPerCharge = 30f; // more Ki a second for each charge above 1
        public float chargeArmor = 25f;
        public float chargeSlowPercent = 50f;
        public HandPosition chargeEffectPosition = HandPosition.BothHands;

        // the beam itself
        public GameObject beamEffect;
        public GameObject registeredHitEffect;
        public GameObject registeredHitEffectSilent;
        public string fireSound;
        public string fireVoice;
        public string fireAnimLayer = "Gesture";
        public string fireAnimation = "Beam_Fire";
        public float fireDelay = 0.15f;
        public float duration = 1.5f;
        public float durationPerCharge = 0f;
        public float baseRange = 60f;
        /// <summary>
        /// Like every per-charge value, this adds nothing at charge 1, e.g. range 60 at charge 1
        /// and 150 at charge 4.
        /// </summary>
        public float rangePerCharge = 30f; // scales with charge like the radius does
        public float baseRadius = 1.2f;
        public float radiusPerCharge = 0.33f;
        public float damagePerSecond = 12f;
        public float damagePerSecondPerCharge = 10f;
        public int hitsPerSecond = 7;
        public float procCoefficient = 1f;
        public float force = 500f;
        public FighterCrater.Style groundCraters;
        public HandPosition firePosition = HandPosition.BothHands;
        public float fireForwardOffset = 0f;
        public float hitSoundInterval = 0f;
        public bool stunOnHit = false;
        public float shakeAmplitude = 0.2f;
        // an explosion at the end of the beam
        public float impactExplosionRadius = 0f;
        public float impactExplosionRadiusPerCharge = 0f;
        public float impactExplosionDamage = 0f;
        public float impactExplosionInterval = 0.3f;
        public float impactExplosionEffectScale = 1f;
        public bool impactExplosionStuns = false;
        public GameObject impactExplosionEffect;
        public GameObject impactExplosionSoundEffect;
        public float impactExplosionSoundInterval = 1f;

        // a technique with no charge-up, that goes off at pressCharge once minChargeTime has passed
        public bool fireOnPress = false;
        public float pressCharge = 1f;
        public float sustainDrainPerSecond = 0f;

        public float aimTurnSpeed = 0f;
        public bool moveWhileFiring = false;
        public float firingSlowStart = 20f;
        public float firingSlowEnd = 70f;
        public float firingSlowBuildTime = 2f;

        // the values at a given charge
        public float RadiusFor(float charge) { return baseRadius + radiusPerCharge * (charge - 1f); }
        public float RangeFor(float charge) { return baseRange + rangePerCharge * (charge - 1f); }
        public float DamagePerSecondFor(float charge) { return damagePerSecond + damagePerSecondPerCharge * (charge - 1f); }
        public float DurationFor(float charge) { return duration + durationPerCharge * (charge - 1f); }
        public float ExplosionRadiusFor(float charge) { return impactExplosionRadius + impactExplosionRadiusPerCharge * (charge - 1f); }
    }

    // what a charge state owns outside the beam itself - the build-up and its release.
    public abstract class BeamChargeState : FighterSkillState
    {
        private BeamSettings settings;
        private GameObject chargeEffect;
        private uint chargeSoundId;
        private uint chargeVoiceId;
        protected float chargeMult = 1f;

        protected abstract BeamSettings Settings { get; }
        protected abstract BeamFireState CreateFireState();

        public override void OnEnter()
        {
            base.OnEnter();
            settings = Settings;
            allowHover = true;
            PlayAnim(settings.chargeAnimLayer, settings.chargeAnimation, 0.1f);
            chargeSoundId = FighterUtil.PlaySound(settings.chargeSound, gameObject, FighterSoundKind.Attack);
            FighterUtil.PlaySound(settings.chargeStartSound, gameObject, FighterSoundKind.Attack);
            chargeVoiceId = FighterUtil.PlayVoice(settings.chargeVoice, gameObject, 1f);
            if (settings.chargeEffect)
                chargeEffect = FighterUtil.SpawnLocal(settings.chargeEffect,
                    GetHandPosition(settings.chargeEffectPosition), Quaternion.identity);
            AddArmor(settings.chargeArmor);
            AddSlow(settings.chargeSlowPercent);
        }

        public override void Update()
        {
            base.Update();
            if (chargeEffect)
            {
                chargeEffect.transform.position = GetHandPosition(settings.chargeEffectPosition);
                // Grows with charge, from 1 at charge 1 to 1.75 at the default maximum of 4.
                chargeEffect.transform.localScale = Vector3.one * (0.75f + 0.25f * chargeMult);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority builds charge, spends Ki and decides when to fire.
            if (!isAuthority)
                return;

            bool readyToFire = fixedAge >= settings.minChargeTime;

            // fire on press: the beam goes at the set charge once the minimum charge time is up,
            // without building charge or draining Ki.
            if (settings.fireOnPress)
            {
                chargeMult = settings.pressCharge;
                characterDirection.moveVector = AimDirectionFlat;
                FaceAim(2.0f);
                ProcessMovement();
                if (readyToFire)
                    Fire();
                return;
            }

            // past the minimum charge time, holding builds charge and drains Ki
            if (readyToFire && Energy && Energy.Current > 0f && chargeMult < settings.maxChargeMult)
            {
                // With a charge speed of 1, going from 1 to the cap of 4 takes 3 seconds past
                // minChargeTime.
                chargeMult = Mathf.Min(settings.maxChargeMult, chargeMult + FormChargeSpeed * Time.fixedDeltaTime);
                float drainPerSecond = (settings.energyDrainPerSecond
                    + settings.extraDrainPerCharge * (chargeMult - 1f)) * CooldownScale;
                Energy.Add(-drainPerSecond * Time.fixedDeltaTime);
            }

            characterDirection.moveVector = AimDirectionFlat;
            FaceAim(2.0f);
            ProcessMovement();

            // Ki running out releases whatever charge has built up - there's nothing left to charge with
            bool outOfKi = Energy && Energy.Current <= 0f;
            // Letting go before minChargeTime doesn't cancel; the beam still goes once the minimum
            // is reached.
            if (readyToFire && (!IsSkillKeyDown() || outOfKi))
                Fire();
        }

        private void Fire()
        {
            BeamFireState fireState = CreateFireState();
            // Charge is handed to the fire state before the switch, since this state's fields are
            // lost afterwards.
            fireState.chargeMult = chargeMult;
            FighterSkillState.CopyActivator(this, fireState);
            outer.SetNextState(fireState);
        }

        public override void OnExit()
        {
            FighterUtil.StopSound(ref chargeSoundId, 120);
            FighterUtil.StopSound(ref chargeVoiceId, 120);
            if (chargeEffect)
                EntityState.Destroy(chargeEffect);
            // Clears leftover movement so the body doesn't drift after the charge ends.
            if (isAuthority && characterMotor)
                characterMotor.moveDirection = Vector3.zero;
            base.OnExit();
        }

        /// <summary>
        /// Nothing short of death breaks a charge.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
