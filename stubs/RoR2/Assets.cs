// Stand-in for Risk of Rain 2 (RoR2): the game's own assets that code loads by path (LegacyResourcesAPI) or address. Not the real game.
using System;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object { GameAssets.Init(); return GameAssets.byPath.TryGetValue(path, out var o) ? o as T : null; }
    }
    // Built once as dormant prefabs (outside every scene): bodies, the game's survivor, a projectile, effects, the standard shader.
    public static class GameAssets
    {
        internal static readonly Dictionary<string, UnityEngine.Object> byPath = new Dictionary<string, UnityEngine.Object>();
        public const string ShaderKey = "RoR2/Base/Shaders/HGStandard.shader", LightningBombGhostKey = "RoR2/Base/Mage/MageLightningBombGhost.prefab";
        static bool built;
        public static Shader HGStandard => Shader.Find("Hopoo Games/Deferred/Standard");
        public static void Init()
        {
            if (built) return;
            built = true;
            Addressables.registry[ShaderKey] = (Func<object>)(() => HGStandard);
            var commando = Body("CommandoBody", "COMMANDO_BODY_NAME", "Commando", new Color(0.93f, 0.63f, 0.35f), 110f, 33f, 12f);
            // This stub gives the Lemurian 480 base health and 144 per level, while the game's
            // Lemurian has 80 and 24.
            var lemurian = Body("LemurianBody", "LEMURIAN_BODY_NAME", "Lemurian", new Color(0.8f, 0.35f, 0.3f), 480f, 144f, 11f);
            byPath["Prefabs/CharacterBodies/CommandoBody"] = commando;
            byPath["Prefabs/CharacterBodies/LemurianBody"] = lemurian;
            BodyCatalog.Register(commando); BodyCatalog.Register(lemurian);
            var display = UnityEngine.StandIn.NewPrefab("CommandoDisplay");
            Model("mdlCommando", display.transform, null, null);
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = survivor.cachedName = "Commando"; survivor.bodyPrefab = commando; survivor.displayPrefab = display;
            survivor.displayNameToken = "COMMANDO_BODY_NAME"; survivor.descriptionToken = "COMMANDO_DESCRIPTION"; survivor.primaryColor = new Color(0.93f, 0.63f, 0.35f);
            Language.SetString("COMMANDO_DESCRIPTION", "The Commando is a jack of all trades.");
            SurvivorCatalog.Register(survivor);
            byPath["Prefabs/Projectiles/MageLightningBombProjectile"] = LightningBomb();
            byPath["Prefabs/HuntressTrackingIndicator"] = UnityEngine.StandIn.NewPrefab("HuntressTrackingIndicator");
            var dust = UnityEngine.StandIn.NewPrefab("GenericFootstepDust");
            var main = dust.AddComponent<ParticleSystem>().main; main.loop = false;
            byPath["Prefabs/GenericFootstepDust"] = dust;
        }
        static GameObject Child(string name, Transform parent, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }
        // A plain humanoid-sized model: one renderer on the game's shader, a hurtbox when it belongs to a body, a default skin.
        static GameObject Model(string name, Transform parent, CharacterBody body, HealthComponent health)
        {
            var model = Child(name, parent, Vector3.zero);
            var mesh = Child(name + "Mesh", model.transform, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            mesh.sharedMaterial = new Material(HGStandard) { name = "mat" + name.Substring(3) };
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = mesh, defaultMaterial = mesh.sharedMaterial, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On } };
            model.AddComponent<ChildLocator>();
            if (health)
            {
                var box = Child("HurtBox", model.transform, new Vector3(0f, 0.9f, 0f));
                box.layer = LayerIndex.entityPrecise.intVal;
                var capsule = box.AddComponent<CapsuleCollider>(); capsule.radius = 0.5f; capsule.height = 1.8f; capsule.direction = 1;
                var group = model.AddComponent<HurtBoxGroup>();
                var hurtBox = box.AddComponent<HurtBox>();
                hurtBox.healthComponent = health; hurtBox.isBullseye = true; hurtBox.hurtBoxGroup = group;
                group.hurtBoxes = new[] { hurtBox }; group.mainHurtBox = hurtBox; group.bullseyeCount = 1;
            }
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = skin.nameToken = "skin" + name.Substring(3) + "Default"; skin.rootObject = model; skin.rendererInfos = characterModel.baseRendererInfos;
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            return model;
        }
        static GameObject Body(string name, string nameToken, string displayName, Color color, float maxHealth, float levelHealth, float damage)
        {
            var root = UnityEngine.StandIn.NewPrefab(name);
            Language.SetString(nameToken, displayName);
            root.AddComponent<NetworkIdentity>();
            var kcc = root.AddComponent<KinematicCharacterMotor>();
            var body = root.AddComponent<CharacterBody>();
            body.baseNameToken = nameToken; body.bodyColor = color; body.baseMaxHealth = maxHealth; body.levelMaxHealth = levelHealth;
            body.baseDamage = damage; body.levelDamage = damage * 0.2f; body.hullClassification = HullClassification.Human;
            root.AddComponent<CharacterMotor>().Motor = kcc;
            var health = root.AddComponent<HealthComponent>();
            root.AddComponent<TeamComponent>();
            root.AddComponent<InputBankTest>();
            // The capsule's centre is the body's position: the model's feet sit half its height below.
            var modelBase = Child("ModelBase", root.transform, new Vector3(0f, -0.9f, 0f));
            var pivot = Child("CameraPivot", root.transform, new Vector3(0f, 0.7f, 0f));
            var aim = Child("AimOrigin", root.transform, new Vector3(0f, 0.5f, 0f));
            body.aimOriginTransform = aim.transform;
            var model = Model("mdl" + displayName, modelBase.transform, body, health);
            var direction = root.AddComponent<CharacterDirection>();
            direction.targetTransform = modelBase.transform; direction.rootMotionAccumulator = model.AddComponent<RootMotionAccumulator>(); direction.turnSpeed = 720f;
            var camera = root.AddComponent<CameraTargetParams>();
            camera.cameraPivotTransform = pivot.transform;
            camera.cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
            camera.cameraParams.data.idealLocalCameraPos = new Vector3(0f, 0f, -10f);
            var locator = root.AddComponent<ModelLocator>();
            locator.modelTransform = model.transform; locator.modelBaseTransform = modelBase.transform;
            var bodyMachine = root.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body"; bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weapon = root.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon"; weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            var skills = root.AddComponent<SkillLocator>();
            GenericSkill Slot(string skillName) { var s = root.AddComponent<GenericSkill>(); s.skillName = skillName; return s; }
            skills.primary = Slot("Primary"); skills.secondary = Slot("Secondary"); skills.utility = Slot("Utility"); skills.special = Slot("Special");
            var death = root.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine; death.idleStateMachine = new[] { weapon };
            root.AddComponent<SfxLocator>();
            return root;
        }
        // An orb that flies slowly, barely falls, and bursts in a lightning blast; its look is an addressable ghost.
        static GameObject LightningBomb()
        {
            var ghost = UnityEngine.StandIn.NewPrefab("MageLightningBombGhost");
            ghost.AddComponent<ProjectileGhostController>();
            ghost.AddComponent<VFXAttributes>();
            Addressables.registry[LightningBombGhostKey] = ghost;
            var explosion = UnityEngine.StandIn.NewPrefab("MageLightningBombExplosion");
            explosion.AddComponent<EffectComponent>().applyScale = true;
            explosion.AddComponent<VFXAttributes>();
            explosion.AddComponent<DestroyOnTimer>().duration = 2f;
            EffectCatalog.Register(explosion);
            var root = UnityEngine.StandIn.NewPrefab("MageLightningBombProjectile");
            root.AddComponent<NetworkIdentity>();
            var controller = root.AddComponent<ProjectileController>();
            controller.procCoefficient = 0.8f; controller.ghostPrefabReference = new AssetReferenceGameObject(LightningBombGhostKey);
            root.AddComponent<ProjectileSimple>().desiredForwardSpeed = 40f;
            root.AddComponent<ProjectileDamage>();
            root.AddComponent<SphereCollider>().radius = 0.5f;
            root.AddComponent<AntiGravityForce>().antiGravityCoefficient = 0.7f;
            var boom = root.AddComponent<ProjectileImpactExplosion>();
            boom.blastRadius = 8f; boom.blastProcCoefficient = 0.8f; boom.falloffModel = BlastAttack.FalloffModel.Linear; boom.lifetime = 10f; boom.impactEffect = explosion;
            root.AddComponent<ProjectileProximityBeamController>();
            root.AddComponent<AkEvent>().eventName = "Play_mage_m1_lightningBomb_loop";
            ProjectileCatalog.Register(root);
            return root;
        }
    }
}
