using CalvoTixExample;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;
using K = UnityEngine.KeyCode;

namespace CalvoTix.Tests
{
    // J11: flight and hover, driven by the keys in a run.
    public class FlightTests
    {
        static EntityState State(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Body").state;
        static void Run(float seconds) => UnityEngine.StandIn.StepSeconds(seconds);
        static void Press(K key) => UnityEngine.StandIn.Press(key);
        static void Release() { foreach (K key in new[] { K.Space, K.W, K.LeftControl, K.Mouse1 }) UnityEngine.StandIn.Release(key); }
        static void Tap(K key) { Press(key); UnityEngine.StandIn.Step(2); UnityEngine.StandIn.Release(key); }
        static void Near(float expected, float actual, float within) => Assert.InRange(actual, expected - within, expected + within);

        static void NeverFlies(CharacterBody body, float seconds)
        {
            for (float t = 0f; t < seconds; t += UnityEngine.StandIn.frameTime)
            {
                UnityEngine.StandIn.Step(1);
                Assert.IsNotType<FlightState>(State(body));
            }
        }

        static CharacterBody Fly()
        {
            CharacterBody body = Host.StartRun();
            Press(K.Space);
            Run(0.6f);
            Assert.IsType<FlightState>(State(body));
            return body;
        }

        [Fact]
        public void HoldingJumpFliesAlongTheAimWithBoostAndDrainUntilReleased()
        {
            CalvoTixPlugin.FlightEnergyDrainMult.Value = 1.5f;
            try
            {
                CharacterBody body = Host.StartRun();
                var energy = body.GetComponent<EnergyController>();
                Vector3 aim = new Vector3(0f, 0.5f, 1f).normalized;
                RoR2.StandIn.Aim(aim);
                Press(K.Space);
                Run(0.3f);
                Assert.IsType<FighterMainState>(State(body));
                Run(0.3f);
                Assert.IsType<FlightState>(State(body));
                float height = body.transform.position.y;
                Run(0.5f);
                Near(height, body.transform.position.y, 0.01f);

                Press(K.W);
                Run(0.2f);
                float speed = body.moveSpeed * FlightState.SpeedMult;
                Near(speed, body.characterMotor.velocity.z, 0.01f);
                Near(aim.y * speed * 2f, body.characterMotor.velocity.y, 0.01f);
                float ki = energy.Current;
                Run(1f);
                Near(ki + energy.GetRegenPerSecond() - energy.Max * 0.02f * 1.5f, energy.Current, 0.1f);

                Tap(K.LeftControl);
                Run(0.2f);
                Assert.True(body.isSprinting);
                Near(body.moveSpeed * FlightState.SpeedMult * FlightState.BoostMult, body.characterMotor.velocity.z, 0.01f);
                ki = energy.Current;
                Run(1f);
                Near(ki + energy.GetRegenPerSecond() - energy.Max * 0.02f * 1.5f * 2.5f, energy.Current, 0.15f);
                Tap(K.LeftControl);
                Run(0.1f);
                Assert.False(body.isSprinting);

                UnityEngine.StandIn.Release(K.W);
                Run(0.1f);
                UnityEngine.StandIn.Release(K.Space);
                Run(0.2f);
                Assert.IsType<FighterMainState>(State(body));
                Assert.True(body.characterMotor.velocity.y < -3f);
            }
            finally { Release(); CalvoTixPlugin.FlightEnergyDrainMult.Value = 1f; }
        }

        [Fact]
        public void NoFlightFromASkillDuringTheEmptyKiCooldownOrWithNoKi()
        {
            try
            {
                CharacterBody body = Host.StartRun();
                var energy = body.GetComponent<EnergyController>();
                Press(K.Mouse1);
                Run(0.1f);
                Press(K.Space);
                Run(0.6f);
                Assert.IsType<TenkaBeamCharge>(State(body));
                Release();
                Run(4f);

                energy.Add(0.5f - energy.Current);
                Press(K.Space);
                Run(0.6f);
                Assert.IsType<FlightState>(State(body));
                for (int i = 0; i < 180 && State(body) is FlightState; i++) UnityEngine.StandIn.Step(1);
                Assert.IsType<FighterMainState>(State(body));
                NeverFlies(body, 1f);
                UnityEngine.StandIn.Release(K.Space);
                Run(0.05f);
                Press(K.Space);
                NeverFlies(body, 2f);
                Assert.True(energy.Current > 1f);
                UnityEngine.StandIn.Release(K.Space);
                Run(1.5f);
                Press(K.Space);
                Run(0.7f);
                Assert.IsType<FlightState>(State(body));
                Release();
                Run(3f);

                energy.ExtraRegenPerSecond = -energy.GetRegenPerSecond();
                energy.Add(-energy.Max);
                Press(K.Space);
                NeverFlies(body, 1f);
            }
            finally { Release(); }
        }

        [Fact]
        public void FlyingDownOntoTheGroundLandsAndNeedsAFreshJumpPress()
        {
            try
            {
                CharacterBody body = Fly();
                RoR2.StandIn.Aim(new Vector3(0f, -1f, 1f));
                Press(K.W);
                Run(0.5f);
                Assert.IsType<FighterMainState>(State(body));
                Run(0.3f);
                Assert.True(body.characterMotor.isGrounded);
                Near(body.characterMotor.Motor.CapsuleHeight * 0.5f, body.transform.position.y, 0.01f);
                Run(1f);
                Assert.IsType<FighterMainState>(State(body));
                Assert.True(body.characterMotor.isGrounded);
                UnityEngine.StandIn.Release(K.Space);
                Run(0.1f);
                Press(K.Space);
                Run(0.6f);
                Assert.IsType<FlightState>(State(body));
            }
            finally { Release(); }
        }

        [Fact]
        public void ASkillCutsInAndJumpHoversInItOnlyWhileFalling()
        {
            try
            {
                CharacterBody body = Fly();
                var energy = body.GetComponent<EnergyController>();
                Press(K.Mouse1);
                Run(0.1f);
                Assert.IsType<TenkaBeamCharge>(State(body));
                float height = body.transform.position.y, ki = energy.Current;
                Run(0.5f);
                Assert.InRange(body.transform.position.y, height - 0.4f, height);
                // Regen gives 0.5; the hover takes 2 a second on the frames it stops the fall.
                Assert.InRange(energy.Current, ki - 0.6f, ki - 0.2f);
                UnityEngine.StandIn.Release(K.Space);
                Run(0.3f);
                Assert.True(body.characterMotor.velocity.y < -5f);
                Release();
                Run(4f);

                Assert.True(body.characterMotor.isGrounded);
                Press(K.Space);
                Run(0.05f);
                Press(K.Mouse1);
                Run(0.1f);
                Assert.IsType<TenkaBeamCharge>(State(body));
                Assert.True(body.characterMotor.velocity.y > 5f);
            }
            finally { Release(); }
        }
    }
}
