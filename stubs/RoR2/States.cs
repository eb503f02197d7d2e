// Stand-in for Risk of Rain 2 (RoR2): entity states and their state machines. Not the real product.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, Stun, Frozen, Death }

    public struct SerializableEntityStateType
    {
        /// <summary>
        /// Unity does not serialize a System.Type field, so a type set in the inspector or an asset
        /// is lost here. The game stores the type's name as a string instead.
        /// </summary>
        [SerializeField] Type type;
        public SerializableEntityStateType(Type stateType) { type = stateType != null && typeof(EntityState).IsAssignableFrom(stateType) ? stateType : null; }
        public Type stateType { get => type; set => type = value; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float age { get; internal set; }
        public float fixedAge { get; internal set; }
        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected bool isAuthority => !characterBody || characterBody.hasEffectiveAuthority;
        protected CharacterBody characterBody => outer.body;
        protected CharacterMotor characterMotor => outer.body ? outer.body.characterMotor : null;
        protected CharacterDirection characterDirection => outer.body ? outer.body.characterDirection : null;
        protected InputBankTest inputBank => outer.body ? outer.body.inputBank : null;
        protected HealthComponent healthComponent => outer.body ? outer.body.healthComponent : null;
        protected SkillLocator skillLocator => outer.body ? outer.body.skillLocator : null;
        protected ModelLocator modelLocator => outer.body ? outer.body.modelLocator : null;
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
        public virtual void Update() { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        protected T GetComponent<T>() => outer.GetComponent<T>();
        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected Animator GetModelAnimator() { var m = GetModelTransform(); return m ? m.GetComponent<Animator>() : null; }
        protected TeamIndex GetTeam() => TeamComponent.GetObjectTeam(gameObject);
        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        protected void PlayAnimation(string layerName, string animationStateName)
        {
            var a = GetModelAnimator(); int layer = a ? a.GetLayerIndex(layerName) : -1;
            if (layer >= 0) a.Play(animationStateName, layer, 0f);
        }
        protected void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration)
        {
            var a = GetModelAnimator(); int layer = a ? a.GetLayerIndex(layerName) : -1;
            if (layer >= 0) a.CrossFadeInFixedTime(animationStateName, crossfadeDuration, layer);
        }
    }

    // Copies the body's stats at entry, as the game's base state does.
    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat = 1f, critStat;
        protected bool isGrounded => characterMotor && characterMotor.isGrounded;
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody) { damageStat = characterBody.damage; attackSpeedStat = characterBody.attackSpeed; critStat = characterBody.crit; }
        }
        protected bool RollCrit() => Util.CheckRoll(critStat);
        // Aim mode: the body faces the aim for the duration; snap turns it at once.
        protected void StartAimMode(float duration, bool snap = false)
        {
            if (characterBody) characterBody.SetAimTimer(duration);
            if (characterDirection && inputBank) { Vector3 d = inputBank.aimDirection; d.y = 0f; if (d.sqrMagnitude > 1e-6f) { characterDirection.moveVector = d; if (snap) characterDirection.forward = d; } }
        }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
        // Whether the button bound to the activating slot is held.
        protected bool IsKeyDownAuthority()
        {
            var l = skillLocator; var b = inputBank; var s = activatorSkillSlot;
            if (!l || !b || !s) return false;
            return s == l.primary ? b.skill1.down : s == l.secondary ? b.skill2.down : s == l.utility ? b.skill3.down : s == l.special && b.skill4.down;
        }
    }

    public class Idle : EntityState { }

    // The main state: walks and turns with the move input, sprints, jumps and fires the skills whose buttons are held.
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !inputBank) return;
            Vector3 move = inputBank.moveVector;
            if (characterMotor) characterMotor.moveDirection = move;
            if (characterDirection)
            {
                Vector3 aim = inputBank.aimDirection; aim.y = 0f;
                characterDirection.moveVector = characterBody && characterBody.shouldAim && aim.sqrMagnitude > 1e-6f ? aim.normalized : move;
            }
            if (characterBody)
            {
                bool sprint = characterBody.isSprinting || inputBank.sprint.justPressed;
                if (move.sqrMagnitude < 0.01f) sprint = false;
                characterBody.isSprinting = sprint;
                if (inputBank.jump.justPressed && characterMotor && characterMotor.jumpCount < characterBody.maxJumpCount)
                {
                    characterMotor.velocity.y = characterBody.jumpPower;
                    characterMotor.jumpCount++;
                    if (characterMotor.Motor) characterMotor.Motor.ForceUnground(0.1f);
                }
            }
            var l = skillLocator;
            if (l && (Fire(l.primary, inputBank.skill1) || Fire(l.secondary, inputBank.skill2) || Fire(l.utility, inputBank.skill3))) return;
            if (l) Fire(l.special, inputBank.skill4);
        }
        static bool Fire(GenericSkill slot, InputBankTest.ButtonState b) => slot && (b.justPressed || (b.down && !slot.mustKeyPress)) && slot.ExecuteIfReady();
    }

    // Plays the death animation and the body's death sound; the body stops moving.
    public class GenericCharacterDeath : BaseState
    {
        /// <summary>
        /// Nothing in this stub ever removes the body. The game's death state destroys it after the
        /// death plays out.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            var sfx = GetComponent<SfxLocator>();
            if (sfx && !string.IsNullOrEmpty(sfx.deathSound)) Util.PlaySound(sfx.deathSound, gameObject);
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
            if (characterBody) characterBody.isSprinting = false;
            PlayDeathAnimation();
        }
        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) => PlayCrossfade("Body", "Death", crossfadeDuration);
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class StunState : BaseState
    {
        public float stunDuration = 0.35f;
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterBody) characterBody.isSprinting = false;
        }
        public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge >= stunDuration) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
    public class ShockState : StunState { }
}

namespace RoR2
{
    using EntityStates;
    // Runs one state: a new state set with SetNextState starts at the next fixed step.
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;
        internal CharacterBody body;
        internal static EntityState NewState(SerializableEntityStateType t) => t.stateType != null ? (EntityState)Activator.CreateInstance(t.stateType) : null;
        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (var m in gameObject.GetComponents<EntityStateMachine>()) if (m.customName == customName) return m;
            return null;
        }
        void Awake() { body = GetComponent<CharacterBody>(); state = null; nextState = null; }
        void Start()
        {
            if (state != null) return;
            // This starts in the main state. The game's machine starts in its separate
            // initialStateType instead.
            SetState(nextState ?? NewState(mainStateType) ?? new Idle());
        }
        public void SetNextState(EntityState newNextState) { if (newNextState != null) { newNextState.outer = this; nextState = newNextState; } }
        public void SetNextStateToMain() => SetNextState(NewState(mainStateType) ?? new Idle());
        public bool HasPendingState() => nextState != null;
        public bool CanInterruptState(InterruptPriority priority) => (nextState ?? state) == null || (nextState ?? state).GetMinimumInterruptPriority() <= priority;
        public bool SetInterruptState(EntityState newNextState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newNextState);
            return true;
        }
        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }
        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            if (state == null) return;
            state.fixedAge += Time.fixedDeltaTime;
            state.FixedUpdate();
        }
        void Update()
        {
            if (state == null) return;
            state.age += Time.deltaTime;
            state.Update();
        }
        void OnDestroy() { var s = state; state = null; s?.OnExit(); }
    }
}
