using System.Collections.Generic;
using UnityEngine;

namespace CalvoTix
{
    /// <summary>Procedural bend/twist HELPER bones (e.g. "b_L_ArmHelper",
    /// "b_L_Knee"): each one is driven from another bone's rotation - never from
    /// any hand-authored animation track, so the solver owns it entirely. Runs in
    /// LateUpdate, after the animator has posed the source bones.</summary>
    [DefaultExecutionOrder(900)]
    public class HelperBoneDriver : MonoBehaviour
    {
        /// <summary>(helper, source, axisRef, mode, share). A name missing on this
        /// skeleton is skipped. axisRef (optional): the twist is taken about the
        /// direction towards that bone, measured in the helper's parent space.</summary>
        private static readonly (string helper, string source, string axisRef, Mode mode, float share)[] Rules =
        {
            ("b_L_Elbow",      "b_L_Arm2",  null,      Mode.Bend,          0.5f),
            ("b_R_Elbow",      "b_R_Arm2",  null,      Mode.Bend,          0.5f),
            ("b_L_Knee",       "b_L_Leg2",  null,      Mode.Bend,          0.5f),
            ("b_R_Knee",       "b_R_Leg2",  null,      Mode.Bend,          0.5f),
            ("b_L_ArmHelper",  "b_L_Arm1",  "b_L_Arm2",Mode.SwingAndTwist, 0.65f),
            ("b_R_ArmHelper",  "b_R_Arm1",  "b_R_Arm2",Mode.SwingAndTwist, 0.65f),
            ("b_L_ArmRoll",    "b_L_Hand",  "b_L_Hand",Mode.TwistOnly,     0.5f),
            ("b_R_ArmRoll",    "b_R_Hand",  "b_R_Hand",Mode.TwistOnly,     0.5f),
        };

        /// <summary>
        /// Bend copies a share of the whole source rotation; SwingAndTwist keeps the full swing but
        /// only a share of the twist; TwistOnly keeps just a share of the twist.
        /// </summary>
        private enum Mode { Bend, SwingAndTwist, TwistOnly }

        private class Helper
        {
            public Transform helper, source;
            public Quaternion helperRest, sourceRest;
            public Vector3 axis;    // helper-parent space twist axis
            public Mode mode;
            public float share;
        }
        private readonly List<Helper> helpers = new List<Helper>();

        private void Awake()
        {
            var byName = new Dictionary<string, Transform>();
            // The first bone found with a name wins, and bones under a "FollowRig_" root are
            // ignored, so a duplicate skeleton can't steal the lookup.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (!byName.ContainsKey(t.name) && !InFollowRig(t)) byName[t.name] = t;
            foreach (var (helperName, sourceName, axisRefName, mode, share) in Rules)
            {
                if (!byName.TryGetValue(helperName, out var helper) || !byName.TryGetValue(sourceName, out var source)) continue;
                // Only helper/source pairs that share a parent are driven; the twist
                // axis is kept in that parent's space.
                if (helper.parent != source.parent || !helper.parent) continue;
                // With no axis reference the twist is taken about the parent's local X.
                var axis = Vector3.right;
                if (axisRefName != null && byName.TryGetValue(axisRefName, out var ax))
                {
                    var wristSpot = ax == source ? source.parent.position : source.position; // axisRef == source: measure from its parent
                    // Computed once from the rest pose; if the bones are later moved the axis is
                    // not re-measured.
                    axis = helper.parent.InverseTransformDirection(ax.position - wristSpot).normalized;
                }
                helpers.Add(new Helper
                {
                    helper = helper, source = source,
                    helperRest = helper.localRotation, sourceRest = source.localRotation,
                    axis = axis, mode = mode, share = share
                });
            }
            // Nothing to drive on this skeleton, so LateUpdate is switched off entirely.
            if (helpers.Count == 0) enabled = false;
        }

        private static bool InFollowRig(Transform t)
        {
            for (var p = t; p; p = p.parent) if (p.name.StartsWith("FollowRig_")) return true;
            return false;
        }

        private void LateUpdate()
        {
            foreach (var h in helpers)
            {
                // Source rotation relative to its rest pose, in the shared parent's space;
                // identity at rest leaves the helper at its own rest.
                var delta = h.source.localRotation * Quaternion.Inverse(h.sourceRest);
                Quaternion add;
                if (h.mode == Mode.Bend)
                {
                    add = Quaternion.Slerp(Quaternion.identity, delta, h.share);
                }
                else
                {
                    var twist = Twist(delta, h.axis);
                    var twistShare = Quaternion.Slerp(Quaternion.identity, twist, h.share);
                    // delta · twist⁻¹ is the swing part, so the helper follows the full swing and
                    // only `share` of the twist. With share 0.65 and a 90° roll, the helper turns
                    // 58.5° about the axis.
                    add = h.mode == Mode.TwistOnly ? twistShare : delta * Quaternion.Inverse(twist) * twistShare;
                }
                // Delta is composed in the helper's PARENT's space (localRotation).
                h.helper.localRotation = add * h.helperRest;
            }
        }

        /// <summary>Decomposes q = twist · swing (twist = the axis-parallel part) and
        /// returns the twist (vector part projected onto the axis, renormalized).
        /// Axis must be unit length.</summary>
        private static Quaternion Twist(Quaternion q, Vector3 axis)
        {
            var proj = Vector3.Project(new Vector3(q.x, q.y, q.z), axis);
            var twist = new Quaternion(proj.x, proj.y, proj.z, q.w);
            // A 180° rotation about an axis perpendicular to the twist axis projects to a zero
            // quaternion; identity is returned instead of dividing by zero.
            float m = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
            return m < 1e-6f ? Quaternion.identity : new Quaternion(twist.x / m, twist.y / m, twist.z / m, twist.w / m);
        }
    }
}
