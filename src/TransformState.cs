/*
 * Switches a character into another form, either at once or through a long animated sequence.
 * Create chooses which one: the quick switch is used during a game cutscene, when the
 * full-cutscene option is off, or when the form has no full animation. Otherwise the full sequence
 * plays when FighterRunMemory.FirstTime reports true or when the body has stood still long enough.
 * A quick switch sets the form and bursts on entry, then leaves on the next authority tick. A full
 * one freezes the body, moves it along the cinematic's root curve, and releases the form partway
 * through from Update, with OnExit firing any release that was cut off.
 */
using EntityStates;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace CalvoTix
{
    // Internal only: switches between forms.
    public class TransformState : FighterSkillState
    {
        public int targetForm;
        // Standing still this long before switching earns the full animation.
        public const float FullStillTime = 2f;
        public bool full;       // play the full transformation animation
        public bool invincible; // first time: this form's debut, ride out the whole intro
        public bool flying;
        // Set when a game cutscene is already playing: no full animation, voice line or camera shake.
        public bool quiet;

        private FormDef form;
        private float duration;
        private float releaseTime;
        private float releaseShake;
        private bool released;
        private bool useFull;
        private Vector3 facing;
        private FighterCinematicCamera cinematicCamera;

        // Decides full or quick at the moment the switch starts.
        public static TransformState Create(CharacterBody body, int formIndex, FormDef form, bool flying)
        {
            // The cutscene check runs once, on the side that creates the state, and travels in the
            // serialized quiet field, so other peers use this value instead of checking for
            // themselves.
            bool quiet = FighterCinematicCamera.GameCutscenePlaying();
            var state = new TransformState { targetForm = formIndex, flying = flying, quiet = quiet };
            // Each early return leaves full and invincible false, which sends OnEnter down the
            // quick path.
            if (!body || form == null || string.IsNullOrEmpty(form.transformAnimationFull)) return state;
            if (quiet) return state;
            if (!CalvoTixPlugin.FullCutscenes.Value) return state;
            bool first = FighterRunMemory.FirstTime(body, "Transform_" + form.abbreviation);
            FormController forms = body.GetComponent<FormController>();
            // For example, a body still for 2.5 s on a later use gets full true and invincible
            // false, while a first use gets both true whatever its still time.
            state.full = first || (forms && forms.StillTime >= FullStillTime);
            state.invincible = first;
            return state;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(targetForm);
            writer.Write(full);
            writer.Write(flying);
            writer.Write(invincible);
            writer.Write(quiet);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            targetForm = reader.ReadInt32();
            full = reader.ReadBoolean();
            flying = reader.ReadBoolean();
            invincible = reader.ReadBoolean();
            quiet = reader.ReadBoolean();
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // A missing form list or an out-of-range index leaves form null. That forces the quick
            // path and skips Burst, but the server still receives the index through ServerSetForm.
            form = Forms && Forms.Forms is var forms && forms != null && targetForm >= 0 && targetForm < forms.Count
                ? forms[targetForm] : null;
            // This is checked again on every peer, because full arrives from serialized data while
            // the local form table decides whether the animation exists.
            useFull = full && form != null && !string.IsNullOrEmpty(form.transformAnimationFull);
            // A null form falls back to a shake scale of 1.
            releaseShake = form != null ? form.transformShake : 1f;
            if (!useFull)
            {
                // Only the server changes the form; other peers just play the burst and the shake.
                if (NetworkServer.active && Forms) Forms.ServerSetForm(targetForm);
                if (form != null) Burst();
                // Setting released here keeps OnExit from running Release a second time on the
                // quick path.
                released = true;
                if (!quiet) FighterUtil.ShakeOwnCamera(characterBody, 0.8f * releaseShake, 0.4f, 120f, 250f);
                return;
            }

            // useFull guarantees form is non-null from here on.
            duration = form.transformDurationFull;
            releaseTime = form.transformReleaseTimeFull;
            // Facing is flattened onto the horizontal plane. If it is near zero, world forward is
            // used, so the cinematic and the root motion always have a usable heading.
            facing = characterDirection ? characterDirection.forward : transform.forward;
            facing.y = 0f;
            facing = facing.sqrMagnitude > 0.001f ? facing.normalized : Vector3.forward;

            // First time only.
            if (invincible && NetworkServer.active)
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, duration + 0.25f);

            if (Animator) Animator.SetFloat("speedScale", 1f);
            PlayAnim("Body", form.transformAnimationFull, 0.1f);

            if (form.transformCinematic != null)
                cinematicCamera = FighterCinematicCamera.Play(characterBody, form.transformCinematic, facing, 0f);

            // Voice line timed to the full animation.
            FighterDelayedSound.Voice(gameObject, form.transformVoiceFull, form.transformVoiceFullTime);

            // A low rumble lasts until the release point, where Release adds the stronger 1.4x
            // shake.
            FighterUtil.ShakeOwnCamera(characterBody, 0.3f * releaseShake, releaseTime, 180f, 300f);

            if (isAuthority)
            {
                DisableGravity();
                StopMovement();
                characterDirection.forward = facing;
            }
        }

        private void Burst()
        {
            FighterUtil.SpawnLocal(form.transformEffect, transform.position, Quaternion.identity, 4f);
            Vector3 feet = characterBody ? characterBody.footPosition : transform.position;
            // A crater spawns only if the form defines a size and ground lies less than 2 units
            // below the feet, so a transformation high in the air leaves none.
            if (form.transformCrater > 0f && FighterCrater.FindGround(feet, out Vector3 point, out Vector3 normal)
                && feet.y - point.y < 2f)
                FighterCrater.SpawnLocal(point, normal, form.transformCrater, Survivor != null ? Survivor.Crater : null);
            FighterUtil.PlaySound(form.transformSound, gameObject, FighterSoundKind.Aura);
            if (!quiet) FighterUtil.PlayVoice(form.transformVoice, gameObject, 1f);
        }

        private void Release()
        {
            // Set first, so that a later Update or OnExit cannot release twice.
            released = true;
            FighterUtil.ShakeOwnCamera(characterBody, 1.4f * releaseShake, 0.6f, 60f, 300f);
            if (NetworkServer.active && Forms) Forms.ServerSetForm(targetForm);
            Burst();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            if (!useFull)
            {
                if (flying) outer.SetNextState(new FlightState { resume = true });
                else outer.SetNextStateToMain();
                return;
            }

            // Moves along the cinematic's root curve when it has one.
            Vector3 move = Vector3.zero;
            // The speed comes from how far the root curve advances over one tick. If RootForward
            // goes from 1.00 to 1.05 across a 0.02 s tick, the body moves at 2.5 units/s along
            // facing, times BodyScale.
            if (form.transformCinematic != null && form.transformCinematic.rootForward != null)
            {
                float dt = Time.fixedDeltaTime;
                float dist = form.transformCinematic.RootForward(fixedAge + dt)
                           - form.transformCinematic.RootForward(fixedAge);
                move = facing * ((dist / dt) * form.transformCinematic.BodyScale(gameObject));
            }
            characterMotor.velocity = move;
            // Drive the move direction too, relative to the body's move speed.
            float moveSpeed = characterBody.moveSpeed;
            // moveDirection is the velocity divided by move speed; for example, 2.5 / 7 gives
            // about 0.36. A near-zero move speed leaves it zero instead of dividing by it.
            characterMotor.moveDirection = moveSpeed > 0.01f ? move / moveSpeed : Vector3.zero;

            // If duration is shorter than releaseTime, the state can end before the release, and
            // OnExit then fires it.
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void Update()
        {
            base.Update();
            // Release runs from Update rather than FixedUpdate so it fires on every peer, since
            // FixedUpdate returns early everywhere but the authority.
            if (useFull && !released && age >= releaseTime) Release();
        }

        public override void OnExit()
        {
            // Catches anything cut off before the release.
            if (!released && form != null) Release();
            // Only matters on an interruption, where the camera would otherwise be left running.
            if (cinematicCamera) cinematicCamera.Stop(0.6f);
            // Only the full path replaced the body-layer animation, so only it resets that layer
            // to Idle.
            if (useFull) PlayAnim("Body", "Idle", 0.2f);
            base.OnExit();
        }

        // The full transformation can't be interrupted.
        public override InterruptPriority GetMinimumInterruptPriority() =>
            useFull ? InterruptPriority.Death : InterruptPriority.Any;
    }
}
