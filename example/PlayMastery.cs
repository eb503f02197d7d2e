// The play-through's mastery: forms gain EXP in the run until a level-up and the locked form's unlock
// reach the HUD's notice line; the Transform key then reaches the unlocked form.
using System.Linq;
using CalvoTix;
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace CalvoTixExample
{
    public static partial class Program
    {
        /// <summary>
        /// Raises the mastery multiplier to 5 and steps frame by frame until no form is locked or
        /// 120 s pass, printing each level change. It then prints the HUD notice, restores the
        /// multiplier to 1, taps Transform twice and powers down.
        /// </summary>
        static partial void PlayMastery(CharacterBody body)
        {
            var mastery = body.GetComponent<MasteryController>();
            Text notice = RoR2.StandIn.Hud.GetComponentsInChildren<Text>(true).First(t => t.name == "Notice");
            // Levels joins every form's abbreviation and level into one string, so comparing it
            // with the last value catches a change in any form.
            string Levels() => string.Join(", ", TenkaPlugin.Fighter.Forms.Select(f => $"{f.abbreviation} {MasteryController.GetLevel(body, f)}"));
            FormDef next = mastery.GetNextLockedForm(out int needed);
            Say($"Mastery: levels {Levels()}; {next?.displayName} needs {needed} more");
            CalvoTixPlugin.MasteryExpMult.Value = 5f;
            Say("  Experience Multiplier set to 5");
            string levels = Levels();
            float start = Time.time;
            // The 120 s cap ends the loop even if some form never unlocks.
            while (mastery.GetNextLockedForm(out _) != null && Time.time - start < 120f)
            {
                UnityEngine.StandIn.Step(1);
                if (Levels() != levels) Say($"  {Time.time - start:0.0} s: level up, levels {Levels()}, max Ki {body.GetComponent<EnergyController>().Max:0}");
                levels = Levels();
            }
            UnityEngine.StandIn.Step(1);
            Say($"  HUD notice: \"{notice.text}\"");
            CalvoTixPlugin.MasteryExpMult.Value = 1f;
            // The two taps are 3.5 s apart, and Report then prints which form the second tap
            // reached.
            Hold(CalvoTixPlugin.TransformKey.Value, 0.05f);
            UnityEngine.StandIn.StepSeconds(3.5f);
            Hold(CalvoTixPlugin.TransformKey.Value, 0.05f);
            UnityEngine.StandIn.StepSeconds(0.5f);
            Say("  tapped the Transform key twice:");
            Report(body);
            // The key is held 0.2 s longer than FullPowerDownHoldTime, so the hold always outlasts
            // the configured time.
            Hold(CalvoTixPlugin.PowerDownKey.Value, CalvoTixPlugin.FullPowerDownHoldTime.Value + 0.2f);
            UnityEngine.StandIn.StepSeconds(0.5f);
        }
    }
}
