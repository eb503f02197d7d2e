/*
 * Plays the example fighter's forms in a run and checks the form, the Body and Weapon machines'
 * states, Ki, buffs, stats, camera and log after each key tap or direct request. The plugin's
 * options and the Tenka form definitions are shared by every test. InRun therefore sets the two
 * options per test and restores them, and tests that change definitions directly put them back in
 * a finally.
 */
using System;
using System.Linq;
using CalvoTixExample;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Engine = UnityEngine.StandIn;

namespace CalvoTix.Tests
{
    // Forms in a run from the Transform (F), Power Down (X) and Ultimate (V) keys.
    public class FormTests : ICameraStateProvider
    {
        const KeyCode F = KeyCode.F, X = KeyCode.X, V = KeyCode.V;
        // Stands for a game cutscene's camera.
        public void GetCameraState(CameraRigController r, ref CameraState s) { }
        /// <summary>
        /// All three return false, so while this provider holds the rig the player has no look,
        /// control or HUD.
        /// </summary>
        public bool IsUserLookAllowed(CameraRigController r) => false;
        public bool IsUserControlAllowed(CameraRigController r) => false;
        public bool IsHudAllowed(CameraRigController r) => false;

        /// <summary>
        /// The four frames after the release give the press time to be handled before the test
        /// reads any state.
        /// </summary>
        static void Tap(KeyCode key, float hold = 0.05f) { Engine.Press(key); Engine.StepSeconds(hold); Engine.Release(key); Engine.Step(4); }
        static string Form(CharacterBody body) => body.GetComponent<FormController>().CurrentForm.abbreviation;
        // The form, the Body machine's state and the Weapon machine's state.
        static string Now(CharacterBody body) => $"{Form(body)} {Host.State(body).GetType().Name} {Host.State(body, "Weapon").GetType().Name}";
        static EnergyController Ki(CharacterBody body) => body.GetComponent<EnergyController>();
        static FormDef Tenka(string abbreviation) => Host.Tenka.Forms.Single(f => f.abbreviation == abbreviation);
        static void Mastery(CharacterBody body, string form, int level) => body.SetBuffCount(Tenka(form).masteryBuff.buffIndex, level);
        static bool LoggedSince(int line, string text) => BepInEx.StandIn.LogLines.Skip(line).Any(l => l.Contains(text));

        // A run with Forms Need Mastery and Transformation Cutscenes set, both restored afterwards; no key stays held.
        static void InRun(Action<CharacterBody> play, bool needMastery = true, bool cutscenes = true)
        {
            Host.Start();
            // The old values are saved first, so the finally puts back exactly what the run found.
            var (mastery, full) = (CalvoTixPlugin.FormsNeedMastery, CalvoTixPlugin.FullCutscenes);
            var old = (mastery.Value, full.Value);
            (mastery.Value, full.Value) = (needMastery, cutscenes);
            try { play(Host.StartRun()); }
            finally { (mastery.Value, full.Value) = old; Host.ReleaseKeys(); Engine.Step(1); }
        }

        [Fact]
        public void TappingTransformPlaysTheFullCutsceneTheFirstTimeThenSwitchesQuickly() => InRun(body =>
        {
            // The first transform plays the full cutscene with hidden invincibility; the form
            // changes between 1.8 and 2.1 s in, and by 3.4 s the body is back in its main state
            // without the buff.
            Tap(F);
            var state = Assert.IsType<TransformState>(Host.State(body));
            Assert.True(state.full && state.invincible && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Engine.StepSeconds(1.8f); Assert.Equal("BASE", Form(body));
            Engine.StepSeconds(0.3f); Assert.Equal("SSJ", Form(body));
            Engine.StepSeconds(1.3f);
            Assert.Equal(("SSJ FighterMainState Idle", false), (Now(body), body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)));
            // After a 0.3 s X, transforming while W is held reaches SSJ within the tap, with no
            // cutscene.
            Tap(X, 0.3f); Engine.Press(KeyCode.W); Tap(F); Engine.Release(KeyCode.W); Assert.Equal("SSJ", Form(body));
        });

        [Fact]
        public void FormKeysInFlightReturnToFlight() => InRun(body =>
        {
            Engine.Press(KeyCode.Space); Engine.StepSeconds(0.6f);
            // Both keys leave the Body machine in flight; powering down passes through
            // PowerDownState first, for under 0.3 s.
            Tap(F); Assert.Equal("SSJ FlightState Idle", Now(body));
            Tap(X); Assert.Equal("BASE PowerDownState Idle", Now(body));
            Engine.StepSeconds(0.3f); Assert.Equal("BASE FlightState Idle", Now(body));
        }, true, false);

        [Fact]
        public void FullCutsceneNeedsAFirstTimeOrStandingStillWithTheOptionOnAndNoGameCutscene() => InRun(body =>
        {
            var rig = RoR2.StandIn.CameraRig;
            // With this class holding the rig, and again with the option off, the transform is
            // quick and reaches SSJ within the tap. Standing still afterwards plays the full
            // cutscene twice, invincible only the first time, and a new run makes it invincible
            // again.
            rig.SetOverrideCam(this, 0f); Tap(F); rig.SetOverrideCam(null, 0f);
            Assert.Equal("SSJ", Form(body));
            Tap(X, 0.3f); CalvoTixPlugin.FullCutscenes.Value = false; Tap(F); CalvoTixPlugin.FullCutscenes.Value = true;
            Assert.Equal("SSJ", Form(body));
            Tap(X, 0.3f);
            foreach (bool first in new[] { true, false })
            {
                Engine.StepSeconds(2.1f); Tap(F);
                var state = Assert.IsType<TransformState>(Host.State(body));
                Assert.Equal((true, first), (state.full, state.invincible));
                Engine.StepSeconds(3.3f); Tap(X, 0.3f);
            }
            body = Host.StartRun(); Tap(F);
            Assert.True(Assert.IsType<TransformState>(Host.State(body)).invincible);
        });

        [Fact]
        public void TransformIsRefusedWhilePausedForALockedFormAndWithoutKiForADrainingForm() => InRun(body =>
        {
            int log = BepInEx.StandIn.LogLines.Count;
            // With time stopped, the tap changes nothing, even after time resumes.
            Time.timeScale = 0f;
            try { Tap(F); }
            finally { Time.timeScale = 1f; }
            Engine.Step(3); Assert.Equal("BASE FighterMainState Idle", Now(body));
            // Negative regen pins Ki at zero, so SSJ is refused with a log line; once Ki is
            // restored SSJ works, and SSJ2 is then refused with the number of levels still short
            // of 3.
            Ki(body).ExtraRegenPerSecond = -5f; Ki(body).Add(-1000f); Tap(F);
            Assert.Equal(("BASE", true), (Form(body), LoggedSince(log, "Not enough Ki to transform.")));
            Ki(body).ExtraRegenPerSecond = 0f; Ki(body).Add(1000f);
            Engine.StepSeconds(2f); Tap(F); Assert.Equal("SSJ", Form(body));
            int needed = 3 - MasteryController.GetTotalMastery(body, Host.Tenka.Forms);
            Tap(F);
            Assert.Equal(("SSJ", true), (Form(body), LoggedSince(log, $"Super Tenka 2 needs {needed} more mastery levels.")));
        }, true, false);

        [Fact]
        public void HoldingTransformPastTheHoldTimeActivatesThePowerUpWithoutTransforming() => InRun(body =>
        {
            var rage = body.GetComponent<TenkaRage>();
            // Holding F crosses a hold time between 0.25 and 0.35 s, which turns the power-up on
            // and leaves the form unchanged.
            Engine.Press(F); Engine.StepSeconds(0.25f);
            Assert.False(rage.IsActive);
            Engine.StepSeconds(0.1f); Assert.True(rage.IsActive);
            Engine.Release(F); Engine.Step(5);
            Assert.Equal("BASE FighterMainState Idle", Now(body));
        });

        [Fact]
        public void PowerDownStepsDownOnTheWeaponMachineAndAHoldGoesToBaseWithPowerUpsOff() => InRun(body =>
        {
            var rage = body.GetComponent<TenkaRage>();
            // Two taps reach SSJ2 and a long F turns the power-up on; X then steps down to SSJ on
            // the Weapon machine and keeps the power-up.
            Tap(F); Tap(F); Tap(F, 0.4f); Tap(X); Assert.Equal("SSJ FighterMainState PowerDownState", Now(body));
            Assert.True(rage.IsActive, "a step down from a form keeps the power-ups on");
            // Holding X for 1.9 s still leaves SSJ; the next 0.5 s X ends in base with the
            // power-up off, and in base X only turns the power-up off.
            Engine.Press(X); Engine.StepSeconds(1.9f);
            Assert.Equal("SSJ", Form(body));
            Tap(X, 0.5f); Assert.Equal(("BASE", false), (Form(body), rage.IsActive));
            Tap(F, 0.4f); Tap(X); Assert.Equal(("BASE", false), (Form(body), rage.IsActive));
        }, false, false);

        [Fact]
        public void TransformedKiDrainsAndAtZeroDropsToTheEmptyFormThenToBase() => InRun(body =>
        {
            Tap(F); Tap(F); Mastery(body, "SSJ2", 3);
            CalvoTixPlugin.FormEnergyDrainMult.Value = 2f;
            try
            {
                float before = Ki(body).Current;
                // At SSJ2 with mastery 3 and a drain multiplier of 2, the test expects 4 × 0.9 ×
                // 2, or 7.2, lost each second net of regen.
                Engine.StepSeconds(1f); Assert.Equal(4f * 0.9f * 2f - Ki(body).GetRegenPerSecond(), before - Ki(body).Current, 1);
            }
            finally { CalvoTixPlugin.FormEnergyDrainMult.Value = 1f; }
            // Near-empty Ki first steps down to SSJ on the Weapon machine, then reaches base
            // within half a second.
            Ki(body).Add(-(Ki(body).Current - 0.05f)); Engine.StepSeconds(0.1f);
            Assert.Equal("SSJ FighterMainState PowerDownState", Now(body));
            Engine.StepSeconds(0.5f); Assert.Equal("BASE", Form(body));
        }, false, false);

        [Fact]
        public void EmptyKiGoesToTheEmptyFormOnlyWhenBothFormsAreHeld()
        {
            Host.Start();
            FormDef ssj = Tenka("SSJ"), ssj2 = Tenka("SSJ2");
            // The form SSJ2 is in right after Ki runs out, with these hold levels and empty-Ki rules.
            string Empty(int hold, int hold2, string to = "SSJ", bool revert = true)
            {
                string form = null;
                (ssj.holdMastery, ssj2.holdMastery, ssj2.energyEmptyForm, ssj2.revertWhenEnergyEmpty) = (hold, hold2, to, revert);
                try
                {
                    InRun(body =>
                    {
                        Mastery(body, "BASE", 3); Tap(F); Tap(F);
                        Assert.Equal("SSJ2", Form(body));
                        Ki(body).Add(-1000f); Engine.StepSeconds(0.1f); form = Form(body);
                    }, true, false);
                }
                finally { (ssj.holdMastery, ssj2.holdMastery, ssj2.energyEmptyForm, ssj2.revertWhenEnergyEmpty) = (0, 0, "SSJ", true); }
                return form;
            }
            // Hold levels of 0 give SSJ. Raising either to 5, above the 3 levels set on BASE,
            // gives base, and so does CALM as the empty form; with revert off, SSJ2 stays.
            Assert.Equal("SSJ BASE BASE BASE SSJ2", string.Join(" ", Empty(0, 0), Empty(5, 0), Empty(0, 5), Empty(0, 0, "CALM"), Empty(0, 0, "SSJ", false)));
        }

        [Fact]
        public void UltimateStartsTheFormsStateAndTakesItsScaledCost() => InRun(body =>
        {
            // In base the ultimate does nothing and Ki stays at 100; in SSJ with the special's
            // cooldown scale at 0.5 it costs 15 Ki, and at 10 Ki it is refused with a log line.
            Tap(V); Assert.Equal(("BASE FighterMainState Idle", 100f), (Now(body), Ki(body).Current));
            Tap(F); body.skillLocator.special.cooldownScale = 0.5f;
            float before = Ki(body).Current;
            Tap(V); Assert.Equal(("SSJ TenkaUltimate Idle", 15f), (Now(body), MathF.Round(before - Ki(body).Current)));
            Engine.StepSeconds(2.2f); Ki(body).Add(-(Ki(body).Current - 10f));
            int log = BepInEx.StandIn.LogLines.Count;
            Tap(V);
            Assert.Equal(("SSJ FighterMainState Idle", true), (Now(body), LoggedSince(log, "Not enough Ki for Super Wave.")));
        }, true, false);

        [Fact]
        public void FormBonusesTimesMasteryAndSkillStacksAreInTheStats() => InRun(body =>
        {
            (double, double, double, double) Stats() => (Math.Round(body.damage, 3), Math.Round(body.armor, 3), Math.Round(body.attackSpeed, 3), Math.Round(body.moveSpeed, 3));
            // Base stats are damage 12, armor 0, attack speed 1 and move speed 7. SSJ at mastery 6
            // gives damage ×1.55, armor 22, and ×1.22 attack and move speed; holding the beam adds
            // 25 armor and cuts move speed to 0.72 of base.
            Assert.Equal((12, 0, 1, 7), Stats());
            Tap(F); Mastery(body, "SSJ", 6); Engine.Step(2); Assert.Equal((12 * 1.55, 22, 1.22, 7 * 1.22), Stats());
            Engine.Press(KeyCode.Mouse1); Engine.Step(6);
            Assert.Equal((12 * 1.55, 22 + 25, 1.22, 7 * 0.72), Stats());
            Tap(KeyCode.Mouse1, 0f);
        }, true, false);

        [Fact]
        public void FullTransformHandsThePlayersRigTheTakeAndBack() => InRun(body =>
        {
            var rig = RoR2.StandIn.CameraRig;
            bool Scream(AkSoundEngine.Playing s) => s.eventName == "Play_tenka_scream" && s.gameObject && s.gameObject.transform.root == body.transform;
            // The full transform hands the rig to a FighterCinematicCamera on the body. The camera
            // starts 1 to 3 m from the chest, a metre above the feet, facing it within 20°; the
            // scream and camera movement come by 0.6 s, and by 3.3 s the override and the
            // component are gone.
            Tap(F);
            var take = body.GetComponent<FighterCinematicCamera>();
            Assert.True(rig.IsOverrideCam(take));
            Vector3 chest = body.footPosition + Vector3.up;
            CameraState state = rig.currentCameraState;
            Assert.InRange(Vector3.Distance(state.position, chest), 1f, 3f);
            Assert.InRange(Vector3.Angle(state.rotation * Vector3.forward, chest - state.position), 0f, 20f);
            Assert.DoesNotContain(RoR2.StandIn.Sounds, Scream);
            Engine.StepSeconds(0.6f); Assert.NotEqual(state.position, rig.currentCameraState.position);
            Assert.Contains(RoR2.StandIn.Sounds, Scream);
            Engine.StepSeconds(2.7f); Assert.False(rig.hasOverride || take);
            // Two overlapping takes: the model keeps fading off until the last one ends, then fades again.
            var model = body.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>();
            var (first, second) = (FighterCinematicCamera.Play(body, Tenka("SSJ").transformCinematic, Vector3.forward),
                FighterCinematicCamera.Play(body, Tenka("SSJ").transformCinematic, Vector3.forward));
            first.Stop(); Assert.True(model.disableFade);
            second.Stop(); Assert.False(model.disableFade);
        });

        [Fact]
        public void LineupStepsFormsInsideAndOutsideIt()
        {
            Host.Start();
            var tenka = Host.Tenka;
            // Next, previous and step for base, SSJ, SSJ2 and CALM (not in the lineup).
            string Steps() => string.Join(" ", new[] { 0, 1, 2, 3 }.Select(i =>
                $"{FormLineup.GetNextForm(tenka, i)},{FormLineup.GetPreviousForm(tenka, i)},{FormLineup.GetStep(tenka, i)}"));
            // Each entry is next, previous and step for indices 0 to 3, and index 3 is outside the
            // lineup; with SSJ removed, base's next is 2 and SSJ2's previous is 0.
            Assert.Equal("1,0,0 2,0,1 -1,1,2 2,1,3", Steps());
            FormLineup.Remove(tenka, 1);
            try { Assert.Equal("2,0,0 2,0,1 -1,0,1 2,0,3", Steps()); }
            finally { FormLineup.Add(tenka, 1); }
        }

        [Fact]
        public void PowerDownIsRefusedInBaseWithNoPowerUpOnAndWhilePoweringDown() => InRun(body =>
        {
            var forms = body.GetComponent<FormController>();
            // A request in base with no power-up on changes nothing; with the power-up on, a
            // request whose second argument is false leaves it on.
            forms.RequestPowerDown(0, true); Engine.Step(3);
            Assert.Equal("BASE FighterMainState Idle", Now(body));
            Tap(F, 0.4f); forms.RequestPowerDown(0, false); Engine.Step(3); Assert.True(body.GetComponent<TenkaRage>().IsActive);
            // Charging Ki during a power-down keeps both machines busy; a second request then is
            // refused and the form stays SSJ.
            Tap(F); Tap(F); forms.RequestPowerDown(1, false); Engine.Press(KeyCode.LeftShift);
            Engine.Step(3); Assert.Equal("SSJ KiChargeState PowerDownState", Now(body));
            forms.RequestPowerDown(0, true); Engine.StepSeconds(0.3f); Engine.Release(KeyCode.LeftShift);
            Assert.Equal("SSJ", Form(body));
        }, false, false);

        [Fact]
        public void TransformAndPowerDownStatesReadBackWhatTheyWrite()
        {
            var writer = new NetworkWriter();
            new TransformState { targetForm = 2, full = true, invincible = true }.OnSerialize(writer);
            new PowerDownState { targetForm = 1, powerUpsOff = false, flying = true }.OnSerialize(writer);
            var reader = new NetworkReader(writer);
            var (t, p) = (new TransformState(), new PowerDownState());
            t.OnDeserialize(reader); p.OnDeserialize(reader);
            // Each state reads back, in order from one shared stream, the fields it wrote; fields
            // left unset come back false.
            Assert.Equal((2, true, false, true, false), (t.targetForm, t.full, t.flying, t.invincible, t.quiet));
            Assert.Equal((1, false, true), (p.targetForm, p.powerUpsOff, p.flying));
        }
    }
}
