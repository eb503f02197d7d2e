// The play-through's flight: hold Jump to take off, fly forward and up along the aim, then down to land.
using CalvoTix;
using RoR2;
using UnityEngine;

namespace CalvoTixExample
{
    public static partial class Program
    {
        /// <summary>
        /// Holds Space with the aim tilted up to take off, adds W for forward flight, then aims
        /// down and waits for landing. Line prints the Body machine's mode, foot height and Ki
        /// after each step.
        /// </summary>
        static partial void PlayFlight(CharacterBody body)
        {
            var machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            var energy = body.GetComponent<EnergyController>();
            // Line reads the machine's state when called, so each print shows flying or on foot at
            // that moment.
            void Line(string what) =>
                Say($"  {what}: {(machine.state is FlightState ? "flying" : "on foot")}, feet at {body.footPosition.y:0.0} m, Ki {energy.Current:0.0} / {energy.Max:0.0}");
            Say("Flight (hold Jump, W with the aim up, then the aim down):");
            UnityEngine.StandIn.StepSeconds(0.5f);
            RoR2.StandIn.Aim(new Vector3(0f, 0.5f, 1f));
            UnityEngine.StandIn.Press(KeyCode.Space);
            UnityEngine.StandIn.StepSeconds(0.6f);
            Line("Jump held 0.6 s");
            UnityEngine.StandIn.Press(KeyCode.W);
            UnityEngine.StandIn.StepSeconds(1f);
            Line("1 s forward and up");
            RoR2.StandIn.Aim(new Vector3(0f, -1f, 1f));
            float start = Time.time;
            while (machine.state is FlightState && Time.time - start < 3f) UnityEngine.StandIn.Step(1);
            Line($"aimed down, {Time.time - start:0.00} s later");
            // Both keys are released and the aim reset forward, so the next part starts with no
            // input held.
            UnityEngine.StandIn.Release(KeyCode.W);
            UnityEngine.StandIn.Release(KeyCode.Space);
            RoR2.StandIn.Aim(Vector3.forward);
            UnityEngine.StandIn.StepSeconds(0.5f);
        }
    }
}
