/*
 * Runs the fighter in a live run and checks what its model and sounds do. It covers animator
 * parameters and states, footstep events, form hair and scale, which emitter each sound plays on
 * and at what bus volume, and the death state with its voice line. RoR2.StandIn.Sounds is a
 * running log, so each test notes its count before acting and reads only the entries after that
 * point. Two tests build bare transforms to exercise ApplyFormParts and TailMotion on their own,
 * and destroy them in finally.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn;

namespace CalvoTix.Tests
{
    // Model, sound and death.
    public class ModelSoundTests
    {
        static Animator AnimatorOf(CharacterBody body) => body.GetComponent<ModelLocator>().modelTransform.GetComponent<Animator>();
        /// <summary>
        /// Copies the log entries from index from onward into a list.
        /// </summary>
        static List<AkSoundEngine.Playing> HeardSince(int from) => RoR2.StandIn.Sounds.Skip(from).ToList();
        /// <summary>
        /// The damage carries no attacker.
        /// </summary>
        static void Kill(CharacterBody body) => body.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });
        /// <summary>
        /// Bus volumes are read as heard by the scene camera.
        /// </summary>
        static GameObject Listener => RoR2.StandIn.CameraRig.sceneCam.gameObject;

        [Fact]
        public void AnimatorFootstepsAndFormLookFollowTheRun()
        {
            var body = Host.StartRun();
            var animator = AnimatorOf(body);
            int from = RoR2.StandIn.Sounds.Count;
            Engine.Press(KeyCode.W);
            Engine.StepSeconds(1f);
            Assert.True(animator.GetBool("fighterGrounded"));
            Assert.True(animator.GetBool("fighterMoving"));
            Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("Run"));
            var steps = HeardSince(from).Where(s => s.eventName == "Play_player_footstep").ToList();
            // One second of running gives 2 to 4 footsteps, each played on the body's
            // FighterSound_Attack child.
            Assert.InRange(steps.Count, 2, 4);
            Assert.All(steps, s => Assert.Same(body.transform.Find("FighterSound_Attack").gameObject, s.gameObject));

            Engine.Release(KeyCode.W);
            Engine.StepSeconds(0.5f);
            Assert.False(animator.GetBool("fighterMoving"));
            from = RoR2.StandIn.Sounds.Count;
            Engine.StepSeconds(1f);
            // After half a second to come to rest, a further second passes without any footstep
            // event.
            Assert.DoesNotContain(HeardSince(from), s => s.eventName == "Play_player_footstep");

            // The part's name lists the forms it belongs to, joined with "+".
            Transform model = animator.transform, hair = model.Find("Hips/Spine/Chest/Neck/Head/Form_SSJ+SSJ2");
            Assert.False(hair.gameObject.activeSelf);
            Host.Tap(KeyCode.F);
            Engine.StepSeconds(4f);
            Assert.Equal("SSJ", body.GetComponent<FormController>().CurrentForm.abbreviation);
            Assert.True(hair.gameObject.activeSelf);
            // The transformed model is at 1.05 scale on x, checked to 3 decimals.
            Assert.Equal(1.05f, model.localScale.x, 3);
        }

        [Fact]
        public void TransformSoundsPlayOnOneEmitterPerKindAtTheirVolumes()
        {
            var body = Host.StartRun();
            CalvoTixPlugin.VoiceVolume.Value = 80f;
            CalvoTixPlugin.AuraVolume.Value = 50f;
            try
            {
                int from = RoR2.StandIn.Sounds.Count;
                Host.Tap(KeyCode.F);
                Engine.StepSeconds(4f);
                var heard = HeardSince(from);
                var yell = heard.Single(s => s.eventName == "Play_tenka_yell_SSJ");
                var aura = heard.Single(s => s.eventName == "Play_tenka_transform");
                Assert.Equal("FighterSound_Voice", yell.gameObject.name);
                Assert.Equal("FighterSound_Aura", aura.gameObject.name);
                // Every voice event in the window plays on the same object, so there is one voice
                // emitter per body.
                Assert.All(heard.Where(s => s.gameObject.name == "FighterSound_Voice"), s => Assert.Same(yell.gameObject, s.gameObject));
                Assert.Same(body.transform, yell.gameObject.transform.parent);
                // Volume settings are percentages: 80 becomes a bus volume of 0.8 and 50 becomes
                // 0.5.
                Assert.Equal(0.8f, RoR2.StandIn.BusVolume(yell.gameObject, Listener), 3);
                Assert.Equal(0.5f, RoR2.StandIn.BusVolume(aura.gameObject, Listener), 3);
            }
            finally
            {
                CalvoTixPlugin.VoiceVolume.Value = 100f;
                CalvoTixPlugin.AuraVolume.Value = 100f;
            }
        }

        [Fact]
        public void KillingTheFighterPlaysTheDeathStateWithSpeedResetAndTheLineOnce()
        {
            var body = Host.StartRun();
            var animator = AnimatorOf(body);
            animator.SetFloat("speedScale", 0.5f); // as a slowed skill leaves it
            int from = RoR2.StandIn.Sounds.Count;
            Kill(body);
            Engine.StepSeconds(1f);
            Assert.IsType<FighterDeathState>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
            // Entering the death state resets speedScale from 0.5 back to 1.
            Assert.Equal(1f, animator.GetFloat("speedScale"));
            Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("Death"));
            // Exactly one sound plays on death, either the death line or the fall line.
            var line = Assert.Single(HeardSince(from));
            Assert.Contains(line.eventName, new[] { "Play_tenka_death", "Play_tenka_fall" });
        }

        [Fact]
        public void FormPartsFollowPlusListsAndAFormWithoutPartsKeepsTheBaseLook()
        {
            var root = new GameObject("PartsModel").transform;
            GameObject Part(string name) { var g = new GameObject(name); g.transform.SetParent(root, false); return g; }
            // "Form_A + B" lists two forms with spaces around the plus.
            GameObject both = Part("Form_A + B"), onlyB = Part("Form_B"), baseLook = Part("Form_BASE");
            try
            {
                // Form B turns on both of the B parts and turns off the base look, giving "110".
                // Form C matches no part, so only Form_BASE stays on, giving "001".
                foreach (var (form, expected) in new[] { ("B", "110"), ("C", "001") })
                {
                    FighterModelController.ApplyFormParts(root, form);
                    Assert.Equal(expected, string.Concat(new[] { both, onlyB, baseLook }.Select(g => g.activeSelf ? "1" : "0")));
                }
            }
            finally { Object.DestroyImmediate(root.gameObject); }
        }

        [Fact]
        public void TailTrailsSidewaysMotionToTheOtherSide()
        {
            var rig = new GameObject("TailRig").transform;
            Transform tail = new GameObject("Tail1").transform, tip = new GameObject("Tail2").transform;
            tail.SetParent(rig, false);
            tip.SetParent(tail, false);
            tip.localPosition = new Vector3(0f, 0f, -1f);
            // With a sway angle of 0, only the rig's motion moves the tail.
            rig.gameObject.AddComponent<TailMotion>().swayAngle = 0f;
            try
            {
                foreach (float side in new[] { 1f, -1f })
                {
                    // Over 60 steps at 6 m/s sideways, the tip must end 0.05 to 0.5 m toward the
                    // side opposite the motion, measured in the rig's local space.
                    for (int i = 0; i < 60; i++) { rig.position += Vector3.right * side * 6f * Engine.frameTime; Engine.Step(); }
                    Assert.InRange(-side * rig.InverseTransformPoint(tip.position).x, 0.05f, 0.5f);
                    // Two seconds let the tail settle before the test moves the other way.
                    Engine.StepSeconds(2f);
                }
            }
            finally { Object.DestroyImmediate(rig.gameObject); }
        }

        [Fact]
        public void EmitterVolumeIsReappliedWhenTheSettingOrTheListenersChange()
        {
            var body = Host.StartRun();
            GameObject emitter = FighterVolume.Emitter(body.gameObject, FighterSoundKind.Attack);
            // Emitter returns the same object on repeated calls for one body and kind.
            Assert.Same(emitter, FighterVolume.Emitter(body.gameObject, FighterSoundKind.Attack));
            GameObject second = null;
            try
            {
                CalvoTixPlugin.AttackVolume.Value = 30f;
                Engine.StepSeconds(0.3f);
                // An AttackVolume of 30 becomes 0.3 on the emitter within 0.3 s.
                Assert.Equal(0.3f, RoR2.StandIn.BusVolume(emitter, Listener), 3);
                second = new GameObject("SecondListener");
                second.AddComponent<AkAudioListener>();
                Engine.StepSeconds(0.3f);
                // A listener added later gets the same 0.3 volume.
                Assert.Equal(0.3f, RoR2.StandIn.BusVolume(emitter, second), 3);
            }
            finally
            {
                CalvoTixPlugin.AttackVolume.Value = 100f;
                if (second) Object.DestroyImmediate(second);
            }
        }

        // The held camera line was once applied with Min, pulling the camera down instead of holding it up.
        [Fact]
        public void HeldCameraLineLiftsThePivotOnlyWhileTheBodyIsBelowIt()
        {
            var body = Host.StartRun();
            var model = body.GetComponent<FighterModelController>();
            Transform pivot = body.transform.Find("ModelBase/CameraPivot");
            float rest = pivot.position.y, y = body.transform.position.y;
            model.HoldCameraHeight(y + 1f);
            Engine.Step(2);
            Assert.Equal(rest + 1f, pivot.position.y, 3);
            model.HoldCameraHeight(y - 1f);
            Engine.Step(2);
            // A line below the body leaves the pivot at its rest height.
            Assert.Equal(rest, pivot.position.y, 3);
            model.ReleaseCameraHeight();
        }

        // The death line once went through PlaySound, ignoring Character Voices and suffixing only the last "|" line.
        [Fact]
        public void DeathLineObeysTheVoiceSettingAndSuffixesWhicheverLineIsPicked()
        {
            Host.Start();
            // Voices are turned off after Host.Start and before the run starts, and turned back on
            // in the finally.
            CalvoTixPlugin.VoiceEnabled.Value = false;
            try
            {
                var body = Host.StartRun();
                int from = RoR2.StandIn.Sounds.Count;
                Kill(body);
                Engine.Step(3);
                Assert.Empty(HeardSince(from));
            }
            finally { CalvoTixPlugin.VoiceEnabled.Value = true; }

            var picked = new HashSet<string>();
            // Runs up to 20 deaths until both lines have been heard, since the line is picked at
            // random.
            for (int i = 0; i < 20 && picked.Count < 2; i++)
            {
                var body = Host.StartRun();
                // Adds form 1's buff directly instead of transforming.
                body.AddBuff(Host.Tenka.Forms[1].buffDef.buffIndex);
                Engine.Step(2);
                int from = RoR2.StandIn.Sounds.Count;
                Kill(body);
                Engine.Step(3);
                picked.Add(Assert.Single(HeardSince(from)).eventName);
            }
            // Both lines are heard, each with the "_SSJ" suffix.
            Assert.Equal(new[] { "Play_tenka_death_SSJ", "Play_tenka_fall_SSJ" }, picked.OrderBy(n => n));
        }
    }
}
