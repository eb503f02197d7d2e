using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace CalvoTix
{
    /// <summary>
    /// Shared by every Dragon Ball fighter. Strips the Commando down and builds a real
    /// CharacterBody around the model, so aim, walking, jumping and looking behave
    /// as Risk of Rain 2 intends.
    /// </summary>
    public static class FighterBodyBuilder
    {
        /// <summary>Creates just a body + model with no skeleton glue. Used for the
        /// display dummy, which lives under its own parent and drives its own animation.</summary>
        public static GameObject CreateDisplay(string bodyName, GameObject modelSource)
        {
            // The display clone is not networked, unlike the body clone which is.
            GameObject model = PrefabAPI.InstantiateClone(modelSource, bodyName + "Display", false);
            // A null body leaves the display's CharacterModel unattached to any CharacterBody.
            SetupCharacterModel(model, null);
            FighterModelController.ApplyFormParts(model.transform, "BASE");
            // Cosmetic only, never collides.
            foreach (HurtBox hurtBox in model.GetComponentsInChildren<HurtBox>(true))
                Object.DestroyImmediate(hurtBox);
            // Hurtboxes are destroyed before their groups so no HurtBox is left pointing at a
            // removed group.
            foreach (HurtBoxGroup group in model.GetComponentsInChildren<HurtBoxGroup>(true))
                Object.DestroyImmediate(group);
            return model;
        }

        /// <summary>Creates a body prefab for a fighter. <paramref name="modelOffsetY"/> shifts the
        /// whole model down so a base model whose feet sit at its origin stands on the real
        /// ground instead of floating around the chest.</summary>
        public static GameObject CreateBody(string bodyName, GameObject modelSource, float modelOffsetY,
            float modelHeight = DefaultModelHeight)
        {
            // --- Body shell, cloned from Commando ---
            GameObject commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            // The body is cloned with network registration so it can be spawned across clients.
            GameObject body = PrefabAPI.InstantiateClone(commando, bodyName, true);
            NetworkIdentity identity = body.GetComponent<NetworkIdentity>();
            // Local authority lets the owning client drive this body's movement.
            identity.localPlayerAuthority = true;

            // --- Strip everything that was built around Commando's soldier model ---
            DestroyChild(body.transform, "ModelBase");
            DestroyChild(body.transform, "CameraPivot");
            DestroyChild(body.transform, "AimOrigin");

            GameObject modelBase = new GameObject("ModelBase");
            modelBase.transform.SetParent(body.transform, false);
            // A negative offset lowers the model; the pivot and aim origin follow since they are
            // children of ModelBase.
            modelBase.transform.localPosition = new Vector3(0f, modelOffsetY, 0f);

            GameObject cameraPivot = new GameObject("CameraPivot");
            cameraPivot.transform.SetParent(modelBase.transform, false);
            // Camera pivot sits at 89% of height, e.g. 1.6 up for the default 1.8.
            cameraPivot.transform.localPosition = new Vector3(0f, modelHeight * 0.89f, 0f);

            GameObject aimOrigin = new GameObject("AimOrigin");
            aimOrigin.transform.SetParent(modelBase.transform, false);
            // Aim origin sits at 78% of height, e.g. about 1.4 up for the default 1.8.
            aimOrigin.transform.localPosition = new Vector3(0f, modelHeight * 0.78f, 0f);

            GameObject model = PrefabAPI.InstantiateClone(modelSource, bodyName + "Model", false);
            model.transform.SetParent(modelBase.transform, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;

            // --- Re-point the body at the new model, don't let It drive any of the soldier's glue ---
            CharacterBody characterBody = body.GetComponent<CharacterBody>();
            CharacterDirection direction = body.GetComponent<CharacterDirection>();
            HealthComponent health = body.GetComponent<HealthComponent>();

            // The rotator only ever turns this one transform, so its forward is the whole deal.
            direction.targetTransform = modelBase.transform;
            // These are cleared so direction does not read Commando's animator or root motion,
            // which were destroyed with its model.
            direction.overrideAnimatorForwardTransform = null;
            direction.rootMotionAccumulator = null;
            direction.modelAnimator = model.GetComponentInChildren<Animator>();
            direction.driveFromRootRotation = false;
            // 720 degrees per second lets the model turn fully around in half a second.
            direction.turnSpeed = 720f;

            // Game aims from here and the camera orbits here.
            characterBody.aimOriginTransform = aimOrigin.transform;
            characterBody.bodyFlags = CharacterBody.BodyFlags.HasBackstabPassive;
            characterBody.rootMotionInMainState = false;
            characterBody.hullClassification = HullClassification.Human;

            CameraTargetParams cameraParams = body.GetComponent<CameraTargetParams>();
            // Commando's camera pivot was destroyed, so the camera must be pointed at the new one
            // when the component exists.
            if (cameraParams)
                cameraParams.cameraPivotTransform = cameraPivot.transform;

            ModelLocator modelLocator = body.GetComponent<ModelLocator>();
            modelLocator.modelTransform = model.transform;
            modelLocator.modelBaseTransform = modelBase.transform;
            modelLocator.autoUpdateModelTransform = true;
            modelLocator.dontDetatchFromParent = false;
            modelLocator.dontReleaseModelOnDeath = false;
            modelLocator.noCorpse = false;
            modelLocator.normalizeToFloor = false;
            modelLocator.preserveModel = false;

            // --- Model, markers and hurtbox ---
            SetupCharacterModel(model, characterBody);
            // Runs after the model is parented so the hurtbox is built on the final model.
            SetupHurtBoxes(model, health, modelHeight);

            // --- States: our own state machine and death, not the soldier's corpse ---
            foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>())
            {
                // Only the machine named "Body" gets the new main state; other machines keep
                // Commando's.
                if (machine.customName == "Body")
                    machine.mainStateType = new SerializableEntityStateType(typeof(FighterMainState));
            }
            CharacterDeathBehavior death = body.GetComponent<CharacterDeathBehavior>();
            if (death)
                death.deathState = new SerializableEntityStateType(typeof(FighterDeathState));
            return body;
        }

        static void SetupCharacterModel(GameObject model, CharacterBody body)
        {
            // Reused when the source model already carries one, so settings here overwrite its
            // values.
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (!characterModel)
                characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.autoPopulateLightInfos = true;
            characterModel.invisibilityCount = 0;
            if (!characterModel.itemDisplayRuleSet)
                characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();

            // Re-key the material shader so the body isn't shadowless and pitch black.
            FighterMaterials.ConvertModel(model);

            // The character model only gets the mesh renderers, never particles, trails,
            // lines or emitters.
            List<CharacterModel.RendererInfo> infos = new List<CharacterModel.RendererInfo>();
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, trail and line renderers are skipped so overlays and skin materials
                // touch only the mesh renderers.
                if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer)
                    continue;
                if (FighterMaterials.IsEmitter(renderer))
                    continue;
                infos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = renderer.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                });
            }
            characterModel.baseRendererInfos = infos.ToArray();

            // Updates outside the camera frustum.
            foreach (SkinnedMeshRenderer skinned in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Without this, a skinned mesh whose root bone leaves its bounds could stop
                // animating or vanish at screen edges.
                skinned.updateWhenOffscreen = true;
                skinned.quality = SkinQuality.Bone4;
            }

            if (!model.GetComponent<HelperBoneDriver>())
                model.AddComponent<HelperBoneDriver>();
            if (!model.GetComponent<FollowerRigDriver>())
                model.AddComponent<FollowerRigDriver>();
            if (!model.GetComponent<TailMotion>())
                model.AddComponent<TailMotion>();

            if (!model.GetComponent<ChildLocator>())
            {
                ChildLocator locator = model.AddComponent<ChildLocator>();
                // Give the locator an empty transform list instead of none.
                FieldInfo field = typeof(ChildLocator).GetField("transformPairs",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // Only set when the field exists and is null; an existing array is left alone.
                if (field != null && field.GetValue(locator) == null)
                    field.SetValue(locator, System.Array.CreateInstance(field.FieldType.GetElementType(), 0));
            }
        }

        /// <summary>Model height used when a fighter gives none.</summary>
        const float DefaultModelHeight = 1.8f;

        static void SetupHurtBoxes(GameObject model, HealthComponent health, float height)
        {
            HurtBoxGroup group = model.AddComponent<HurtBoxGroup>();

            // Base models ship their own collider. Add one if they don't.
            CapsuleCollider capsule = model.GetComponentInChildren<CapsuleCollider>();
            // When the model has no capsule, one is centred at half height; e.g. default 1.8 gives
            // radius 0.5, since 0.36 is below the 0.5 floor.
            if (!capsule)
            {
                GameObject visual = new GameObject("MainHurtbox");
                visual.transform.SetParent(model.transform, false);
                visual.transform.localPosition = new Vector3(0f, height * 0.5f, 0f);
                capsule = visual.AddComponent<CapsuleCollider>();
                capsule.radius = Mathf.Max(0.5f, height * 0.2f);
                capsule.height = height;
                capsule.direction = 1;
            }
            // The entityPrecise layer is what the game's hit checks look for hurtboxes on.
            capsule.gameObject.layer = LayerIndex.entityPrecise.intVal;

            HurtBox hurtBox = capsule.gameObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            hurtBox.isBullseye = true;
            hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
            hurtBox.hurtBoxGroup = group;
            hurtBox.indexInGroup = 0;
            // The single hurtbox is both main and bullseye, matching its index 0 and a bullseye
            // count of 1.
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;
        }

        static void DestroyChild(Transform parent, string childName)
        {
            Transform child = parent.Find(childName);
            if (child)
                Object.DestroyImmediate(child.gameObject);
        }

        /// <summary>
        /// Looked up once by reflection; may be null if the field is absent, which would make
        /// SetValue throw.
        /// </summary>
        static readonly FieldInfo SkillFamilyField = typeof(GenericSkill)
            .GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>Creates a skill family for a slot, registers it with the game's content,
        /// and points the slot at it before its first awake.</summary>
        public static SkillFamily CreateSkillFamily(GenericSkill slot, string familyName)
        {
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = familyName;
            family.variants = new SkillFamily.Variant[0];
            family.defaultVariantIndex = 0;
            // Registered so the skill catalog knows the family.
            ContentAddition.AddSkillFamily(family);
            // Setting the field directly, before the slot awakes, makes the slot pick up this
            // family.
            if (slot)
                SkillFamilyField.SetValue(slot, family);
            return family;
        }

        /// <summary>Adds a skill as the next variant of a family.</summary>
        public static void AddVariant(SkillFamily family, SkillDef skillDef)
        {
            int index = family.variants.Length;
            // Grows by one each call, so variants keep the order they were added in.
            System.Array.Resize(ref family.variants, index + 1);
            family.variants[index] = new SkillFamily.Variant
            {
                skillDef = skillDef,
                viewableNode = new ViewablesCatalog.Node(skillDef.skillNameToken, false, null)
            };
        }

        /// <summary>
        /// Registers skins for the body model and its display dummy in one place, so both can
        /// read the active skin index and show the right palette.
        /// </summary>
        public static SkinDef[] AddSkins(GameObject bodyModel, GameObject displayModel,
            (string id, string name, Sprite icon)[] skins)
        {
            SkinDef[] defs = new SkinDef[skins.Length];
            for (int i = 0; i < skins.Length; i++)
            {
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = skins[i].name;
                skin.nameToken = skins[i].name;
                skin.icon = skins[i].icon;
                skin.rootObject = bodyModel;
                skin.baseSkins = new SkinDef[0];
                // All skins share the body's base renderer infos array rather than copies.
                skin.rendererInfos = bodyModel.GetComponent<CharacterModel>().baseRendererInfos;
                skin.gameObjectActivations = new SkinDef.GameObjectActivation[0];
                skin.meshReplacements = new SkinDef.MeshReplacement[0];
                skin.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0];
                skin.minionSkinReplacements = new SkinDef.MinionSkinReplacement[0];
                defs[i] = skin;
            }

            string[] ids = new string[skins.Length];
            for (int i = 0; i < skins.Length; i++)
                ids[i] = skins[i].id;

            // Both models get the same SkinDef array and id list, so a skin index means the same
            // skin on each.
            foreach (GameObject owner in new[] { bodyModel, displayModel })
            {
                ModelSkinController controller = owner.GetComponent<ModelSkinController>();
                if (!controller)
                    controller = owner.AddComponent<ModelSkinController>();
                controller.skins = defs;
                controller.DelayLoadingAnimatorUntilMaterialsHaveCompleted = false;

                FighterSkinParts parts = owner.GetComponent<FighterSkinParts>();
                if (!parts)
                    parts = owner.AddComponent<FighterSkinParts>();
                parts.skinIds = ids;
            }
            return defs;
        }
    }
}
