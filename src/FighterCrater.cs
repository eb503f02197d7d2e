using R2API;
using RoR2;
using System;
using UnityEngine;

namespace CalvoTix
{
    /// <summary>
    /// The crater left behind on the ground when someone powers up: a flat textured disc with a puff of dust
    /// flung out around it, which slowly fades away.
    ///
    /// Any effect can bring one along, placed on the ground under it when it plays:
    ///
    ///     FighterCrater.AddTo(myEffect, myStyle, sizePerScale);
    /// </summary>
    public static class FighterCrater
    {
        /// <summary>How long a crater lasts, its fade included.</summary>
        public const float DefaultLifetime = 5f;
        /// <summary>
        /// Length of the fade at the end of a crater's life. When lifetime is shorter than this,
        /// the whole lifetime is spent fading.
        /// </summary>
        const float FadeTime = 1.5f;

        /// <summary>
        /// Null when Init failed or hasn't run, in which case SpawnLocal with no style returns
        /// null.
        /// </summary>
        static GameObject template;   // a dormant copy, so each crater gets its own materials to fade

        /// <summary>
        /// Makes a crater style from a prefab: a dormant template that is copied locally, and a registered
        /// effect that can be spawned for everyone. Null if there's no prefab.
        /// </summary>
        public static Style FromPrefab(GameObject prefab, float lifetime = DefaultLifetime)
        {
            if (!prefab) return null;
            // Cloned rather than used directly, so the fade component added below never lands on
            // the caller's prefab.
            GameObject tpl = PrefabAPI.InstantiateClone(prefab, prefab.name + "_Crater", false);
            tpl.AddComponent<CraterFade>().lifetime = lifetime;
            // The effect is given half a second more than the crater's lifetime, so the registered
            // copy outlives the fade before it is cleaned up.
            GameObject fx = FighterContent.RegisterEffect(tpl, null, lifetime + 0.5f);
            // Deactivated only after registering, so the registered effect is built from an active
            // object while the local template stays asleep until Place wakes a copy.
            tpl.SetActive(false);          // The template stays dormant; copies are made from it when needed
            return new Style { template = tpl, effect = fx, lifetime = lifetime };
        }

        /// <summary>
        /// The built-in crater effect, shared by everything. Null if it couldn't be built.
        /// </summary>
        public static GameObject Effect { get; private set; }

        /// <summary>
        /// Must run before any crater is spawned. On failure both fields are nulled, so every spawn
        /// call quietly does nothing instead of throwing.
        /// </summary>
        internal static void Init()
        {
            try
            {
                template = Build("FighterCraterTemplate", false);
                Effect   = Build("FighterCraterEffect", true);
            }
            catch (Exception e)
            {
                Log.Error("Couldn't create the crater effect, so craters won't show: " + e);
                template = null;
                Effect   = null;
            }
        }

        /// <summary>As SpawnLocal, but spawned as a networked effect so everyone sees it.</summary>
        public static void SpawnNetworked(Vector3 point, Vector3 normal, float diameter, Style style = null)
        {
            // A style's own effect wins; with no style the shared built-in one is used.
            GameObject fx = style != null ? style.effect : Effect;
            if (!fx) return;
            // Lifted 0.05 along the normal so the flat disc doesn't z-fight with the ground it
            // sits on. The scale field carries the diameter, which the spawned copy's scale picks
            // up.
            EffectManager.SpawnEffect(fx, new EffectData
            {
                origin   = point + normal * 0.05f,
                rotation = Quaternion.FromToRotation(Vector3.up, normal),
                scale    = diameter,
            }, true);
        }

        /// <summary>Brings a crater onto an existing explosion effect (full-power-up effect, say).</summary>
        public static void AddTo(GameObject explosionEffect, Style style, float sizePerScale, float maxSize = float.MaxValue)
        {
            // Calling this twice on one effect reuses the existing OnGround, so the last call's
            // style and sizes win.
            if (!explosionEffect || style == null) return;
            OnGround og = explosionEffect.GetComponent<OnGround>() ?? explosionEffect.AddComponent<OnGround>();
            og.template = style.template;
            og.sizePerScale = sizePerScale;
            og.maxSize = maxSize;
        }

        /// <summary>
        /// A crater at the given spot, scaled so its diameter is 'diameter'. It fades and destroys itself.
        /// Null if no crater template was made.
        /// </summary>
        public static GameObject SpawnLocal(Vector3 point, Vector3 normal, float diameter, Style style = null)
        {
            return Place(style != null ? style.template : template, point, normal, diameter);
        }

        /// <summary>
        /// Rotation turns the template's up axis onto the surface normal, so the disc lies flat on
        /// slopes too. Scale is uniform, so with a unit quad the diameter equals the scale, e.g. 3
        /// gives a 3 m wide crater.
        /// </summary>
        static GameObject Place(GameObject source, Vector3 point, Vector3 normal, float diameter)
        {
            if (!source) return null;
            GameObject obj = UnityEngine.Object.Instantiate(source, point + normal * 0.05f,
                                                            Quaternion.FromToRotation(Vector3.up, normal));
            obj.transform.localScale = Vector3.one * diameter;
            // Copies of the dormant template come out inactive, so this is what starts their Start
            // and Update.
            obj.SetActive(true);
            return obj;
        }

        /// <summary>
        /// A simple alpha-blended shader, falling back to the UI canvas shader if none of them is found.
        /// </summary>
        static Shader SimpleShader()
        {
            // Tried in order; Shader.Find returns null for shaders not in the build, and the try
            // keeps one bad lookup from stopping the rest.
            string[] names = { "Legacy Shaders/Particles/Alpha Blended", "Sprites/Default", "UI/Default" };
            for (int i = 0; i < names.Length; ++i)
            {
                try
                {
                    Shader s = Shader.Find(names[i]);
                    if (s) return s;
                }
                catch (Exception) { }
            }
            return Canvas.GetDefaultCanvasMaterial().shader;
        }


        /// <summary>
        /// The ground under a point (or the point itself, straight up, if there's nothing there).
        /// </summary>
        public static bool FindGround(Vector3 from, out Vector3 point, out Vector3 normal)
        {
            RaycastHit hit;
            // Starts half a metre above so a point lying on or just inside the ground still hits
            // it; anything more than about 30 m below is treated as no ground.
            if (Physics.Raycast(from + Vector3.up * 0.5f, Vector3.down, out hit, 30f, LayerIndex.world.mask))
            {
                point = hit.point;
                normal = hit.normal;
                return true;
            }
            // On a miss the caller still gets usable values, a flat crater at the point itself,
            // and the false return says so.
            point = from;
            normal = Vector3.up;
            return false;
        }

        static GameObject Build(string name, bool registered)
        {
            GameObject root = new GameObject(name);

            // The crater itself: flat, so it looks like a patch on the ground
            GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // DestroyImmediate, not Destroy, because the object is cloned into a prefab in the
            // same frame and a deferred destroy would leave the collider on the copy.
            UnityEngine.Object.DestroyImmediate(disc.GetComponent<Collider>());
            disc.name = "Crater";
            disc.transform.SetParent(root.transform, false);
            // A quad faces along Z; turning it 90° about X lays it flat, facing up.
            disc.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

            Material mat = new Material(SimpleShader())
            {
                mainTexture = BuildTexture(),
                color = Color.white,
            };
            MeshRenderer mr = disc.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            // Dust flung out from around it
            AddDust(root.transform);

            // Added on the root so the fade reaches the disc and any other mesh under it.
            root.AddComponent<CraterFade>().lifetime = DefaultLifetime;

            // Turn it into a prefab copy, then get rid of the scene original
            GameObject copy = PrefabAPI.InstantiateClone(root, name, false);
            // The scene original only exists to be cloned; leaving it would put a live crater in
            // the scene.
            UnityEngine.Object.Destroy(root);
            if (registered)
            {
                // Registered as an effect; the intermediate copy isn't needed any more
                GameObject registeredCopy = FighterContent.RegisterEffect(copy, null, DefaultLifetime + 0.5f);
                // RegisterEffect returns its own object, so the intermediate copy is destroyed and
                // only the registered one is kept.
                UnityEngine.Object.Destroy(copy);
                return registeredCopy;
            }
            copy.SetActive(false);
            return copy;
        }

        /// <summary>The little puffs of dust that fly out around the crater.</summary>
        static void AddDust(Transform parent)
        {
            GameObject dust = new GameObject("Dust");
            dust.transform.SetParent(parent, false);
            dust.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);   // Flies away from the ground

            ParticleSystem ps = dust.AddComponent<ParticleSystem>();
            // Stopped and cleared at once, because a fresh ParticleSystem starts playing before
            // its settings are in; playOnAwake then starts it properly on each copy.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.duration = 0.5f;
            main.loop = false;
            main.playOnAwake = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startSpeed    = new ParticleSystem.MinMaxCurve(0.5f, 1.4f);
            main.startSize     = new ParticleSystem.MinMaxCurve(0.18f, 0.38f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor    = new ParticleSystem.MinMaxGradient(
                new Color(0.45f, 0.4f, 0.33f, 0.7f), new Color(0.3f, 0.27f, 0.23f, 0.6f));
            main.gravityModifier = 0.05f;     // Barely any gravity, so they hang in the air
            // World space, so dust already in flight stays put if the crater object moves or is
            // destroyed.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;   // The crater scales them with it
            main.maxParticles = 40;

            // All of it at once, out from the middle
            ParticleSystem.EmissionModule emission = ps.emission;
            // Only the single burst emits: 18 to 26 puffs at time 0, within the 40 cap.
            emission.rateOverTime = 0;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 18, 26) });

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 70f;
            shape.radius = 0.35f;

            // They slow down as they go, so the ring doesn't run on
            ParticleSystem.LimitVelocityOverLifetimeModule drag = ps.limitVelocityOverLifetime;
            drag.enabled = true;
            // Speeds above 0.15 are damped by 15% of the excess each step, so puffs launched at
            // 0.5 to 1.4 slow quickly and drift.
            drag.limit = 0.15f;
            drag.dampen = 0.15f;

            // They start small and swell
            ParticleSystem.SizeOverLifetimeModule grow = ps.sizeOverLifetime;
            grow.enabled = true;
            // Size runs from 0.6x to 1.8x the start size over each puff's life.
            grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f));

            ParticleSystem.ColorOverLifetimeModule colorLife = ps.colorOverLifetime;
            colorLife.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0f, 1f) });
            colorLife.color = fade;

            ParticleSystemRenderer pr = dust.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = new Material(SimpleShader())
            {
                mainTexture = BuildPuffTexture(),
                color = Color.white,
            };
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
        }

        /// <summary>
        /// A soft round puff for the dust: white, opaque in the middle and fading to nothing at the edge.
        /// </summary>
        static Texture2D BuildPuffTexture()
        {
            const int Size = 64;
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;

            float center = Size / 2f;
            for (int y = 0; y < Size; ++y)
            {
                for (int x = 0; x < Size; ++x)
                {
                    // Distance from the centre as a fraction of the radius, so 0 at the middle and
                    // 1 at the edge of the inscribed circle; corners go past 1 and clamp to clear.
                    float distance = Vector2.Distance(new Vector2(x, y), new Vector2(center, center)) / center;
                    float glow = Mathf.Clamp01(1f - distance);
                    glow *= glow;   // so the edge is softer
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, glow));
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// The crater's texture: a dark pit with a lighter raised rim, radial cracks and a soft edge.
        /// </summary>
        static Texture2D BuildTexture()
        {
            const int Size = 128;
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;

            Color shadow = new Color(0.07f, 0.06f, 0.05f);   // Charred earth
            Color rim    = new Color(0.32f, 0.26f, 0.2f);

            float center = Size / 2f;
            for (int y = 0; y < Size; ++y)
            {
                for (int x = 0; x < Size; ++x)
                {
                    // -1..1 across the disc, with the raised rim around the edge
                    float u = (x - center) / center;
                    float v = (y - center) / center;
                    float dist = Mathf.Sqrt(u * u + v * v);
                    // Outside the unit circle the pixel is made transparent, so the square quad
                    // reads as a round crater.
                    if (dist >= 1f)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }

                    float angle = Mathf.Atan2(v, u);

                    // How close to the rim: 1 right on it, fading either side of the raised lip
                    float rimness = Mathf.Exp(-Mathf.Pow((dist - 0.72f) / 0.1f, 2f));
                    Color color = Color.Lerp(shadow, rim, rimness);

                    // Sunken cracks running radially, softened so they don't read as a snowflake
                    float jitter = Mathf.Sin(dist * 18f + angle * 3f) * 0.08f;
                    // Seven radial lines per half turn, as sin(7·angle) nears zero fourteen times
                    // around; the jitter bends them with distance.
                    float crack  = Mathf.Abs(Mathf.Sin((angle + jitter) * 7f));
                    // Cracks are kept out of the inner 45% so the pit centre stays solid.
                    if (dist > 0.45f && crack < 0.06f)
                        color = Color.Lerp(color, Color.black, 0.75f);


                    // Faded out towards the edge, so the disc doesn't end in a hard line
                    float alpha = 0.9f * (1f - Mathf.SmoothStep(0.82f, 1f, dist));
                    color.a = alpha;
                    tex.SetPixel(x, y, color);
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>A crater look: the template to copy it from, the effect to spawn it with, and how long it lasts.</summary>
        public sealed class Style
        {
            internal GameObject template;
            internal GameObject effect;
            internal float lifetime;
        }

        /// <summary>
        /// Placed on an effect, drops a crater under it when it starts, if there's ground there. The crater
        /// is placed locally, scaled with the effect.
        /// </summary>
        public class OnGround : MonoBehaviour
        {
            public GameObject template;
            public float sizePerScale = 1.5f;       // The bigger effect it's attached to, the bigger the crater
            public float maxSize = float.MaxValue;  // That doesn't go on higher than this

            void Start()
            {
                // Only the x scale is read, so effects are assumed to be scaled uniformly.
                float effectSize = transform.localScale.x;
                float size = Mathf.Min(maxSize, effectSize * sizePerScale);
                RaycastHit hit;
                // The ray reaches 0.5 m above to effectSize below the effect, so larger effects
                // find ground further down; with none in range no crater is placed.
                if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out hit,
                                    effectSize + 0.5f, LayerIndex.world.mask))
                    Place(template, hit.point, hit.normal, size);
            }
        }

        /// <summary>
        /// Shows everything under it for a while, then fades it out and destroys it. Each copy gets its own
        /// materials to fade, so one crater can't affect another.
        /// </summary>
        public class CraterFade : MonoBehaviour
        {
            public float lifetime = DefaultLifetime;

            float age;
            Material[] materials;
            /// <summary>
            /// Particle shaders often tint with _TintColor rather than _Color; fading the wrong one
            /// would leave them at full alpha.
            /// </summary>
            int[] colorIds;        // _TintColor where there is one (particles), _Color everywhere else
            Color[] colors;        // Saved up front, so the fade always starts from the original colour

            void Start()
            {
                int tint  = Shader.PropertyToID("_TintColor");
                int plain = Shader.PropertyToID("_Color");

                MeshRenderer[] renderers = GetComponentsInChildren<MeshRenderer>();
                materials = new Material[renderers.Length];
                colorIds  = new int[renderers.Length];
                colors    = new Color[renderers.Length];

                for (int i = 0; i < renderers.Length; ++i)
                {
                    // .material (not .sharedMaterial), so each copy fades on its own
                    materials[i] = renderers[i].material;
                    colorIds[i]  = materials[i].HasProperty(tint) ? tint : plain;
                    // Materials without either colour property fall back to white, and SetColor on
                    // them has no visible effect.
                    colors[i]    = materials[i].HasProperty(colorIds[i]) ? materials[i].GetColor(colorIds[i])
                                                                         : Color.white;
                }
            }

            void Update()
            {
                age += Time.deltaTime;
                // Fraction of fade left: 1 until the last FadeTime seconds, then down to 0. With
                // lifetime 5 and FadeTime 1.5, at age 4.25 it is 0.5.
                float left = Mathf.Clamp01((lifetime - age) / Mathf.Min(FadeTime, lifetime));

                for (int i = 0; i < materials.Length; ++i)
                {
                    Color c = colors[i];
                    c.a *= left;
                    materials[i].SetColor(colorIds[i], c);
                }

                if (age >= lifetime) Destroy(gameObject);
            }

            void OnDestroy()
            {
                // Null when destroyed before Start ran, in which case there is nothing to free.
                if (materials == null) return;
                foreach (Material m in materials) if (m) Destroy(m);
            }
        }
    }
}
