// Stand-in for Risk of Rain 2 (RoR2): skills, skill families and skill slots. Not the real product.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    // What a skill does when its slot fires: its activation state on the named machine at its priority, paid for in stocks.
    public class SkillDef : ScriptableObject
    {
        public class BaseSkillInstanceData { }
        public string skillName, skillNameToken, skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        /// <summary>
        /// This stub never reads beginSkillCooldownOnSkillEnd or canceledFromSprinting. In the
        /// game, the first holds the recharge until the skill's state ends, and the second lets
        /// sprinting cancel that state.
        /// </summary>
        public bool fullRestockOnAssign = true, beginSkillCooldownOnSkillEnd, resetCooldownTimerOnUse, isCombatSkill = true,
            canceledFromSprinting, cancelSprintingOnActivation = true, mustKeyPress;
        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            var m = skillSlot.stateMachine;
            return IsReady(skillSlot) && m && !m.HasPendingState() && m.CanInterruptState(interruptPriority);
        }
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var next = EntityStateMachine.NewState(activationState);
            if (next is BaseSkillState s) s.activatorSkillSlot = skillSlot;
            if (next != null) skillSlot.stateMachine.SetInterruptState(next, interruptPriority);
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable] public struct Variant { public SkillDef skillDef; public ViewablesCatalog.Node viewableNode; }
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    using RoR2.Skills;
    // A skill slot: takes its family's default variant on Awake, keeps stocks and recharges them.
    public class GenericSkill : MonoBehaviour
    {
        [SerializeField] SkillFamily _skillFamily;
        public string skillName;
        public SkillDef skillDef { get; private set; }
        public SkillDef.BaseSkillInstanceData skillInstanceData { get; set; }
        public CharacterBody characterBody { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }
        public int stock, maxStock;
        public float rechargeStopwatch, cooldownScale = 1f;
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;
        public float finalRechargeInterval => skillDef ? Mathf.Max(0f, skillDef.baseRechargeInterval * cooldownScale) : 0f;
        void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            if (_skillFamily && !skillDef) AssignSkill(_skillFamily.defaultSkillDef);
        }
        void AssignSkill(SkillDef def)
        {
            skillDef = def;
            stateMachine = def ? EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName) : null;
            maxStock = def ? def.baseMaxStock : 0;
            stock = def && def.fullRestockOnAssign ? maxStock : Mathf.Min(stock, maxStock);
            rechargeStopwatch = 0f;
            skillInstanceData = def ? def.OnAssigned(this) : null;
        }
        public bool CanExecute() => skillDef && skillDef.CanExecute(this);
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }
        void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock) { rechargeStopwatch = 0f; return; }
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch >= finalRechargeInterval)
            {
                rechargeStopwatch = 0f;
                stock = Mathf.Min(maxStock, stock + Mathf.Max(1, skillDef.rechargeStock));
            }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable] public struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken; public Sprite icon; }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }
}
