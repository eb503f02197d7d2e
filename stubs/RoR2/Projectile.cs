// Stand-in for Risk of Rain 2 (RoR2.Projectile): projectiles that fly, show a ghost and explode. Not the real game.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace RoR2.Projectile
{
    public static class ProjectileCatalog
    {
        static readonly List<GameObject> prefabs = new List<GameObject>();
        public static int Register(GameObject prefab) { if (!prefabs.Contains(prefab)) prefabs.Add(prefab); return prefabs.IndexOf(prefab); }
    }
    public struct FireProjectileInfo
    {
        /// <summary>
        /// The game's FireProjectileInfo carries more fields than this stub, such as a target, a
        /// speed override and a damage color. FireProjectile here copies only owner, damage, force
        /// and crit onto the spawned object.
        /// </summary>
        public GameObject projectilePrefab, owner; public Vector3 position; public Quaternion rotation; public float damage, force; public bool crit;
    }
    public class ProjectileManager
    {
        public static readonly ProjectileManager instance = new ProjectileManager();
        // The server spawns the projectile for its owner, with the damage it carries.
        public GameObject FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return null;
            var go = Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            var controller = go.GetComponent<ProjectileController>();
            if (controller) controller.owner = info.owner;
            var damage = go.GetComponent<ProjectileDamage>();
            if (damage) { damage.damage = info.damage; damage.force = info.force; damage.crit = info.crit; }
            return go;
        }
    }
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner, ghostPrefab; public float procCoefficient = 1f;
        // Addressable keys of the ghost; a valid key wins over ghostPrefab.
        public AssetReferenceGameObject ghostPrefabAddress = new AssetReferenceGameObject(""), ghostPrefabReference = new AssetReferenceGameObject("");
        public ProjectileGhostController ghost;
        public TeamIndex teamIndex => TeamComponent.GetObjectTeam(owner);
        void Start()
        {
            GameObject prefab = ghostPrefab;
            foreach (var key in new[] { ghostPrefabAddress, ghostPrefabReference })
                if (key != null && key.RuntimeKeyIsValid()) { var loaded = Addressables.LoadAssetAsync<GameObject>(key.RuntimeKey).WaitForCompletion(); if (loaded) prefab = loaded; }
            if (!prefab) return;
            ghost = Instantiate(prefab, transform.position, transform.rotation).GetComponent<ProjectileGhostController>();
            if (ghost) ghost.authorityTransform = transform;
        }
        void OnDestroy() { if (ghost) Destroy(ghost.gameObject); }
        // Something was struck: the impact behaviours decide what happens.
        public void OnImpact(Collider collider, Vector3 point)
        {
            var boom = GetComponent<ProjectileImpactExplosion>();
            var hurtBox = collider ? collider.GetComponent<HurtBox>() : null;
            bool enemy = hurtBox && hurtBox.healthComponent && TeamComponent.GetObjectTeam(hurtBox.healthComponent.gameObject) != teamIndex;
            if (boom && (enemy ? boom.destroyOnEnemy : boom.destroyOnWorld)) boom.Detonate(point);
        }
    }
    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force; public bool crit; public DamageType damageType; public DamageColorIndex damageColorIndex;
    }
    public class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform; public bool resetScaleOnDisable; Vector3 startScale;
        void Awake() => startScale = transform.localScale;
        void Update() { if (authorityTransform) transform.SetPositionAndRotation(authorityTransform.position, authorityTransform.rotation); }
        void OnDisable() { if (resetScaleOnDisable) transform.localScale = startScale; }
    }
    // Lightning arcs to nearby enemies: the lightning bomb carries one.
    public class ProjectileProximityBeamController : MonoBehaviour { }
    public class AntiGravityForce : MonoBehaviour { public float antiGravityCoefficient; }
    // Flies along its forward at a speed; gravity pulls unless an AntiGravityForce cancels it; sweeps for hits.
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 20f; public Vector3 velocity; bool stuck;
        void Start() => velocity = transform.forward * desiredForwardSpeed;
        /// <summary>
        /// This stub moves the projectile itself by sweeping a sphere along each physics step and
        /// calls OnImpact on the first hit. The game's projectile instead sets the velocity of a
        /// Rigidbody and takes its hits from physics contacts.
        /// </summary>
        void FixedUpdate()
        {
            if (stuck) return;
            var anti = GetComponent<AntiGravityForce>();
            velocity += Physics.gravity * ((1f - (anti ? anti.antiGravityCoefficient : 0f)) * Time.fixedDeltaTime);
            var step = velocity * Time.fixedDeltaTime; float dist = step.magnitude;
            if (dist <= 0f) return;
            var sphere = GetComponent<SphereCollider>();
            var controller = GetComponent<ProjectileController>();
            foreach (var hit in Physics.SphereCastAll(transform.position, sphere ? sphere.radius : 0.1f, step / dist, dist, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                if (!hit.collider || hit.collider.transform.IsChildOf(transform)) continue;
                var hurtBox = hit.collider.GetComponent<HurtBox>();
                if (hurtBox && controller && hurtBox.healthComponent && hurtBox.healthComponent.gameObject == controller.owner) continue;
                transform.position += step / dist * hit.distance;
                if (controller) controller.OnImpact(hit.collider, hit.point);
                if (!hurtBox) stuck = true;
                return;
            }
            transform.position += step;
            transform.rotation = Quaternion.LookRotation(step);
        }
    }
    public class ProjectileImpactExplosion : MonoBehaviour
    {
        public float blastRadius, blastDamageCoefficient = 1f, blastProcCoefficient = 1f, lifetime = 5f;
        public BlastAttack.FalloffModel falloffModel; public bool fireChildren, destroyOnEnemy = true, destroyOnWorld = true;
        public GameObject childrenProjectilePrefab, impactEffect; float age; bool done;
        void FixedUpdate() { age += Time.fixedDeltaTime; if (age >= lifetime) Detonate(transform.position); }
        // On the server: a blast for the owner's team, the impact effect at blast size, children, then gone.
        public void Detonate(Vector3 position)
        {
            if (done) return;
            done = true;
            var controller = GetComponent<ProjectileController>();
            var damage = GetComponent<ProjectileDamage>();
            new BlastAttack
            {
                attacker = controller ? controller.owner : null, inflictor = gameObject, teamIndex = controller ? controller.teamIndex : TeamIndex.None,
                position = position, radius = blastRadius, baseDamage = (damage ? damage.damage : 0f) * blastDamageCoefficient, baseForce = damage ? damage.force : 0f,
                crit = damage && damage.crit, procCoefficient = (controller ? controller.procCoefficient : 1f) * blastProcCoefficient,
                falloffModel = falloffModel, damageType = damage ? damage.damageType : DamageType.Generic,
            }.Fire();
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = position, scale = blastRadius }, true);
            if (fireChildren && childrenProjectilePrefab)
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = childrenProjectilePrefab, owner = controller ? controller.owner : null, position = position, rotation = transform.rotation, damage = damage ? damage.damage : 0f });
            Destroy(gameObject);
        }
    }
}
