// The play-through's effects part: a crater stamped on the ground and an exploding orb fired at a monster.
using System.Linq;
using CalvoTix;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace CalvoTixExample
{
    public static partial class Program
    {
        /// <summary>
        /// Stamps a crater 4 m ahead of the body and follows its fade. It then fires the orb built
        /// by CreateExplodingProjectile onto a Lemurian 12 m to the body's right, printing the
        /// blast radius, the monster's health before and after, and the matching sounds.
        /// </summary>
        static partial void PlayEffects(CharacterBody body)
        {
            Vector3 spot = body.footPosition + body.transform.forward * 4f;
            // The crater is spawned at the ground point and normal that FindGround reports, not at
            // the raw spot, which may float above the ground.
            FighterCrater.FindGround(spot, out Vector3 ground, out Vector3 normal);
            GameObject crater = FighterCrater.SpawnLocal(ground, normal, 4f);
            UnityEngine.StandIn.Step(2);
            Material disc = crater.GetComponentInChildren<MeshRenderer>().sharedMaterial;
            Say($"Crater at {crater.transform.position}, {crater.transform.localScale.x:0.#} m wide, " +
                $"{crater.GetComponentInChildren<ParticleSystem>().particleCount} puffs of dust, alpha {disc.color.a:0.00}");
            // Times in the prints count from the first print, so 4.25 s and then 1 s more give the
            // 5.25 s checked next.
            UnityEngine.StandIn.StepSeconds(4.25f);
            Say($"  after 4.25 s its alpha is {crater.GetComponentInChildren<MeshRenderer>().sharedMaterial.color.a:0.00}");
            UnityEngine.StandIn.StepSeconds(1f);
            // The Unity bool check on crater reads false once the object is destroyed, so this
            // tells whether the crater outlived 5.25 s.
            Say("  after 5.25 s it is " + (crater ? "still there" : "gone"));

            // Besides the name, the two new prefabs and the impact sound, the call passes 0.3, 5
            // and 3; of the result this file reads back only the blast radius.
            GameObject orb = FighterContent.CreateExplodingProjectile("TenkaOrb", UnityEngine.StandIn.NewPrefab("TenkaOrbBall"),
                UnityEngine.StandIn.NewPrefab("TenkaOrbBurst"), 0.3f, 5f, 3f, impactSound: "Play_tenka_orb_burst");
            Vector3 target = ground + body.transform.right * 12f;
            CharacterBody monster = RoR2.StandIn.SpawnMonster(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/LemurianBody"), target);
            // Health is read before firing so the later print shows what the burst took.
            float health = monster.healthComponent.health;
            // The orb starts 6 m above the Lemurian's spot and points straight down with three
            // times the body's damage, so it falls onto the monster.
            GameObject shot = ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = orb, owner = body.gameObject,
                position = target + Vector3.up * 6f, rotation = Quaternion.LookRotation(Vector3.down), damage = body.damage * 3f });
            UnityEngine.StandIn.Step();
            Say($"Orb fired: blast radius {shot.GetComponent<ProjectileImpactExplosion>().blastRadius}, ghost {shot.GetComponent<ProjectileController>().ghost.name}");
            UnityEngine.StandIn.StepSeconds(0.5f);
            // The list covers every sound recorded so far whose event name contains "orb" or
            // "lightningBomb", not only sounds from this shot.
            Say($"  it burst: the monster's health {health:0} -> {monster.healthComponent.health:0}, " +
                $"sounds: {string.Join(", ", RoR2.StandIn.Sounds.Where(s => s.eventName.Contains("orb") || s.eventName.Contains("lightningBomb")).Select(s => s.eventName))}");
        }
    }
}
