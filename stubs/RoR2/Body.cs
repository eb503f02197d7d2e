// Stand-in for Risk of Rain 2 (RoR2): bodies, masters, health, teams, buffs, damage, motor, search. Not the real product.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EntityStates;
using KinematicCharacterController;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// The game's TeamIndex also has Neutral at 0, with Player at 1 and Monster at 2; here Player
    /// is 0, so a TeamMask bit means a different team than in the game.
    /// </summary>
    public enum TeamIndex : sbyte { None = -1, Player, Monster }
    public struct TeamMask
    {
        public byte a;
        public static readonly TeamMask all = new TeamMask { a = 0xFF };
        public bool HasTeam(TeamIndex t) => t >= 0 && (a & (1 << (int)t)) != 0;
        public void RemoveTeam(TeamIndex t) { if (t >= 0) a &= (byte)~(1 << (int)t); }
    }
    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
        public static TeamIndex GetObjectTeam(GameObject o) { var t = o ? o.GetComponent<TeamComponent>() : null; return t ? t.teamIndex : TeamIndex.None; }
    }

    public enum BuffIndex { None = -1 }
    public class BuffDef : ScriptableObject { public BuffIndex buffIndex = BuffIndex.None; public Color buffColor = Color.white; public bool canStack, isHidden; }
    // Catalog indices are handed out in registration order: the game's own buffs first, then content added by mods.
    public static class BuffCatalog
    {
        static readonly List<BuffDef> defs = new List<BuffDef>();
        static BuffCatalog() { Register(RoR2Content.Buffs.HiddenInvincibility); }
        public static int buffCount => defs.Count;
        public static BuffIndex Register(BuffDef def)
        {
            if (!defs.Contains(def)) { def.buffIndex = (BuffIndex)defs.Count; defs.Add(def); }
            return def.buffIndex;
        }
        public static BuffDef GetBuffDef(BuffIndex i) => i >= 0 && (int)i < defs.Count ? defs[(int)i] : null;
    }
    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef HiddenInvincibility = Make("HiddenInvincibility");
            static BuffDef Make(string n) { var b = ScriptableObject.CreateInstance<BuffDef>(); b.name = n; b.isHidden = true; return b; }
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags] public enum BodyFlags { HasBackstabPassive = 128 }
        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public BodyFlags bodyFlags;
        public bool rootMotionInMainState;
        public HullClassification hullClassification;
        public Transform aimOriginTransform;
        public uint skinIndex;
        public GameObject masterObject;
        public float baseMaxHealth = 110f, levelMaxHealth = 33f, baseMoveSpeed = 7f, baseDamage = 12f, levelDamage = 2.4f;
        // Results of RecalculateStats; R2API's stat hook adjusts them while onRecalculateStatsGlobal runs.
        public float maxHealth { get; set; }
        public float regen { get; set; }
        public float moveSpeed { get; set; }
        public float acceleration { get; set; }
        public float jumpPower { get; set; }
        public int maxJumpCount { get; set; }
        public float damage { get; set; }
        public float attackSpeed { get; set; }
        public float crit { get; set; }
        public float armor { get; set; }
        // Raised inside RecalculateStats after the base and level values are set, before sprinting and health follow them.
        public static event Action<CharacterBody> onRecalculateStatsGlobal;

        public HealthComponent healthComponent { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        // One process: the local player hosts, so every body but another player's is driven here.
        public bool hasEffectiveAuthority => !(master && master.GetComponent<PlayerCharacterMasterController>() is var player && player && !player.local);
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position + Vector3.down * (characterMotor && characterMotor.Motor ? characterMotor.Motor.CapsuleHeight * 0.5f : 0f);
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;
        float levelValue = 1f, aimTimer;
        bool sprinting, statsDirty, statsDone;
        public float level { get => levelValue; set { levelValue = Mathf.Max(1f, value); statsDirty = true; } }
        public bool isSprinting { get => sprinting; set { if (sprinting != value) { sprinting = value; statsDirty = true; } } }
        public bool shouldAim => aimTimer > 0f;
        public void SetAimTimer(float duration) => aimTimer = Mathf.Max(aimTimer, duration);

        int[] buffs = new int[0];
        struct TimedBuff { public BuffIndex index; public float timer; }
        List<TimedBuff> timedBuffs = new List<TimedBuff>();

        void Awake()
        {
            healthComponent = GetComponent<HealthComponent>(); inputBank = GetComponent<InputBankTest>(); characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>(); skillLocator = GetComponent<SkillLocator>();
            modelLocator = GetComponent<ModelLocator>();
            buffs = new int[BuffCatalog.buffCount]; timedBuffs = new List<TimedBuff>();
            RecalculateStats();
        }
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            aimTimer = Mathf.Max(0f, aimTimer - dt);
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i]; t.timer -= dt; timedBuffs[i] = t;
                if (t.timer <= 0f) { timedBuffs.RemoveAt(i); SetBuffCount(t.index, GetBuffCount(t.index) - 1); }
            }
            if (statsDirty) RecalculateStats();
        }

        int Slot(BuffIndex i) { if ((int)i >= buffs.Length) Array.Resize(ref buffs, BuffCatalog.buffCount); return (int)i; }
        public int GetBuffCount(BuffIndex i) => i >= 0 && (int)i < buffs.Length ? buffs[(int)i] : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;
        public void SetBuffCount(BuffIndex i, int count)
        {
            if (i < 0 || (int)i >= BuffCatalog.buffCount) return;
            var def = BuffCatalog.GetBuffDef(i);
            count = Mathf.Max(0, def && !def.canStack ? Mathf.Min(count, 1) : count);
            if (buffs[Slot(i)] == count) return;
            buffs[(int)i] = count; statsDirty = true;
        }
        public void AddBuff(BuffIndex i) => SetBuffCount(i, GetBuffCount(i) + 1);
        // A stacking buff gains a stack per call, each with its own timer; a non-stacking one has its timer refreshed.
        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def || def.buffIndex < 0) return;
            if (!def.canStack)
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].index == def.buffIndex) { timedBuffs[i] = new TimedBuff { index = def.buffIndex, timer = Mathf.Max(timedBuffs[i].timer, duration) }; return; }
            timedBuffs.Add(new TimedBuff { index = def.buffIndex, timer = duration });
            AddBuff(def.buffIndex);
        }

        public void RecalculateStats()
        {
            float lv = level - 1f, oldMax = maxHealth;
            // Regen here is 1 plus 0.2 per level for every body, while the game takes base and
            // per-level regen from fields on each body.
            maxHealth = baseMaxHealth + levelMaxHealth * lv; regen = 1f + 0.2f * lv; moveSpeed = baseMoveSpeed; acceleration = 80f;
            jumpPower = 15f; maxJumpCount = 1; damage = baseDamage + levelDamage * lv; attackSpeed = 1f; crit = 1f; armor = 0f;
            onRecalculateStatsGlobal?.Invoke(this);
            if (sprinting) moveSpeed *= 1.45f;
            moveSpeed = Mathf.Max(0f, moveSpeed); attackSpeed = Mathf.Max(0.1f, attackSpeed); maxHealth = Mathf.Max(1f, maxHealth);
            if (healthComponent)
            {
                if (!statsDone) healthComponent.health = maxHealth;
                else if (maxHealth > oldMax && healthComponent.alive) healthComponent.health += maxHealth - oldMax;
                healthComponent.health = Mathf.Min(healthComponent.health, maxHealth);
            }
            statsDirty = false; statsDone = true;
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.None;
        GameObject bodyInstanceObject;
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObject;
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (bodyInstanceObject) Destroy(bodyInstanceObject);
            var o = Instantiate(bodyPrefab, position, rotation);
            bodyInstanceObject = o;
            var body = o.GetComponent<CharacterBody>();
            if (body) body.masterObject = gameObject;
            var team = o.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            if (!o.activeSelf) o.SetActive(true);
            return body;
        }
    }

    // Feeds the body's input bank from the keys the host presses and the direction it aims.
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = list.AsReadOnly();
        public static KeyCode forwardKey = KeyCode.W, backKey = KeyCode.S, leftKey = KeyCode.A, rightKey = KeyCode.D, jumpKey = KeyCode.Space,
            sprintKey = KeyCode.LeftControl, skill1Key = KeyCode.Mouse0, skill2Key = KeyCode.Mouse1, skill3Key = KeyCode.LeftShift, skill4Key = KeyCode.R;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public Vector3 aimDirection = Vector3.forward;
        // Only the local player's body reads this machine's keys.
        internal bool local = true;
        void OnEnable() => list.Add(this);
        void OnDisable() => list.Remove(this);
        // Buttons are pushed once per fixed step, so every press is seen by the fixed-step logic exactly once.
        void FixedUpdate() => Feed(true);
        void Update() => Feed(false);
        void Feed(bool buttons)
        {
            var body = master ? master.GetBody() : null;
            var bank = body ? body.inputBank : null;
            if (!bank || !local) return;
            bank.aimDirection = aimDirection;
            Vector3 f = aimDirection; f.y = 0f; f = f.sqrMagnitude > 1e-6f ? f.normalized : body.transform.forward;
            Vector3 r = Vector3.Cross(Vector3.up, f);
            Vector3 move = f * (Key(forwardKey) - Key(backKey)) + r * (Key(rightKey) - Key(leftKey));
            bank.moveVector = move.sqrMagnitude > 1f ? move.normalized : move;
            if (!buttons) return;
            bank.skill1.PushState(Input.GetKey(skill1Key)); bank.skill2.PushState(Input.GetKey(skill2Key));
            bank.skill3.PushState(Input.GetKey(skill3Key)); bank.skill4.PushState(Input.GetKey(skill4Key));
            bank.jump.PushState(Input.GetKey(jumpKey)); bank.sprint.PushState(Input.GetKey(sprintKey));
        }
        static float Key(KeyCode k) => Input.GetKey(k) ? 1f : 0f;
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Vector3 moveVector;
        Vector3 aim = Vector3.forward;
        public Vector3 aimDirection { get => aim; set { if (value.sqrMagnitude > 1e-8f) aim = value.normalized; } }
        public Vector3 aimOrigin { get { var b = GetComponent<CharacterBody>(); return b ? b.aimOrigin : transform.position; } }
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public struct CharacterGravityParameters
    {
        public int channeledAntiGravityGranterCount;
        public bool useGravity => channeledAntiGravityGranterCount <= 0;
    }
    // Integrates velocity each fixed step: walking toward moveDirection, gravity unless anti-gravity is channeled, ground and walls from world colliders.
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, moveDirection;
        public float mass = 100f, airControl = 0.25f;
        public int jumpCount;
        public CharacterGravityParameters gravityParameters;
        public KinematicCharacterMotor Motor;
        public bool isGrounded { get; private set; }
        public bool hasEffectiveAuthority => !body || body.hasEffectiveAuthority;
        public bool useGravity => gravityParameters.useGravity;
        public static float gravity = -30f;
        CharacterBody body;
        void Awake() { body = GetComponent<CharacterBody>(); if (!Motor) Motor = GetComponent<KinematicCharacterMotor>(); }
        public void ApplyForce(Vector3 force) { velocity += force / Mathf.Max(1f, mass); if (force.y > 0f && Motor) Motor.ForceUnground(0.1f); }
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f) return;
            float speed = body ? body.moveSpeed : 7f, accel = (body ? body.acceleration : 80f) * (isGrounded ? 1f : airControl);
            Vector3 want = Vector3.ClampMagnitude(moveDirection, 1f) * speed;
            Vector3 h = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(want.x, 0f, want.z), accel * dt);
            velocity.x = h.x; velocity.z = h.z;
            bool forcedAir = Motor && Motor.ungroundTimer > 0f;
            if (Motor) Motor.ungroundTimer -= dt;
            if (useGravity && (!isGrounded || forcedAir)) velocity.y += gravity * dt;
            float half = Motor ? Motor.CapsuleHeight * 0.5f : 0.9f, radius = Motor ? Motor.CapsuleRadius : 0.5f;
            int world = LayerIndex.world.mask.value;
            Vector3 pos = transform.position, step = new Vector3(velocity.x, 0f, velocity.z) * dt;
            // Walls stop the horizontal part; the velocity loses its component into the wall.
            if (step.sqrMagnitude > 1e-10f && Physics.SphereCast(pos, radius * 0.9f, step.normalized, out RaycastHit wall, step.magnitude + 0.05f, world, QueryTriggerInteraction.Ignore) && wall.normal.y < 0.5f)
            {
                step = step.normalized * Mathf.Max(0f, wall.distance - 0.05f);
                Vector3 n = new Vector3(wall.normal.x, 0f, wall.normal.z).normalized;
                float into = Vector3.Dot(velocity, n);
                if (into < 0f) velocity -= n * into;
            }
            pos += step;
            float dy = velocity.y * dt;
            bool wasGrounded = isGrounded;
            isGrounded = false;
            if (dy > 0f && Physics.Raycast(pos, Vector3.up, out RaycastHit ceiling, half + dy, world, QueryTriggerInteraction.Ignore))
            { dy = Mathf.Max(0f, ceiling.distance - half); velocity.y = 0f; }
            // The capsule never sinks into the ground; while ForceUnground holds it does not snap down or count as grounded.
            if (velocity.y <= 0f && Physics.Raycast(pos, Vector3.down, out RaycastHit ground, half - dy + (wasGrounded && !forcedAir ? 0.3f : 0.01f), world, QueryTriggerInteraction.Ignore) && ground.normal.y > 0.5f)
            {
                pos.y = ground.point.y + half; velocity.y = 0f;
                if (!forcedAir) { isGrounded = true; jumpCount = 0; }
            }
            else pos.y += dy;
            if (Motor) Motor.SetPosition(pos); else transform.position = pos;
        }
    }

    public class RootMotionAccumulator : MonoBehaviour { }
    // Turns the model toward the move vector at turnSpeed degrees per second.
    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform, overrideAnimatorForwardTransform;
        public RootMotionAccumulator rootMotionAccumulator;
        public Animator modelAnimator;
        public bool driveFromRootRotation;
        public float turnSpeed = 360f, yaw;
        public Vector3 moveVector;
        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set { value.y = 0f; if (value.sqrMagnitude > 1e-8f) { yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg; Apply(); } }
        }
        void Start() { yaw = (targetTransform ? targetTransform : transform).eulerAngles.y; }
        void Update()
        {
            Vector3 m = moveVector; m.y = 0f;
            if (m.sqrMagnitude > 1e-6f) { float d = (Mathf.Atan2(m.x, m.z) * Mathf.Rad2Deg - yaw) % 360f; d = d > 180f ? d - 360f : d < -180f ? d + 360f : d; yaw += Mathf.Clamp(d, -turnSpeed * Time.deltaTime, turnSpeed * Time.deltaTime); }
            Apply();
        }
        void Apply() { if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f); }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
        public bool autoUpdateModelTransform = true, dontDetatchFromParent, dontReleaseModelOnDeath, noCorpse, normalizeToFloor, preserveModel;
    }
    public class CharacterModel : MonoBehaviour
    {
        [Serializable] public struct RendererInfo { public Renderer renderer; public Material defaultMaterial; public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode; public bool ignoreOverlays; }
        public CharacterBody body;
        public bool autoPopulateLightInfos, disableFade;
        public int invisibilityCount;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
    }
    public class ChildLocator : MonoBehaviour
    {
        [Serializable] public struct NameTransformPair { public string name; public Transform transform; }
        [SerializeField] NameTransformPair[] transformPairs;
    }
    public struct BlendableVector3
    {
        public Vector3 value; public float alpha;
        public static implicit operator BlendableVector3(Vector3 v) => new BlendableVector3 { value = v, alpha = 1f };
    }
    public struct CharacterCameraParamsData { public BlendableVector3 idealLocalCameraPos; }
    public class CharacterCameraParams : ScriptableObject { public CharacterCameraParamsData data; }
    public class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideRequest { public CharacterCameraParamsData cameraParamsData; public float priority; }
        public struct CameraParamsOverrideHandle { internal object target; public bool isValid => target != null; }
        class Override { public CameraParamsOverrideRequest request; }
        public Transform cameraPivotTransform;
        public CharacterCameraParams cameraParams;
        List<Override> overrides = new List<Override>();
        /// <summary>
        /// transitionDuration is ignored here and the override takes effect at once, while the game
        /// blends the camera toward it over that time.
        /// </summary>
        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration)
        {
            var o = new Override { request = request };
            overrides.Add(o);
            return new CameraParamsOverrideHandle { target = o };
        }
        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration)
        {
            overrides.Remove(handle.target as Override);
            return default;
        }
        // The camera rig reads this: the highest-priority override (the latest among equals), else the body's own parameters.
        public CharacterCameraParamsData currentCameraParamsData
        {
            get
            {
                Override best = null;
                foreach (var o in overrides) if (best == null || o.request.priority >= best.request.priority) best = o;
                return best != null ? best.request.cameraParamsData : cameraParams ? cameraParams.data : default;
            }
        }
    }
    public class SfxLocator : MonoBehaviour { public string deathSound; }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public void OnDeath()
        {
            var machine = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (machine && deathState.stateType != null) machine.SetState(EntityStateMachine.NewState(deathState));
            foreach (var m in idleStateMachine) if (m) m.SetNextState(new Idle());
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, barrier;
        public CharacterBody body { get; private set; }
        public float fullHealth => body ? body.maxHealth : health;
        public float fullCombinedHealth => fullHealth;
        public float fullBarrier => fullCombinedHealth;
        public float combinedHealth => health + barrier;
        public bool alive => health > 0f;
        void Awake() { body = GetComponent<CharacterBody>(); if (health <= 0f && body) health = body.maxHealth; }
        void FixedUpdate()
        {
            if (!alive) return;
            float dt = Time.fixedDeltaTime;
            if (body) health = Mathf.Min(fullHealth, health + Mathf.Max(0f, body.regen) * dt);
            // Barrier decays fully over 30 seconds.
            barrier = Mathf.Max(0f, barrier - fullBarrier / 30f * dt);
        }
        public void AddBarrier(float value) { if (alive) barrier = Mathf.Min(barrier + value, fullBarrier); }
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive || (body && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility))) { damageInfo.rejected = true; return; }
            float before = combinedHealth, amount = damageInfo.damage;
            if (damageInfo.crit) amount *= 2f;
            float armor = body ? body.armor : 0f;
            amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            amount = Mathf.Max(0f, amount);
            float fromBarrier = Mathf.Min(barrier, amount);
            barrier -= fromBarrier;
            health = Mathf.Max(0f, health - (amount - fromBarrier));
            if (body && body.characterMotor && damageInfo.force != Vector3.zero) body.characterMotor.ApplyForce(damageInfo.force);
            if ((damageInfo.damageType & DamageType.Stun1s) != 0 && alive)
                EntityStateMachine.FindByCustomName(gameObject, "Body")?.SetInterruptState(new StunState { stunDuration = 1f }, InterruptPriority.Stun);
            var report = new DamageReport(damageInfo, this, Mathf.Min(before, amount));
            GlobalEventManager.ServerDamageDealt(report);
            var death = alive ? null : GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
        }
    }

    [Flags] public enum DamageType { Generic = 0, Stun1s = 32 }
    public enum DamageColorIndex { Default }
    public enum AttackerFiltering { NeverHitSelf }
    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageType damageType;
        public DamageColorIndex damageColorIndex;
    }
    public class DamageReport
    {
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly float damageDealt;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.victim = victim; this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
        }
    }
    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        internal static void ServerDamageDealt(DamageReport r) => onServerDamageDealt?.Invoke(r);
    }

    public class HurtBoxGroup : MonoBehaviour { public HurtBox[] hurtBoxes = new HurtBox[0]; public HurtBox mainHurtBox; public int bullseyeCount; }
    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal }
        internal static readonly List<HurtBox> active = new List<HurtBox>();
        public HealthComponent healthComponent;
        public bool isBullseye;
        public DamageModifier damageModifier;
        public HurtBoxGroup hurtBoxGroup;
        public short indexInGroup;
        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex => healthComponent ? TeamComponent.GetObjectTeam(healthComponent.gameObject) : TeamIndex.None;
        void OnEnable() => active.Add(this);
        void OnDisable() => active.Remove(this);
        // World volume of the collider: capsule, sphere or box, scaled by the object's scale.
        public float volume
        {
            get
            {
                Vector3 s = transform.lossyScale;
                switch (collider)
                {
                    case CapsuleCollider c: { float r = c.radius * Mathf.Max(s.x, s.z), h = Mathf.Max(c.height * s.y, 2f * r); return Mathf.PI * r * r * (h - 2f * r) + 4f / 3f * Mathf.PI * r * r * r; }
                    case SphereCollider c: { float r = c.radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z)); return 4f / 3f * Mathf.PI * r * r * r; }
                    case BoxCollider c: return Mathf.Abs(c.size.x * s.x * c.size.y * s.y * c.size.z * s.z);
                    default: return 1f;
                }
            }
        }
        public Vector3 ClosestPoint(Vector3 p) => collider ? collider.ClosestPoint(p) : transform.position;
        // A living hurtbox of another team than the attack's (any team for None) that is not the attacker's own.
        internal static bool Hittable(HurtBox h, GameObject attacker, TeamIndex team)
        {
            var hc = h ? h.healthComponent : null;
            return hc && hc.alive && !(attacker && hc.gameObject == attacker) && (team == TeamIndex.None || h.teamIndex != team);
        }
    }

    // Hits every hurtbox (one per health component) within radius of position that belongs to another team.
    public class BlastAttack
    {
        public enum FalloffModel { None, Linear }
        struct HitPoint { public HurtBox hurtBox; public Vector3 hitPosition; public float distanceSqr; }
        public struct Result { public int hitCount; }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public float baseDamage, baseForce, radius, procCoefficient = 1f;
        public Vector3 bonusForce, position;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageType damageType;
        public AttackerFiltering attackerFiltering;
        public EffectIndex impactEffect = EffectIndex.Invalid;
        public Result Fire()
        {
            var best = new Dictionary<HealthComponent, HitPoint>();
            foreach (var h in HurtBox.active.ToArray())
            {
                if (!HurtBox.Hittable(h, attacker, teamIndex)) continue;
                var hc = h.healthComponent;
                Vector3 p = h.ClosestPoint(position);
                float d2 = (p - position).sqrMagnitude;
                if (d2 > radius * radius) continue;
                if (!best.TryGetValue(hc, out var old) || d2 < old.distanceSqr) best[hc] = new HitPoint { hurtBox = h, hitPosition = p, distanceSqr = d2 };
            }
            var hits = best.Values.OrderBy(x => x.distanceSqr).ToArray();
            foreach (var hit in hits)
            {
                float fall = falloffModel == FalloffModel.Linear && radius > 0f ? Mathf.Clamp01(1f - Mathf.Sqrt(hit.distanceSqr) / radius) : 1f;
                Vector3 away = hit.hurtBox.transform.position - position;
                hit.hurtBox.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * fall, crit = crit, position = hit.hitPosition,
                    force = (away.sqrMagnitude > 0f ? away.normalized : Vector3.up) * baseForce * fall + bonusForce,
                    procCoefficient = procCoefficient, damageType = damageType, damageColorIndex = damageColorIndex,
                });
                if (impactEffect != EffectIndex.Invalid)
                    EffectManager.SpawnEffect(impactEffect, new EffectData { origin = hit.hitPosition }, true);
            }
            return new Result { hitCount = hits.Length };
        }
    }

    // Hits hurtboxes of other teams along a line that world geometry (stopperMask) ends; smartCollision passes through several.
    public class BulletAttack
    {
        public enum FalloffModel { None }
        public GameObject owner, weapon, hitEffectPrefab, tracerEffectPrefab;
        public Vector3 origin, aimVector;
        public float minSpread, maxSpread, damage, force, radius, maxDistance = 200f, procCoefficient = 1f;
        public uint bulletCount = 1;
        public bool smartCollision, isCrit;
        public LayerMask stopperMask;
        public FalloffModel falloffModel;
        public DamageType damageType;
        public int Fire()
        {
            int total = 0;
            TeamIndex team = TeamComponent.GetObjectTeam(owner);
            for (int n = 0; n < Mathf.Max(1, (int)bulletCount); n++)
            {
                Vector3 dir = aimVector.normalized;
                float spread = UnityEngine.Random.Range(minSpread, maxSpread);
                if (spread > 0f) dir = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), dir) * (Quaternion.AngleAxis(spread, Vector3.Cross(dir, Vector3.up).sqrMagnitude > 1e-6f ? Vector3.Cross(dir, Vector3.up) : Vector3.right) * dir);
                float length = maxDistance;
                if (Physics.Raycast(origin, dir, out RaycastHit stop, maxDistance, stopperMask.value, QueryTriggerInteraction.Ignore)) length = stop.distance;
                var hits = new Dictionary<HealthComponent, (float along, Vector3 point)>();
                foreach (var h in HurtBox.active.ToArray())
                {
                    if (!HurtBox.Hittable(h, owner, team)) continue;
                    var hc = h.healthComponent;
                    Vector3 c = h.transform.position;
                    float along = Mathf.Clamp(Vector3.Dot(c - origin, dir), 0f, length);
                    Vector3 onLine = origin + dir * along, p = h.ClosestPoint(onLine);
                    along = Mathf.Clamp(Vector3.Dot(p - origin, dir), 0f, length);
                    if ((p - (origin + dir * along)).magnitude > radius + 1e-4f) continue;
                    if (!hits.TryGetValue(hc, out var old) || along < old.along) hits[hc] = (along, p);
                }
                var order = hits.OrderBy(x => x.Value.along).ToList();
                if (!smartCollision && order.Count > 1) order = order.Take(1).ToList();
                foreach (var kv in order)
                {
                    kv.Key.TakeDamage(new DamageInfo { attacker = owner, inflictor = weapon, damage = damage, crit = isCrit, position = kv.Value.point, force = dir * force, procCoefficient = procCoefficient, damageType = damageType });
                    if (hitEffectPrefab) EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = kv.Value.point }, true);
                }
                total += order.Count;
            }
            return total;
        }
    }

    // Candidates are bullseye hurtboxes of living bodies in the team mask, in reach, inside the cone and (optionally) in sight.
    public class BullseyeSearch
    {
        /// <summary>
        /// The game's SortMode also has None, Angle and DistanceAndAngle, but this stub always
        /// orders results by distance, whatever sortMode holds.
        /// </summary>
        public enum SortMode { Distance }
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;
        public Vector3 searchOrigin, searchDirection;
        public SortMode sortMode = SortMode.Distance;
        public float maxDistanceFilter = float.PositiveInfinity, maxAngleFilter = 180f;
        List<(HurtBox box, float dist)> candidates = new List<(HurtBox, float)>();
        public void RefreshCandidates()
        {
            candidates = new List<(HurtBox, float)>();
            foreach (var h in HurtBox.active)
            {
                if (!h || !h.isBullseye || !h.healthComponent || !h.healthComponent.alive || !teamMaskFilter.HasTeam(h.teamIndex)) continue;
                Vector3 to = h.transform.position - searchOrigin;
                float dist = to.magnitude, angle = searchDirection.sqrMagnitude > 0f && dist > 0f ? Vector3.Angle(searchDirection, to) : 0f;
                if (dist > maxDistanceFilter || angle > maxAngleFilter) continue;
                if (filterByLoS && dist > 0f && Physics.Raycast(searchOrigin, to / dist, dist, LayerIndex.world.mask.value, QueryTriggerInteraction.Ignore)) continue;
                candidates.Add((h, dist));
            }
            candidates = candidates.OrderBy(c => c.dist).ToList();
        }
        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(c => c.box.healthComponent.gameObject == gameObject);
        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.box);
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 }, entityPrecise = new LayerIndex { intVal = 15 };
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject) => string.IsNullOrEmpty(soundString) || !gameObject ? 0u : AkSoundEngine.PostEvent(soundString, gameObject);
        public static bool CheckRoll(float percentChance) => percentChance > 0f && UnityEngine.Random.value * 100f < percentChance;
    }

    public class Language
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var s) ? s : token;
        public static void SetString(string token, string text) { if (token != null) strings[token] = text; }
    }
    public class SceneDef : ScriptableObject { public string baseSceneName; }
    public static class SceneCatalog
    {
        public static SceneDef mostRecentSceneDef { get; internal set; }
    }
    // The current run: masters spawned for it go with it when it ends.
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        internal readonly List<CharacterMaster> masters = new List<CharacterMaster>();
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        void OnDestroy() { foreach (var m in masters) if (m) { if (m.GetBodyObject()) Destroy(m.GetBodyObject()); Destroy(m.gameObject); } }
    }
}
