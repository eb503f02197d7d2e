using System;
using System.Linq;
using System.Reflection;
using EntityStates;
using KinematicCharacterController;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace CalvoTix
{
    /// <summary>
    /// Base for AFF's gameplay states. Builds on EntityStates.BaseSkillState and adds the pieces the raw skill states always end up redoing:
    /// component lookups (model animator, energy, forms, tracker), animation layer playback that's robust to missing clips, hit detection wrappers,
    /// movement input helpers, and cancel-from-input handling.
    /// </summary>
    public abstract class FighterSkillState : BaseSkillState
    {
        public bool allowHover = false;

        // ---- cached per-body components, refreshed OnEnter ----
        protected EnergyController Energy { get; private set; }
        protected FormController Forms { get; private set; }
        protected FighterModelController ModelController { get; private set; }
        protected FighterTargetTracker Tracker { get; private set; }
        protected FlightController Flight { get; private set; }
        protected FighterSurvivor Survivor { get; private set; }   // the body's survivor def (may be null for foreign bodies)
        protected Animator Animator { get; private set; }

        /// <summary>
        /// These flags and counters record only what this state applied, so OnExit can undo exactly
        /// that much and leave changes from other sources alone.
        /// </summary>
        private bool gravityDisabled;
        private int armorAdded;
        private int slowAdded;
        private float savedAnimatorSpeed = 1f;
        private bool animatorPaused;
        private float faceAimUntil = -1f;
        private const BindingFlags ActivatorFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Looked up once per type load and shared by every instance; CopyActivator falls back to
        /// ActivatorField when this is null or lacks a getter or setter.
        /// </summary>
        private static readonly PropertyInfo ActivatorProperty = typeof(BaseSkillState).GetProperty("activatorSkillSlot", ActivatorFlags);
        // Field may be named activatorSkillSlot or <activatorSkillSlot>k__BackingField depending on the assembly; accept either.
        private static readonly FieldInfo ActivatorField =
            typeof(BaseSkillState).GetField("activatorSkillSlot", ActivatorFlags) ??
            typeof(BaseSkillState).GetField("<activatorSkillSlot>k__BackingField", ActivatorFlags);

        /// <summary>
        /// Any of these components may be absent on the body, so every cached reference can be null
        /// and each use below checks it first.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            Energy = GetComponent<EnergyController>();
            Forms = GetComponent<FormController>();
            ModelController = GetComponent<FighterModelController>();
            Tracker = GetComponent<FighterTargetTracker>();
            Flight = GetComponent<FlightController>();
            FighterIdentity identity = GetComponent<FighterIdentity>();
            // Without a FighterIdentity, Survivor stays null and the survivor-driven sounds and
            // effects are skipped.
            Survivor = identity ? identity.Survivor : null;
            Animator = GetModelAnimator();
        }

        public override void OnExit()
        {
            // Gravity and the animator are restored on every peer, because DisableGravity and
            // PauseAnimator are not limited to the server.
            if (gravityDisabled) RestoreGravity();
            if (animatorPaused) ResumeAnimator();
            // On clients the Add and Set helpers return before touching the counters, so they are
            // still zero here and nothing is removed.
            if (NetworkServer.active && characterBody)
            {
                if (armorAdded > 0) ChangeBuffCount(FighterContent.SkillArmorBuff, -armorAdded);
                if (slowAdded > 0) ChangeBuffCount(FighterContent.SkillSlowBuff, -slowAdded);
            }
            // Counters are cleared even when no server is running, so a reused instance never
            // removes stacks twice.
            armorAdded = 0; slowAdded = 0;
            base.OnExit();
        }

        /// <summary>Armor for the rest of this state (server only; auto-removed on exit)</summary>
        protected void AddArmor(float amount)
        {
            // Stacks are whole numbers: 74.6 becomes 75 stacks, and 0.4 rounds to 0, which does
            // nothing.
            int n = Mathf.RoundToInt(amount);
            if (!NetworkServer.active || n <= 0 || !characterBody) return;
            ChangeBuffCount(FighterContent.SkillArmorBuff, n);
            armorAdded += n;
        }

        /// <summary>Replaces the slow applied by this state (percent, server only; auto-removed on exit)</summary>
        protected void SetSlow(float percent)
        {
            // Negative input clamps to 0, which removes all of this state's slow.
            int n = Mathf.Max(0, Mathf.RoundToInt(percent));
            if (!NetworkServer.active || !characterBody || n == slowAdded) return;
            // Only the difference is applied. With 20 stacks held, SetSlow(35) adds 15 and
            // SetSlow(10) removes 10.
            ChangeBuffCount(FighterContent.SkillSlowBuff, n - slowAdded);
            slowAdded = n;
        }

        /// <summary>Adds to the slow applied by this state (percent, server only)</summary>
        protected void AddSlow(float percent)
        {
            int n = Mathf.RoundToInt(percent);
            if (!NetworkServer.active || n <= 0 || !characterBody) return;
            ChangeBuffCount(FighterContent.SkillSlowBuff, n);
            slowAdded += n;
        }

        /// <summary>Grants barrier (server only)</summary>
        protected void GrantBarrier(float amount)
        {
            if (!NetworkServer.active || !healthComponent || amount <= 0f) return;
            healthComponent.AddBarrier(amount);
        }
        private void ChangeBuffCount(BuffDef buff, int delta)
        {
            // Clamped at zero so the removal on exit can't go negative if the stacks were already
            // cleared elsewhere.
            int count = Mathf.Max(0, characterBody.GetBuffCount(buff) + delta);
            characterBody.SetBuffCount(buff.buffIndex, count);
        }

        #region Movement / hit helpers

        /// <summary>Disables gravity for the rest of this state (auto-restored on exit)</summary>
        protected void DisableGravity()
        {
            // Each state adds at most one anti-gravity granter, so repeated calls cannot unbalance
            // the count that RestoreGravity decrements.
            if (gravityDisabled || !characterMotor) return;
            CharacterGravityParameters p = characterMotor.gravityParameters;
            // A counter rather than a flag, so other anti-gravity sources stay in effect when this
            // one is removed.
            p.channeledAntiGravityGranterCount += 1;
            characterMotor.gravityParameters = p;
            gravityDisabled = true;
        }

        protected void RestoreGravity()
        {
            // Only decrements if this state incremented, so calling it twice or without
            // DisableGravity leaves other granters untouched.
            if (!gravityDisabled || !characterMotor) return;
            CharacterGravityParameters p = characterMotor.gravityParameters;
            p.channeledAntiGravityGranterCount -= 1;
            characterMotor.gravityParameters = p;
            gravityDisabled = false;
        }

        /// <summary>Forces the character off the ground for a few frames so jumps/lunges actually leave the floor</summary>
        protected void ForceUnground()
        {
            // The motor stays ungrounded for 0.1 seconds, so ground snapping doesn't cancel the
            // upward velocity set just before.
            if (characterMotor && characterMotor.Motor)
                characterMotor.Motor.ForceUnground(0.1f);
        }

        #endregion

        #region Animation helpers

        /// <summary>
        /// Plays an animation state on a layer (eg "Body"), smoothing from its current animation.
        /// Form-qualifies the state name: if the character's current model has an animation with the model's suffix appended (eg AttackLightOld),
        /// that version plays instead.
        /// </summary>
        protected void PlayAnim(string layer, string state, float crossfade = 0.1f)
        {
            if (string.IsNullOrEmpty(state)) return;
            state = FormVersion(layer, state);
            // A crossfade of zero or less switches instantly instead of blending.
            if (crossfade <= 0f) this.PlayAnimation(layer, state);
            else base.PlayCrossfade(layer, state, crossfade);
        }

        /// <summary>
        /// As PlayAnim, but started at a given time of its clip. Also form-qualified
        /// </summary>
        protected void PlayAnimFrom(string layer, string state, float startTime, float crossfade = 0.1f)
        {
            Animator animator = GetModelAnimator();
            if (!animator || string.IsNullOrEmpty(state)) return;
            animator.CrossFadeInFixedTime(FormVersion(layer, state), crossfade, animator.GetLayerIndex(layer), startTime);
        }

        /// <summary>
        /// The form-qualified name of an animation state: "{state}{FighterModelController.AnimationSuffix}" (eg AttackLightOld) if the current model's Animator has that
        /// state on the layer, otherwise the plain name.
        /// </summary>
        protected string FormVersion(string layer, string state)
        {
            string suffix = ModelController ? ModelController.AnimationSuffix : "";
            // BufferEmpty is never suffixed. With no suffix or no animator, the plain name is
            // returned unchanged.
            if (suffix.Length == 0 || !Animator || state == "BufferEmpty") return state;
            int layerIndex = Animator.GetLayerIndex(layer);
            string qualified = state + suffix;
            // An unknown layer gives index -1, which also falls back to the plain name.
            return layerIndex >= 0 && Animator.HasState(layerIndex, Animator.StringToHash(qualified)) ? qualified : state;
        }

        /// <summary>The length of an animation clip (by name, case-insensitive), scaled by animation speed, falling back to a default if the clip can't be found</summary>
        protected float GetAnimationLength(string clipName, float speedMult = 1f, float speedCap = 3f, float fallback = 0.6f)
        {
            // Only half the bonus attack speed applies, then the cap: attack speed 2 gives 1.5,
            // and attack speed 5 would give 3 and is capped at 3. This also writes speedScale on
            // the animator as a side effect.
            float animSpeed = Mathf.Min((1f + (attackSpeedStat - 1f) * 0.5f) * speedMult, speedCap);
            if (Animator) Animator.SetFloat("speedScale", animSpeed);
            float length = fallback;
            if (Animator && Animator.runtimeAnimatorController && !string.IsNullOrEmpty(clipName))
            {
                AnimationClip[] clips = Animator.runtimeAnimatorController.animationClips;
                // prefer the suffixed clip (eg AttackLightOld), the plain name otherwise
                string suffix = ModelController ? ModelController.AnimationSuffix : "";
                // The suffixed clip is tried only when a suffix exists; otherwise, or if it's not
                // found, the plain-name search below runs.
                AnimationClip clip = suffix.Length > 0
                    ? clips.FirstOrDefault(c => c && c.name.Equals(clipName + suffix, StringComparison.OrdinalIgnoreCase))
                    : null;
                if (!clip) clip = clips.FirstOrDefault(c => c && c.name.Equals(clipName, StringComparison.OrdinalIgnoreCase));
                if (clip) length = clip.length;
            }
            // Clip length is in real seconds at speed 1: a 0.9 s clip at speed 1.5 lasts 0.6 s.
            // The 0.01 floor guards against dividing by zero.
            return length / Mathf.Max(0.01f, animSpeed);
        }

        /// <summary>Freezes the body animation player (animation speed 0) until ResumeAnimator - used by the hit-freeze effects</summary>
        protected void PauseAnimator()
        {
            if (!Animator || animatorPaused) return;
            // The guard on animatorPaused keeps a second pause from saving 0 as the speed to
            // restore.
            savedAnimatorSpeed = Animator.speed;
            Animator.speed = 0f;
            animatorPaused = true;
        }

        protected void ResumeAnimator()
        {
            if (!Animator || !animatorPaused) return;
            Animator.speed = savedAnimatorSpeed;
            animatorPaused = false;
        }

        #endregion

        #region Aim / movement / input helpers

        /// <summary>Turns the character toward the aim direction for the next frames, optionally entering aim mode</summary>
        protected void FaceAim(float aimModeDuration = 0f)
        {
            if (aimModeDuration > 0f) StartAimMode(aimModeDuration, false);
            // The window runs 1.5 fixed steps past now, so at least one frame Update sees it even
            // when fixed steps and frames don't line up.
            faceAimUntil = fixedAge + Time.fixedDeltaTime * 1.5f;
        }

        public override void Update()
        {
            base.Update();
            // Runs every frame on the authority only, overriding facing for as long as the FaceAim
            // window is open.
            if (isAuthority && characterDirection && fixedAge <= faceAimUntil)
                characterDirection.forward = AimDirectionFlat;
        }

        protected Vector3 AimDirection => GetAimRay().direction;

        protected Vector3 MotorPosition => characterMotor && characterMotor.Motor ? characterMotor.Motor.TransientPosition : transform.position;

        protected float AreaMult => FighterUtil.AreaMult(gameObject);

        /// <summary>The aim direction flattened onto the ground plane (the facing direction if aiming straight up or down)</summary>
        protected Vector3 AimDirectionFlat
        {
            get
            {
                Vector3 direction = GetAimRay().direction;
                direction.y = 0f;
                // Aiming straight up or down flattens to a near-zero vector that can't be
                // normalized, so the current facing is used instead.
                return direction.sqrMagnitude > 0.0001f ? direction.normalized : characterDirection.forward;
            }
        }

        protected Vector3 RightHandPosition => BonePosition(HumanBodyBones.RightHand);

        protected Vector3 LeftHandPosition => BonePosition(HumanBodyBones.LeftHand);

        protected Vector3 RightShoulderPosition => BonePosition(HumanBodyBones.RightUpperArm);

        protected Vector3 BetweenHandsPosition => (RightHandPosition + LeftHandPosition) * 0.5f;

        protected Vector3 GetHandPosition(HandPosition hand)
        {
            if (hand == HandPosition.Right) return RightHandPosition;
            return BetweenHandsPosition;
        }

        /// <summary>The world position of a humanoid bone, or a point just in front of the body's core if the model has none</summary>
        protected Vector3 BonePosition(HumanBodyBones bone)
        {
            Transform boneTransform = ModelController ? ModelController.GetBone(bone) : null;
            if (boneTransform) return boneTransform.position;
            // Without a bone, this uses a point 0.5 units ahead of the body core; characterBody
            // and characterDirection must exist here.
            return characterBody.corePosition + characterDirection.forward * 0.5f;
        }

        /// <summary>Passes the movement input through to the motor and facing</summary>
        protected void ProcessMovement()
        {
            if (!isAuthority || !inputBank) return;
            if (characterMotor) characterMotor.moveDirection = inputBank.moveVector;
            // While aiming, the body faces the aim direction, not the movement direction.
            if (characterDirection) characterDirection.moveVector = characterBody.shouldAim ? AimDirectionFlat : inputBank.moveVector;
        }

        protected void StopMovement()
        {
            if (!isAuthority) return;
            if (characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = Vector3.zero;
            }
        }

        /// <summary>Activates the first ready skill whose button is pressed (authority only); true if one was activated</summary>
        protected bool TryUseSkillsFromInput(bool primary = true, bool secondary = true, bool utility = true, bool special = true)
        {
            if (!isAuthority || !skillLocator || !inputBank) return false;
            if (primary && TryUseSkill(skillLocator.primary, inputBank.skill1)) return true;
            if (secondary && TryUseSkill(skillLocator.secondary, inputBank.skill2)) return true;
            if (utility && TryUseSkill(skillLocator.utility, inputBank.skill3)) return true;
            if (special && TryUseSkill(skillLocator.special, inputBank.skill4)) return true;
            return false;
        }

        private static bool TryUseSkill(GenericSkill slot, InputBankTest.ButtonState button)
        {
            if (!slot || slot.skillDef == null) return false;
            // Skills with mustKeyPress fire only on a fresh press; the others also fire while the
            // button is held.
            if (button.justPressed || (button.down && !slot.mustKeyPress)) return slot.ExecuteIfReady();
            return false;
        }

        /// <summary>Whether the key of the activating skill is held; without an activating slot, whether the ultimate key is held</summary>
        protected bool IsSkillKeyDown()
        {
            // With an activating slot, this checks that slot's button through the authority's
            // input; otherwise it reads the local keyboard directly.
            if (activatorSkillSlot)
                return IsKeyDownAuthority();
            return Input.GetKey(CalvoTixPlugin.UltimateKey.Value);
        }

        /// <summary>
        /// Copies activator skill slot between EntityStates.BaseSkillState instances via a cached reflection lookup
        /// (the backing field/property name varies between builds). Skill states use this when handing off to the next state so the skill button can keep being held
        /// </summary>
        public static void CopyActivator(BaseSkillState from, BaseSkillState to)
        {
            if (from == null || to == null) return;
            MethodInfo setter = ActivatorProperty != null ? ActivatorProperty.GetSetMethod(true) : null;
            // The property is preferred, and only when it has both a getter and a setter;
            // otherwise the field is copied.
            if (setter != null && ActivatorProperty.GetGetMethod(true) != null) { setter.Invoke(to, new object[] { ActivatorProperty.GetValue(from) }); return; }
            if (ActivatorField != null) { ActivatorField.SetValue(to, ActivatorField.GetValue(from)); return; }
            Log.Warning("Couldn't pass the skill button to the next state; holding a skill button may not work.");
        }

        #endregion

        #region Skill-speed / form helpers

        /// <summary>Cooldown multiplier of the slot this state was activated from</summary>
        protected float CooldownScale => activatorSkillSlot ? activatorSkillSlot.cooldownScale : 1f;

        /// <summary>The current form's charge speed multiplier (divide skill charge times by it)</summary>
        protected float FormChargeSpeed => Forms && Forms.CurrentForm != null ? Forms.CurrentForm.chargeSpeedMult : 1f;

        /// <summary>The current form's color (for effects)</summary>
        protected Color FormColor => Forms && Forms.CurrentForm != null ? Forms.CurrentForm.color : Color.white;

        /// <summary>Fires a sphere attack with a configurable damage type; returns the number of hits</summary>
        protected int HitSphere(Vector3 center, float radius, float damageCoefficient, float procCoefficient = 1f, Vector3 pushForce = default, float outwardForce = 0f,
            DamageType damageType = DamageType.Generic, GameObject registeredHitEffect = null)
        {
            // Hits only on the authority; elsewhere it reports 0 hits, so callers gate per-hit
            // rewards on the authority.
            if (!isAuthority) return 0;
            BlastAttack blastAttack = new BlastAttack();
            blastAttack.attacker = gameObject;
            blastAttack.inflictor = gameObject;
            blastAttack.teamIndex = GetTeam();
            blastAttack.baseDamage = damageStat * damageCoefficient;
            blastAttack.baseForce = outwardForce;
            blastAttack.bonusForce = pushForce;
            blastAttack.position = center;
            blastAttack.radius = radius;
            // No falloff: everything inside the radius takes full damage.
            blastAttack.falloffModel = BlastAttack.FalloffModel.None;
            blastAttack.procCoefficient = procCoefficient;
            blastAttack.crit = RollCrit();
            blastAttack.damageColorIndex = DamageColorIndex.Default;
            blastAttack.damageType = damageType;
            blastAttack.attackerFiltering = AttackerFiltering.NeverHitSelf;
            if (registeredHitEffect) blastAttack.impactEffect = EffectCatalog.FindEffectIndexFromPrefab(registeredHitEffect);
            return blastAttack.Fire().hitCount;
        }

        /// <summary>Fires a line attack (a dash-through), given a raycast-style direction</summary>
        protected void HitLine(Vector3 origin, Vector3 direction, float range, float radius,
            float damageCoefficient, float procCoefficient = 1f, float force = 0f, GameObject registeredHitEffect = null, DamageType damageType = DamageType.Generic)
        {
            if (!isAuthority) return;
            BulletAttack attack = new BulletAttack();
            attack.owner = gameObject;
            attack.weapon = gameObject;
            attack.origin = origin;
            attack.aimVector = direction;
            attack.minSpread = 0f;
            attack.maxSpread = 0f;
            attack.bulletCount = 1;
            attack.damage = damageStat * damageCoefficient;
            attack.force = force;
            attack.radius = radius;
            attack.maxDistance = range;
            attack.smartCollision = true;
            // World geometry stops the line; with smartCollision, it still passes through several
            // enemies.
            attack.stopperMask = LayerIndex.world.mask;
            attack.procCoefficient = procCoefficient;
            attack.isCrit = RollCrit();
            attack.falloffModel = BulletAttack.FalloffModel.None;
            attack.damageType = damageType;
            attack.hitEffectPrefab = registeredHitEffect;
            attack.tracerEffectPrefab = null;
            attack.Fire();
        }

        #endregion
    }
}
