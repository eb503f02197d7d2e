using System;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace CalvoTix
{
    /// <summary>
    /// A melee skill state with N swing variants: hold the primary skill past a swing to chain into the next one.
    /// Also drives AFF's "leaping swing vs targets": looks at the tracked enemy and lunges toward it, far if it is far away relative to its size, a step otherwise.
    /// Per-form animation timing comes from MeleeSwing.formHitTimes
    /// </summary>
    [Serializable]
    public class MeleeSwing
    {
        public string animationState;     // Body layer state
        public string animationClip;      // clip (matched by name) defining the swing's total length
        public float[] hitTimes = { 0.3f }; // normalized times the attack lands at
        public float[] formHitTimes;      // optional per-form hit times; used when a form replaces the animation (which would shift hit windows)
        public float damageCoefficient = 2.8f;
        public float radius = 3.2f;
        public float forwardOffset = 1f;
        public float pushForce = 600f;
        public float upForce = 0f;
        public float comboWindow = 0.25f;  // how much extra time (fraction of the swing) after the last hit before combo/exit logic runs
        public float hitPause = 0.06f;     // freezes animation and movement for this many seconds at hit contact for impact (0 disables)
        public float shakeOnHit = 0.15f;   // screen-shake strength at contact
        public string voiceSound;          // voiced swing shout (sound event name), played by chance alongside the swing sound
    }

    public abstract class MeleeComboState : FighterSkillState
    {
        public int swingIndex = 0;

        protected abstract MeleeSwing[] Swings { get; }
        protected virtual float AnimationSpeedMult => 1f;
        protected virtual float ArmorWhileSwinging => 75f;
        protected virtual float EnergyGainPerHit => 0.09f;
        protected virtual float LungeSpeedGrounded => 28f;
        protected virtual float LungeSpeedAir => 14f;
        protected virtual float LungeSpeedToTarget => 10f;   // base lunge speed toward a tracked target
        protected virtual float ExitFraction => 0.75f;   // fraction of the swing after which the state exits (if not combo-chaining)
        protected virtual float VoiceChance => 0.33f;   // chance the swing shout voice line plays on a given swing
        protected virtual float VoiceCooldown => 0f;     // minimum seconds between voice lines from combo swings on this body
        protected virtual GameObject SwingEffect => Survivor != null ? Survivor.MeleeSwingEffect : null;
        protected virtual GameObject HitEffect => Survivor != null ? Survivor.MeleeHitEffect : null;

        private MeleeSwing swing;
        private float duration;
        private float[] hitTimes;
        private float stopwatch;
        private int hitIndex;
        private float hitPauseTimer;
        private bool continuingCombo;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // swingIndex is sent with the state, so every peer plays the same swing variant.
            writer.Write(swingIndex);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            swingIndex = reader.ReadInt32();
        }

        public override void OnEnter()
        {
            base.OnEnter();
            MeleeSwing[] swings = Swings;
            // Abs and modulo keep any index within range; an empty Swings array would fail here.
            swing = swings[Mathf.Abs(swingIndex) % swings.Length];
            duration = GetAnimationLength(swing.animationClip, AnimationSpeedMult);
            // the form's animation may be longer than the default (Old's swings are) - use its own hit times then
            hitTimes = swing.formHitTimes != null && this.FormVersion("Body", swing.animationState) != swing.animationState ? swing.formHitTimes : swing.hitTimes;
            PlayAnim("Body", swing.animationState, 0.1f);
            if (Survivor != null) FighterUtil.PlaySound(Survivor.Audio.meleeSwing, gameObject, FighterSoundKind.Attack);
            PlayComboVoice();
            if (SwingEffect) FighterUtil.SpawnLocal(SwingEffect, transform.position, Quaternion.LookRotation(characterDirection.forward), 1f, transform);
            AddArmor(ArmorWhileSwinging);
            if (isAuthority)
            {
                DisableGravity();
                Lunge();
            }
        }

        private void Lunge()
        {
            Vector3 velocity = AimDirection * (isGrounded ? LungeSpeedGrounded : LungeSpeedAir);
            // leaping swing vs targets: lunge toward the tracked target; far away (relative to its hitbox size) = fly well past it, close = just a step
            HurtBox target = Tracker ? Tracker.Target : null;
            if (target)
            {
                // The lunge aims one unit below the target's origin.
                Vector3 toTarget = target.transform.position - Vector3.up - transform.position;
                Vector3 dir = toTarget.normalized;
                // Size is the fourth root of the hurtbox volume: a volume of 16 gives 2. The lunge
                // is far when the distance exceeds max(5, size). With the default speed of 10,
                // it's 26 when far and 3.3 when close.
                float targetSize = Mathf.Pow(Mathf.Max(0.01f, target.volume), 0.25f);
                velocity = dir * LungeSpeedToTarget;
                if (toTarget.magnitude > Mathf.Max(5f, targetSize)) velocity *= 2.6f; else velocity *= 0.33f;
                // Only the horizontal part is used for facing, so the body doesn't tilt.
                characterDirection.forward = new Vector3(dir.x, 0f, dir.z);
            }
            else
            {
                // With no target, the lunge follows the aim and the body keeps aiming for the
                // whole swing.
                StartAimMode(duration);
            }
            characterMotor.velocity = velocity;
            ForceUnground();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            // While the hit pause runs, the stopwatch is held, so later hit times and the combo
            // window are pushed back by the pause length.
            if (hitPauseTimer > 0f)
            {
                hitPauseTimer -= Time.fixedDeltaTime;
                characterMotor.velocity = Vector3.zero;
                if (hitPauseTimer <= 0f) ResumeAnimator();
                return;
            }

            stopwatch += Time.fixedDeltaTime;

            // Other skills cancel the swing before any hit this tick. The primary is left to the
            // combo chain below.
            if (TryUseSkillsFromInput(primary: false)) return;   // primary handled as a combo chain; other skills cancel the swing

            // At most one hit lands per fixed step, even if several hit times have already passed.
            if (hitIndex < hitTimes.Length && stopwatch >= duration * hitTimes[hitIndex])
            {
                DoHit();
                hitIndex++;
            }

            float lastHit = hitTimes.Length > 0 ? hitTimes[hitTimes.Length - 1] : 0.3f;
            // With a duration of 0.6 s, a last hit at 0.3 and a window of 0.25, the combo check
            // opens at 0.33 s.
            float comboTime = duration * (lastHit + swing.comboWindow);

            // combo chain: hold primary past the swing to start the next variant
            if (hitIndex >= hitTimes.Length && stopwatch >= comboTime && inputBank.skill1.down)
            {
                // A new instance of the same concrete type is created, so subclasses chain into
                // themselves.
                MeleeComboState next = (MeleeComboState)Activator.CreateInstance(GetType());
                next.swingIndex = (swingIndex + 1) % Swings.Length;
                // Set before the switch so OnExit skips the Idle crossfade and the next swing's
                // animation isn't overridden.
                continuingCombo = true;
                outer.SetNextState(next);
                return;
            }

            // The state never exits before the combo window opens, even when ExitFraction is
            // smaller.
            if (stopwatch >= Mathf.Max(comboTime, duration * ExitFraction)) outer.SetNextStateToMain();
        }

        private void DoHit()
        {
            Vector3 center = transform.position + characterDirection.forward * swing.forwardOffset;
            Vector3 push = characterDirection.forward * swing.pushForce + Vector3.up * swing.upForce;
            int count = HitSphere(center, swing.radius, swing.damageCoefficient, 1f, push, 0f, DamageType.Generic, HitEffect);
            // Each hit stops the lunge, so the body stays at the contact point.
            characterMotor.velocity = Vector3.zero;

            if (count > 0)
            {
                if (Energy) Energy.Add(Energy.Max * EnergyGainPerHit);
                if (Survivor != null && !HitEffect) FighterUtil.PlaySound(Survivor.Audio.meleeHit, gameObject, FighterSoundKind.Attack);
                if (swing.shakeOnHit > 0f) FighterUtil.Shake(transform.position, swing.shakeOnHit, 0.15f, 50f, 100f);
                if (swing.hitPause > 0f)
                {
                    hitPauseTimer = swing.hitPause;
                    PauseAnimator();
                }
            }
        }

        public override void OnExit()
        {
            // Resumes the animator in case the state ends while a hit pause is still running.
            ResumeAnimator();
            if (!continuingCombo) PlayAnim("Body", "Idle", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        // swing shout voice line through a cooldown: the timer component on the body holds the time the next voice line may play
        private class VoiceTimer : MonoBehaviour { public float nextVoiceTime; }

        private void PlayComboVoice()
        {
            if (string.IsNullOrEmpty(swing.voiceSound)) return;
            VoiceTimer timer = GetComponent<VoiceTimer>();
            if (!timer) timer = gameObject.AddComponent<VoiceTimer>();
            if (Time.time < timer.nextVoiceTime) return;
            // The cooldown starts only when PlayVoice returns nonzero, so a failed chance roll
            // lets the next swing try again.
            if (FighterUtil.PlayVoice(swing.voiceSound, gameObject, VoiceChance) != 0) timer.nextVoiceTime = Time.time + VoiceCooldown;
        }
    }
}
