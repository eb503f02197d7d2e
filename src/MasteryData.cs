using UnityEngine;

namespace CalvoTix
{
    /// <summary>Server-side mastery state: EXP + level per form index. Lives on the
    /// character master's GameObject; the client reads synced buffs
    /// instead, so this is authoritative-only.</summary>
    public class MasteryData : MonoBehaviour
    {
        public int[] levels = new int[0];
        public float[] exp = new float[0];

        public void EnsureSize(int count)
        {
            // Only ever grows, so levels and EXP saved for existing forms are kept.
            if (levels.Length < count) System.Array.Resize(ref levels, count);
            if (exp.Length < count) System.Array.Resize(ref exp, count);
        }
    }
}
