using EntityStates;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace CalvoTix
{
    // Free flight while Space is held. Drains energy while airborne.
    public class FlightState : FighterSkillState
    {
        /// <summary>
        /// Flight speed is move speed times 1.66; boosting multiplies only the horizontal part by
        /// 1.33.
        /// </summary>
        public const float SpeedMult = 1.66f;
        public const float BoostMult = 1.33f; // on top of flight speed
        /// <summary>
        /// Boosting drains energy 2.5 times as fast.
        /// </summary>
        public const float BoostDrainMult = 2.5f;
        /// <summary>
        /// Caps the velocity magnitude after all multipliers.
        /// </summary>
        private const float MaxSpeed = 100f;

        private GameObject boostEffect;
        private uint loopSound;
        private bool wasBoosting;
        private string currentAnim;

        // From displacement rather than character motor velocity, which only reports what the
        // character body *wants* to go.
        private Vector3 lastPosition;
        private Vector3 smoothVelocity;
        // Movement on remote clients uses hysteresis on speed.
        private bool moving;
        /// <summary>
        /// Previous frame's value, used to play the halt clip once when movement stops.
        /// </summary>
        private bool wasMoving;
        private Vector3 flyDirection;

        public override void OnEnter()
        {
            base.OnEnter();
            // Seeded here so the first Update doesn't compute a huge velocity from the origin.
            lastPosition = transform.position;
            if (Survivor != null)
            {
                // Not when resuming: the flight never actually stopped.
                if (!resume) FighterUtil.PlaySound(Survivor.Audio.flightStart, gameObject, FighterSoundKind.Attack);
                loopSound = FighterUtil.PlaySound(Survivor.Audio.flightLoop, gameObject, FighterSoundKind.Attack);

                if (Survivor.FlightBoostEffect)
                {
                    boostEffect = FighterUtil.SpawnLocal(Survivor.FlightBoostEffect, transform.position, Quaternion.identity, -1f, transform);
                    boostEffect.SetActive(false);
                }
            }
            PlayFlightAnim("Flight_Idle");

            if (isAuthority)
            {
                DisableGravity();
                // Unground on entry so the motor doesn't snap back onto the floor.
                ForceUnground();
            }
        }

        /// <summary>
        /// Synced so remote clients also skip the start sound.
        /// </summary>
        public bool resume; // resuming flight - no start sound

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(resume);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            resume = reader.ReadBoolean();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            // Skills can interrupt flight.
            if (TryUseSkillsFromInput(true, true, true, true)) return;

            // Letting go of jump ends flight.
            if (!inputBank.jump.down)
            {
                outer.SetNextStateToMain();
            }
            else
            {
                Vector3 dir = inputBank.moveVector;
                // Input pointing more than slightly away from the camera counts as backwards,
                // which flips the vertical pitch so backing up while looking down rises.
                bool backwards = Vector3.Dot(AimDirectionFlat, dir) < -0.1f;
                // Fly where you're looking so W really is "forward".
                if (dir != Vector3.zero) dir += new Vector3(0f, AimDirection.y * (backwards ? -1f : 1f), 0f);

                // Shift toggles a permanent boost; releasing isn't needed.
                if (inputBank.sprint.justPressed) characterBody.isSprinting = !characterBody.isSprinting;
                // Boost switches off whenever there is no input.
                if (dir == Vector3.zero) characterBody.isSprinting = false;
                bool boosting = characterBody.isSprinting;

                Vector3 controlsValue = dir * (characterBody.moveSpeed * SpeedMult);
                if (boosting)
                {
                    controlsValue.x *= BoostMult;
                    controlsValue.z *= BoostMult;
                }
                // Vertical movement is doubled.
                controlsValue.y *= 2f;

                // Landing check comes before ForceUnground.
                if (fixedAge > 0.3f && controlsValue.y <= 0.1f &&
                    Physics.Raycast(characterBody.footPosition + Vector3.up * 0.3f, Vector3.down,
                        out _, 0.6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    // The jump must be released before flight can start again, or holding Space
                    // would re-enter it right after landing.
                    if (Flight) Flight.RequireJumpRelease();
                    outer.SetNextStateToMain();
                    return;
                }

                // Set AFTER the ground check, or a grounded sprint re-airs the body for a frame.
                ForceUnground();
                characterMotor.velocity = Vector3.ClampMagnitude(controlsValue, MaxSpeed);
                characterDirection.moveVector = dir;
                flyDirection = dir;

                if (Energy && Flight)
                {
                    float drain = Flight.DrainPerSecond * (boosting ? BoostDrainMult : 1f);
                    Energy.Add(-drain * Time.fixedDeltaTime);
                    if (Energy.Current <= 0f)
                    {
                        // Running dry locks flight out for 5 seconds.
                        Flight.StartCooldown(FlightController.EmptyKiCooldown);
                        outer.SetNextStateToMain();
                    }
                }
            }
        }

        public override void Update()
        {
            base.Update();

            // Derived from where the body actually went, not where it wants to go.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 actual = (transform.position - lastPosition) / dt;
            lastPosition = transform.position;
            // Frame-rate-independent smoothing with about a 0.1 s time constant.
            smoothVelocity = Vector3.Lerp(smoothVelocity, actual, 1f - Mathf.Exp(-dt * 10f));

            // Owner reads their own intent (no smoothing lag); remote clients read movement.
            Vector3 flow;
            if (isAuthority)
            {
                moving = flyDirection != Vector3.zero;
                flow = flyDirection;
            }
            else
            {
                float speed = smoothVelocity.magnitude;
                // Hysteresis: the remote client's velocity flickers across a single threshold.
                moving = moving ? speed > 1.5f : speed > 3f;
                flow = smoothVelocity;
            }

            if (moving) PlayFlightAnim("Flight_Forward");
            else if (wasMoving && HasAnim("Flight_Halt")) PlayFlightAnim("Flight_Halt");
            else if (currentAnim != "Flight_Halt" || HaltFinished()) PlayFlightAnim("Flight_Idle");
            wasMoving = moving;

            // The shared flight pose looks stiff, so the whole body tilts with the movement.
            if (ModelController)
            {
                if (moving && flow.sqrMagnitude > 0.001f) ModelController.SetBodyTilt(flow.normalized, 0.85f, true);
                else ModelController.ClearBodyTilt();
            }

            // Only sprinting while moving shows the boost; the effect and sound change only on
            // edges.
            bool isBoosting = characterBody.isSprinting && moving;
            if (isBoosting != wasBoosting)
            {
                wasBoosting = isBoosting;
                if (boostEffect) boostEffect.SetActive(isBoosting);
                if (isBoosting && Survivor != null) FighterUtil.PlaySound(Survivor.Audio.flightBoostStart, gameObject, FighterSoundKind.Attack);
            }
            // Recoloring each frame (not once on spawn), so emitters the asset defers don't miss out.
            if (boostEffect && moving)
            {
                // Sits 2 units ahead of the body along the actual motion.
                boostEffect.transform.position = transform.position + actual.normalized * 2f;
                boostEffect.transform.rotation = Quaternion.LookRotation(actual.normalized);
                FighterUtil.TintParticles(boostEffect, FormColor);
            }
        }

        // Variant state names follow the same rule as the other body states - see FormVersion.
        private bool HasAnim(string state)
        {
            int layer = Animator ? Animator.GetLayerIndex("Body") : -1;
            return layer >= 0 && Animator.HasState(layer, Animator.StringToHash(FormVersion("Body", state)));
        }

        // Holds Flight_Halt until its clip has played out.
        private bool HaltFinished()
        {
            int layer = Animator ? Animator.GetLayerIndex("Body") : -1;
            if (layer < 0 || Animator.IsInTransition(layer)) return false;
            AnimatorStateInfo info = Animator.GetCurrentAnimatorStateInfo(layer);
            return !info.IsName(FormVersion("Body", "Flight_Halt")) || info.normalizedTime >= 1f;
        }

        // Only replays the animation when it isn't already playing.
        private void PlayFlightAnim(string anim)
        {
            int layer = Animator ? Animator.GetLayerIndex("Body") : -1;
            bool inState = layer >= 0 && (Animator.IsInTransition(layer)
                || Animator.GetCurrentAnimatorStateInfo(layer).IsName(FormVersion("Body", anim)));
            // Replays when the animator has left the state even if currentAnim still matches.
            if (currentAnim == anim && inState) return;

            currentAnim = anim;
            PlayAnim("Body", anim, 0.15f);
        }

        public override void OnExit()
        {
            FighterUtil.StopSound(ref loopSound, 120);
            if (boostEffect) Destroy(boostEffect);
            if (ModelController) ModelController.ClearBodyTilt();
            if (isAuthority)
            {
                // Clears the boost toggle so it doesn't carry into ground sprinting.
                characterBody.isSprinting = false;
            }
            PlayAnim("Body", characterMotor && characterMotor.isGrounded ? "Idle" : "Fall", 0.2f);
            base.OnExit();
        }

        // Lowest priority so anything can interrupt flying.
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}
