using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace CalvoTix
{
    /// <summary>Scales the projectile's blast radius by its owner's area multiplier
    /// when it spawns. Server-only.</summary>
    public class AreaBoostedProjectile : MonoBehaviour
    {
        private void Start()
        {
            // Clients skip this, so the radius is scaled only once, on the server.
            if (!NetworkServer.active) return;
            var pc = GetComponent<ProjectileController>();
            var boom = GetComponent<ProjectileImpactExplosion>();
            // The multiplier is applied once at spawn; later changes to the owner's area do not
            // affect a projectile already in flight.
            if (pc && boom) boom.blastRadius *= FighterUtil.AreaMult(pc.owner);
        }
    }
}
