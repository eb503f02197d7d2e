using UnityEngine;

namespace CalvoTix
{
    /// <summary>Puts a particle effect into its fade-out phase a fixed time after it
    /// is enabled: every child ParticleSystem is told to Stop() with
    /// StopEmitting, so live particles keep animating and fade out
    /// gracefully, and no new particles are emitted.</summary>
    public class StopEmittingAfter : MonoBehaviour
    {
        public float time = 0.3f;

        private float age;
        private bool stopped;

        private void OnEnable() { age = 0f; stopped = false; }

        private void Update()
        {
            if (stopped) return;
            age += Time.deltaTime;
            // The countdown restarts on each enable, so pooled or reused effects fade again after
            // the same delay.
            if (age < time) return;
            stopped = true;
            // Includes children, and each Stop also stops that system's own children.
            foreach (var ps in GetComponentsInChildren<ParticleSystem>())
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }
}
