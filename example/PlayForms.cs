// The host's part for forms: a transform (the run's first, so the full cutscene), an ultimate and a power
// down, pressing the CalvoTix form keys, with the form and Ki after each.
using CalvoTix;
using RoR2;
using UnityEngine;

namespace CalvoTixExample
{
    public static partial class Program
    {
        static partial void PlayForms(CharacterBody body)
        {
            var rig = RoR2.StandIn.CameraRig;
            var bodyMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            Say("Forms:");
            TapFormKey(CalvoTixPlugin.TransformKey.Value);
            Say($"  tapped {CalvoTixPlugin.TransformKey.Value}: {bodyMachine.state.GetType().Name}, camera rig taken by the cutscene: {rig.hasOverride}");
            UnityEngine.StandIn.StepSeconds(3.2f);
            Say($"  cutscene over, rig handed back: {!rig.hasOverride}; damage {body.damage:0.0}, armor {body.armor:0}, move speed {body.moveSpeed:0.00}");
            Report(body);
            TapFormKey(CalvoTixPlugin.UltimateKey.Value);
            Say($"  tapped {CalvoTixPlugin.UltimateKey.Value}: {bodyMachine.state.GetType().Name}");
            Report(body);
            UnityEngine.StandIn.StepSeconds(2.5f);
            TapFormKey(CalvoTixPlugin.PowerDownKey.Value);
            UnityEngine.StandIn.StepSeconds(0.3f);
            Say($"  tapped {CalvoTixPlugin.PowerDownKey.Value}: powered down");
            Report(body);
        }

        static void TapFormKey(KeyCode key)
        {
            Hold(key, 0.05f);
            UnityEngine.StandIn.Step(4);
        }
    }
}
