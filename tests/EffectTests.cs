/*
 * Checks the fighter's craters, blast effects and effect helpers in a run: a key press or direct
 * call spawns an effect, the engine is stepped by frames or seconds, and the clones are looked up
 * by name to check where they sit, how big they are, how they fade and when they go. The names
 * checked include the suffixes the helpers add, such as "_Crater" and "_FighterEffect", so
 * renaming either side breaks these lookups.
 */
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace CalvoTix.Tests
{
    public class EffectTests
    {
        /// <summary>
        /// Matches exact names over every Transform found, so a test can wait for a clone to appear
        /// or prove it has gone.
        /// </summary>
        static GameObject[] Named(string name) => Object.FindObjectsOfType<Transform>().Where(t => t.name == name).Select(t => t.gameObject).ToArray();

        [Fact]
        public void TransformAndBeamLeaveCratersThatFadeAndGo()
        {
            Host.StartRun();
            // The crater appears only after the transform plays out, 100 to 140 frames after the
            // tap; the 300-frame cap turns a missing crater into a failed range check instead of a
            // hang.
            UnityEngine.StandIn.Press(KeyCode.F); UnityEngine.StandIn.Step(2); UnityEngine.StandIn.Release(KeyCode.F);
            int frames = 0;
            while (Named("FighterCraterTemplate(Clone)").Length == 0 && frames++ < 300) UnityEngine.StandIn.Step();
            Assert.InRange(frames, 100, 140);
            GameObject crater = Assert.Single(Named("FighterCraterTemplate(Clone)"));
            // The crater sits 0.05 above the ground at y 0 and is 6 across.
            Assert.Equal(0.05f, crater.transform.position.y, 3);
            Assert.Equal(6f, crater.transform.localScale.x, 3);
            UnityEngine.StandIn.Step();
            Assert.InRange(crater.GetComponentInChildren<ParticleSystem>().particleCount, 18, 26);
            MeshRenderer disc = crater.GetComponentInChildren<MeshRenderer>();
            Assert.Equal(1f, disc.sharedMaterial.color.a, 2);
            // The disc stays opaque for at least 3.4 s, is about half faded 0.85 s later, and is
            // gone 0.8 s after that.
            UnityEngine.StandIn.StepSeconds(3.4f);
            Assert.Equal(1f, disc.sharedMaterial.color.a, 2);
            UnityEngine.StandIn.StepSeconds(0.85f);
            Assert.InRange(disc.sharedMaterial.color.a, 0.4f, 0.6f);
            UnityEngine.StandIn.StepSeconds(0.8f);
            Assert.Empty(Named("FighterCraterTemplate(Clone)"));

            // Aiming slightly down while holding the beam for a second leaves scars on the ground,
            // also 0.05 up, all gone within 5 s.
            RoR2.StandIn.Aim(new Vector3(0f, -0.05f, 1f));
            UnityEngine.StandIn.Press(KeyCode.Mouse1);
            UnityEngine.StandIn.StepSeconds(1f);
            UnityEngine.StandIn.Release(KeyCode.Mouse1);
            UnityEngine.StandIn.StepSeconds(0.5f);
            var scars = Named("TenkaBeamScar_Crater(Clone)");
            Assert.NotEmpty(scars);
            Assert.All(scars, s => Assert.Equal(0.05f, s.transform.position.y, 3));
            UnityEngine.StandIn.StepSeconds(5f);
            Assert.Empty(Named("TenkaBeamScar_Crater(Clone)"));
        }

        /// <summary>
        /// The body gets two of these, 1.5 and 2; the expected blast radius of 9 is 3 × 1.5 × 2, so
        /// both boosts multiply in.
        /// </summary>
        class Boost : MonoBehaviour, IAreaBoost { public float mult = 1f; public float AreaMultiplier => mult; }

        /// <summary>
        /// One child particle system, whose emission StopEmittingAfter ends 0.3 s in.
        /// </summary>
        static GameObject SparkPrefab(string name)
        {
            GameObject spark = UnityEngine.StandIn.NewPrefab(name);
            new GameObject("Sparks").AddComponent<ParticleSystem>().transform.SetParent(spark.transform, false);
            spark.AddComponent<StopEmittingAfter>().time = 0.3f;
            return spark;
        }

        [Fact]
        public void ExplodingOrbIsBuiltFromTheLightningBombAndBlastsWithTheOwnersAreaBoost()
        {
            CharacterBody body = Host.StartRun();
            Boost[] boosts = { body.gameObject.AddComponent<Boost>(), body.gameObject.AddComponent<Boost>() };
            boosts[0].mult = 1.5f; boosts[1].mult = 2f;
            CharacterBody monster = RoR2.StandIn.SpawnMonster(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/LemurianBody"), new Vector3(0f, 0f, 16f));
            GameObject orb = FighterContent.CreateExplodingProjectile("TestOrb", UnityEngine.StandIn.NewPrefab("TestOrbBall"),
                SparkPrefab("TestSpark"), 0.3f, 3f, 2f, impactSound: "Play_test_boom");
            // Though built from the lightning bomb, the orb carries no proximity beam controller,
            // shows its own ghost and never plays the bomb's loop sound.
            Assert.Null(orb.GetComponent<ProjectileProximityBeamController>());

            // Fired straight down from (0, 4, 10), the shot lands 6 m from the monster at z 16,
            // inside the 9 m blast, so the monster's health must drop once the shot is gone.
            GameObject shot = ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = orb, owner = body.gameObject,
                position = new Vector3(0f, 4f, 10f), rotation = Quaternion.LookRotation(Vector3.down), damage = 40f });
            UnityEngine.StandIn.Step();
            Assert.Equal(9f, shot.GetComponent<ProjectileImpactExplosion>().blastRadius, 3);
            Assert.Single(Named("TestOrbGhost(Clone)"));
            Assert.Empty(Named("MageLightningBombGhost(Clone)"));
            float health = monster.healthComponent.health;
            UnityEngine.StandIn.StepSeconds(0.15f);
            Assert.False(shot);
            Assert.True(monster.healthComponent.health < health);
            Assert.DoesNotContain(RoR2.StandIn.Sounds, p => p.eventName == "Play_mage_m1_lightningBomb_loop");

            // The spark's name carries the impact sound; the spark lands at ground height and is
            // scaled to the blast radius of 9.
            GameObject spark = Assert.Single(Named("TestSpark_FighterEffect_Play_test_boom(Clone)"));
            Assert.Equal(0f, spark.transform.position.y, 1);
            Assert.Equal(9f, spark.transform.localScale.x, 3);
            ParticleSystem sparks = spark.GetComponentInChildren<ParticleSystem>();
            Assert.True(sparks.isEmitting);
            UnityEngine.StandIn.StepSeconds(0.3f);
            Assert.False(sparks.isEmitting);
            // Booms counts the impact sound on objects under the spark; toggling the spark plays
            // it again, so the sound comes with each enable.
            int Booms() => RoR2.StandIn.Sounds.Count(p => p.eventName == "Play_test_boom" && p.gameObject && p.gameObject.transform.parent == spark.transform);
            Assert.Equal(1, Booms());
            spark.SetActive(false); spark.SetActive(true);
            Assert.Equal(2, Booms());
            UnityEngine.StandIn.StepSeconds(3f);
            Assert.False(spark);
        }

        [Fact]
        public void FindGroundHitsWithinThirtyMetresBelowAndElseGivesThePointFlat()
        {
            Host.StartRun();
            // A start 0.2 below the ground still finds it; from 29 up it hits, and from 31 up it
            // misses and returns the start point with Vector3.up.
            Assert.True(FighterCrater.FindGround(new Vector3(3f, -0.2f, 3f), out Vector3 point, out Vector3 normal));
            Assert.Equal(new Vector3(3f, 0f, 3f), point);
            Assert.Equal(Vector3.up, normal);
            Assert.True(FighterCrater.FindGround(new Vector3(3f, 29f, 3f), out point, out _));
            Assert.Equal(0f, point.y, 3);
            Vector3 from = new Vector3(3f, 31f, 3f);
            Assert.False(FighterCrater.FindGround(from, out point, out normal));
            Assert.Equal((from, Vector3.up), (point, normal));
        }

        [Fact]
        public void EffectsStampCratersOnlyWithinReachOfTheGround()
        {
            Host.StartRun();
            FighterCrater.Style style = FighterCrater.FromPrefab(UnityEngine.StandIn.NewPrefab("TestScar"), 2f);
            GameObject scaled = FighterContent.RegisterEffect(UnityEngine.StandIn.NewPrefab("TestBlast"));
            CraterOnGround.AddTo(scaled, style);
            GameObject fixedSize = FighterContent.RegisterEffect(UnityEngine.StandIn.NewPrefab("TestFixedBlast"));
            CraterOnGround.AddTo(fixedSize, style, fixedDiameter: 2.5f);
            GameObject onGround = FighterContent.RegisterEffect(UnityEngine.StandIn.NewPrefab("TestPowerUp"));
            FighterCrater.AddTo(onGround, style, 1.5f, 4f);
            // Each case gives the effect, its height above ground, the EffectData scale and the
            // expected diameter, with 0 meaning no crater. Scaled craters are 1.6 times the scale
            // (3 gives 4.8, 0.5 gives 0.8) and reach less at small scale: 1.7 m reaches but 2 m
            // doesn't at scale 3, and 0.9 m reaches but 1.1 m doesn't at 0.5. The fixed crater is
            // 2.5 at any scale; the power-up crater is 4 across at 2.9 m and absent at 3.2 m.
            var cases = new (GameObject fx, float height, float scale, float diameter)[]
            {
                (scaled, 1.7f, 3f, 4.8f), (scaled, 2f, 3f, 0f), (scaled, 0.9f, 0.5f, 0.8f), (scaled, 1.1f, 0.5f, 0f),
                (fixedSize, 0.5f, 3f, 2.5f), (onGround, 2.9f, 3f, 4f), (onGround, 3.2f, 3f, 0f),
            };
            for (int i = 0; i < cases.Length; i++)
                EffectManager.SpawnEffect(cases[i].fx, new EffectData { origin = new Vector3(10f * i, cases[i].height, 0f), scale = cases[i].scale }, true);
            UnityEngine.StandIn.Step(2);
            GameObject[] craters = Named("TestScar_Crater(Clone)");
            for (int i = 0; i < cases.Length; i++)
            {
                GameObject crater = craters.SingleOrDefault(c => Mathf.Abs(c.transform.position.x - 10f * i) < 0.01f);
                Assert.True(cases[i].diameter == 0f ? crater == null : crater && Mathf.Abs(crater.transform.localScale.x - cases[i].diameter) < 0.001f, "case " + i);
            }
            UnityEngine.StandIn.StepSeconds(2.1f);
            Assert.Empty(Named("TestScar_Crater(Clone)"));
        }

        [Fact]
        public void CratersFadeEachOnItsOwnAndSpawnNetworkedThroughTheEffectManager()
        {
            Host.StartRun();
            float Alpha(GameObject c) => c.GetComponentInChildren<MeshRenderer>().sharedMaterial.color.a;
            // The second crater starts 4.25 s after the first; that it is opaque while the first
            // is half faded shows that each crater fades on its own.
            GameObject first = FighterCrater.SpawnLocal(new Vector3(0f, 0f, 30f), Vector3.up, 2f);
            UnityEngine.StandIn.StepSeconds(4.25f);
            GameObject second = FighterCrater.SpawnLocal(new Vector3(5f, 0f, 30f), Vector3.up, 2f);
            UnityEngine.StandIn.Step(2);
            Assert.InRange(Alpha(first), 0.4f, 0.6f);
            Assert.Equal(1f, Alpha(second), 2);

            FighterCrater.Style style = FighterCrater.FromPrefab(UnityEngine.StandIn.NewPrefab("TestScar"), 2f);
            // With a style, the crater is the style's prefab, 0.05 above the origin and the given
            // diameter across; without one, it is the default crater effect.
            FighterCrater.SpawnNetworked(new Vector3(0f, 0f, 20f), Vector3.up, 3f, style);
            FighterCrater.SpawnNetworked(new Vector3(5f, 0f, 20f), Vector3.up, 2f);
            UnityEngine.StandIn.Step();
            GameObject styled = Assert.Single(Named("TestScar_Crater_FighterEffect(Clone)"));
            Assert.Equal(new Vector3(0f, 0.05f, 20f), styled.transform.position);
            Assert.Equal(3f, styled.transform.localScale.x, 3);
            Assert.Equal(2f, Assert.Single(Named("FighterCraterEffect_FighterEffect(Clone)")).transform.localScale.x, 3);
            UnityEngine.StandIn.StepSeconds(2.1f);
            Assert.Empty(Named("TestScar_Crater_FighterEffect(Clone)"));
        }

        [Fact]
        public void AreaMultIsOneWithoutAnOwner() => Assert.Equal(1f, FighterUtil.AreaMult(null));

        [Fact]
        public void FighterUtilSpawnsTintsAndShakes()
        {
            CharacterBody body = Host.StartRun();
            GameObject flash = SparkPrefab("TestFlash");
            ParticleSystem.MainModule prefabMain = flash.GetComponentInChildren<ParticleSystem>(true).main;
            prefabMain.startColor = new Color(0.2f, 0.2f, 0.2f, 0.4f);
            // The body-parented spawn has lifetime -1 and survives the test; the 0.5 s spawn is
            // gone by the end.
            GameObject kept = FighterUtil.SpawnLocal(flash, body.transform.position + Vector3.up, Quaternion.identity, -1f, body.transform);
            GameObject timed = FighterUtil.SpawnLocal(flash, new Vector3(4f, 5f, 6f), Quaternion.identity, 0.5f);
            Assert.Same(body.transform, kept.transform.parent);
            Assert.Equal(body.transform.position + Vector3.up, kept.transform.position);
            // Tinting replaces red, green and blue but keeps the prefab's 0.4 alpha.
            FighterUtil.TintParticles(kept, Color.red);
            Assert.Equal(new Color(1f, 0f, 0f, 0.4f), kept.GetComponentInChildren<ParticleSystem>().main.startColor.color);

            GameObject registered = FighterContent.RegisterEffect(flash);
            FighterUtil.SpawnNetworkedEffect(registered, new Vector3(7f, 1f, 0f), 2.5f);
            GameObject spawned = Assert.Single(Named("TestFlash_FighterEffect(Clone)"));
            Assert.Equal(new Vector3(7f, 1f, 0f), spawned.transform.position);
            Assert.Equal(2.5f, spawned.transform.localScale.x, 3);

            // A zero in either Shake argument adds no emitter; a real shake moves the point within
            // three frames, and its emitter is gone after 0.6 s.
            int shakes = ShakeEmitter.instances.Count;
            FighterUtil.Shake(Vector3.zero, 0f, 1f);
            FighterUtil.Shake(Vector3.zero, 1f, 0f);
            Assert.Equal(shakes, ShakeEmitter.instances.Count);
            FighterUtil.Shake(Vector3.zero, 2f, 0.5f);
            UnityEngine.StandIn.Step(3);
            Assert.NotEqual(Vector3.zero, ShakeEmitter.ComputeTotalShakeAtPoint(Vector3.up));
            UnityEngine.StandIn.StepSeconds(0.6f);
            Assert.False(timed);
            Assert.True(kept);
            Assert.Equal(shakes, ShakeEmitter.instances.Count);
        }
    }
}
