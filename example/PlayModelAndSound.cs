// The play-through's last part: the model's animator follows the run, a voice line plays, and the fighter dies.
using System.Linq;
using CalvoTix;
using RoR2;
using UnityEngine;

namespace CalvoTixExample
{
    public static partial class Program
    {
        /// <summary>
        /// Runs forward for 1 s, then stops, reading the model Animator's flags and current clip.
        /// It plays a voice line and kills the body, and for each step lists only the sounds
        /// recorded after a count taken just before it.
        /// </summary>
        static partial void PlayModelAndSound(CharacterBody body)
        {
            Animator animator = body.GetComponent<ModelLocator>().modelTransform.GetComponent<Animator>();
            // heard is the count of sounds recorded before a step; Heard(heard) skips that many,
            // so only sounds from that step are counted.
            int heard = RoR2.StandIn.Sounds.Count;
            UnityEngine.StandIn.Press(KeyCode.W);
            UnityEngine.StandIn.StepSeconds(1f);
            Say($"Running: fighterGrounded {animator.GetBool("fighterGrounded")}, fighterMoving {animator.GetBool("fighterMoving")}, "
                + $"Run clip {animator.GetCurrentAnimatorStateInfo(0).IsName("Run")}, {Heard(heard).Count(s => s.eventName == "Play_player_footstep")} footsteps");
            UnityEngine.StandIn.Release(KeyCode.W);
            UnityEngine.StandIn.StepSeconds(0.5f);
            Say($"Standing: fighterMoving {animator.GetBool("fighterMoving")}");

            heard = RoR2.StandIn.Sounds.Count;
            FighterUtil.PlayVoice("Play_tenka_hello|Play_tenka_ready", body.gameObject);
            foreach (var s in Heard(heard))
                Say($"Voice line {s.eventName} on {s.gameObject.name} at bus volume {RoR2.StandIn.BusVolume(s.gameObject, RoR2.StandIn.CameraRig.sceneCam.gameObject):0.##}");

            heard = RoR2.StandIn.Sounds.Count;
            // The damage is ten times full combined health, so one hit kills the body at any
            // level.
            body.healthComponent.TakeDamage(new DamageInfo { damage = body.healthComponent.fullCombinedHealth * 10f });
            UnityEngine.StandIn.StepSeconds(1f);
            Say($"Killed: alive {body.healthComponent.alive}, Body state {EntityStateMachine.FindByCustomName(body.gameObject, "Body").state.GetType().Name}, "
                + $"Death clip {animator.GetCurrentAnimatorStateInfo(0).IsName("Death")}, death line {string.Join(", ", Heard(heard).Select(s => s.eventName))}");
        }

        /// <summary>
        /// Skip is lazy, so the returned sequence reads the sound list when it is enumerated, not
        /// when Heard is called.
        /// </summary>
        static System.Collections.Generic.IEnumerable<AkSoundEngine.Playing> Heard(int from) => RoR2.StandIn.Sounds.Skip(from);
    }
}
