using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace CalvoTix
{
    // Fires a single line-hitscan beam until out of ammo, then ends.
    public abstract class BeamFireState : FighterSkillState
    {
        // Supplied per character: the state classes themselves are shared by all characters.
        protected abstract BeamSettings Settings { get; }

        /// <summary>
        /// Charge multiplier set by the state that hands off into this one; it scales duration,
        /// radius, range and damage, and is synced so every client draws the same beam.
        /// </summary>
        public float chargeMult = 1f;

        /// <summary>
        /// Written after the base fields; OnDeserialize must read them back in the same order.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(chargeMult);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            chargeMult = reader.ReadSingle();
        }

        // Beam geometry grows with the charge multiplier.
        protected float Radius => settings.RadiusFor(chargeMult);
        protected float Range => settings.RangeFor(chargeMult);

        /// <summary>
        /// Cached in OnEnter so Settings is evaluated once per beam.
        /// </summary>
        private BeamSettings settings;
        /// <summary>
        /// Starts at the aim at fire time and only turns toward the crosshair at aimTurnSpeed
        /// degrees per second.
        /// </summary>
        private Vector3 direction;
        private GameObject beamEffect;
        private bool beamStarted;
        private float hitTimer;
        /// <summary>
        /// Sentinels start far in the past so the first hit and the first explosion always use the
        /// sound-bearing effect.
        /// </summary>
        private float explosionTimer; // separate clock, can be faster than the beam ticks
        private float fireDuration;
        private uint fireSoundId;

        // Ground craters along the beam are refreshed every 1.5s rather than every tick.
        private const float CraterRefresh = 1.5f;
        private float craterTimer;
        /// <summary>
        /// Starts at -99 so the first explosion plays its sound.
        /// </summary>
        private float lastExplosionSound = -99f;
        private float lastHitSound = -99f;

        // The beam comes from the palm rather than the chest, to point where the hand is.
        protected Vector3 Origin => GetHandPosition(settings.firePosition)
                                     + direction * settings.fireForwardOffset;

        public override void OnEnter()
        {
            // Settings must be cached before anything below reads Radius, Range or Origin.
            base.OnEnter();
            settings = Settings;
            direction = AimDirection;
            // The beam lasts this long after fireDelay; with a sustain drain it is only the
            // minimum hold time.
            fireDuration = settings.DurationFor(chargeMult);

            PlayAnim(settings.fireAnimLayer, settings.fireAnimation, 0.05f);

            if (settings.moveWhileFiring)
            {
                allowHover = true;
                SetSlow(settings.firingSlowStart);
                PlayAnim("Body", isGrounded ? "Idle" : "Fall", 0.15f);
            }

            fireSoundId = FighterUtil.PlaySound(settings.fireSound, gameObject, FighterSoundKind.Attack);
            FighterUtil.PlayVoice(settings.fireVoice, gameObject, 1f);

            // The shake lasts the whole beam and grows with the charge.
            FighterUtil.Shake(transform.position,
                Mathf.Min(settings.shakeAmplitude + 0.1f * chargeMult, 2f),
                fireDuration + settings.fireDelay + 0.1f, 50f, 200f);

            if (ModelController) ModelController.SetChestAim(direction);

            if (isAuthority)
            {
                // A stationary beam pins the body in place; a mobile one keeps gravity and is
                // slowed instead.
                if (!settings.moveWhileFiring)
                {
                    DisableGravity();
                    StopMovement();
                }
                // Only the horizontal part of the aim is used, so the body turns without pitching.
                characterDirection.forward = new Vector3(direction.x, 0f, direction.z);
            }
        }

        // The beam can track the crosshair slowly as it fires, not lock it in at fire time.
        private void TurnTowardAim(float dt)
        {
            // Zero or negative turn speed keeps the beam locked at its starting direction.
            if (settings.aimTurnSpeed <= 0f) return;
            direction = Vector3.RotateTowards(direction, AimDirection,
                settings.aimTurnSpeed * Mathf.Deg2Rad * dt, 0f).normalized;
            if (beamEffect) beamEffect.transform.rotation = Quaternion.LookRotation(direction);
            if (ModelController) ModelController.SetChestAim(direction);
        }

        // Visual only, so it must run on every client - FixedUpdate belongs to the authority alone.
        public override void Update()
        {
            base.Update();
            // Each client spawns its own visual once the wind-up delay has passed.
            if (!beamStarted && age >= settings.fireDelay)
            {
                beamStarted = true;
                SpawnBeamVisual();
            }
            TurnTowardAim(Time.deltaTime);
            // Follows the hand each frame, since Origin moves with the animation.
            if (beamEffect) beamEffect.transform.position = Origin;
        }

        private void SpawnBeamVisual()
        {
            if (!settings.beamEffect) return;

            // Looping beams stop themselves when the hold ends; one-shots just time out.
            float life = settings.sustainDrainPerSecond > 0f ? -1f : fireDuration + 0.2f;
            beamEffect = FighterUtil.SpawnLocal(settings.beamEffect, Origin,
                Quaternion.LookRotation(direction), life);

            // Scale is relative to the asset's base size; the 0.01 floor avoids dividing by zero.
            // A radius of 3 on a base of 1.5 gives a width scale of 2.
            float r = Radius / Mathf.Max(0.01f, settings.baseRadius);
            float l = Range / Mathf.Max(0.01f, settings.baseRange);
            beamEffect.transform.localScale = new Vector3(r, r, l);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Craters run on every peer, since they are local visuals.
            if (settings.groundCraters != null && fixedAge >= settings.fireDelay) UpdateGroundCraters();

            // Slow ramps from firingSlowStart to firingSlowEnd over firingSlowBuildTime seconds,
            // then holds at the end value.
            if (settings.moveWhileFiring) SetSlow(Mathf.Lerp(settings.firingSlowStart,
                settings.firingSlowEnd, fixedAge / Mathf.Max(0.01f, settings.firingSlowBuildTime)));

            // Damage, movement, energy drain and ending the state run only on the authority.
            if (!isAuthority) return;

            if (settings.aimTurnSpeed > 0f) FaceAim(0.3f);

            if (settings.moveWhileFiring) ProcessMovement(); else characterMotor.velocity = Vector3.zero;

            if (fixedAge >= settings.fireDelay)
            {
                // The timer starts at zero, so the first hit lands on the first tick after the
                // delay.
                hitTimer -= Time.fixedDeltaTime;
                if (hitTimer <= 0f)
                {
                    // At 4 hits per second and 1.5 attack speed the next hit comes in 1/6 s; the
                    // 0.1 floor caps the gap at 10 s.
                    hitTimer = 1f / Mathf.Max(0.1f, settings.hitsPerSecond * attackSpeedStat);
                    // Attack speed makes the hits come more often.
                    float dmg = settings.DamagePerSecondFor(chargeMult) / Mathf.Max(1, settings.hitsPerSecond);
                    HitLine(Origin, direction, Range, Radius,
                        dmg, settings.procCoefficient, settings.force, HitEffect(),
                        settings.stunOnHit ? DamageType.Stun1s : DamageType.Generic);
                }

                // Explodes where the beam's line ends - the terrain - on its own clock.
                if (settings.impactExplosionRadius > 0f)
                {
                    explosionTimer -= Time.fixedDeltaTime;
                    if (explosionTimer <= 0f)
                    {
                        explosionTimer = settings.impactExplosionInterval;
                        ExplodeAtImpactPoint();
                    }
                }
            }
            if (settings.sustainDrainPerSecond > 0f)
            {
                // Drain starts only once the beam is live and scales with CooldownScale.
                if (fixedAge >= settings.fireDelay && Energy)
                    Energy.Add(-settings.sustainDrainPerSecond * CooldownScale * Time.fixedDeltaTime);

                // Releasing the key ends the beam early; so does running dry.
                bool hold = IsSkillKeyDown() && Energy && Energy.Current > 0f;
                // The minimum duration always plays out; after it the beam lasts as long as the
                // key is held and energy remains.
                if (fixedAge >= fireDuration + settings.fireDelay && !hold)
                    OnBeamFinished();
            }
            else if (fixedAge >= fireDuration + settings.fireDelay)
                OnBeamFinished();
        }

        // One real impact, then silent ticks, then the next impact.
        private GameObject HitEffect()
        {
            // Without a silent variant every hit uses the audible effect.
            if (!settings.registeredHitEffectSilent || fixedAge - lastHitSound >= settings.hitSoundInterval)
            {
                lastHitSound = fixedAge;
                return settings.registeredHitEffect;
            }
            return settings.registeredHitEffectSilent;
        }

        /// <summary>
        /// Subclasses override this to chain into a different state instead of returning to main.
        /// </summary>
        protected virtual void OnBeamFinished() => outer.SetNextStateToMain();

        // Lays craters along the beam: one under the impact point, then one every so often behind it.
        private void UpdateGroundCraters()
        {
            craterTimer -= Time.fixedDeltaTime;
            // Runs at most once per CraterRefresh seconds.
            if (craterTimer > 0f) return;
            craterTimer = CraterRefresh;

            Vector3 start = Origin;
            float maxDist = Range;
            float radius = Radius;
            float dist, floorDist;

            // Half the beam radius is used so thin geometry at the beam's edge doesn't stop the
            // cast short.
            if (Physics.SphereCast(start, radius * 0.5f, direction, out RaycastHit hit,
                maxDist, LayerIndex.world.mask))
            {
                dist = hit.distance;
                floorDist = hit.distance;
            }
            else
            {
                dist = maxDist;
                floorDist = maxDist;
            }

            // The end crater matches the explosion size when there is one, otherwise three beam
            // radii.
            float floorPad = settings.impactExplosionRadius > 0f
                ? settings.ExplosionRadiusFor(chargeMult) * AreaMult * 1.6f : radius * 3f;
            // Only surfaces facing mostly upward, normal y of at least 0.5, get the end crater;
            // walls and ceilings don't.
            if (floorDist < maxDist && hit.normal.y >= 0.5f)
                FighterCrater.SpawnLocal(hit.point, hit.normal, floorPad, settings.groundCraters);

            // Spacing is a fraction of the crater, not an absolute distance.
            float craterSpacing = radius * 3f;
            // Craters start one spacing from the hand and overlap by 40%, stopping short of the
            // end crater. With radius 2: at 6, 9.6, 13.2 and so on.
            for (float d = craterSpacing; d < dist - floorPad * 0.5f; d += craterSpacing * 0.6f)
            {
                // Only ground within 1.2 radii below the beam gets a crater, so a high beam leaves
                // none.
                if (Physics.Raycast(start + direction * d, Vector3.down, out RaycastHit ground,
                    radius * 1.2f, LayerIndex.world.mask))
                    FighterCrater.SpawnLocal(ground.point, ground.normal, craterSpacing, settings.groundCraters);
            }
        }

        // Detonates once at the end of its line, without ending the beam.
        private void ExplodeAtImpactPoint()
        {
            Vector3 start = Origin;
            // With nothing hit, the explosion goes off at full range.
            Vector3 end = start + direction * Range;

            int mask = LayerIndex.world.mask.value | LayerIndex.entityPrecise.mask.value;
            // Stops at the first thing the beam actually hits instead of sailing through targets,
            // and ignores this character's own colliders so it doesn't detonate in their face.
            foreach (RaycastHit hit in Physics.SphereCastAll(start, Radius * 0.5f, direction,
                Range, mask).OrderBy(h => h.distance))
            {
                HurtBox hurt = hit.collider.GetComponent<HurtBox>();
                // Own and friendly targets get passed through.
                if (hurt && (hurt.healthComponent == healthComponent || hurt.teamIndex == GetTeam()))
                    continue;
                // A zero distance means the cast started inside the collider, where hit.point
                // isn't usable, so the collider's position stands in.
                end = hit.distance > 0f ? hit.point : hit.collider.transform.position;
                break;
            }

            float radius = settings.ExplosionRadiusFor(chargeMult) * AreaMult;
            // Effects are throttled on a clock of their own, not on that of the explosive damage.
            GameObject effect = settings.impactExplosionEffect;
            if (settings.impactExplosionSoundEffect && fixedAge - lastExplosionSound >= settings.impactExplosionSoundInterval)
            {
                effect = settings.impactExplosionSoundEffect;
                lastExplosionSound = fixedAge;
            }
            if (effect)
                FighterUtil.SpawnNetworkedEffect(effect, end, radius * settings.impactExplosionEffectScale);

            // Explosion damage is flat and doesn't scale with the charge multiplier.
            HitSphere(end, radius, settings.impactExplosionDamage, 0.5f, Vector3.zero, 1000f,
                settings.impactExplosionStuns ? DamageType.Stun1s : DamageType.Generic);
        }

        public override void OnExit()
        {
            // Stopped before base.OnExit so the sound fades even on interruption.
            FighterUtil.StopSound(ref fireSoundId, 600);
            if (beamEffect) Destroy(beamEffect);
            if (ModelController) ModelController.ClearChestAim();
            PlayAnim(settings.fireAnimLayer, "BufferEmpty", 0.2f);
            base.OnExit();
        }

        /// <summary>
        /// Only death can interrupt the beam.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
