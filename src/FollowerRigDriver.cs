using System.Collections.Generic;
using UnityEngine;

namespace CalvoTix
{
    /// <summary>
    /// Lets parallel skeletons ("FollowRig_x" roots) mirror the main body's animation.
    ///
    /// A copy bone is named with its rig's prefix ("x_") followed by the name of the main bone it follows.
    /// In LateUpdate every copy bone gets the main bone's rest-to-current rotation delta applied to its own
    /// rest pose, parents before children. The hips also move, scaled by each rig's height ratio.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class FollowerRigDriver : MonoBehaviour
    {
        /// <summary>One source bone and its copy.</summary>
        private class BonePair
        {
            public Transform main;
            public Transform follower;
            public Quaternion mainRest;
            public Quaternion followerRest;
            public int depth;
        }

        /// <summary>One "FollowRig_x" copy.</summary>
        private class Rig
        {
            public GameObject root;
            public readonly List<BonePair> pairs = new List<BonePair>();
            public BonePair hips;
            public Vector3 mainHipsRest;
            public Vector3 followerHipsRest;
            /// <summary>copy / main hips height in the rest pose; stretches the movement to fit.</summary>
            public float heightRatio = 1f;
        }

        private readonly List<Rig> rigs = new List<Rig>();

        private void Awake()
        {
            // The copy roots.
            var roots = new List<Transform>();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("FollowRig_")) roots.Add(t);
            // Without copy roots there is nothing to drive, so LateUpdate is turned off.
            if (roots.Count == 0) { enabled = false; return; }

            // Main bones by name: bones inside a copy are skipped, and the first bone of a name wins.
            var mainBones = new Dictionary<string, Transform>();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                // Without this skip a copy bone could claim the name of a main bone it is meant to
                // follow.
                if (IsInside(t, roots) || mainBones.ContainsKey(t.name)) continue;
                mainBones[t.name] = t;
            }

            // Rest rotations are kept relative to the root, so turning the character does not
            // count as bone movement.
            Quaternion toLocal = Quaternion.Inverse(transform.rotation);
            Animator animator = GetComponentInChildren<Animator>();
            // Hips are found only on a humanoid Animator; otherwise the first pair by depth is
            // used as hips.
            Transform mainHips = animator && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Hips) : null;

            foreach (Transform root in roots)
            {
                // "FollowRig_x" gives the prefix "x_", so "x_Spine" follows the main bone "Spine".
                string prefix = root.name.Substring("FollowRig_".Length) + "_";
                Rig rig = new Rig { root = root.gameObject };
                foreach (Transform copy in root.GetComponentsInChildren<Transform>(true))
                {
                    if (!copy.name.StartsWith(prefix)) continue;
                    string localName = copy.name.Substring(prefix.Length);
                    // Copy bones with no main bone of that name are left alone.
                    if (!mainBones.TryGetValue(localName, out Transform mainBone)) continue;
                    rig.pairs.Add(new BonePair
                    {
                        main = mainBone,
                        follower = copy,
                        // rotation in root space = toLocal * world
                        mainRest = toLocal * mainBone.rotation,
                        followerRest = toLocal * copy.rotation,
                        depth = Depth(copy)
                    });
                }
                // a parent's new rotation must land before any child reads it as its own parent
                rig.pairs.Sort((a, b) => a.depth.CompareTo(b.depth));
                if (rig.pairs.Count > 0)
                {
                    // The shallowest pair stands in for the hips when no main hips bone is found
                    // or it has no copy.
                    rig.hips = rig.pairs.Find(p => p.main == mainHips) ?? rig.pairs[0];
                    rig.mainHipsRest = transform.InverseTransformPoint(rig.hips.main.position);
                    rig.followerHipsRest = transform.InverseTransformPoint(rig.hips.follower.position);
                    // The ratio is taken only when the main hips sit over 0.1 above the root,
                    // avoiding division by a tiny height. Example: follower hips at 1.2 and main
                    // at 0.8 give 1.5; results are clamped to 0.5 to 2.
                    if (rig.mainHipsRest.y > 0.1f)
                        rig.heightRatio = Mathf.Clamp(rig.followerHipsRest.y / rig.mainHipsRest.y, 0.5f, 2f);
                }
                // A rig with no pairs is still added but is skipped every frame because its hips
                // stay null.
                rigs.Add(rig);
                Log.Info(name + ": " + root.name + " follows " + rig.pairs.Count + " bones.");
            }
        }

        private static bool IsInside(Transform t, List<Transform> roots)
        {
            for (Transform p = t; p; p = p.parent) if (roots.Contains(p)) return true;
            return false;
        }

        private static int Depth(Transform t)
        {
            int d = 0;
            for (Transform p = t.parent; p; p = p.parent) d++;
            return d;
        }

        private void LateUpdate()
        {
            Quaternion worldRot = transform.rotation;
            Quaternion toLocal = Quaternion.Inverse(worldRot);
            foreach (Rig rig in rigs)
            {
                if (!rig.root || !rig.root.activeInHierarchy || rig.hips == null) continue;
                foreach (BonePair p in rig.pairs)
                {
                    // rotations in root space:
                    // follower = main * mainRest^-1 * followerRest - the main bone's rest-to-current
                    // delta, applied to the copy's own rest pose.
                    Quaternion rootRot = toLocal * p.main.rotation * Quaternion.Inverse(p.mainRest);
                    // Converts the root-space result back to world space using the current root
                    // rotation.
                    p.follower.rotation = worldRot * (rootRot * p.followerRest);
                }
                // Hip offset from rest in root space, so a crouch of 0.2 on the main body lowers a
                // 1.5-ratio copy by 0.3.
                Vector3 lift = transform.InverseTransformPoint(rig.hips.main.position) - rig.mainHipsRest;
                rig.hips.follower.position = transform.TransformPoint(rig.followerHipsRest + lift * rig.heightRatio);
            }
        }
    }
}
