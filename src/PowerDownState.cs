/*
 * Changes the character back to a given form on the server, optionally turning its power-ups off,
 * and plays the power-down sound on every peer. A quarter second later the authority hands control
 * back to the main state or resumes flight. The three public fields reach other clients only
 * through the serialize pair, so they must be set before the state is sent.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CalvoTix
{
    // Short state when a transformation ends
    public class PowerDownState : FighterSkillState
    {
        private const float Duration = 0.25f;

        public int targetForm;
        public bool flying;
        public bool powerUpsOff = true;

        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active && Forms)
            {
                Forms.ServerSetForm(targetForm);
                if (powerUpsOff) Forms.ServerDeactivatePowerUps();
            }
            if (Survivor != null) FighterUtil.PlaySound(Survivor.Audio.powerDown, gameObject, FighterSoundKind.Aura);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority picks the next state. A flying exit marks the new flight state as
            // resumed, so it skips its start sound.
            if (!isAuthority || fixedAge < Duration) return;
            if (flying) outer.SetNextState(new FlightState { resume = true });
            else outer.SetNextStateToMain();
        }

        /// <summary>
        /// Fields are written in the same order OnDeserialize reads them, so any new field has to
        /// be added to both methods at the same position.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(targetForm);
            writer.Write(powerUpsOff);
            writer.Write(flying);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            targetForm = reader.ReadInt32();
            powerUpsOff = reader.ReadBoolean();
            flying = reader.ReadBoolean();
        }

        // Can't be interrupted
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
