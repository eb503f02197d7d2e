/*
 * Scales the mod's sounds by per-kind volume settings. Volume turns a kind's percentage setting
 * into a factor, with negatives treated as 0, so 80 becomes 0.8. Emitter finds or creates one
 * child object per kind under the source. The FighterSoundEmitter on that child sets its Wwise
 * output volume toward each default listener. It rechecks every quarter second of unscaled time
 * and reapplies when the setting or listener count has changed.
 */
using RoR2;
using UnityEngine;

namespace CalvoTix
{
    public static class FighterVolume
    {
        public static float Volume(FighterSoundKind kind)
        {
            var percent = kind switch {
                FighterSoundKind.Voice => CalvoTixPlugin.VoiceVolume.Value,
                FighterSoundKind.Aura => CalvoTixPlugin.AuraVolume.Value,
                _ => CalvoTixPlugin.AttackVolume.Value
            };
            return Mathf.Max(0f, percent) / 100f;
        }

        public static GameObject Emitter(GameObject source, FighterSoundKind kind)
        {
            var name = "FighterSound_" + kind;
            // Looks only among direct children, which is where new emitters are parented.
            var existing = source.transform.Find(name);
            if (existing) return existing.gameObject;
            var go = new GameObject(name);
            go.transform.SetParent(source.transform, false);
            go.AddComponent<FighterSoundEmitter>().kind = kind;
            return go;
        }
    }

    public class FighterSoundEmitter : MonoBehaviour
    {
        public FighterSoundKind kind;
        float appliedVolume = -1f;
        int appliedListeners = -1;
        float recheck;

        void Awake()
        {
            // Wwise needs an AkGameObj before the volume can be set on this object.
            if (!GetComponent<AkGameObj>()) gameObject.AddComponent<AkGameObj>();
            Apply();
        }

        void Update()
        {
            recheck -= Time.unscaledDeltaTime;
            if (recheck > 0f) return;
            recheck = 0.25f;
            if (!Mathf.Approximately(appliedVolume, FighterVolume.Volume(kind)) || appliedListeners != ListenerCount())
                Apply();
        }

        static int ListenerCount() => AkAudioListener.DefaultListeners.ListenerList.Count;

        /// <summary>
        /// Listeners that have since been destroyed are skipped, but they still count toward the
        /// listener total compared in Update.
        /// </summary>
        public void Apply()
        {
            appliedVolume = FighterVolume.Volume(kind);
            appliedListeners = ListenerCount();
            foreach (var listener in AkAudioListener.DefaultListeners.ListenerList)
            {
                if (!listener) continue;
                AkSoundEngine.SetGameObjectOutputBusVolume(gameObject, listener.gameObject, appliedVolume);
            }
        }
    }
}
