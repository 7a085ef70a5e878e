// Stand-in for the game's own assets: plain prefabs, materials and the shader built in code under the keys the plug-in loads.
using System;
using System.Reflection;
using EntityStates;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public static class StandInAssets
    {
        public const string HGStandardShaderName = "Hopoo Games/Deferred/Standard";
        public const string CloudRemapShaderName = "Hopoo Games/FX/Cloud Remap";

        // Puts every game asset the plug-in loads into the engine's key table.
        public static void Register()
        {
            Addressables.Register("RoR2/Base/Shaders/HGStandard.shader", () => Shader.Find(HGStandardShaderName));

            // Each of these is an untextured material on the cloud-remap shader with a single
            // tint, whatever shader and textures the game's own material under that key uses.
            FxMaterial("RoR2/Base/Captain/matCaptainBodyArmorShield.mat", new Color(0.4f, 0.8f, 1f, 0.5f));
            FxMaterial("RoR2/Base/Common/VFX/DustNSmoke/matGenericDustImpactCloud.mat", new Color(0.6f, 0.55f, 0.45f, 0.8f));
            FxMaterial("RoR2/Base/Common/VFX/DustNSmoke/matOpaqueDustLarge.mat", new Color(0.55f, 0.5f, 0.42f, 1f));
            FxMaterial("RoR2/Base/Common/VFX/matFireStaticLarge.mat", new Color(1f, 0.6f, 0.2f, 1f));
            FxMaterial("RoR2/Base/Common/VFX/matGlow1Soft.mat", Color.white);
            FxMaterial("RoR2/Base/Common/VFX/matLightningLongBlue.mat", new Color(0.4f, 0.7f, 1f, 1f));
            FxMaterial("RoR2/Base/Common/VFX/matTracerBright.mat", new Color(1f, 0.95f, 0.8f, 1f));
            FxMaterial("RoR2/Base/Common/matEnergyShield.mat", new Color(0.3f, 0.6f, 1f, 0.4f));
            FxMaterial("RoR2/Base/GainArmor/matElephantShield.mat", new Color(0.5f, 0.8f, 0.6f, 0.4f));
            FxMaterial("RoR2/Base/Huntress/matHuntressFlashBright.mat", new Color(1f, 1f, 1f, 0.9f));
            FxMaterial("RoR2/Base/Titan/matTitanBeam.mat", new Color(1f, 0.5f, 0.2f, 1f));

            Effect("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab", 2f);
            Effect("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab", 1f);
            Effect("RoR2/Base/Common/VFX/OmniImpactVFX.prefab", 1f);
            Effect("RoR2/Base/Common/VFX/OmniImpactVFXLarge.prefab", 1.5f);
            Effect("RoR2/Base/Huntress/HuntressBlinkEffect.prefab", 1f);
            Effect("RoR2/Base/JumpBoost/BoostJumpEffect.prefab", 1f);
            Effect("RoR2/Base/Loader/LoaderGroundSlam.prefab", 2f);
            Effect("RoR2/Base/Loader/LoaderSwingBasic.prefab", 0.5f);
            Effect("RoR2/Base/Loader/OmniImpactVFXLoader.prefab", 1f);
            Effect("RoR2/Base/Loader/OmniImpactVFXLoaderLightning.prefab", 1f);
            Effect("RoR2/Base/Mage/MuzzleflashMageLightningLarge.prefab", 0.5f);

            Addressables.Register("RoR2/Base/Mage/MageLightningboltGhost.prefab", () => Ghost("MageLightningboltGhost"));
            Addressables.Register("RoR2/Base/Mage/MageLightningboltBasic.prefab", () => MageBolt("MageLightningboltBasic",
                Load<GameObject>("RoR2/Base/Mage/MageLightningboltGhost.prefab")));
            Addressables.Register("RoR2/Base/Mage/MageFireboltBasic.prefab", () => MageBolt("MageFireboltBasic", Ghost("MageFireboltGhost")));

            Addressables.Register("RoR2/Base/Loader/LoaderBody.prefab", () => SurvivorBody("LoaderBody", "mdlLoader", "LOADER_BODY_NAME", true));
            Addressables.Register("RoR2/Base/Commando/CommandoBody.prefab", () => SurvivorBody("CommandoBody", "mdlCommandoDualies", "COMMANDO_BODY_NAME", false));
            Addressables.Register("RoR2/Base/Loader/LoaderDisplay.prefab", () => Display("LoaderDisplay", "mdlLoader"));
            Addressables.Register("RoR2/Base/Lemurian/LemurianBody.prefab", () => SurvivorBody("LemurianBody", "mdlLemurian", "LEMURIAN_BODY_NAME", false));
            Addressables.Register("RoR2/Base/Golem/GolemBody.prefab", () => SurvivorBody("GolemBody", "mdlGolem", "GOLEM_BODY_NAME", false));
            Addressables.Register("RoR2/Base/Lemurian/LemurianMaster.prefab", () => Master("LemurianMaster", "RoR2/Base/Lemurian/LemurianBody.prefab"));
            Addressables.Register("RoR2/Base/Golem/GolemMaster.prefab", () => Master("GolemMaster", "RoR2/Base/Golem/GolemBody.prefab"));
        }

        private static T Load<T>(string key) where T : UnityEngine.Object
        {
            return Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
        }

        private static string FileName(string key)
        {
            int slash = key.LastIndexOf('/');
            int dot = key.LastIndexOf('.');
            return key.Substring(slash + 1, (dot > slash ? dot : key.Length) - slash - 1);
        }

        // A new prefab root: kept under the engine's prefab holder, so it stays inactive until instantiated.
        private static GameObject NewPrefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(StandIn.PrefabHolder, false);
            return go;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        private static void FxMaterial(string key, Color color)
        {
            Addressables.Register(key, () =>
            {
                Shader shader = Shader.Find(CloudRemapShaderName);
                var material = new Material(shader) { name = FileName(key) };
                material.color = color;
                return material;
            });
        }

        private static Material BodyMaterial(string name, Color color)
        {
            var material = new Material(Shader.Find(HGStandardShaderName)) { name = name };
            material.color = color;
            return material;
        }

        private static void Effect(string key, float duration)
        {
            Addressables.Register(key, () =>
            {
                GameObject effect = NewPrefab(FileName(key));
                var component = effect.AddComponent<EffectComponent>();
                component.applyScale = true;
                var vfx = effect.AddComponent<VFXAttributes>();
                vfx.vfxPriority = VFXAttributes.VFXPriority.Medium;
                vfx.vfxIntensity = VFXAttributes.VFXIntensity.Medium;
                effect.AddComponent<DestroyOnTimer>().duration = duration;
                GameObject particles = Child(effect, "Particles", Vector3.zero);
                // Each effect is one particle system using the glow material, unlike the game's
                // authored effects.
                particles.AddComponent<ParticleSystem>();
                particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = Load<Material>("RoR2/Base/Common/VFX/matGlow1Soft.mat");
                return effect;
            });
        }

        private static GameObject Ghost(string name)
        {
            GameObject ghost = NewPrefab(name);
            ghost.AddComponent<ProjectileGhostController>();
            var vfx = ghost.AddComponent<VFXAttributes>();
            vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
            vfx.vfxIntensity = VFXAttributes.VFXIntensity.Low;
            GameObject flare = Child(ghost, "Flare", Vector3.zero);
            flare.AddComponent<ParticleSystem>();
            flare.GetComponent<ParticleSystemRenderer>().sharedMaterial = Load<Material>("RoR2/Base/Common/VFX/matGlow1Soft.mat");
            return ghost;
        }

        private static GameObject MageBolt(string name, GameObject ghost)
        {
            GameObject bolt = NewPrefab(name);
            bolt.layer = LayerIndex.projectile.intVal;
            bolt.AddComponent<NetworkIdentity>();
            var rigidbody = bolt.AddComponent<Rigidbody>();
            rigidbody.useGravity = false;
            var sphere = bolt.AddComponent<SphereCollider>();
            sphere.radius = 0.3f;
            bolt.AddComponent<TeamFilter>();
            var controller = bolt.AddComponent<ProjectileController>();
            controller.ghostPrefab = ghost;
            controller.procCoefficient = 1f;
            controller.startSound = "Play_mage_m1_shoot";
            bolt.AddComponent<ProjectileDamage>();
            var simple = bolt.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = 80f;
            simple.lifetime = 5f;
            var explosion = bolt.AddComponent<ProjectileImpactExplosion>();
            explosion.blastRadius = 2f;
            explosion.blastDamageCoefficient = 1f;
            explosion.blastProcCoefficient = 1f;
            explosion.lifetime = 4f;
            explosion.destroyOnEnemy = true;
            explosion.destroyOnWorld = true;
            explosion.impactOnWorld = true;
            explosion.falloffModel = BlastAttack.FalloffModel.None;
            explosion.impactEffect = Load<GameObject>("RoR2/Base/Common/VFX/OmniImpactVFX.prefab");
            return bolt;
        }

        private static SkillFamily DefaultFamily(string name)
        {
            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = name;
            skill.skillName = name;
            skill.skillNameToken = name.ToUpperInvariant() + "_NAME";
            skill.activationStateMachineName = "Weapon";
            skill.activationState = new SerializableEntityStateType(typeof(Idle));
            skill.baseMaxStock = 1;
            skill.baseRechargeInterval = 1f;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = skill } };
            return family;
        }

        private static GenericSkill Slot(GameObject body, string name)
        {
            var slot = body.AddComponent<GenericSkill>();
            slot.skillName = name;
            FieldInfo familyField = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            familyField?.SetValue(slot, DefaultFamily(body.name + name));
            return slot;
        }

        private static void SetChildren(ChildLocator locator, params (string name, Transform transform)[] pairs)
        {
            var list = new ChildLocator.NameTransformPair[pairs.Length];
            for (int i = 0; i < pairs.Length; i++)
                list[i] = new ChildLocator.NameTransformPair { name = pairs[i].name, transform = pairs[i].transform };
            FieldInfo field = typeof(ChildLocator).GetField("transformPairs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            field?.SetValue(locator, list);
        }

        // The model: skinned renderer, animator, character model, child locator, hurt boxes and hit boxes.
        private static GameObject Model(GameObject parent, string modelName, CharacterBody body)
        {
            GameObject model = Child(parent, modelName, new Vector3(0f, -0.9f, 0f));
            var animator = model.AddComponent<Animator>();
            GameObject mesh = Child(model, modelName + "Mesh", Vector3.zero);
            // The renderer gets no mesh and the Animator above gets no controller, unlike the
            // game's models.
            var renderer = mesh.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMaterial = BodyMaterial("mat" + modelName.Substring(3), new Color(0.8f, 0.75f, 0.6f));
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = renderer.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false
                }
            };

            GameObject root = Child(model, "ROOT", Vector3.zero);
            GameObject chest = Child(root, "chest", new Vector3(0f, 1.3f, 0f));
            GameObject head = Child(chest, "head", new Vector3(0f, 0.4f, 0f));
            GameObject handL = Child(chest, "hand.l", new Vector3(-0.5f, -0.2f, 0.2f));
            GameObject handR = Child(chest, "hand.r", new Vector3(0.5f, -0.2f, 0.2f));
            var childLocator = model.AddComponent<ChildLocator>();
            // Every body gets the same plain transforms, and the Loader's mech-hand, swing and
            // muzzle names all point at the two hands rather than at the game's rigged bones.
            SetChildren(childLocator,
                ("Base", model.transform),
                ("Chest", chest.transform),
                ("Head", head.transform),
                ("HandL", handL.transform),
                ("HandR", handR.transform),
                ("MechHandL", handL.transform),
                ("MechHandR", handR.transform),
                ("SwingLeft", handL.transform),
                ("SwingRight", handR.transform),
                ("MuzzleLeft", handL.transform),
                ("MuzzleRight", handR.transform));

            if (body)
            {
                GameObject hurtBoxObject = Child(model, "MainHurtBox", new Vector3(0f, 0.9f, 0f));
                hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
                var capsule = hurtBoxObject.AddComponent<CapsuleCollider>();
                capsule.radius = 0.5f;
                capsule.height = 1.8f;
                capsule.direction = 1;
                var hurtBox = hurtBoxObject.AddComponent<HurtBox>();
                hurtBox.healthComponent = body.GetComponent<HealthComponent>();
                hurtBox.isBullseye = true;
                hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
                hurtBox.indexInGroup = 0;
                var group = model.AddComponent<HurtBoxGroup>();
                hurtBox.hurtBoxGroup = group;
                group.hurtBoxes = new[] { hurtBox };
                group.mainHurtBox = hurtBox;
                group.bullseyeCount = 1;

                // Only one hit box is made, and the HitBoxGroup below gets no name and no list of
                // hit boxes, unlike the game's bodies.
                GameObject hitBoxObject = Child(model, "PunchHitBox", new Vector3(0f, 1f, 1.5f));
                hitBoxObject.transform.localScale = new Vector3(2.5f, 2.5f, 3f);
                hitBoxObject.AddComponent<HitBox>();
                model.AddComponent<HitBoxGroup>();
            }
            return model;
        }

        // A survivor body in the game's usual shape.
        private static GameObject SurvivorBody(string name, string modelName, string nameToken, bool loader)
        {
            GameObject bodyObject = NewPrefab(name);
            bodyObject.layer = LayerIndex.playerBody.intVal;
            bodyObject.AddComponent<NetworkIdentity>();
            var capsule = bodyObject.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = 1.82f;
            capsule.direction = 1;
            var rigidbody = bodyObject.AddComponent<Rigidbody>();
            rigidbody.isKinematic = true;
            rigidbody.useGravity = false;
            bodyObject.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
            bodyObject.AddComponent<TeamComponent>();
            var body = bodyObject.AddComponent<CharacterBody>();
            body.baseNameToken = nameToken;
            body.subtitleNameToken = nameToken.Replace("_NAME", "_SUBTITLE");
            // The lemurian and golem bodies are also built by this method, so they get commando's
            // survivor numbers, unlike the game, where a golem starts with 480 health.
            body.baseMaxHealth = loader ? 160f : 110f;
            body.levelMaxHealth = loader ? 48f : 33f;
            body.baseRegen = 2.5f;
            body.levelRegen = 0.5f;
            body.baseDamage = 12f;
            body.levelDamage = 2.4f;
            body.baseArmor = loader ? 20f : 0f;
            body.baseMoveSpeed = 7f;
            body.baseAcceleration = 80f;
            body.baseJumpPower = 15f;
            body.baseJumpCount = 1;
            body.baseCrit = 1f;
            body.bodyColor = loader ? new Color(0.9f, 0.8f, 0.3f) : new Color(0.9f, 0.6f, 0.2f);
            // A blank 4x4 texture stands in for the game's portrait.
            body.portraitIcon = new Texture2D(4, 4) { name = "tex" + name + "Icon" };
            bodyObject.AddComponent<HealthComponent>();
            bodyObject.AddComponent<CharacterMotor>();
            bodyObject.AddComponent<InputBankTest>();
            var skillLocator = bodyObject.AddComponent<SkillLocator>();
            // Each slot holds a one-variant family whose placeholder skill only puts the Weapon
            // machine in Idle, unlike the game's bodies, whose slots carry their real skills.
            skillLocator.primary = Slot(bodyObject, "Primary");
            skillLocator.secondary = Slot(bodyObject, "Secondary");
            skillLocator.utility = Slot(bodyObject, "Utility");
            skillLocator.special = Slot(bodyObject, "Special");

            var bodyMachine = bodyObject.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(SpawnTeleporterState));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = bodyObject.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            if (loader) bodyObject.AddComponent<LoaderStaticChargeComponent>();

            GameObject modelBase = Child(bodyObject, "ModelBase", Vector3.zero);
            GameObject model = Model(modelBase, modelName, body);
            GameObject aimOrigin = Child(bodyObject, "AimOrigin", new Vector3(0f, 0.8f, 0f));
            body.aimOriginTransform = aimOrigin.transform;
            var modelLocator = bodyObject.AddComponent<ModelLocator>();
            modelLocator.modelTransform = model.transform;
            modelLocator.modelBaseTransform = modelBase.transform;
            var direction = bodyObject.AddComponent<CharacterDirection>();
            direction.targetTransform = modelBase.transform;
            direction.modelAnimator = model.GetComponent<Animator>();

            GameObject pivot = Child(bodyObject, "CameraPivot", new Vector3(0f, 1.2f, 0f));
            var cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
            cameraParams.name = loader ? "ccpLoader" : "ccpStandard";
            cameraParams.standardLocalCameraPos = loader ? new Vector3(0f, 0f, -12f) : new Vector3(0f, 0f, -10f);
            var targetParams = bodyObject.AddComponent<CameraTargetParams>();
            targetParams.cameraParams = cameraParams;
            targetParams.cameraPivotTransform = pivot.transform;
            return bodyObject;
        }

        // A monster's master: the body it spawns and its AI.
        private static GameObject Master(string name, string bodyKey)
        {
            GameObject master = NewPrefab(name);
            master.AddComponent<CharacterMaster>().bodyPrefab = Load<GameObject>(bodyKey);
            // A bare BaseAI only: unlike the game's masters, no AISkillDriver components are
            // added, so the AI has no skill rules.
            master.AddComponent<RoR2.CharacterAI.BaseAI>();
            return master;
        }

        // The character-select display: a root holding the posed model.
        private static GameObject Display(string name, string modelName)
        {
            GameObject display = NewPrefab(name);
            Model(display, modelName, null);
            return display;
        }
    }
}
