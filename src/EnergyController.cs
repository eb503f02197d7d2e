using RoR2;
using UnityEngine;

namespace CalvoTix
{
    /// <summary>
    /// Core resource pool of a fighter survivor.
    /// Max is rebuilt every frame from the survivor's base, level, mastery bonuses and extra skill stocks;
    /// regen runs on the body's authority.
    /// </summary>
    public class EnergyController : MonoBehaviour
    {
        /// <summary>Energy granted per extra skill stock (beyond the first) per slot: primary, secondary, utility, special.</summary>
        private static readonly float[] BonusPerExtraStock = { 10f, 15f, 40f, 80f };

        public float Current { get; private set; }
        public float Max { get; private set; } = 100f;

        /// <summary>
        /// Zero when Max is zero or less, so the HUD never divides by zero; RecalculateMax keeps
        /// Max at 1 or more anyway.
        /// </summary>
        public float Ratio => Max > 0f ? Current / Max : 0f;

        private CharacterBody body;
        private SkillLocator skills;
        private FighterSurvivor survivor;
        private FormController formController;
        private bool initialised;

        /// <summary>Form Charge is draining energy this frame (set by FormController).</summary>
        public bool Charging { get; set; }
        /// <summary>Extra energy change per second while charging (negative drains).</summary>
        public float ChargePerSecond { get; set; }

        /// <summary>Added on top of the survivor's base regen.</summary>
        public float ExtraRegenPerSecond { get; set; }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            skills = GetComponent<SkillLocator>();
            formController = GetComponent<FormController>();
        }

        private void Start()
        {
            FighterIdentity identity = GetComponent<FighterIdentity>();
            survivor = identity ? identity.Survivor : null;
            RecalculateMax();
            // Start fills the pool once Max is known; before this, Current is 0 and Update does
            // nothing.
            Current = Max;
            initialised = true;
        }

        private void Update()
        {
            // Start must have run first, or regen would tick against the default Max of 100 before
            // the survivor's values are in.
            if (!initialised || !body) return;
            RecalculateMax();

            // Only the authority (server for bots, local player on clients) simulates regen.
            if (body.hasEffectiveAuthority)
                Add(GetRegenPerSecond() * Time.deltaTime);
        }

        /// <summary>Energy change per second from regen + non-form bonuses (shared with the HUD's forecast).</summary>
        public float GetRegenPerSecond()
        {
            // Without a survivor the base regen is 1 per second.
            float regen = (survivor != null ? survivor.EnergyRegenPerSecond : 1f) + ExtraRegenPerSecond;
            if (survivor != null) regen += MasteryController.GetBonusEnergyRegen(body, survivor.Forms);
            FormDef form = formController ? formController.CurrentForm : null;
            if (form != null) regen += form.energyRegenBonus;
            return regen;
        }

        /// <summary>Adds (or, negative, removes) energy, clamped to [0, Max]. Removals are skipped while Ki drain is switched off.</summary>
        public void Add(float amount)
        {
            // With Ki drain off, every negative amount is dropped whole, including costs, and
            // positive amounts still apply. A missing config entry counts as drain on.
            if (amount < 0f && CalvoTixPlugin.KiDrain != null && !CalvoTixPlugin.KiDrain.Value) return;
            Current = Mathf.Clamp(Current + amount, 0f, Max);
        }

        private void RecalculateMax()
        {
            float newMax = survivor != null ? survivor.BaseMaxEnergy : 100f;
            if (survivor != null && body)
            {
                // Level 1 adds nothing. For example, level 5 with 20 per level adds 80.
                newMax += survivor.MaxEnergyPerLevel * Mathf.Max(0f, body.level - 1f);
                newMax += MasteryController.GetBonusMaxEnergy(body, survivor.Forms);
            }

            // More Max with every extra stock of a skill.
            if (skills)
            {
                // Slot order must match BonusPerExtraStock. A utility with 3 stocks adds 40 × 2 =
                // 80.
                GenericSkill[] slots = { skills.primary, skills.secondary, skills.utility, skills.special };
                for (int i = 0; i < slots.Length; i++)
                    if (slots[i]) newMax += BonusPerExtraStock[i] * Mathf.Max(0, slots[i].maxStock - 1);
            }

            // Never below 1, so Ratio stays defined. Current is cut down when Max shrinks, for
            // example when a stock bonus is lost.
            Max = Mathf.Max(1f, newMax);
            if (Current > Max) Current = Max;
        }
    }
}
