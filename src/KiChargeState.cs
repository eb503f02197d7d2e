using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CalvoTix
{
    /// <summary>
    /// Holds the body still and refills energy while the skill key is held.
    /// </summary>
    public class KiChargeState : FighterSkillState
    {
        // Share of the maximum energy gained per second.
        protected virtual float PercentPerSecond => 16f;
        // Which layer the charge plays on. Normally its own gesture layer, so the pose plays over
        // whatever the lower body is doing instead of freezing it.
        protected virtual string AnimLayer => "Gesture";
        protected virtual string Animation => "KiCharge";
        /// <summary>
        /// A null voice line plays nothing.
        /// </summary>
        protected virtual string VoiceSound => null; // only some characters have a charge voice line

        private uint loopSound;
        private ShakeEmitter shake;
        private bool playedVoice;
        // Air charging has no ground pose, so it plays one of its own instead of freezing the legs.
        private bool airPose;

        // Leg pose used when charging in the air.
        protected virtual string AirLegsAnimation => Animation + "_Air";

        // Whether the given layer of the animator has the named state.
        private bool HasAnim(string layer, string state) =>
            Animator && Animator.GetLayerIndex(layer) is int i && i >= 0
            && Animator.HasState(i, Animator.StringToHash(state));

        public override void OnEnter()
        {
            base.OnEnter();
            // Uses the start variant when the character has one.
            PlayAnim(AnimLayer, HasAnim(AnimLayer, Animation + "_Start") ? Animation + "_Start" : Animation, 0.1f);

            // Grounded charging freezes the legs by design. In the air a character with an air variant
            // plays it on the body layer instead.
            airPose = !isGrounded && HasAnim("Body", AirLegsAnimation);
            if (airPose) PlayAnim("Body", AirLegsAnimation, 0.15f);

            if (Survivor != null)
            {
                FighterUtil.PlaySound(Survivor.Audio.kiChargeStart, gameObject, FighterSoundKind.Aura);
                loopSound = FighterUtil.PlaySound(Survivor.Audio.kiChargeLoop, gameObject, FighterSoundKind.Aura);
            }
            if (Forms) Forms.SetAuraCharging(true);
            // Grounded charging gets double the armor of air charging.
            AddArmor(isGrounded ? 100f : 50f);

            // The shake has no timed end; OnExit destroys it.
            shake = ShakeEmitter.CreateSimpleShakeEmitter(transform.position,
                new Wave { amplitude = 0.1f, frequency = 7f, cycleOffset = 0f }, float.MaxValue, 200f, false);

            if (isAuthority)
            {
                DisableGravity();
                StopMovement();
                // Only the authority flags charging, and OnExit clears it again.
                if (Energy) Energy.Charging = true;
            }
        }

        // Delayed a moment so the voice doesn't stack on the start-charge shout.
        public override void Update()
        {
            base.Update();
            if (!playedVoice && age > 0.2f)
            {
                playedVoice = true;
                FighterUtil.PlayVoice(VoiceSound, gameObject, 0.5f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            // Zeroed every tick, since gravity is off and nothing else should move the body.
            characterMotor.velocity = Vector3.zero;

            if (!IsSkillKeyDown())
            {
                outer.SetNextStateToMain();
            }
            else if (Energy)
            {
                float efficiency = 1f;
                // Air charging runs at 40% and above 60% energy at half rate; both together give
                // 20%. At 16% per second and max 100: 16, 6.4 or 3.2 per second.
                if (!isGrounded) efficiency *= 0.4f;
                if (Energy.Ratio > 0.6f) efficiency *= 0.5f;

                float perSecond = Energy.Max * (PercentPerSecond / 100f) * efficiency;
                // Published so other code can show the current rate; OnExit resets it to zero.
                Energy.ChargePerSecond = perSecond;
                OnCharge(perSecond * Time.fixedDeltaTime, efficiency);
            }
        }

        // Default refills the energy gauge; subclasses can gain something else instead.
        protected virtual void OnCharge(float energyThisTick, float efficiency) => Energy.Add(energyThisTick);

        public override void OnExit()
        {
            FighterUtil.StopSound(ref loopSound, 120);
            if (Forms) Forms.SetAuraCharging(false);
            if (shake) Destroy(shake.gameObject);
            if (isAuthority && Energy)
            {
                Energy.Charging = false;
                Energy.ChargePerSecond = 0f;
            }
            // Plays the end variant when one exists, otherwise clears the layer.
            PlayAnim(AnimLayer, HasAnim(AnimLayer, Animation + "_End") ? Animation + "_End" : "BufferEmpty", 0.2f);
            if (airPose) PlayAnim("Body", isGrounded ? "Idle" : "Fall", 0.2f);
            base.OnExit();
        }

        /// <summary>
        /// Skill priority, so other skills can cut the charge short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
