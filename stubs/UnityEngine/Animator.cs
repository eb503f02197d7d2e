// Stand-in for the Unity engine (UnityEngine): the Animator, the plain controller it plays (layers, states, transitions, clips with curves, parameters), humanoid bones and the pose it writes each frame. Not the real product.
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand }
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4 }

    public sealed class AnimationClip : Object
    {
        public AnimationClip(string name, float length, bool loop) { this.name = name; this.length = length; isLooping = loop; }
        public float length { get; }
        public bool isLooping { get; }
        // Curves on a transform under the animator, by path: "localPosition.x|y|z" and "localEulerAngles.x|y|z", in seconds.
        internal readonly Dictionary<string, AnimationCurve[]> curves = new Dictionary<string, AnimationCurve[]>();
        internal static readonly string[] channels = { "localPosition.x", "localPosition.y", "localPosition.z", "localEulerAngles.x", "localEulerAngles.y", "localEulerAngles.z" };
        public void SetCurve(string relativePath, System.Type type, string propertyName, AnimationCurve curve)
        {
            int i = System.Array.IndexOf(channels, propertyName);
            if (type != typeof(Transform) || i < 0) return;
            if (!curves.TryGetValue(relativePath, out var c)) curves[relativePath] = c = new AnimationCurve[6];
            c[i] = curve;
        }
    }
    public enum AnimatorConditionMode { If = 1, IfNot = 2 }
    // Leaves its state for the destination (a cross-fade of duration seconds) once all its conditions hold.
    public sealed class AnimatorStateTransition
    {
        public AnimatorState destinationState; public float duration = 0.1f;
        public readonly List<(AnimatorConditionMode mode, string parameter)> conditions = new List<(AnimatorConditionMode, string)>();
        public void AddCondition(AnimatorConditionMode mode, float threshold, string parameter) => conditions.Add((mode, parameter));
    }

    public sealed class AnimatorControllerParameter
    {
        public string name; public AnimatorControllerParameterType type;
        public float defaultFloat; public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }
    public sealed class AnimatorState
    {
        public string name; public AnimationClip motion; public float speed = 1f;
        public string speedParameter; // a float parameter multiplying the speed, when set
        public int nameHash => Animator.StringToHash(name);
        public readonly List<AnimatorStateTransition> transitions = new List<AnimatorStateTransition>();
        public AnimatorStateTransition AddTransition(AnimatorState destinationState) { var t = new AnimatorStateTransition { destinationState = destinationState }; transitions.Add(t); return t; }
    }
    public sealed class AnimatorControllerLayer
    {
        public string name; public float defaultWeight = 1f;
        public readonly List<AnimatorState> states = new List<AnimatorState>(); // the first is the default state
        public AnimatorState AddState(string name, AnimationClip motion, float speed, string speedParameter)
        {
            var s = new AnimatorState { name = name, motion = motion, speed = speed, speedParameter = speedParameter };
            states.Add(s); return s;
        }
    }
    // The controller a model carries: layers of states and the parameters, built in code.
    public class RuntimeAnimatorController : Object
    {
        public readonly List<AnimatorControllerLayer> layers = new List<AnimatorControllerLayer>();
        public readonly List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        public AnimationClip[] animationClips => layers.SelectMany(l => l.states).Select(s => s.motion).Where(c => c).Distinct().ToArray();
        public AnimatorControllerLayer AddLayer(string name, float defaultWeight = 1f) { var l = new AnimatorControllerLayer { name = name, defaultWeight = defaultWeight }; layers.Add(l); return l; }
        public void AddParameter(string name, AnimatorControllerParameterType type, float defaultValue = 0f) =>
            parameters.Add(new AnimatorControllerParameter { name = name, type = type, defaultFloat = defaultValue, defaultBool = defaultValue != 0f });
    }

    // A humanoid avatar: each bone is the transform under the animator named like it (e.g. "LeftHand").
    public sealed class Avatar : Object
    {
        public Avatar(bool isHuman) { this.isHuman = isHuman; }
        public bool isHuman { get; }
    }

    public struct AnimatorStateInfo
    {
        internal int shortHash, fullHash; internal float norm, len; internal bool looping;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == shortHash || h == fullHash; }
        public float normalizedTime => norm;
        public float length => len;
        public bool loop => looping;
    }

    // Plays the controller's states per layer. Time runs from the engine's frame clock: before any read or change the
    // animator catches up by the frames that passed (× speed × state speed), so it stands still while inactive or disabled.
    public class Animator : Behaviour
    {
        sealed class Layer { public AnimatorState state, next; public float time, nextTime, fade, fadeLength, weight; }
        sealed class Run
        {
            public Animator owner; public Layer[] layers; public double clock; public bool wasActive;
            public readonly Dictionary<int, float> values = new Dictionary<int, float>();
            public readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();
        }
        Run run; RuntimeAnimatorController controller; Avatar av; float spd = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get => controller; set { controller = value; Rebind(); } }
        public Avatar avatar { get => av; set { av = value; run?.bones.Clear(); } }
        public bool isHuman => av && av.isHuman;
        public bool applyRootMotion { get; set; }
        public float speed { get => spd; set { Catch(); spd = value; } }
        public AnimatorControllerParameter[] parameters => controller ? controller.parameters.ToArray() : new AnimatorControllerParameter[0];

        public static int StringToHash(string name)
        {
            unchecked { uint h = 2166136261; foreach (char c in name ?? "") { h ^= c; h *= 16777619; } return (int)h; }
        }
        // Back to the default state of every layer, layer weights and parameter defaults (as on enabling).
        public void Rebind()
        {
            run = new Run { owner = this, clock = Engine.time, wasActive = go && isActiveAndEnabled };
            var ls = controller ? controller.layers : new List<AnimatorControllerLayer>();
            run.layers = ls.Select((l, i) => new Layer { state = l.states.FirstOrDefault(), weight = i == 0 ? 1f : l.defaultWeight }).ToArray();
            if (controller) foreach (var p in controller.parameters)
                run.values[p.nameHash] = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat : p.defaultBool ? 1f : 0f;
        }
        Run R { get { Catch(); return run; } }
        void Catch()
        {
            if (run == null || run.owner != this) Rebind();
            double now = Engine.time; float dt = (float)(now - run.clock); run.clock = now;
            bool active = isActiveAndEnabled;
            if (active && !run.wasActive) { Rebind(); return; }
            run.wasActive = active;
            if (!active || dt <= 0f) return;
            foreach (var l in run.layers) { Advance(l, dt * spd); Transit(l); }
        }
        void Transit(Layer l)
        {
            if (l.state == null || l.next != null) return;
            foreach (var t in l.state.transitions)
                if (t.destinationState != null && t.conditions.All(Holds)) { Fade(l, t.destinationState, t.duration, 0f); return; }
        }
        bool Holds((AnimatorConditionMode mode, string parameter) c)
        {
            float v = Value(StringToHash(c.parameter));
            return c.mode == AnimatorConditionMode.If ? v != 0f : v == 0f;
        }

        // Each frame between Update and LateUpdate the animator writes its pose: the humanoid bones and every transform its clips
        // animate go back to their rest pose, then take the playing states' curves, blended over a cross-fade and by layer weight.
        Dictionary<Transform, (Vector3 p, Quaternion r)> rest;
        static int posedVersion = -1; static List<Animator> posed;
        internal static void PoseAll()
        {
            if (posedVersion != Engine.version) { posed = Engine.AllLoaded().SelectMany(g => g.comps.OfType<Animator>()).ToList(); posedVersion = Engine.version; }
            foreach (var a in posed) if (a && a.isActiveAndEnabled && a.controller) try { a.Pose(); } catch (System.Exception e) { Engine.Report(e); }
        }
        void Pose()
        {
            var r = R;
            if (rest == null)
            {
                rest = new Dictionary<Transform, (Vector3, Quaternion)>();
                if (isHuman) foreach (HumanBodyBones b in System.Enum.GetValues(typeof(HumanBodyBones))) { var t = GetBoneTransform(b); if (t) rest[t] = (t.localPosition, t.localRotation); }
                foreach (var clip in controller.animationClips) foreach (var path in clip.curves.Keys) { var t = transform.Find(path); if (t) rest[t] = (t.localPosition, t.localRotation); }
            }
            foreach (var kv in rest) if (kv.Key) { kv.Key.localPosition = kv.Value.p; kv.Key.localRotation = kv.Value.r; }
            for (int i = 0; i < r.layers.Length; i++)
            {
                var l = r.layers[i]; float w = i == 0 ? 1f : l.weight;
                if (l.state == null || w <= 0f) continue;
                float f = l.next != null ? Mathf.Clamp01(l.fade / l.fadeLength) : 0f;
                var paths = Paths(l.state).Concat(l.next != null ? Paths(l.next) : Enumerable.Empty<string>()).Distinct();
                foreach (var path in paths)
                {
                    var t = transform.Find(path);
                    if (!t || !rest.TryGetValue(t, out var at)) continue;
                    var (p0, q0) = Sample(l.state, l.time, path, at);
                    var (p1, q1) = l.next != null ? Sample(l.next, l.nextTime, path, at) : (p0, q0);
                    t.localPosition = Vector3.Lerp(t.localPosition, Vector3.Lerp(p0, p1, f), w);
                    t.localRotation = Quaternion.Slerp(t.localRotation, Quaternion.Slerp(q0, q1, f), w);
                }
            }
        }
        static IEnumerable<string> Paths(AnimatorState s) => s.motion ? s.motion.curves.Keys : Enumerable.Empty<string>();
        static (Vector3, Quaternion) Sample(AnimatorState s, float time, string path, (Vector3 p, Quaternion r) at)
        {
            if (!s.motion || !s.motion.curves.TryGetValue(path, out var c)) return at;
            float len = Length(s), u = s.motion.isLooping ? time - len * (float)System.Math.Floor(time / len) : Mathf.Min(time, len);
            Vector3 p = at.p, e = at.r.eulerAngles;
            for (int k = 0; k < 3; k++) { if (c[k] != null) p[k] = c[k].Evaluate(u); if (c[k + 3] != null) e[k] = c[k + 3].Evaluate(u); }
            return (p, c[3] == null && c[4] == null && c[5] == null ? at.r : Quaternion.Euler(e));
        }
        void Advance(Layer l, float dt)
        {
            if (l.state == null) return;
            l.time += dt * StateSpeed(l.state);
            if (l.next == null) return;
            l.nextTime += dt * StateSpeed(l.next); l.fade += dt;
            if (l.fade >= l.fadeLength) { l.state = l.next; l.time = l.nextTime; l.next = null; }
        }
        float StateSpeed(AnimatorState s) => s.speed * (string.IsNullOrEmpty(s.speedParameter) ? 1f : Value(StringToHash(s.speedParameter)));
        static float Length(AnimatorState s) => s.motion && s.motion.length > 0f ? s.motion.length : 1f;

        public int GetLayerIndex(string layerName) => controller ? controller.layers.FindIndex(l => l.name == layerName) : -1;
        Layer LayerAt(int i) { var r = R; return i >= 0 && i < r.layers.Length ? r.layers[i] : null; }
        public void SetLayerWeight(int layerIndex, float weight) { var l = LayerAt(layerIndex); if (l != null && layerIndex > 0) l.weight = Mathf.Clamp01(weight); }

        float Value(int hash) => run.values.TryGetValue(hash, out float v) ? v : 0f;
        void Set(string name, float v) { var r = R; int h = StringToHash(name); if (r.values.ContainsKey(h)) r.values[h] = v; }
        public void SetFloat(string name, float value) => Set(name, value);
        public float GetFloat(string name) { R.values.TryGetValue(StringToHash(name), out float v); return v; }
        public void SetBool(string name, bool value) => Set(name, value ? 1f : 0f);
        public bool GetBool(string name) => GetFloat(name) != 0f;

        // Finds a state by short name hash or "Layer.State" hash on the layer, or on the first layer that has it (layer -1).
        AnimatorState Find(int hash, ref int layer)
        {
            if (!controller) return null;
            int from = layer < 0 ? 0 : layer, to = layer < 0 ? controller.layers.Count - 1 : Mathf.Min(layer, controller.layers.Count - 1);
            for (int i = from; i <= to; i++)
                foreach (var s in controller.layers[i].states)
                    if (s.nameHash == hash || StringToHash(controller.layers[i].name + "." + s.name) == hash) { layer = i; return s; }
            return null;
        }
        public bool HasState(int layerIndex, int stateID) { int l = layerIndex; return layerIndex >= 0 && Find(stateID, ref l) != null; }
        Layer Target(int hash, ref int layer, out AnimatorState state)
        {
            state = Find(hash, ref layer);
            if (state == null) { Debug.LogWarning($"Animator.GotoState: State could not be found ({name})"); return null; }
            return LayerAt(layer);
        }
        public void Play(string stateName, int layer, float normalizedTime)
        {
            var l = Target(StringToHash(stateName), ref layer, out var s); if (l == null) return;
            l.state = s; l.time = normalizedTime * Length(s); l.next = null;
        }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer, float fixedTimeOffset = 0f) =>
            CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, layer, fixedTimeOffset);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset = 0f)
        {
            var l = Target(stateHashName, ref layer, out var s); if (l == null) return;
            Fade(l, s, fixedTransitionDuration, fixedTimeOffset);
        }
        // A cross-fade of seconds into s, starting offset seconds into it; no fade when seconds is 0 or nothing plays yet.
        static void Fade(Layer l, AnimatorState s, float seconds, float offset)
        {
            if (l.next == s) return;
            if (seconds <= 0f || l.state == null) { l.state = s; l.time = offset; l.next = null; return; }
            l.next = s; l.nextTime = offset; l.fade = 0f; l.fadeLength = seconds;
        }
        public bool IsInTransition(int layerIndex) => LayerAt(layerIndex)?.next != null;
        AnimatorStateInfo Info(int layer, AnimatorState s, float time)
        {
            if (s == null) return default;
            return new AnimatorStateInfo { shortHash = s.nameHash, fullHash = StringToHash(controller.layers[layer].name + "." + s.name), len = Length(s), norm = time / Length(s), looping = s.motion && s.motion.isLooping };
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { var l = LayerAt(layerIndex); return l == null ? default : Info(layerIndex, l.state, l.time); }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { var l = LayerAt(layerIndex); return l?.next == null ? default : Info(layerIndex, l.next, l.nextTime); }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            var r = R;
            if (r.bones.TryGetValue(humanBoneId, out var t) && t && t.IsChildOf(transform)) return t;
            return r.bones[humanBoneId] = Search(transform, humanBoneId.ToString());
        }
        static Transform Search(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform c in t) { var f = Search(c, name); if (f) return f; }
            return null;
        }
    }
}
