using UnityEngine;

namespace CalvoTix
{
    /// <summary>
    /// Plays a sound event on this object when it switches on. Attach it to an effect's prefab in the editor.
    /// </summary>
    public class FighterEffectSound : MonoBehaviour
    {
        public string soundEvent;

        /// <summary>
        /// Runs on every enable, not just the first, so pooled effects that are switched back on
        /// play it again.
        /// </summary>
        void OnEnable() => FighterUtil.PlaySound(soundEvent, gameObject, FighterSoundKind.Attack);
    }
}
