using UnityEngine;

namespace CalvoTix
{
    /// <summary>Looks for the ground below a fighter effect's origin and, when it is
    /// close enough, leaves a crater there - so big moves scar the ground wherever
    /// their origin sits near it. The check runs ONCE, the first time Update ticks,
    /// then the component disables itself.</summary>
    public class CraterOnGround : MonoBehaviour
    {
        public FighterCrater.Style style;
        [Tooltip("Crater full width = diameterPerScale x the effect's scale.")]
        public float diameterPerScale = 1.6f;
        [Tooltip("The crater is skipped when the ground is farther below the effect's origin than this many x its scale (floored at 1m).")]
        public float reachPerScale = 0.6f;
        [Tooltip("Fixed crater width in metres, overriding diameterPerScale; 0 = scale-driven.")]
        public float fixedDiameter;

        /// <summary>Attach a CraterOnGround to an effect prefab (or reconfigure
        /// an existing one). Defaults: the crater is the effect's scale x1.6 and
        /// only shows where the ground is within 0.6x that scale below its origin.</summary>
        public static CraterOnGround AddTo(GameObject effect, FighterCrater.Style style,
            float diameterPerScale = 1.6f, float fixedDiameter = 0f)
        {
            if (!effect) return null;
            // Reconfiguring keeps an existing reachPerScale; AddTo never sets it.
            var crater = effect.GetComponent<CraterOnGround>() ?? effect.AddComponent<CraterOnGround>();
            crater.style = style;
            crater.diameterPerScale = diameterPerScale;
            crater.fixedDiameter = fixedDiameter;
            return crater;
        }

        private void Update()
        {
            // One check, then this effect's done.
            enabled = false;
            var p = transform.position;
            // Only the X scale is read; non-uniform scale is ignored.
            float scale = transform.lossyScale.x;
            if (!FighterCrater.FindGround(p, out var spot, out var normal)) return;
            // With scale 3 and 0.6 per scale the reach is 1.8 m; small effects still get at least
            // 1 m.
            var reach = Mathf.Max(1f, scale * reachPerScale);
            if ((p.y - spot.y) > reach) return; // held high: no stamp
            FighterCrater.SpawnLocal(spot, normal, fixedDiameter > 0f ? fixedDiameter : scale * diameterPerScale, style);
        }
    }
}
