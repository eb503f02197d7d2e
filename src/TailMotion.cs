using System.Collections.Generic;
using UnityEngine;

namespace CalvoTix
{
    /// <summary>Gives an animation-less tail chain subtle life: a slow idle sway plus
    /// a secondary-motion lag that trails the tail when the body moves. Every chain
    /// of bones named "Tail*" (or "Prefix_Tail*") below this object is driven,
    /// root outward. Runs late in the frame, after the Animator has posed the rig.</summary>
    [DefaultExecutionOrder(1100)]
    public class TailMotion : MonoBehaviour
    {
        [Tooltip("How far (degrees) each bone swings during the idle sway.")]
        public float swayAngle = 7f;
        [Tooltip("Idle sway speed (cycles per second).")]
        public float swaySpeed = 0.6f;
        [Tooltip("How much each bone bends from movement (degrees per m/s of speed).")]
        public float lagPerSpeed = 1.6f;
        [Tooltip("Most each bone can bend from movement, in degrees.")]
        public float maxLag = 18f;
        [Tooltip("Springiness: higher snaps back faster.")]
        public float stiffness = 40f;
        [Tooltip("Higher stops the wobble sooner.")]
        public float damping = 7f;

        private class Chain { public Transform[] bones; public Quaternion[] rest; }
        private readonly List<Chain> chains = new List<Chain>();
        private Vector3 lastPosition;
        private Vector3 smoothedVelocity;
        private Vector2 bend, bendSpeed;
        private float phase;

        private void Awake()
        {
            // One chain per tail ROOT (a tail bone whose parent is not a tail bone),
            // following the first tail child down to the chain's end.
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                // A bone is a chain root only when its parent is not a tail bone; otherwise it
                // belongs to an existing chain.
                if (!IsTailBone(t) || (t.parent && IsTailBone(t.parent))) continue; // not a chain root
                var bones = new List<Transform>();
                // Only the first tail child is followed, so branching tails are driven along one
                // branch.
                for (Transform b = t; b; b = FirstTailChild(b)) bones.Add(b);
                var chain = new Chain { bones = bones.ToArray(), rest = new Quaternion[bones.Count] };
                for (int i = 0; i < bones.Count; i++) chain.rest[i] = bones[i].localRotation;
                chains.Add(chain);
            }
            if (chains.Count == 0) { enabled = false; return; }
            lastPosition = transform.position;
            // A random start phase keeps several tails from swaying in sync.
            phase = Random.value * 10f;
        }

        private static bool IsTailBone(Transform t)
        {
            if (t.GetComponent<Renderer>()) return false; // renderers are not bones
            var n = t.name;
            if (n.StartsWith("Tail")) return true;
            int u = n.IndexOf('_');                        // "Prefix_Tail1", ...
            // Only the part after the first underscore is tested: "A_Tail1" matches, "A_B_Tail1"
            // does not.
            return u >= 0 && n.Substring(u + 1).StartsWith("Tail");
        }

        /// <summary>The bone's first "Tail*" child; null at chain end.</summary>
        private static Transform FirstTailChild(Transform t)
        {
            foreach (Transform c in t)
                if (IsTailBone(c)) return c;
            return null;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            Vector3 v = (transform.position - lastPosition) / dt;
            lastPosition = transform.position;
            // Above 50 m/s (2500 = 50²) the move is treated as a teleport.
            if (v.sqrMagnitude > 2500f) v = Vector3.zero; // teleports don't fling the tail
            // Frame-rate independent smoothing with a time constant of about 0.1 s.
            smoothedVelocity = Vector3.Lerp(smoothedVelocity, v, 1f - Mathf.Exp(-10f * dt));
            Vector3 local = transform.InverseTransformDirection(smoothedVelocity);
            // Sideways motion swings the tail the opposite way; forward and vertical
            // motion bend it about the body's right axis.
            var target = new Vector2(local.x, local.z * 0.6f - local.y * 0.5f) * lagPerSpeed;
            target = Vector2.ClampMagnitude(target, maxLag);
            // A damped spring toward the target bend; the velocity state carries over between
            // frames, which gives the overshoot.
            var accel = (target - bend) * stiffness - bendSpeed * damping;
            bendSpeed += accel * dt;
            bend += bendSpeed * dt; // the overshoot is the wobble

            phase += dt * swaySpeed * Mathf.PI * 2f;
            foreach (var chain in chains)
            {
                if (!chain.bones[0] || !chain.bones[0].gameObject.activeInHierarchy) continue;
                for (int i = 0; i < chain.bones.Length; i++)
                {
                    // The phase offset per bone index makes the sway travel from root to tip.
                    float swayZ = Mathf.Sin(phase - i * 0.6f) * swayAngle;
                    float swayY = Mathf.Sin(phase * 0.5f - i * 0.4f) * swayAngle * 0.4f;
                    var drive = Quaternion.AngleAxis(swayZ + bend.x, transform.up)
                              * Quaternion.AngleAxis(swayY + bend.y, transform.right);
                    var bone = chain.bones[i];
                    // Reset to rest first so the drive never accumulates across frames.
                    bone.localRotation = chain.rest[i];
                    bone.rotation = drive * bone.rotation; // local pivot, world-axis drive
                }
            }
        }
    }
}
