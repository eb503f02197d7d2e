// Stand-in for Risk of Rain 2 (RoR2): effects, their catalog, timers and camera shake. Not the real game.
using System.Collections.Generic;
using UnityEngine;
namespace RoR2
{
    public enum EffectIndex { Invalid = -1 }
    public class EffectDef { public GameObject prefab; public EffectIndex index; }
    public static class EffectCatalog
    {
        static readonly List<EffectDef> defs = new List<EffectDef>();
        // Registers a prefab once (ContentAddition.AddEffect) and gives its index.
        public static EffectIndex Register(GameObject prefab)
        {
            var found = FindEffectIndexFromPrefab(prefab);
            if (found != EffectIndex.Invalid || !prefab) return found;
            var def = new EffectDef { prefab = prefab, index = (EffectIndex)defs.Count };
            defs.Add(def);
            return def.index;
        }
        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab)
        {
            if (prefab) for (int i = 0; i < defs.Count; i++) if (defs[i].prefab == prefab) return (EffectIndex)i;
            return EffectIndex.Invalid;
        }
        public static EffectDef GetEffectDef(EffectIndex index) => index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
    }
    public class EffectData
    {
        public Vector3 origin; public Quaternion rotation = Quaternion.identity; public float scale = 1f;
    }
    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            var index = EffectCatalog.FindEffectIndexFromPrefab(effectPrefab);
            if (index == EffectIndex.Invalid) { Debug.LogError("EffectManager.SpawnEffect: " + (effectPrefab ? effectPrefab.name : "null") + " is not a registered effect."); return; }
            SpawnEffect(index, effectData, transmit);
        }
        // One process: the server's spawn is the only one, transmitted or not.
        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            var def = EffectCatalog.GetEffectDef(effectIndex);
            if (def == null || !def.prefab || effectData == null) return;
            var instance = Object.Instantiate(def.prefab, effectData.origin, effectData.rotation);
            var component = instance.GetComponent<EffectComponent>();
            if (component && component.applyScale) instance.transform.localScale = Vector3.one * effectData.scale;
        }
    }
    public class EffectComponent : MonoBehaviour
    {
        public bool applyScale; public string soundName = "";
        void Start() { if (!string.IsNullOrEmpty(soundName)) Util.PlaySound(soundName, gameObject); }
    }
    public class VFXAttributes : MonoBehaviour
    {
        /// <summary>
        /// The game's VFXPriority also has Medium and Low. Only Always exists in this stub.
        /// </summary>
        public enum VFXPriority { Always }
        /// <summary>
        /// The game's VFXIntensity also has Low and High. Only Medium exists in this stub.
        /// </summary>
        public enum VFXIntensity { Medium }
        public VFXPriority vfxPriority; public VFXIntensity vfxIntensity;
    }
    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration; public float age;
        void FixedUpdate() { age += Time.fixedDeltaTime; if (age >= duration) Destroy(gameObject); }
    }
    public struct Wave
    {
        public float amplitude, frequency, cycleOffset;
        public float Evaluate(float t) => amplitude * Mathf.Sin(2f * Mathf.PI * (frequency * t + cycleOffset));
    }
    public class ShakeEmitter : MonoBehaviour
    {
        public static readonly List<ShakeEmitter> instances = new List<ShakeEmitter>();
        public Wave wave; public float duration, radius; public bool amplitudeTimeDecay = true; public float age;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        void Update() { age += Time.deltaTime; if (age >= duration) Destroy(gameObject); }
        public float CurrentAmplitude(Vector3 point)
        {
            float d = Vector3.Distance(point, transform.position);
            if (d >= radius) return 0f;
            float decay = amplitudeTimeDecay ? 1f - Mathf.Clamp01(age / duration) : 1f;
            return wave.amplitude * decay * (1f - d / radius);
        }
        // The camera offset all shakes give at a point: each wave along its own axes, faded by time and distance.
        public static Vector3 ComputeTotalShakeAtPoint(Vector3 point)
        {
            Vector3 total = Vector3.zero;
            foreach (var s in instances)
            {
                float a = s.CurrentAmplitude(point);
                if (a <= 0f || s.wave.amplitude == 0f) continue;
                var w = s.wave; float k = a / w.amplitude;
                total += k * new Vector3(w.Evaluate(s.age), w.Evaluate(s.age + 0.31f / Mathf.Max(0.01f, w.frequency)), w.Evaluate(s.age + 0.57f / Mathf.Max(0.01f, w.frequency)));
            }
            return total;
        }
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool amplitudeTimeDecay)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var s = go.AddComponent<ShakeEmitter>();
            s.wave = wave; s.duration = duration; s.radius = radius; s.amplitudeTimeDecay = amplitudeTimeDecay;
            return s;
        }
    }
}
