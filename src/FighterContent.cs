/*
 * Creates the fighters' shared content and builds effect and projectile prefabs. Init creates
 * three buffs, registers the base entity states and then calls FighterCrater.Init. RegisterEffect
 * turns any prefab into a registered effect, and CreateExplodingProjectile clones a stock
 * projectile, retunes it and routes its impact effect through RegisterEffect. Each buff, state,
 * effect and projectile built here is handed to ContentAddition, and registeredStates is the one
 * piece of shared state.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace CalvoTix
{
    /// <summary>Content helpers for fighters: buffs, registered entity
    /// states, and effect and projectile factories.</summary>
    public static class FighterContent
    {
        // Shared mechanic buffs.
        public static BuffDef SkillArmorBuff { get; private set; }
        /// <summary>
        /// Counts on these stackable buffs can carry values: MasteryController sets
        /// MasteryProgressBuff's count to a percentage, so a count of 42 reads as 0.42 progress.
        /// </summary>
        public static BuffDef SkillSlowBuff { get; private set; }
        public static BuffDef MasteryProgressBuff { get; private set; }

        /// <summary>
        /// Remembers each state type already passed to ContentAddition.AddEntityState, so a type is
        /// added at most once however often it is registered.
        /// </summary>
        private static readonly HashSet<Type> registeredStates = new HashSet<Type>();

        internal static void Init()
        {
            SkillArmorBuff = CreateBuff("FighterSkillArmor", Color.white, true, true);
            SkillSlowBuff = CreateBuff("FighterSkillSlow", Color.white, true, true);
            MasteryProgressBuff = CreateBuff("FighterMasteryProgress", Color.white, true, true);

            // Shared base states.
            RegisterState(typeof(FighterMainState));
            RegisterState(typeof(FlightState));
            RegisterState(typeof(TransformState));
            RegisterState(typeof(PowerDownState));
            RegisterState(typeof(FighterDeathState));

            FighterCrater.Init();
        }

        /// <summary>
        /// Builds a BuffDef, sets its name, color and flags, registers it with ContentAddition and
        /// returns it.
        /// </summary>
        public static BuffDef CreateBuff(string name, Color color, bool canStack, bool hidden)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.buffColor = color;
            buff.canStack = canStack;
            buff.isHidden = hidden;
            ContentAddition.AddBuffDef(buff);
            return buff;
        }

        /// <summary>Registers an EntityStates.EntityState subclass (idempotent).</summary>
        public static void RegisterState(Type stateType)
        {
            // Null and non-EntityState types are logged and rejected before the set is touched, so
            // they are never recorded.
            if (stateType == null || !typeof(EntityState).IsAssignableFrom(stateType))
            {
                Log.Error($"RegisterState: {stateType} is not an EntityState.");
                return;
            }
            // HashSet.Add returns false for a type it already holds, so a repeated call skips
            // AddEntityState.
            if (registeredStates.Add(stateType))
                ContentAddition.AddEntityState(stateType, out _);
        }

        /// <summary>Clones an effect prefab into a registered effect with an
        /// EffectComponent (applies scale), a VFXAttributes, a DestroyOnTimer, and an
        /// optional sound. lifetime is the effect's own DestroyOnTimer duration.</summary>
        public static GameObject RegisterEffect(GameObject prefab, string soundEvent = null, float lifetime = 3f)
        {
            if (!prefab) return null;

            // Putting the sound event in the name gives one prefab distinct clones per sound:
            // "Boom" with sound "S" becomes "Boom_FighterEffect_S", and with no sound it becomes
            // "Boom_FighterEffect".
            string suffix = string.IsNullOrEmpty(soundEvent) ? "_FighterEffect" : "_FighterEffect_" + soundEvent;
            var clone = PrefabAPI.InstantiateClone(prefab, prefab.name + suffix, false);

            var effectComponent = clone.GetComponent<EffectComponent>();
            if (!effectComponent) effectComponent = clone.AddComponent<EffectComponent>();
            effectComponent.applyScale = true;
            effectComponent.soundName = ""; // we handle sound ourselves (avoids double-play)

            if (!string.IsNullOrEmpty(soundEvent))
            {
                var fes = clone.AddComponent<FighterEffectSound>();
                fes.soundEvent = soundEvent;
            }
            // VFXAttributes and DestroyOnTimer are added only when missing. A prefab that already
            // has a DestroyOnTimer keeps its own duration, and lifetime is ignored.
            if (!clone.GetComponent<VFXAttributes>())
            {
                var vfx = clone.AddComponent<VFXAttributes>();
                vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
                vfx.vfxIntensity = VFXAttributes.VFXIntensity.Medium;
            }
            if (!clone.GetComponent<DestroyOnTimer>())
            {
                var timer = clone.AddComponent<DestroyOnTimer>();
                timer.duration = lifetime;
            }

            ContentAddition.AddEffect(clone);
            return clone;
        }

        /// <summary>Builds an exploding-orb projectile from a clone of
        /// MageLightningBombProjectile, re-parameterized: no proximity beams, no
        /// child projectiles, full anti-gravity, proc coefficient 1. The impact
        /// effect is registered through RegisterEffect; an optional ghost prefab
        /// supplies the visible ball.</summary>
        public static GameObject CreateExplodingProjectile(string name, GameObject ghostPrefab,
            GameObject impactEffectPrefab, float collisionRadius, float blastRadius,
            float lifetime = 5f, bool explodeOnWorld = true, bool explodeOnEnemy = true,
            string impactSound = null)
        {
            var source = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/MageLightningBombProjectile");
            // The true argument registers the clone as a networked prefab, unlike the effect and
            // ghost clones, which pass false.
            var projectile = PrefabAPI.InstantiateClone(source, name, true);

            // Drop the source's proximity beams.
            var seek = projectile.GetComponent<ProjectileProximityBeamController>();
            if (seek) UnityEngine.Object.DestroyImmediate(seek);
            // Silence the source's own sound events (exact AkEvent type name only).
            foreach (var behaviour in projectile.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Matching by type name avoids referencing the audio type itself. The events are
                // disabled, not destroyed.
                if (behaviour && behaviour.GetType().Name == "AkEvent")
                    behaviour.enabled = false;
            }
            var air = projectile.GetComponent<AntiGravityForce>();
            // A coefficient of 1 fully cancels gravity, so the orb keeps a straight path.
            if (air) air.antiGravityCoefficient = 1f;
            var sphere = projectile.GetComponent<SphereCollider>();
            if (sphere) sphere.radius = collisionRadius;

            var boom = projectile.GetComponent<ProjectileImpactExplosion>();
            if (boom)
            {
                boom.blastRadius = blastRadius;
                boom.blastDamageCoefficient = 1f;
                boom.blastProcCoefficient = 1f;
                // With no falloff, every target inside the radius takes full damage: at
                // blastRadius 8, a target 7.9 m away is hit with coefficient 1.
                boom.falloffModel = BlastAttack.FalloffModel.None;
                boom.fireChildren = false;
                boom.childrenProjectilePrefab = null; // the source's children would spawn more projectiles
                boom.destroyOnEnemy = explodeOnEnemy;
                boom.destroyOnWorld = explodeOnWorld;
                boom.lifetime = lifetime;
                // When impactEffectPrefab is null, RegisterEffect returns null, and the source's
                // impact effect stays in place. The impact effect gets the default 3 s lifetime.
                var impact = RegisterEffect(impactEffectPrefab, impactSound);
                if (impact) boom.impactEffect = impact;
            }

            var controller = projectile.GetComponent<ProjectileController>();
            controller.procCoefficient = 1f;
            // blastRadius set above is the base value. AreaBoostedProjectile multiplies it on the
            // server at spawn by the owner's area multiplier.
            projectile.AddComponent<AreaBoostedProjectile>();

            if (ghostPrefab)
            {
                var ghost = PrefabAPI.InstantiateClone(ghostPrefab, name + "Ghost", false);
                var ghostController = ghost.GetComponent<ProjectileGhostController>();
                if (!ghostController) ghostController = ghost.AddComponent<ProjectileGhostController>();
                // The ghost clone is not networked, and it gets a VFXAttributes only if it has
                // none.
                ghostController.resetScaleOnDisable = true;
                if (!ghost.GetComponent<VFXAttributes>()) ghost.AddComponent<VFXAttributes>();
                controller.ghostPrefab = ghost;
                // The clear runs after ghostPrefab is assigned, so a key on the controller cannot
                // override the new ghost.
                ClearGhostReference(controller); // the source's baked-in lightning-bomb orb must not win
            }
            var damage = projectile.GetComponent<ProjectileDamage>();
            // The damage type is reset to Generic, dropping any type the source projectile
            // carried.
            if (damage) damage.damageType = DamageType.Generic;

            ContentAddition.AddProjectile(projectile);
            return projectile;
        }

        /// <summary>
        /// Looks up each named field by reflection, public or not, and replaces it with a new
        /// instance of that field's own type built through a constructor taking one string. A
        /// missing field is skipped, and a failed construction is caught and logged. The final
        /// warning appears only when no field was replaced.
        /// </summary>
        private static void ClearGhostReference(ProjectileController controller)
        {
            bool cleared = false;
            foreach (var fieldName in new[] { "ghostPrefabAddress", "ghostPrefabReference" })
            {
                var field = typeof(ProjectileController).GetField(fieldName,
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (field == null) continue;
                try { field.SetValue(controller, Activator.CreateInstance(field.FieldType, "")); cleared = true; }
                catch (Exception e) { Log.Warning($"Couldn't clear the projectile's {fieldName}: {e.Message}"); }
            }
            if (!cleared) Log.Warning("No ghost key found on ProjectileController; the projectile may show the lightning bomb's orb.");
        }

    }
}
