/*
 * Plays the fighter's skills in a run by holding the keys that PlayerCharacterMasterController
 * binds. It reads back Ki, body state, armor and monster health to check the Ki pool's size and
 * regen, skill costs, cooldowns, charging, the melee combo, the beam, target tracking and the
 * pool's limits. Host.State(body) gives the current state of the body's state machine, so each
 * skill is traced through states such as TenkaBeamCharge, TenkaBeamFire and FighterMainState.
 * Settings changed in a test are set back in finally blocks.
 */
using System.Collections.Generic;
using CalvoTixExample;
using RoR2;
using UnityEngine;
using Xunit;
using Keys = RoR2.PlayerCharacterMasterController;
using Engine = UnityEngine.StandIn;

namespace CalvoTix.Tests
{
    public class SkillTests
    {
        /// <summary>
        /// Spawns a Lemurian at the player's feet plus the offset.
        /// </summary>
        static CharacterBody Monster(CharacterBody player, Vector3 offset) =>
            RoR2.StandIn.SpawnMonster(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/LemurianBody"), player.footPosition + offset);
        /// <summary>
        /// Presses the key, waits, then releases it; no steps follow the release.
        /// </summary>
        static void Hold(KeyCode key, float seconds) { Engine.Press(key); Engine.StepSeconds(seconds); Engine.Release(key); }
        static EnergyController Ki(CharacterBody b) => b.GetComponent<EnergyController>();

        [Fact]
        public void KiPoolStartsFullGrowsWithLevelMasteryAndStocksAndRegenerates()
        {
            var body = Host.StartRun();
            var ki = Ki(body);
            Assert.Equal(100f, ki.Max);
            Assert.Equal(100f, ki.Current);
            body.level = 5;
            body.skillLocator.utility.maxStock = 3;
            CalvoTixPlugin.MasteryExpMult.Value = 50f; // base form: 150 EXP a second, level 2 after 125
            try { Engine.StepSeconds(1f); } finally { CalvoTixPlugin.MasteryExpMult.Value = 1f; }
            Assert.Equal(2, MasteryController.GetLevel(body, Host.Tenka.Forms[0]));
            // The expected maximum of 220 is 100 + 5 × 4 (level 5) + 20 (base mastery level 2) +
            // 40 × 2 (three utility stocks).
            Assert.Equal(100f + 5f * 4 + 20f + 40f * 2, ki.Max);
            float before = ki.Current;
            Engine.StepSeconds(2f);
            Assert.Equal(before + 2f * 1.1f, ki.Current, 1); // 1 a second + 0.1 per base mastery level past 1
            ki = Ki(RoR2.StandIn.NextStage("foggyswamp"));
            Engine.Step(1);
            // On the next stage, the mastery bonus is the only addition left: 100 + 20 = 120.
            Assert.Equal(100f + 20f, ki.Max);
            Assert.Equal(ki.Max, ki.Current); // full from the first frame on the next stage, mastery bonus included
        }

        [Fact]
        public void KiCostSkillsNeedKiTakeTheCostAndCooldownFollowsTheSetting()
        {
            var body = Host.StartRun();
            var ki = Ki(body);
            Hold(Keys.skill2Key, 0.1f);
            Assert.IsType<TenkaBeamCharge>(Host.State(body));
            // The beam charge takes its 20 Ki at once, leaving 80 when compared to whole units.
            Assert.Equal(80f, ki.Current, 0);
            Engine.StepSeconds(3f);
            // Sets Ki to 5.
            ki.Add(-ki.Current + 5f);
            Hold(Keys.skill2Key, 0.1f);
            Assert.IsType<FighterMainState>(Host.State(body)); // 5 Ki: the 20 Ki beam does not fire
            ki.Add(100f);

            // A blast counts as fired if Ki fell by more than 5 during the hold. The helper then
            // steps one second.
            bool Blast() { float k = ki.Current; Hold(Keys.skill4Key, 0.1f); bool fired = ki.Current < k - 5f; Engine.StepSeconds(1f); return fired; }
            Assert.True(Blast());
            Assert.False(Blast()); // 4 s cooldown
            try
            {
                CalvoTixPlugin.SkillCooldowns.Value = false;
                Engine.Step(2);
                // With cooldowns off, blasts fire back to back.
                Assert.True(Blast());
                Assert.True(Blast());
            }
            finally { CalvoTixPlugin.SkillCooldowns.Value = true; }
            Assert.True(Blast());
            Assert.False(Blast()); // turned back on: the cooldown is re-applied
        }

        [Fact]
        public void KiChargeRefillsWhileHeldWithArmorAndAura()
        {
            var body = Host.StartRun();
            var ki = Ki(body);
            ki.Add(-80f);
            Engine.Press(Keys.skill3Key);
            Engine.StepSeconds(1f);
            Assert.IsType<KiChargeState>(Host.State(body));
            // Starting from 20, one second adds 16 of charge below 60 % and 1 of regen, for 37.
            Assert.Equal(20f + 16f + 1f, ki.Current, 0);
            // Armor is 100 while charging and 0 after release.
            Assert.Equal(100f, body.armor);
            Assert.True(body.GetComponent<FormController>().IsChargingKi);
            Engine.Release(Keys.skill3Key);
            Engine.Step(6);
            Assert.IsType<FighterMainState>(Host.State(body));
            Assert.Equal(0f, body.armor);
            Assert.False(body.GetComponent<FormController>().IsChargingKi);
        }

        [Fact]
        public void MeleeComboLungesAtTheTargetHitsGainsKiAndChains()
        {
            var body = Host.StartRun();
            var ki = Ki(body);
            var monster = Monster(body, new Vector3(2f, 0f, 8f));
            Engine.StepSeconds(0.2f);
            ki.Add(-50f);
            Engine.Press(Keys.skill1Key);
            Engine.Step(5);
            Vector3 toMonster = monster.transform.position - body.transform.position, v = body.characterMotor.velocity;
            Assert.True(Vector3.Angle(new Vector3(v.x, 0f, v.z), toMonster) < 2f, "lunges at the tracked target, not along the aim");
            Assert.InRange(body.characterMotor.velocity.magnitude, 22f, 26f); // 10 x 2.6 for a far target, less the motor's drag
            Engine.StepSeconds(0.5f);
            // Over 30 damage within 0.5 s, and Ki rising from 50 to above 55, show that hits
            // landed and paid Ki.
            Assert.True(monster.healthComponent.health < monster.maxHealth - 30f);
            Assert.True(ki.Current > 55f, "Ki gained per hit");
            Engine.StepSeconds(0.5f);
            // A swingIndex of 1 means the combo moved on to the next swing while the key stayed
            // held.
            Assert.Equal(1, Assert.IsType<TenkaCombo>(Host.State(body)).swingIndex);
            Engine.Release(Keys.skill1Key);
            Engine.StepSeconds(1f);
            Assert.IsType<FighterMainState>(Host.State(body));
        }

        [Fact]
        public void BeamChargeDrainsMoreAsItGrowsFiresOnReleaseAndExplodesAtItsEnd()
        {
            var body = Host.StartRun();
            var ki = Ki(body);
            var front = Monster(body, new Vector3(0f, 0f, 6f));
            Engine.Press(Keys.skill2Key);
            Engine.StepSeconds(0.9f);
            float a = ki.Current; Engine.StepSeconds(0.25f);
            float b = ki.Current; Engine.StepSeconds(0.25f);
            // Each 0.25 s must drain more than 4, and the second span must drain more than 1 more
            // than the first.
            Assert.True(a - b > 4f && b - ki.Current > (a - b) + 1f, "the drain grows with the charge");
            Engine.Release(Keys.skill2Key);
            Engine.Step(3);
            Assert.IsType<TenkaBeamFire>(Host.State(body));
            Engine.StepSeconds(2f);
            // A monster 6 m ahead takes over 200 damage.
            Assert.True(front.healthComponent.health < front.maxHealth - 200f);
            Assert.IsType<FighterMainState>(Host.State(body));

            // A tap fires at charge ~1 (range ~60, radius ~1.2): a monster 4 m past the line's end takes only the
            // explosion, and one 2.1 m beside the line is not hit.
            RoR2.StandIn.Aim(-Vector3.right);
            var far = Monster(body, new Vector3(-64.5f, 0f, 0f));
            var side = Monster(body, new Vector3(-28f, 0f, 2.1f));
            var hits = new List<float>();
            // Records only the damage dealt to the far monster.
            void Hit(DamageReport r) { if (r.victimBody == far) hits.Add(r.damageDealt); }
            GlobalEventManager.onServerDamageDealt += Hit;
            try { Hold(Keys.skill2Key, 0.1f); Engine.StepSeconds(2.5f); }
            finally { GlobalEventManager.onServerDamageDealt -= Hit; }
            Assert.NotEmpty(hits);
            Assert.All(hits, d => Assert.True(d == 24f || d == 48f, "explosion damage 2 x 12 (or its crit): " + d));
            // The monster beside the line keeps its full health.
            Assert.Equal(side.maxHealth, side.healthComponent.health);
        }

        [Fact]
        public void TrackerPicksTheNearestVisibleEnemyInTheCone()
        {
            var body = Host.StartRun();
            var tracker = body.GetComponent<FighterTargetTracker>();
            var behind = Monster(body, new Vector3(0f, 0f, -3f));
            Monster(body, new Vector3(5f, 0f, 5f)); // 45 degrees off
            var near = Monster(body, new Vector3(-1f, 0f, 8f));
            var far = Monster(body, new Vector3(1f, 0f, 12f));
            Monster(body, new Vector3(0f, 0f, 30f)); // past 22 m
            Engine.StepSeconds(0.2f);
            // Near, at about 8.1 m, is picked over far at about 12 m. Behind is outside the cone,
            // and the monster at 30 m is past the range.
            Assert.Same(near.healthComponent, tracker.Target.healthComponent);
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("HuntressTrackingIndicator") && t.IsChildOf(near.transform));
            // A wall on the world layer at (−1, 1.5, 5), 1 m wide and 3 m tall, blocks the view of
            // near, so far becomes the target.
            var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            wall.transform.position = new Vector3(-1f, 1.5f, 5f);
            wall.AddComponent<BoxCollider>().size = new Vector3(1f, 3f, 0.2f);
            Engine.StepSeconds(0.2f);
            Assert.Same(far.healthComponent, tracker.Target.healthComponent);
            RoR2.StandIn.Aim(-Vector3.forward);
            Engine.StepSeconds(0.2f);
            // Aiming backwards puts behind, 3 m away, in the cone.
            Assert.Same(behind.healthComponent, tracker.Target.healthComponent);
        }

        [Fact]
        public void CostFollowsCooldownScaleWithAFloorOfOne()
        {
            var body = Host.StartRun();
            var ki = Ki(body);
            body.skillLocator.secondary.cooldownScale = 0.5f;
            body.skillLocator.special.cooldownScale = 0.05f;
            Hold(Keys.skill2Key, 0.1f);
            // A secondary cooldownScale of 0.5 halves the 20 cost to 10, leaving 90.
            Assert.Equal(90f, ki.Current, 0);
            Engine.StepSeconds(3f);
            float before = ki.Current;
            Hold(Keys.skill4Key, 0.1f);
            Assert.InRange(before - ki.Current, 0.8f, 1f); // 10 x 0.05 floored at 1, less 0.1 s of regen
        }

        [Fact]
        public void KiStaysWithinZeroAndMaxAndDrainOffIgnoresCosts()
        {
            var body = Host.StartRun();
            var ki = Ki(body);
            ki.Add(500f);
            // Add holds Ki at Max.
            Assert.Equal(100f, ki.Current);
            var monster = Monster(body, new Vector3(0f, 0f, 100f));
            Hold(Keys.skill2Key, 3f); // runs dry at charge ~2.9 and fires by itself: range ~116
            Assert.InRange(ki.Current, 0f, 0.5f); // fired dry, then regen
            Assert.IsType<TenkaBeamFire>(Host.State(body));
            Engine.StepSeconds(2f);
            Assert.True(monster.healthComponent.health < monster.maxHealth, "the charged beam reaches 100 m");
            try
            {
                CalvoTixPlugin.KiDrain.Value = false;
                // Sets Ki to 40.
                ki.Add(40f - ki.Current);
                float before = ki.Current;
                Hold(Keys.skill2Key, 1.5f);
                Assert.True(ki.Current >= before, "no cost, no charge drain");
                Engine.StepSeconds(2f);
            }
            finally { CalvoTixPlugin.KiDrain.Value = true; }
        }

        [Fact]
        public void KiChargeIsSlowerInTheAirAndAboveSixtyPercent()
        {
            var body = Host.StartRun();
            var ki = Ki(body);
            float Rate(float start)
            {
                // Sets Ki to start, holds the charge for six steps, reads ChargePerSecond, then
                // releases and steps six more times so the next call begins idle.
                ki.Add(start - ki.Current);
                Engine.Press(Keys.skill3Key); Engine.Step(6);
                float rate = ki.ChargePerSecond;
                Engine.Release(Keys.skill3Key); Engine.Step(6);
                return rate;
            }
            // 70 is above 60 %, so the charge of 16 is halved to 8.
            Assert.Equal(8f, Rate(70f), 2);
            // Jumps and steps ten times so the fighter is in the air.
            Host.Tap(KeyCode.Space); Engine.Step(10);
            Assert.False(body.characterMotor.isGrounded);
            // In the air at 30 %, the rate is 16 × 0.4 = 6.4; at 70 % it is also halved, giving
            // 3.2.
            Assert.Equal(6.4f, Rate(30f), 2);
            Assert.Equal(3.2f, Rate(70f), 2);
        }
    }
}
