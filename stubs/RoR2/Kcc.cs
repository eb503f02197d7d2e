// Stand-in for the Kinematic Character Controller the game ships (KinematicCharacterController). Not the real product.
using UnityEngine;

namespace KinematicCharacterController
{
    // The body's capsule; CharacterMotor moves it. ForceUnground keeps ground snapping off for a while.
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public float CapsuleRadius = 0.5f, CapsuleHeight = 1.8f;
        internal float ungroundTimer;
        public Vector3 TransientPosition => transform.position;
        public void SetPosition(Vector3 position) => transform.position = position;
        public void ForceUnground(float time) => ungroundTimer = Mathf.Max(ungroundTimer, time);
    }
}
