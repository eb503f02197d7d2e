// Stand-in for the Unity engine (UnityEngine): particle systems and their modules, curves and gradients. Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemShapeType { Cone = 4 }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 3 }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent = 0f, float outTangent = 0f) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }
    // Cubic Hermite segments between keys, held flat before the first and after the last key.
    [Serializable] public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                Keyframe a = keys[i - 1], b = keys[i];
                if (time > b.time) continue;
                float d = b.time - a.time, t = (time - a.time) / d, t2 = t * t, t3 = t2 * t;
                return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * d * a.outTangent + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * d * b.inTangent;
            }
            return keys[keys.Length - 1].value;
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    // Colour and alpha keys, kept in time order.
    [Serializable] public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys.OrderBy(k => k.time).ToArray(); this.alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
        }
    }

    public class ParticleSystemRenderer : Renderer { public ParticleSystemRenderMode renderMode { get; set; } }

    // Keeps its settings (the module structs write straight through to the system) and counts live particles:
    // emission by rate and bursts over the duration, each particle living its start lifetime. Like the Animator,
    // it catches up with the engine's frame clock whenever it is read or changed; play-on-awake starts it each time
    // its object becomes active.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Only how many particles are alive and how old each is gets simulated. Start speed, size,
        /// rotation and colour, gravity, the shape settings, simulation space, scaling, the
        /// velocity limit, and size and colour over lifetime are stored and read back but never
        /// used, and no particle has a position. Unity moves and draws each particle according to
        /// these settings.
        /// </summary>
        float duration_ = 5f, dampen_, angle_ = 25f, radius_ = 1f; bool loop_ = true, playOnAwake_ = true; int max_ = 1000;
        MinMaxCurve life_ = 5f, speed_ = 5f, size_ = 1f, rotation_ = 0f, gravity_ = 0f, rate_ = 10f, limit_ = 1f, sizeLife_ = 1f;
        MinMaxGradient color_ = Color.white, colorLife_ = Color.white;
        /// <summary>
        /// space_ starts at 0, a value this enum gives no name, whereas in Unity 0 is Local.
        /// </summary>
        ParticleSystemSimulationSpace space_; ParticleSystemScalingMode scaling_ = ParticleSystemScalingMode.Local;
        ParticleSystemShapeType shape_ = ParticleSystemShapeType.Cone;
        bool emissionOn_ = true, shapeOn_ = true, limitOn_, sizeLifeOn_, colorLifeOn_; Burst[] bursts_ = new Burst[0];

        sealed class Sim
        {
            public ParticleSystem owner; public bool playing, emitting, seenActive; public float time, carry; public double clock;
            public readonly List<float> ages = new List<float>(), lives = new List<float>();
        }
        Sim sim;
        Sim S
        {
            get
            {
                if (sim == null || sim.owner != this) sim = new Sim { owner = this, clock = Engine.time };
                var x = sim; float dt = (float)(Engine.time - x.clock); x.clock = Engine.time;
                bool active = go && go.activeInHierarchy, was = x.seenActive;
                if (active && !was && playOnAwake_) Begin(x);
                x.seenActive = active;
                while (active && was && x.playing && dt > 0f) { float h = Mathf.Min(dt, 0.02f); Advance(x, h); dt -= h; }
                return x;
            }
        }
        void Advance(Sim x, float h)
        {
            for (int i = x.ages.Count - 1; i >= 0; i--) if ((x.ages[i] += h) >= x.lives[i]) { x.ages.RemoveAt(i); x.lives.RemoveAt(i); }
            if (x.emitting)
            {
                float t0 = x.time, t1 = t0 + h;
                if (emissionOn_)
                {
                    x.carry += rate_.Evaluate(t0 / duration_, Random.value) * h;
                    int n = (int)x.carry; x.carry -= n; Emit(x, n);
                    foreach (var b in bursts_) if (b.time >= t0 && b.time < t1) Emit(x, Mathf.RoundToInt(b.count.Evaluate(0f, Random.value)));
                }
                x.time = t1;
                if (x.time >= duration_) { if (loop_) x.time -= duration_; else { x.time = duration_; x.emitting = false; } }
            }
            if (!x.emitting && x.ages.Count == 0) x.playing = false;
        }
        void Emit(Sim x, int count)
        {
            for (int i = 0; i < count && x.ages.Count < max_; i++) { x.ages.Add(0f); x.lives.Add(life_.Evaluate(x.time / duration_, Random.value)); }
        }
        static void Begin(Sim x) { if (!x.emitting) { x.time = 0f; x.carry = 0f; } x.playing = x.emitting = true; }
        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };

        // The engine shows it each activation and deactivation, so play-on-awake starts it when it wakes.
        internal void Observe() => _ = S;
        public bool isEmitting => S.playing && S.emitting;
        public int particleCount => S.ages.Count;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Family(withChildren))
            {
                var x = p.S; x.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { x.ages.Clear(); x.lives.Clear(); }
                if (x.ages.Count == 0) x.playing = false;
            }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration
            {
                get => s.duration_;
                set => s.duration_ = value;
            }
            public bool loop { get => s.loop_; set => s.loop_ = value; }
            public bool playOnAwake { get => s.playOnAwake_; set => s.playOnAwake_ = value; }
            public MinMaxCurve startLifetime { get => s.life_; set => s.life_ = value; }
            public MinMaxCurve startSpeed { get => s.speed_; set => s.speed_ = value; }
            public MinMaxCurve startSize { get => s.size_; set => s.size_ = value; }
            public MinMaxCurve startRotation { get => s.rotation_; set => s.rotation_ = value; }
            public MinMaxGradient startColor { get => s.color_; set => s.color_ = value; }
            public MinMaxCurve gravityModifier { get => s.gravity_; set => s.gravity_ = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space_; set => s.space_ = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scaling_; set => s.scaling_ = value; }
            public int maxParticles { get => s.max_; set => s.max_ = Math.Max(0, value); }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionOn_; set => s.emissionOn_ = value; }
            public MinMaxCurve rateOverTime { get => s.rate_; set => s.rate_ = value; }
            public void SetBursts(Burst[] bursts) => s.bursts_ = (Burst[])bursts.Clone();
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeOn_; set => s.shapeOn_ = value; }
            public ParticleSystemShapeType shapeType { get => s.shape_; set => s.shape_ = value; }
            public float angle { get => s.angle_; set => s.angle_ = Mathf.Clamp(value, 0f, 90f); }
            public float radius { get => s.radius_; set => s.radius_ = Mathf.Max(0f, value); }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s; internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.limitOn_; set => s.limitOn_ = value; }
            public MinMaxCurve limit { get => s.limit_; set => s.limit_ = value; }
            public float dampen { get => s.dampen_; set => s.dampen_ = Mathf.Clamp01(value); }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sizeLifeOn_; set => s.sizeLifeOn_ = value; }
            public MinMaxCurve size { get => s.sizeLife_; set => s.sizeLife_ = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorLifeOn_; set => s.colorLifeOn_ = value; }
            public MinMaxGradient color { get => s.colorLife_; set => s.colorLife_ = value; }
        }

        public struct Burst
        {
            public float time; public MinMaxCurve count;
            public Burst(float time, short minCount, short maxCount) { this.time = time; count = new MinMaxCurve(minCount, maxCount); }
        }
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode; public float constantMin, constantMax, curveMultiplier; public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time, float lerpFactor) =>
                mode == ParticleSystemCurveMode.Curve ? curveMultiplier * (curve?.Evaluate(time) ?? 0f)
                : mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(constantMin, constantMax, lerpFactor) : constantMax;
        }
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode; public Color colorMin, colorMax; public Gradient gradient;
            public Color color { get => colorMax; set => colorMax = value; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }
}
