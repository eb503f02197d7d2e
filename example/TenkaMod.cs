// The example's character mod: a plug-in of its own that builds one small fighter on CalvoTix, as a
// real character mod would. Its model is a blank placeholder humanoid (named bones, no mesh data).
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using CalvoTix;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace CalvoTixExample
{
    /// <summary>
    /// Loads after CalvoTix as a hard dependency. Awake binds the rage setting, builds and
    /// initializes the fighter and sets the beam's ground craters. It then adds a settings page
    /// and, only when the fighter has a display prefab, a title-screen entry.
    /// </summary>
    [BepInDependency(CalvoTixPlugin.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(GUID, "Tenka", "1.0.0")]
    public class TenkaPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.example.tenka";
        /// <summary>
        /// Set once in Awake, so it is null until this plug-in has awoken.
        /// </summary>
        public static Tenka Fighter { get; private set; }
        /// <summary>
        /// Read each time TenkaRage tries to activate and by the title-screen lambda, so a change
        /// takes effect without a restart.
        /// </summary>
        public static ConfigEntry<bool> RageEnabled;

        void Awake()
        {
            RageEnabled = Config.Bind("Tenka", "Rage Power-Up", true, "Hold the Transform key to fly into a rage.");
            Fighter = new Tenka();
            // Initialize must run before DisplayPrefab is checked below.
            Fighter.Initialize();
            // Beam is one static object shared by TenkaBeamCharge and TenkaBeamFire, so setting
            // its craters here reaches both states.
            TenkaBeamCharge.Beam.groundCraters = FighterCrater.FromPrefab(UnityEngine.StandIn.NewPrefab("TenkaBeamScar"), 3f);
            // Only the silhouette sprite is used as the settings icon; the second output is
            // discarded.
            PlaceholderArt.HumanoidSilhouette(1f, out Sprite icon, out _);
            FighterSettings.AddModMenu(GUID, "Tenka", "A small fighter built on CalvoTix.", icon,
                new FighterSettings.Entry(RageEnabled));
            if (Fighter.DisplayPrefab)
                FighterTitleScreen.Add(Fighter.DisplayPrefab, () => RageEnabled.Value, () => new Vector3(2f, 0f, 6f), () => 1.2f, 160f);
        }
    }

    /// <summary>
    /// Fills in the FighterSurvivor overrides: names, sound event strings, model, portrait, stats,
    /// four skills, four forms and one extra body component.
    /// </summary>
    public class Tenka : FighterSurvivor
    {
        public override string SurvivorId => "Tenka";
        public override string BodyName => "TenkaBody";
        public override string DisplayName => "Tenka";
        public override string Subtitle => "The Restless Student";
        public override string Description => "Tenka trades blows up close and answers from afar with a charged beam.";
        public override string DeathSound => "Play_tenka_death|Play_tenka_fall";
        public override string MenuIntroVoice => "Play_tenka_hello|Play_tenka_ready";

        /// <summary>
        /// Filled in SetupSkills; its order decides which family each skill lands in.
        /// </summary>
        public readonly List<FighterSkillDef> Skills = new List<FighterSkillDef>();

        protected override GameObject LoadModel() => PlaceholderModel.Build("TenkaModel");

        /// <summary>
        /// Returns the texture behind the silhouette sprite; the outline sprite is discarded.
        /// </summary>
        protected override Texture LoadPortrait()
        {
            PlaceholderArt.HumanoidSilhouette(1f, out Sprite silhouette, out _);
            return silhouette.texture;
        }

        /// <summary>
        /// RoR2 adds the level values once per level above 1, so at level 3 max health is 120 + 36
        /// × 2 = 192 and damage is 12 + 2.4 × 2 = 16.8.
        /// </summary>
        protected override void SetupStats(CharacterBody body)
        {
            body.baseMaxHealth = 120f;
            body.levelMaxHealth = 36f;
            body.baseDamage = 12f;
            body.levelDamage = 2.4f;
            body.baseMoveSpeed = 7f;
        }

        protected override void SetupSkills(SkillLocator locator, SkillFamily primary, SkillFamily secondary,
            SkillFamily utility, SkillFamily special)
        {
            Skills.Add(CreateSkill("COMBO", typeof(TenkaCombo), "Rush",
                "Punch and kick for " + FighterUtil.Damage(2.8f) + " damage.", null, 0f, false, true));
            Skills.Add(CreateSkill("BEAM", typeof(TenkaBeamCharge), "Wave Beam", "Charge a beam and release it.", null, 20f, true));
            Skills.Add(CreateSkill("CHARGE", typeof(KiChargeState), "Charge Ki", "Hold to gather Ki.", null, 0f, true));
            // Only Ki Blast passes an interrupt priority and the trailing 4f; the other calls
            // leave those parameters at their defaults.
            Skills.Add(CreateSkill("BLAST", typeof(TenkaBlast), "Ki Blast", "A quick blast.", null, 10f, true, false,
                EntityStates.InterruptPriority.Skill, 4f));
            // AddVariant pairs families and skills by index, so the Add order above makes Rush the
            // primary, Wave Beam the secondary, Charge Ki the utility and Ki Blast the special.
            // Exactly four skills must be added before this loop, or Skills[i] throws.
            SkillFamily[] families = { primary, secondary, utility, special };
            for (int i = 0; i < families.Length; i++)
                FighterBodyBuilder.AddVariant(families[i], Skills[i]);
        }

        protected override List<FormDef> CreateForms()
        {
            // Order and abbreviations matter: PlayMastery lists levels by abbreviation in this
            // order, and the model's hair object is named after SSJ and SSJ2. SSJ's 3 s take from
            // CircleTake matches its transformDurationFull of 3.
            return new List<FormDef>
            {
                new FormDef { displayName = "Base Form", abbreviation = "BASE" },
                new FormDef
                {
                    displayName = "Super Tenka", abbreviation = "SSJ", color = new Color(1f, 0.85f, 0.2f),
                    energyDrainPerSecond = 2f, damageBonus = 0.5f, armorBonus = 20f, attackSpeedBonus = 0.2f,
                    moveSpeedBonus = 0.2f, modelScale = 1.05f, voiceSuffix = "_SSJ", transformCrater = 6f,
                    transformSound = "Play_tenka_transform", transformVoice = "Play_tenka_yell",
                    transformAnimationFull = "Transform_SSJ", transformDurationFull = 3f, transformReleaseTimeFull = 2f,
                    transformVoiceFull = "Play_tenka_scream", transformVoiceFullTime = 0.5f,
                    transformCinematic = new FighterCinematic { frames = CircleTake(3f) },
                    ultimateState = typeof(TenkaUltimate), ultimateEnergyCost = 30f, ultimateName = "Super Wave",
                    ultimateDescription = "A beam twice the size.",
                },
                new FormDef
                {
                    displayName = "Super Tenka 2", abbreviation = "SSJ2", color = new Color(1f, 0.95f, 0.4f),
                    energyDrainPerSecond = 4f, damageBonus = 1f, armorBonus = 30f, modelScale = 1.1f,
                    masteryToUnlock = 3, energyEmptyForm = "SSJ", voiceSuffix = "_SSJ",
                },
                new FormDef
                {
                    displayName = "Calm Tenka", abbreviation = "CALM", color = new Color(0.6f, 0.8f, 1f),
                    regenBonus = 0.5f, inDefaultLineup = false,
                },
            };
        }

        /// <summary>
        /// Every body built for Tenka gets a TenkaRage, whose Start needs a FighterHud on the same
        /// object.
        /// </summary>
        protected override void AddExtraComponents(GameObject body) => body.AddComponent<TenkaRage>();

        // A camera take that circles the body once at 2 m, looking at its chest.
        static float[] CircleTake(float seconds)
        {
            // The product is truncated toward zero, so a fractional frame count drops the last
            // partial frame.
            int count = (int)(seconds * FighterCinematic.FramesPerSecond);
            // Eight floats per frame, stored back to back, so frame i starts at index i × 8.
            var frames = new float[count * 8];
            for (int i = 0; i < count; i++)
            {
                // a runs from 0 up to just below 2π, so the last frame does not repeat the first.
                // For example, at i = count / 4, a = π/2 and the camera point is (2, 1.4, 0).
                float a = i / (float)count * Mathf.PI * 2f;
                // The first three entries put the camera on a circle of radius 2 at height 1.4,
                // and the next three give the point (0, 1.2, 0).
                float[] frame = { (float)Math.Sin(a) * 2f, 1.4f, (float)Math.Cos(a) * 2f, 0f, 1.2f, 0f, 0f, 50f };
                frame.CopyTo(frames, i * 8);
            }
            return frames;
        }
    }

    public class TenkaCombo : MeleeComboState
    {
        /// <summary>
        /// One static array shared by every TenkaCombo; Swings returns it as is, so a change to it
        /// reaches every instance.
        /// </summary>
        static readonly MeleeSwing[] swings =
        {
            new MeleeSwing { animationState = "Punch1", animationClip = "Punch1", hitTimes = new[] { 0.35f } },
            new MeleeSwing { animationState = "Punch2", animationClip = "Punch2", hitTimes = new[] { 0.3f, 0.6f }, damageCoefficient = 2f },
        };
        protected override MeleeSwing[] Swings => swings;
    }

    public class TenkaBeamCharge : BeamChargeState
    {
        /// <summary>
        /// Public and static so TenkaPlugin can set its craters and TenkaBeamFire can return this
        /// same object.
        /// </summary>
        public static readonly BeamSettings Beam = new BeamSettings
        {
            impactExplosionRadius = 4f, impactExplosionDamage = 2f,
        };
        protected override BeamSettings Settings => Beam;
        /// <summary>
        /// The fire state also returns Beam, so charging and firing read the same settings.
        /// </summary>
        protected override BeamFireState CreateFireState() => new TenkaBeamFire();
    }

    public class TenkaBeamFire : BeamFireState
    {
        protected override BeamSettings Settings => TenkaBeamCharge.Beam;
    }

    /// <summary>
    /// Ki Blast reuses the charge state with its own settings object, and its nested fire state
    /// returns that same object.
    /// </summary>
    public class TenkaBlast : BeamChargeState
    {
        static readonly BeamSettings blast = new BeamSettings { fireOnPress = true, minChargeTime = 0.1f, duration = 0.4f, baseRange = 30f };
        protected override BeamSettings Settings => blast;
        protected override BeamFireState CreateFireState() => new TenkaBlastFire();
        public class TenkaBlastFire : BeamFireState { protected override BeamSettings Settings => blast; }
    }

    /// <summary>
    /// Only a fire state, with no charge state of its own; SSJ names it as its ultimateState.
    /// </summary>
    public class TenkaUltimate : BeamFireState
    {
        static readonly BeamSettings wave = new BeamSettings { baseRadius = 2.4f, damagePerSecond = 30f, duration = 2f };
        protected override BeamSettings Settings => wave;
    }

    // The fighter's power-up: hold the Transform key to rage, which the HUD shows as a portrait meter.
    public class TenkaRage : MonoBehaviour, IStackablePowerUp
    {
        /// <summary>
        /// The portrait meter reads this as 1 when active and 0 otherwise.
        /// </summary>
        public bool IsActive { get; private set; }
        /// <summary>
        /// Only activation checks the setting, so turning Rage off leaves a running rage active
        /// until ServerDeactivate.
        /// </summary>
        public void AuthorityTryActivate() { if (TenkaPlugin.RageEnabled.Value) IsActive = true; }
        public void ServerDeactivate() => IsActive = false;

        void Start()
        {
            PlaceholderArt.HumanoidSilhouette(1.3f, out Sprite silhouette, out Sprite outline);
            // Start needs a FighterHud on the same GameObject by then.
            GetComponent<FighterHud>().AddPortraitMeter(silhouette, outline, () => IsActive ? 1f : 0f, () => Color.red);
        }
    }

    // A blank humanoid: named bones, a renderer without mesh data, a hair part for the super forms and
    // an Animator whose plain controller has the states the framework and the skills play.
    static class PlaceholderModel
    {
        /// <summary>
        /// Bone places every joint relative to its parent, so heights add up: the left foot sits at
        /// 0.95 − 0.05 − 0.45 − 0.42 = 0.03 above the root.
        /// </summary>
        public static GameObject Build(string name)
        {
            GameObject model = UnityEngine.StandIn.NewPrefab(name);
            Transform hips = Bone("Hips", model.transform, 0.95f);
            Transform chest = Bone("Chest", Bone("Spine", hips, 0.15f), 0.2f);
            Transform head = Bone("Head", Bone("Neck", chest, 0.25f), 0.1f);
            foreach (string side in new[] { "Left", "Right" })
            {
                float x = side == "Left" ? -1f : 1f;
                Transform arm = Bone(side + "UpperArm", chest, 0.2f, 0.2f * x);
                Bone(side + "Hand", Bone(side + "LowerArm", arm, -0.28f), -0.25f);
                Transform leg = Bone(side + "UpperLeg", hips, -0.05f, 0.1f * x);
                Bone(side + "Foot", Bone(side + "LowerLeg", leg, -0.45f), -0.42f);
            }
            var mesh = new GameObject("BodyMesh");
            mesh.transform.SetParent(model.transform, false);
            mesh.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // An empty object under the head whose name lists the SSJ and SSJ2 abbreviations.
            new GameObject("Form_SSJ+SSJ2").transform.SetParent(head, false);

            var controller = new RuntimeAnimatorController();
            AnimatorControllerLayer body = controller.AddLayer("Body");
            // Idle and Run must stay first in this list, because states[0] and states[1] are taken
            // as idle and run below. The last AnimationClip argument is true only for those two.
            foreach (var (state, length) in new[] { ("Idle", 1f), ("Run", 0.8f), ("Fall", 1f), ("Jump", 0.5f),
                ("SurvivorSelect", 2f), ("Transform_SSJ", 3f), ("Punch1", 0.6f), ("Punch2", 0.7f), ("Stunned", 1f), ("Death", 2f),
                ("Flight_Idle", 1f), ("Flight_Forward", 1f) })
                body.AddState(state, new AnimationClip(state, length, state == "Idle" || state == "Run"), 1f, "speedScale");
            // Moving switches Idle and Run; running lifts the feet in turn.
            AnimatorState idle = body.states[0], run = body.states[1];
            idle.AddTransition(run).AddCondition(AnimatorConditionMode.If, 0f, "fighterMoving");
            run.AddTransition(idle).AddCondition(AnimatorConditionMode.IfNot, 0f, "fighterMoving");
            // Each foot is keyed by its path from the model root. The left foot lifts from −0.42
            // to −0.3 and back over 0 to 0.4 s, and the right foot over 0.4 to 0.8 s, which
            // matches Run's 0.8 s length, so the feet alternate.
            foreach (var (foot, lift) in new[] { ("Hips/LeftUpperLeg/LeftLowerLeg/LeftFoot", 0.2f), ("Hips/RightUpperLeg/RightLowerLeg/RightFoot", 0.6f) })
                run.motion.SetCurve(foot, typeof(Transform), "localPosition.y",
                    new AnimationCurve(new Keyframe(lift - 0.2f, -0.42f), new Keyframe(lift, -0.3f), new Keyframe(lift + 0.2f, -0.42f)));
            AnimatorControllerLayer gesture = controller.AddLayer("Gesture", 0f);
            foreach (var (state, length) in new[] { ("BufferEmpty", 0.1f), ("KiCharge", 1f), ("Beam_Charge", 1f), ("Beam_Fire", 1f) })
                gesture.AddState(state, new AnimationClip(state, length, true), 1f, "speedScale");
            // The transitions above read fighterMoving, and speedScale, which each state's speed
            // uses, starts at 1.
            controller.AddParameter("fighterGrounded", AnimatorControllerParameterType.Bool);
            controller.AddParameter("fighterMoving", AnimatorControllerParameterType.Bool);
            controller.AddParameter("formVariant", AnimatorControllerParameterType.Float);
            controller.AddParameter("speedScale", AnimatorControllerParameterType.Float, 1f);
            var animator = model.AddComponent<Animator>();
            animator.avatar = new Avatar(true);
            animator.runtimeAnimatorController = controller;
            return model;
        }

        /// <summary>
        /// Places a new bone at (side, up, 0) in its parent's space; SetParent with false keeps
        /// those values local. It returns the bone so calls can nest.
        /// </summary>
        static Transform Bone(string name, Transform parent, float up, float side = 0f)
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = new Vector3(side, up, 0f);
            return bone;
        }
    }
}
