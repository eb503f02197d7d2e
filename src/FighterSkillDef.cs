/*
 * Charges a Ki cost on top of the base skill checks. OnAssigned stores the body's EnergyController
 * in per-slot instance data, CanExecute and IsReady both also require that the pool can cover
 * GetCost, and OnExecute subtracts that same cost. SetCooldown puts any def with a positive
 * cooldown into a static list, so ApplyCooldownSetting can rerun it on each of them against the
 * current SkillCooldowns value.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace CalvoTix
{
    // a skill that costs Ki instead of using a cooldown, and only fires when there's enough Ki for it.
    // A cooldown can still be set; it only applies while the SkillCooldowns setting is on.
    public class FighterSkillDef : SkillDef
    {
        public float energyCost;
        public float cooldown;

        /// <summary>
        /// With the setting off, a recharge interval of 0 and a stockToConsume of 0 mean a use
        /// spends no stock, so only Ki limits the skill. With it on and 4 seconds, each use spends
        /// one stock that recharges over 4 seconds. The def goes into the list only once, however
        /// often this runs.
        /// </summary>
        public void SetCooldown(float seconds)
        {
            cooldown = seconds;
            if (seconds > 0f && !withCooldowns.Contains(this))
                withCooldowns.Add(this);
            bool enabled = seconds > 0f && CalvoTixPlugin.SkillCooldowns.Value;
            baseRechargeInterval = enabled ? seconds : 0f;
            stockToConsume = enabled ? 1 : 0;
        }

        public static void ApplyCooldownSetting()
        {
            foreach (FighterSkillDef def in withCooldowns)
                def.SetCooldown(def.cooldown);
        }

        private static readonly List<FighterSkillDef> withCooldowns = new List<FighterSkillDef>();

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        {
            return new InstanceData { energy = skillSlot.GetComponent<EnergyController>() };
        }

        /// <summary>
        /// The cost scales with the slot's cooldownScale but never drops below 1. A cost of 20 at
        /// scale 0.5 gives 10, and a cost of 1.5 at scale 0.5 gives 1. A cost of zero or less is
        /// free.
        /// </summary>
        public float GetCost(GenericSkill skillSlot)
        {
            if (energyCost <= 0f)
                return 0f;
            return Mathf.Max(1f, energyCost * skillSlot.cooldownScale);
        }

        private bool CanAfford(GenericSkill skillSlot)
        {
            if (energyCost <= 0f)
                return true;
            // A costing skill on a slot with no instance data or no EnergyController can never be
            // afforded, so it stays unusable.
            InstanceData data = skillSlot.skillInstanceData as InstanceData;
            if (data == null || !data.energy)
                return false;
            return data.energy.Current >= GetCost(skillSlot);
        }

        public override bool CanExecute(GenericSkill skillSlot)
        {
            return base.CanExecute(skillSlot) && CanAfford(skillSlot);
        }

        public override bool IsReady(GenericSkill skillSlot)
        {
            return base.IsReady(skillSlot) && CanAfford(skillSlot);
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            InstanceData data = skillSlot.skillInstanceData as InstanceData;
            if (data != null && data.energy)
                data.energy.Add(-GetCost(skillSlot));
        }

        private class InstanceData : BaseSkillInstanceData
        {
            public EnergyController energy;
        }
    }
}
