/*
 * Starts flight and hover for the body this client controls. Each frame it counts how long jump
 * has been held. Once that reaches the configured hold time, and the Body state machine is in
 * FighterMainState with energy left and no cooldown, the machine is sent to FlightState.
 * Separately, while a FighterSkillState that allows hovering is falling with jump held, vertical
 * speed is zeroed, energy drains at DrainPerSecond and the survivor's hover effect is shown.
 * RequireJumpRelease and StartCooldown are the outside hooks that block a restart; components are
 * looked up in Awake and the survivor in Start.
 */
using EntityStates;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace CalvoTix
{
    /// <summary>Holds the jump key to start <see cref="FlightState"/>; drains energy while flying.</summary>
    public class FlightController : MonoBehaviour
    {
        /// <summary>Fraction of max energy drained per second while flying.</summary>
        public const float FlightDrainPercentPerSecond = 0.02f;
        /// <summary>
        /// Default seconds passed to StartCooldown; CanStartFlight refuses while the cooldown is
        /// above zero.
        /// </summary>
        public const float EmptyKiCooldown = 5f;

        private CharacterBody body;
        private CharacterMotor motor;
        private InputBankTest input;
        private EnergyController energy;
        private EntityStateMachine bodyMachine;
        private FighterSurvivor survivor;
        private float jumpHeldTime;
        private bool needJumpRelease;
        private float cooldown;
        private GameObject hoverEffect;
        private float hoverEffectLinger;

        /// <summary>Require a fresh jump key release before flight can start again (after auto-land).</summary>
        public void RequireJumpRelease() => needJumpRelease = true;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            input = GetComponent<InputBankTest>();
            energy = GetComponent<EnergyController>();
            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        private void Start()
        {
            FighterIdentity id = GetComponent<FighterIdentity>();
            survivor = id ? id.Survivor : null;
        }

        /// <summary>
        /// Example: Max 200 with a drain multiplier of 1 gives 200 × 0.02 × 1 = 4 energy per
        /// second; without an EnergyController the drain is 0.
        /// </summary>
        public float DrainPerSecond => energy ? energy.Max * FlightDrainPercentPerSecond * CalvoTixPlugin.FlightEnergyDrainMult.Value : 0f;
        public void StartCooldown(float seconds = EmptyKiCooldown) => cooldown = seconds;

        private void Update()
        {
            if (!body || !body.hasEffectiveAuthority || !input || !motor || !bodyMachine) return;
            if (cooldown > 0f) cooldown -= Time.deltaTime;

            if (input.jump.down) jumpHeldTime += Time.deltaTime;
            else jumpHeldTime = 0f;

            // Keeps the held time at zero for the rest of the old press, so only a release
            // followed by a new hold can reach the flight threshold.
            if (needJumpRelease)
            {
                // After auto-landing, jump stays held from the flight press. Hover with that hold until a new press.
                if (input.jump.down) jumpHeldTime = 0f;
                else needJumpRelease = false;
            }

            if (jumpHeldTime >= CalvoTixPlugin.FlightHoldTime.Value && CanStartFlight())
            {
                jumpHeldTime = 0f;
                bodyMachine.SetNextState(new FlightState());
            }

            // Holding jump while falling in a skill that allows hovering stops the fall, draining energy.
            bool hovering = false;
            // Only a downward velocity is stopped, so a rising jump is left alone; zeroing it
            // every frame holds the height while energy lasts.
            if (bodyMachine.state is FighterSkillState skill
                && skill.allowHover && input.jump.down && !motor.isGrounded && motor.velocity.y < 0f
                && energy && energy.Current > 0f)
            {
                energy.Add(-DrainPerSecond * Time.deltaTime);
                motor.velocity.y = 0f;
                hovering = true;
            }
            UpdateHoverEffect(hovering);
        }

        private bool CanStartFlight()
        {
            if (cooldown > 0f || !energy || energy.Current <= 0f) return false;
            return bodyMachine.state is FighterMainState;
        }

        private void UpdateHoverEffect(bool hovering)
        {
            if (hovering)
            {
                // Refreshed on each hovering frame, so the effect survives gaps shorter than 0.1
                // seconds and is destroyed once that time runs out.
                hoverEffectLinger = 0.1f;
                if (!hoverEffect && survivor != null && survivor.HoverEffect)
                    hoverEffect = FighterUtil.SpawnLocal(survivor.HoverEffect, transform.position, Quaternion.identity, -1f, transform);
            }
            else if (hoverEffect)
            {
                hoverEffectLinger -= Time.deltaTime;
                if (hoverEffectLinger <= 0f)
                {
                    Destroy(hoverEffect);
                    hoverEffect = null;
                }
            }
        }

        private void OnDestroy()
        {
            if (hoverEffect) Destroy(hoverEffect);
        }
    }
}
