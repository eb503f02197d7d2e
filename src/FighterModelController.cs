using UnityEngine;
using RoR2;
using EntityStates;

namespace CalvoTix
{
    // Drives the fighter's animator from the character's real movement.
    public class FighterModelController : MonoBehaviour
    {
        private Animator animator;
        private int bodyLayer = -1;
        private int gestureLayer = -1;
        private Transform modelTransform;
        private Transform chestBone; // spine chest bone - rotating it aims the upper body
        private Transform hipBone; // the hips - every other bone hangs off these, so rotating them tilts the whole body
        private CharacterMotor motor;
        private FighterIdentity identity;
        private EntityStateMachine bodyMachine;
        private Vector3 lastAnimPosition;
        private float smoothSpeed;
        private bool animGrounded = true;
        private float airTime;
        private bool animMoving;
        private Vector3 chestAim;
        private bool hasChestAim;
        private Vector3 bodyTiltDirection;
        private bool hasBodyTilt;
        private bool tiltPitchOnly;   // tilt only up/down along the aim, leaving the body's heading alone
        private Vector3 smoothTiltDirection;
        private Vector3 baseModelScale = Vector3.one;
        private float tiltWeight;   // smoothed 0..1, so the tilt eases in/out instead of snapping
        private float tiltAmount = 0.85f; // how much of the aim direction goes to tilt vs staying upright - per character

        public float modelHeight = 1.8f;       // model height in metres, for the footstep height window
        private float currentScale = 1f;
        private float targetScale = 1f;
        private float currentBodySize = 1f;    // body size factor, applied on top of the model scale
        private float targetBodySize = 1f;
        private Transform hurtBox;             // damage radius follows body size
        private Transform cameraPivot;         // eye point - stays with the head, up over body size
        private Vector3 cameraPivotBase;       // the pivot's rest position
        public float cameraZoom = 1f;          // per-fighter pull-back multiplier
        private float extraCameraZoom = 1f;    // temporary multiplier on top of it
        private float targetCameraRise;         // metres the follow camera floats up while set
        private float cameraRise;               // the eased value actually applied
        private bool holdCameraHeight;          // suppress the camera dropping along with the body
        private float heldCameraBodyY;
        private CameraTargetParams cameraTargetParams;
        private CharacterCameraParamsData baseCameraData;
        private CameraTargetParams.CameraParamsOverrideHandle cameraHandle;
        private float appliedCameraSize = -1f; // model size the camera params were last computed for
        private float appliedExtraZoom = 1f;   // extraCameraZoom the camera params were last computed for
        private Transform leftFoot;            // foot bones, for footsteps that land on the actual step
        private Transform rightFoot;
        private int lowerFoot;                 // which foot was lower last check (1 left, 2 right)
        private float lastY;                   // height last frame, for measuring the jump velocity
        private float smoothUpSpeed;           // the height velocity filtered over a few frames
        private bool jumpArmed = true;         // re-armed once the body is falling again

        // Straining (the charging pose) makes the upper body and hands shake while it is set.
        private bool straining;
        private float strainWeight;
        public string AnimationSuffix { get; private set; } = "";
        private float formVariant;
        private float targetFormVariant;
        private bool hasFormVariantParameter;
        /// <summary>
        /// All bone, camera and scale lookups are skipped when there is no model. Update and
        /// LateUpdate also return early without an animator or model.
        /// </summary>
        private void Start()
        {
            // Start rather than Awake: ModelLocator sets modelTransform in its own Awake.
            identity = GetComponent<FighterIdentity>();
            lastY = transform.position.y;
            ModelLocator ml = GetComponent<ModelLocator>();
            modelTransform = ml ? ml.modelTransform : null;
            if (!modelTransform)
                return;
            animator = modelTransform.GetComponent<Animator>();
            if (!animator)
                animator = modelTransform.GetComponentInChildren<Animator>();
            if (animator)
                animator.applyRootMotion = false; // moved by CharacterMotor, not the clip
            baseModelScale = modelTransform.localScale;
            hurtBox = FighterUtil.FindDeep(modelTransform, "MainHurtbox");
            cameraPivot = ml.modelBaseTransform ? ml.modelBaseTransform.Find("CameraPivot") : null;
            cameraPivotBase = cameraPivot ? cameraPivot.localPosition : Vector3.zero;
            cameraTargetParams = GetComponent<CameraTargetParams>();
            if (cameraTargetParams && cameraTargetParams.cameraParams)
                baseCameraData = cameraTargetParams.cameraParams.data;
            else
                cameraTargetParams = null;

            if (animator)
                foreach (AnimatorControllerParameter p in animator.parameters)
                    if (p.name == "formVariant")
                        hasFormVariantParameter = true;
            bodyLayer = animator ? animator.GetLayerIndex("Body") : -1;
            gestureLayer = animator ? animator.GetLayerIndex("Gesture") : -1;
            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            motor = GetComponent<CharacterMotor>();
            lastAnimPosition = transform.position;

            if (animator && animator.isHuman)
            {
                chestBone = animator.GetBoneTransform(HumanBodyBones.Chest);
                hipBone = animator.GetBoneTransform(HumanBodyBones.Hips);
                leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
                rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
            }
            if (!footstepDust)
                footstepDust = LegacyResourcesAPI.Load<GameObject>("Prefabs/GenericFootstepDust");
            // Clears every Form_ part down to the base look before any form is set.
            HideAllFormParts();
        }

        public float BodySize { get => currentBodySize; }      // eased physical size: damage radius, indicator circles
        public float ModelScale { get => currentScale; }       // eased model scale

        public Transform GetBone(HumanBodyBones bone)
        {
            if (!animator || !animator.isHuman)
                return null;
            return animator.GetBoneTransform(bone);
        }

        // Bends the chest toward an aim direction (world space), to match the skill's aim indicator.
        public void SetChestAim(Vector3 direction)
        {
            chestAim = direction.normalized;
            hasChestAim = direction.sqrMagnitude > 0.0001f;
        }

        public void SetExtraCameraZoom(float zoom)
        {
            extraCameraZoom = Mathf.Max(1f, zoom);
        }

        // How far the follow camera floats up, so the ground stops being at the centre of the
        // screen. 0 to put it back.
        public void SetCameraRise(float metres)
        {
            targetCameraRise = Mathf.Max(0f, metres);
        }

        // Stops the follow camera dropping below the given height when the body drops, so it
        // keeps a fixed line instead of plunging with the character. Released restores normal tracking.
        public void HoldCameraHeight(float bodyY)
        {
            holdCameraHeight = true;
            heldCameraBodyY = bodyY;
        }

        public void ReleaseCameraHeight()
        {
            holdCameraHeight = false;
        }

        public void ClearChestAim()
        {
            hasChestAim = false;
        }

        // Shakes the upper body while charging a powerful attack.
        public void SetStraining(bool on)
        {
            straining = on;
        }

        private void UpdateStraining()
        {
            strainWeight = Mathf.MoveTowards(strainWeight, straining ? 1f : 0f, Time.deltaTime * 4f);
            if (strainWeight <= 0f)
                return;

            float time = Time.time;
            Vector3 shake = modelTransform.right; // rotate around the model's local right axis
            Vector3 twistAxis = modelTransform.up; // twist around the model's local up axis
            Vector3 wobbleAxis = modelTransform.forward;

            if (chestBone)
                chestBone.rotation = Quaternion.AngleAxis(-1.6f * strainWeight * Mathf.Sin(time * 2.5f), shake) * chestBone.rotation;

            HumanBodyBones[] limbs = { HumanBodyBones.LeftHand, HumanBodyBones.RightHand };
            for (int i = 0; i < limbs.Length; i++)
            {
                Transform arm = GetBone(limbs[i]);
                if (!arm)
                    continue;
                // Perlin noise remapped to ±3 degrees times strainWeight. The i * 7.3 term gives
                // each hand its own noise track.
                float noise(float seed) => (Mathf.PerlinNoise(time * 11f, seed + i * 7.3f) - 0.5f) * 2f * 3f * strainWeight;
                arm.rotation = Quaternion.AngleAxis(noise(0.1f), shake)
                               * Quaternion.AngleAxis(noise(3.7f), twistAxis)
                               * Quaternion.AngleAxis(noise(9.2f), wobbleAxis)
                               * arm.rotation;
            }
        }

        // Footsteps come from the foot bones, not a clock, so they land on the actual step -
        // and only when the body itself is moving, so standing in place stays silent even though
        // the feet are still bobbing with the idle.
        private static GameObject footstepDust;

        private void UpdateFootsteps()
        {
            if (!leftFoot || !rightFoot || !motor || !motor.isGrounded || !animGrounded || !animMoving)
            {
                lowerFoot = 0;
                return;
            }

            // The feet must differ in height by 3% of the scaled model height before a step
            // counts. For a 1.8 m model at scale 1 that is about 5.4 cm, which keeps small foot
            // jitter from triggering steps.
            float window = 0.03f * modelHeight * currentScale * currentBodySize;
            float left = leftFoot.position.y;
            float right = rightFoot.position.y;
            // lowerFoot alternates the feet, so the same foot can't step twice in a row. It is
            // reset to 0 whenever footsteps are off, so the next step can start on either foot.
            if (lowerFoot != 1 && left < right - window)
            {
                lowerFoot = 1;
                Footstep(leftFoot);
            }
            else if (lowerFoot != 2 && right < left - window)
            {
                lowerFoot = 2;
                Footstep(rightFoot);
            }
        }

        private float lastStepTime = -1f;

        private void Footstep(Transform foot)
        {
            // Both feet can both be "lowest" over a frame or two.
            if (Time.time - lastStepTime < 0.15f)
                return;
            lastStepTime = Time.time;

            FighterSurvivor survivor = identity ? identity.Survivor : null;
            FighterUtil.PlaySound(survivor != null ? survivor.Audio.footstep : "Play_player_footstep", gameObject, FighterSoundKind.Attack);
            if (foot && footstepDust)
                FighterUtil.SpawnLocal(footstepDust, foot.position, Quaternion.identity, 2f);
        }

        // --- jump ------------------------------------------------------------

        private void UpdateJump(float dt)
        {
            // Fed by the clamped dt from Update, so this never divides by zero.
            float upSpeed = (transform.position.y - lastY) / dt;
            lastY = transform.position.y;
            if (Mathf.Abs(upSpeed) > 100f) // a teleport or spawn, not a jump
                upSpeed = 0f;
            // Filtered: the raw height difference per frame is far shakier than what's set when leaving the ground.
            smoothUpSpeed = Mathf.Lerp(smoothUpSpeed, upSpeed, 1f - Mathf.Exp(-15f * dt));

            float verticalSpeed = motor.hasEffectiveAuthority ? motor.velocity.y : smoothUpSpeed;
            // Dropping below 3 m/s re-arms the jump sound. A sound needs 7 m/s, so the gap between
            // the two values stops one jump from firing twice.
            if (verticalSpeed < 3f)
            {
                jumpArmed = true;
                return;
            }
            if (!jumpArmed || verticalSpeed < 7f || !bodyMachine || !(bodyMachine.state is FighterMainState))
                return;

            jumpArmed = false;
            FighterSurvivor survivor = identity ? identity.Survivor : null;
            if (survivor != null)
                FighterUtil.PlaySound(survivor.Audio.jump, gameObject, FighterSoundKind.Attack);
            // airTime still holds the value from before the launch, so a low value means this is a
            // take-off from the ground rather than a boost in mid-air.
            if (airTime < 0.1f)
                Footstep(leftFoot); // the body only just left the ground - the push-off step
        }

        // ---------------------------------------------------------------------

        // Makes the whole model bigger or smaller and stretches movement to match.
        public void SetForm(FormDef form)
        {
            targetScale = form != null ? form.modelScale : 1f;
            targetBodySize = form != null ? form.bodySize : 1f;
            AnimationSuffix = form?.animationSuffix ?? "";
            targetFormVariant = form != null ? form.animationVariant : 0f;
            if (!modelTransform)
                return;

            ApplyFormParts(modelTransform, form != null ? form.abbreviation : "BASE");
        }

        private void HideAllFormParts() => ApplyFormParts(modelTransform, "BASE");

        // Child objects named "Form_XX" belong to the matching transformation, "Form_XX+YY"
        // covers several. Any character opts in simply by naming parts like this.
        public static void ApplyFormParts(Transform modelRoot, string abbreviation)
        {
            if (!modelRoot)
                return;
            var all = new System.Collections.Generic.List<Transform>();
            bool anyMatches = false;
            foreach (Transform t in modelRoot.GetComponentsInChildren<Transform>(true))
            {
                if (!t.name.StartsWith("Form_"))
                    continue;
                all.Add(t);
                if (ListsForm(t.name, abbreviation))
                    anyMatches = true;
            }
            // A form with no parts of its own falls back to the base look instead of all of
            // the model's extra bits disappearing behind one that has them.
            string keep = anyMatches ? abbreviation : "BASE";
            foreach (Transform t in all)
                t.gameObject.SetActive(ListsForm(t.name, keep));
        }

        private static bool ListsForm(string objectName, string abbreviation)
        {
            // Entries are split on "+" and trimmed, so "Form_KO + SS" matches both KO and SS.
            foreach (string entry in objectName.Substring("Form_".Length).Split('+'))
                if (entry.Trim() == abbreviation)
                    return true;
            return false;
        }

        private void Update()
        {
            if (!animator || !motor)
                return;
            // Clamped so a zero deltaTime can't divide by zero here or in UpdateJump.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 delta = transform.position - lastAnimPosition;
            lastAnimPosition = transform.position;
            delta.y = 0f;
            // Speed comes from position change, not velocity, so non-authoritative copies that
            // only receive positions still animate. The exponential factor makes the smoothing
            // independent of frame rate.
            smoothSpeed = Mathf.Lerp(smoothSpeed, delta.magnitude / dt, 1f - Mathf.Exp(-12f * dt));
            float moveSpeed = smoothSpeed;
            // The authority's own motor velocity is exact, so it replaces the estimate there.
            if (motor.hasEffectiveAuthority)
                moveSpeed = new Vector3(motor.velocity.x, 0f, motor.velocity.z).magnitude;
            // Hysteresis: moving starts above 1 m/s but only stops below 0.4 m/s, so speeds near
            // one threshold don't flicker the run clip on and off.
            animMoving = animMoving ? moveSpeed > 0.4f : moveSpeed > 1f;
            if (motor.isGrounded)
            {
                airTime = 0f;
                animGrounded = true;
            }
            else
            {
                airTime += dt;
                // Short drops of up to 0.15 s, such as stairs or small bumps, keep the grounded
                // pose. A clear upward launch above 4 m/s switches to the air pose straight away.
                if (airTime > 0.15f || motor.velocity.y > 4f)
                    animGrounded = false;
            }

            bool grounded = animGrounded;
            animator.SetBool("fighterGrounded", grounded);
            animator.SetBool("fighterMoving", grounded && animMoving);
            UpdateJump(dt);

            bool mainState = bodyMachine && bodyMachine.state is FighterMainState;
            if (mainState)
            {
                // Skipped during a transition, because the current state info there describes the
                // state being left.
                if (bodyLayer >= 0 && !animator.IsInTransition(bodyLayer))
                {
                    AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(bodyLayer);
                    bool airborneLocomotion = current.IsName("Flight_Idle") || current.IsName("Flight_Forward");
                    // Leaves a finished non-looping clip, any flight state, or Fall after landing,
                    // and goes back to Idle or Fall. This happens only in the main state, so skill
                    // states keep control of their own clips.
                    if (airborneLocomotion || (!current.loop && current.normalizedTime >= 1f)
                        || (grounded && current.IsName("Fall")))
                        animator.CrossFadeInFixedTime(grounded ? "Idle" : "Fall", 0.2f, bodyLayer);
                }
                if (gestureLayer >= 0 && !animator.IsInTransition(gestureLayer))
                {
                    AnimatorStateInfo gesture = animator.GetCurrentAnimatorStateInfo(gestureLayer);
                    if (!gesture.IsName("BufferEmpty") && !gesture.loop && gesture.normalizedTime >= 1f)
                        animator.CrossFadeInFixedTime("BufferEmpty", 0.2f, gestureLayer);
                }
            }
            UpdateGestureWeight(dt);
        }

        private float gestureWeight;

        // The gesture layer fades in while it plays something and out again while it sits in
        // BufferEmpty, so an idle gesture layer never holds bones still.
        private void UpdateGestureWeight(float dt)
        {
            if (gestureLayer < 0)
                return;
            bool doing = animator.IsInTransition(gestureLayer)
                ? !animator.GetNextAnimatorStateInfo(gestureLayer).IsName("BufferEmpty")
                : !animator.GetCurrentAnimatorStateInfo(gestureLayer).IsName("BufferEmpty");
            gestureWeight = Mathf.MoveTowards(gestureWeight, doing ? 1f : 0f, dt / 0.15f);
            animator.SetLayerWeight(gestureLayer, gestureWeight);
        }

        // --- hit reactions ---------------------------------------------------
        //
        // A stun or shock swaps the base clip for the stunned one, and back to idle when it ends.

        private bool wasStunned;

        private void UpdateHitReactions()
        {
            if (!animator || bodyLayer < 0)
                return;
            bool stunned = bodyMachine && (bodyMachine.state is EntityStates.StunState || bodyMachine.state is EntityStates.ShockState);
            // Acts only on a change into or out of the stun, so the stun pose isn't replayed every
            // frame.
            if (stunned == wasStunned)
                return;
            wasStunned = stunned;
            PlayFormState(bodyLayer, stunned ? "Stunned" : "Idle");
        }

        // Clips with a per-transformation variant are named "Idle_KO"; everything else keeps its
        // one shared clip and the suffix is skipped entirely.
        private void PlayFormState(int layer, string state)
        {
            int suffixed = Animator.StringToHash(state + AnimationSuffix);
            // The suffixed clip is used only when it exists on this layer. An empty suffix always
            // uses the plain state name.
            int chosen = AnimationSuffix.Length > 0 && animator.HasState(layer, suffixed)
                ? suffixed
                : Animator.StringToHash(state);
            if (animator.HasState(layer, chosen))
                animator.CrossFadeInFixedTime(chosen, 0.08f, layer);
        }

        // The follow camera targets the model's eye pivot, so a bigger or smaller model needs the
        // camera distance scaled over size so the view looks the same.
        private void UpdateCameraDistance(float size)
        {
            if (!cameraTargetParams)
                return;
            // The override is rebuilt only when size changes by 0.02 or the extra zoom changes by
            // 2%, so camera overrides don't stack up every frame.
            if (appliedCameraSize > 0f && Mathf.Abs(size - appliedCameraSize) < 0.02f
                && Mathf.Abs(extraCameraZoom - appliedExtraZoom) < 0.02f * appliedExtraZoom)
                return;

            // Distance follows only 75% of the size change. For example, size 2 with the other
            // factors at 1 gives zoom 1.75.
            float zoom = cameraZoom * (1f + (size - 1f) * 0.75f) * extraCameraZoom;
            CharacterCameraParamsData data = baseCameraData;
            data.idealLocalCameraPos = baseCameraData.idealLocalCameraPos.value * zoom;
            // The first override applies instantly; later changes blend over 0.4 s.
            float blend = appliedCameraSize < 0f ? 0f : 0.4f;
            // Removing the old override before adding the new one keeps exactly one override from
            // this component on the camera.
            if (cameraHandle.isValid)
                cameraTargetParams.RemoveParamsOverride(cameraHandle, blend);
            cameraHandle = cameraTargetParams.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest
            {
                cameraParamsData = data,
                priority = 0f
            }, blend);
            appliedCameraSize = size;
            appliedExtraZoom = extraCameraZoom;
        }

        private void OnDestroy()
        {
            if (cameraTargetParams && cameraHandle.isValid)
                cameraTargetParams.RemoveParamsOverride(cameraHandle, 0f);
        }

        // ADS tilts the body toward where you're aiming.
        public void SetBodyTilt(Vector3 direction, float amount = 0.85f, bool pitchOnly = false)
        {
            bodyTiltDirection = direction;
            tiltAmount = amount;
            tiltPitchOnly = pitchOnly;
            hasBodyTilt = direction.sqrMagnitude > 0.001f;
        }

        public void ClearBodyTilt()
        {
            hasBodyTilt = false;
        }

        private void LateUpdate()
        {
            if (!modelTransform)
                return;
            UpdateFootsteps();
            // Scale changes ease over a beat instead of jumping, so they read as a swell rather
            // than a snap.
            if (!Mathf.Approximately(currentScale, targetScale))
            {
                // Runs in LateUpdate after the animator has posed the bones, so the bone rotations
                // below act on this frame's pose.
                currentScale = Mathf.MoveTowards(currentScale, targetScale, Time.deltaTime * 0.75f);
                modelTransform.localScale = baseModelScale * currentScale;
            }
            if (!Mathf.Approximately(currentBodySize, targetBodySize))
                currentBodySize = Mathf.MoveTowards(currentBodySize, targetBodySize, Time.deltaTime * 1.5f);
            if (hurtBox)
                hurtBox.localScale = Vector3.one * currentBodySize;

            float size = currentBodySize * currentScale;
            // The pivot is set again from its rest position every frame before the rise and hold
            // offsets are added, so those offsets never build up over frames.
            if (cameraPivot)
                cameraPivot.localPosition = cameraPivotBase * size;
            if (cameraPivot)
            {
                cameraRise = Mathf.Lerp(cameraRise, targetCameraRise, 1f - Mathf.Exp(-4f * Time.deltaTime));
                if (holdCameraHeight || cameraRise > 0.001f)
                {
                    Vector3 p = cameraPivot.position;
                    if (holdCameraHeight)
                        p.y += Mathf.Max(0f, heldCameraBodyY - transform.position.y);
                    p.y += cameraRise;
                    cameraPivot.position = p;
                }
            }
            UpdateCameraDistance(size);

            if (hasFormVariantParameter)
            {
                formVariant = Mathf.MoveTowards(formVariant, targetFormVariant, Time.deltaTime * 3f);
                animator.SetFloat("formVariant", formVariant);
            }
            UpdateHitReactions();

            if (hasChestAim && chestBone)
            {
                Vector3 flatAim = Vector3.ProjectOnPlane(chestAim, Vector3.up);
                if (flatAim.sqrMagnitude > 0.0001f)
                    chestBone.rotation = Quaternion.FromToRotation(flatAim.normalized, chestAim) * chestBone.rotation;
            }

            UpdateStraining();

            float dt = Time.deltaTime;
            tiltWeight = Mathf.MoveTowards(tiltWeight, hasBodyTilt ? 1f : 0f, dt * 5f);
            if (hasBodyTilt)
                smoothTiltDirection = smoothTiltDirection.sqrMagnitude < 0.001f
                    ? bodyTiltDirection.normalized
                    : Vector3.Slerp(smoothTiltDirection, bodyTiltDirection.normalized, 1f - Mathf.Exp(-10f * dt));

            if (tiltWeight > 0f && hipBone && smoothTiltDirection.sqrMagnitude > 0.001f)
            {
                Vector3 target = smoothTiltDirection.normalized;
                Quaternion tilt;
                if (tiltPitchOnly)
                {
                    Vector3 flat = Vector3.ProjectOnPlane(target, Vector3.up);
                    // Aiming nearly straight up or down has no usable heading, so the model's own
                    // forward direction stands in for it.
                    if (flat.sqrMagnitude < 0.01f)
                        flat = Vector3.ProjectOnPlane(modelTransform.forward, Vector3.up);
                    tilt = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(flat.normalized, target), tiltAmount);
                }
                else
                {
                    // tiltAmount blends between upright and the aim. At 0.85 the body leans most
                    // of the way over without lying flat.
                    Vector3 full = Vector3.Slerp(Vector3.up, target, tiltAmount);
                    tilt = Quaternion.FromToRotation(Vector3.up, full);
                }
                Quaternion rot = Quaternion.Slerp(Quaternion.identity, tilt, tiltWeight);
                // Applied on top of the animated hip rotation, which the animator resets every
                // frame, so the tilt never builds up over frames.
                hipBone.rotation = rot * hipBone.rotation;
            }
            else if (!hasBodyTilt && tiltWeight <= 0f)
                smoothTiltDirection = Vector3.zero;
        }
    }
}
