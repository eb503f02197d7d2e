/*
 * Drives the example fighter's flight through held keys in a run and checks the Body machine's
 * state, the motor's velocity and Ki after each stretch of frames. Each test releases every key in
 * a finally, so a failed test leaves none held for the next.
 */
using CalvoTixExample;
using RoR2;
using UnityEngine;
using Xunit;
using static CalvoTix.CalvoTixPlugin;
using static UnityEngine.StandIn;
using K = UnityEngine.KeyCode;

namespace CalvoTix.Tests;

// Flight and hover, driven by the keys in a run.
public class FlightTests
{
    static void Tap(K key) { Press(key); Step(2); Release(key); }
    static void Near(float expected, float actual, float within) => Assert.InRange(actual, expected - within, expected + within);
    /// <summary>
    /// Checks after every single frame, so even a one-frame flight fails the test.
    /// </summary>
    static void NeverFlies(CharacterBody body, float seconds)
    { for (float t = 0f; t < seconds; t += frameTime) { Step(1); Assert.IsNotType<FlightState>(Host.State(body)); } }
    /// <summary>
    /// Holding jump for 0.6 s starts flight; the next test shows that 0.3 s isn't enough.
    /// </summary>
    static CharacterBody Fly() { var body = Host.StartRun(); Press(K.Space); StepSeconds(0.6f); Assert.IsType<FlightState>(Host.State(body)); return body; }

    [Fact]
    public void HoldingJumpFliesAlongTheAimWithBoostAndDrainUntilReleased()
    {
        Host.Start();
        // Set to 1.5 so the drain checks below show the multiplier applied; it is restored to 1 in
        // the finally.
        FlightEnergyDrainMult.Value = 1.5f;
        try
        {
            CharacterBody body = Host.StartRun();
            var energy = body.GetComponent<EnergyController>();
            CharacterMotor motor = body.characterMotor;
            Vector3 aim = new Vector3(0f, 0.5f, 1f).normalized;
            RoR2.StandIn.Aim(aim); Press(K.Space); StepSeconds(0.3f);
            Assert.IsType<FighterMainState>(Host.State(body));
            StepSeconds(0.3f);
            Assert.IsType<FlightState>(Host.State(body));
            float height = body.transform.position.y;
            StepSeconds(0.5f);
            Near(height, body.transform.position.y, 0.01f);

            Press(K.W); StepSeconds(0.2f);
            // Forward speed along z is the full moveSpeed times SpeedMult, while climbing speed is
            // the aim's y times twice that speed.
            float speed = body.moveSpeed * FlightState.SpeedMult, ki = energy.Current;
            Near(speed, motor.velocity.z, 0.01f);
            Near(aim.y * speed * 2f, motor.velocity.y, 0.01f);
            StepSeconds(1f);
            // A second of flight nets regen minus 2% of max Ki times the 1.5 multiplier; boosting
            // multiplies that drain by a further 2.5.
            Near(ki + energy.GetRegenPerSecond() - energy.Max * 0.02f * 1.5f, energy.Current, 0.1f);

            Tap(K.LeftControl); StepSeconds(0.2f);
            Assert.True(body.isSprinting);
            Near(body.moveSpeed * FlightState.SpeedMult * FlightState.BoostMult, motor.velocity.z, 0.01f);
            ki = energy.Current; StepSeconds(1f);
            Near(ki + energy.GetRegenPerSecond() - energy.Max * 0.02f * 1.5f * 2.5f, energy.Current, 0.15f);

            // Letting go of jump ends flight, and within 0.2 s the body falls faster than 3 m/s.
            Release(K.W); StepSeconds(0.1f); Release(K.Space); StepSeconds(0.2f);
            Assert.IsType<FighterMainState>(Host.State(body));
            Assert.True(motor.velocity.y < -3f);
        }
        finally { Host.ReleaseKeys(); FlightEnergyDrainMult.Value = 1f; }
    }

    [Fact]
    public void NoFlightFromASkillDuringTheEmptyKiCooldownOrWithNoKi()
    {
        try
        {
            CharacterBody body = Host.StartRun();
            var energy = body.GetComponent<EnergyController>();
            // Holding jump while charging the beam keeps the skill state, so no flight starts from
            // a skill.
            Press(K.Mouse1); StepSeconds(0.1f); Press(K.Space); StepSeconds(0.6f);
            Assert.IsType<TenkaBeamCharge>(Host.State(body));
            Host.ReleaseKeys(); StepSeconds(4f);

            // Running dry: 5 s without flight, then a fresh hold flies again.
            energy.Add(0.5f - energy.Current);
            Press(K.Space); StepSeconds(0.6f);
            Assert.IsType<FlightState>(Host.State(body));
            // With 0.5 Ki the flight ends within 180 frames; neither the held key nor a fresh
            // press flies again until the cooldown passes, even with Ki back above 1.
            for (int i = 0; i < 180 && Host.State(body) is FlightState; i++) Step(1);
            NeverFlies(body, 1f);
            Release(K.Space); StepSeconds(0.05f); Press(K.Space);
            NeverFlies(body, 2f);
            Assert.True(energy.Current > 1f);
            Release(K.Space); StepSeconds(1.5f); Press(K.Space); StepSeconds(0.7f);
            Assert.IsType<FlightState>(Host.State(body));
            Release(K.Space); StepSeconds(3f);

            // Cancelling regen and emptying Ki leaves a held jump unable to fly.
            energy.ExtraRegenPerSecond = -energy.GetRegenPerSecond();
            energy.Add(-energy.Max);
            Press(K.Space);
            NeverFlies(body, 1f);
        }
        finally { Host.ReleaseKeys(); }
    }

    [Fact]
    public void FlyingDownOntoTheGroundLandsAndNeedsAFreshJumpPress()
    {
        try
        {
            CharacterBody body = Fly();
            // Aiming down and forward flies into the ground; landing ends flight, rests the body
            // at half its capsule height, and a held jump won't fly again until pressed anew.
            RoR2.StandIn.Aim(new Vector3(0f, -1f, 1f)); Press(K.W); StepSeconds(0.5f);
            Assert.IsType<FighterMainState>(Host.State(body));
            StepSeconds(0.3f);
            Assert.True(body.characterMotor.isGrounded);
            Near(body.characterMotor.Motor.CapsuleHeight * 0.5f, body.transform.position.y, 0.01f);
            NeverFlies(body, 1f);
            Release(K.Space); StepSeconds(0.1f); Press(K.Space); StepSeconds(0.6f);
            Assert.IsType<FlightState>(Host.State(body));
        }
        finally { Host.ReleaseKeys(); }
    }

    [Fact]
    public void ASkillCutsInAndJumpHoversInItOnlyWhileFalling()
    {
        try
        {
            CharacterBody body = Fly();
            var energy = body.GetComponent<EnergyController>();
            // The beam cuts into flight, and holding jump during it lets the body sink at most 0.4
            // in 0.5 s.
            Press(K.Mouse1); StepSeconds(0.1f);
            Assert.IsType<TenkaBeamCharge>(Host.State(body));
            float height = body.transform.position.y, ki = energy.Current;
            StepSeconds(0.5f);
            Assert.InRange(body.transform.position.y, height - 0.4f, height);
            // Regen gives 0.5; the hover takes 2 a second on the frames it stops the fall.
            Assert.InRange(energy.Current, ki - 0.6f, ki - 0.2f);
            Release(K.Space); StepSeconds(0.3f);
            Assert.True(body.characterMotor.velocity.y < -5f);
            Host.ReleaseKeys(); StepSeconds(4f);

            Assert.True(body.characterMotor.isGrounded);
            // On the ground, a fresh jump is still rising when the beam starts, and its upward
            // speed stays above 5, so the hover doesn't hold it.
            Press(K.Space); StepSeconds(0.05f); Press(K.Mouse1); StepSeconds(0.1f);
            Assert.IsType<TenkaBeamCharge>(Host.State(body));
            Assert.True(body.characterMotor.velocity.y > 5f);
        }
        finally { Host.ReleaseKeys(); }
    }
}
