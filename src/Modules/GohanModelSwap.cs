/*
 * Replaces a fighter body prefab's existing model with one instantiated from the fighter's asset
 * bundle, and builds a matching lobby display prefab from the same bundle. SetupBody loads bundles
 * through a per-file cache and converts the bundle's materials. It then scales and grounds the new
 * model against the body's capsule, and adds the hurtbox, child locator and default skin that the
 * game's components read. def.hasCustomModel is set true only after the body model is installed.
 * At runtime Apply and UpdateAnimator check that flag through the controller's FighterDef and find
 * the model through the ModelLocator that SetupBody repointed. Apply switches form mesh groups and
 * avatars, while UpdateAnimator writes flight, speed and arm-layer values into the Animator each
 * frame, keeping its smoothing state on the controller.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using R2API;
using RoR2;
using GohanMod.Components;

namespace GohanMod.Modules
{
    /// <summary>
    /// Installs the authored character model in place of the body's stand-in mesh, loaded from
    /// the model bundle. Materials are converted to the game's HGStandard shader.
    /// </summary>
    public static class GohanModelSwap
    {
        /// <summary>Standing height (foot to crown) of the stock stand-in; the model is scaled to match.</summary>
        public const float ReferenceHeight = 1.75f;

        // Explicit cache so Unity's fake-null AssetBundle objects (file missing on disk) don't retry forever.
        static readonly System.Collections.Generic.Dictionary<string, AssetBundle> bundles = new System.Collections.Generic.Dictionary<string, AssetBundle>();
        /// <summary>
        /// Reflection handle to ChildLocator's non-public transformPairs array; if the field does
        /// not exist this is null, and SetupModelComponents then leaves the locator without pairs.
        /// </summary>
        static readonly System.Reflection.FieldInfo transformPairsField = typeof(ChildLocator).GetField("transformPairs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Set before the load is attempted, so the shared bundle is tried once per process even
        /// when its file is missing.
        /// </summary>
        static bool sharedLoaded;
        static bool materialsConverted;
        /// <summary>
        /// Static, so a single throttle is shared by every controller that logs animator debug
        /// output.
        /// </summary>
        static float debugTimer;

        /// <summary>
        /// Bundle files are looked up in the folder that holds the plugin assembly.
        /// </summary>
        static string Dir => Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

        static AssetBundle LoadBundle(string file)
        {
            // A cached null counts as a hit, so a missing file is probed only on the first
            // request.
            if (bundles.TryGetValue(file, out var cached)) return cached;
            string path = Path.Combine(Dir, file);
            var ab = File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
            // Null results are cached too, which is what stops repeated disk checks for absent
            // files.
            bundles[file] = ab;
            return ab;
        }

        static void EnsureShared()
        {
            if (sharedLoaded) return;
            sharedLoaded = true;
            // Beyond the log line, loading this bundle puts it in the cache, where the
            // display-controller fallback in SetupBody searches it.
            var shared = LoadBundle("dbzanims");
            if (shared) GohanPlugin.Log.LogInfo("[DBZ] Shared animation bundle loaded.");
        }

        public static void SetupBody(FighterDef def, GameObject bodyPrefab, ref GameObject displayPrefab)
        {
            // Cleared first so every early return below leaves the flag false, and Apply and
            // UpdateAnimator then do nothing for this fighter.
            def.hasCustomModel = false;
            EnsureShared();

            AssetBundle bundle = LoadBundle(def.bundleFile);
            // Unity's bool conversion treats both a null entry and a failed load as missing.
            if (!bundle)
            {
                GohanPlugin.Log.LogWarning($"[{def.key}] Model bundle '{def.bundleFile}' not found; using stand-in body.");
                return;
            }

            GameObject prefab = bundle.LoadAsset<GameObject>(def.modelName);
            // Avatars keep the order of avatarNames, and a name that is not found becomes a null
            // entry; index 0 becomes the default skin's avatar.
            def.avatars = def.avatarNames.Select(n => bundle.LoadAsset<Avatar>(n)).ToArray();

            RuntimeAnimatorController displayController = null;
            if (!string.IsNullOrEmpty(def.displayControllerName))
            {
                displayController = bundle.LoadAsset<RuntimeAnimatorController>(def.displayControllerName);
                if (!displayController)
                {
                    // Fallback: searches every cached bundle, including the shared animation
                    // bundle, and takes the first one that has a controller with that name.
                    foreach (AssetBundle b in bundles.Values)
                    {
                        displayController = b ? b.LoadAsset<RuntimeAnimatorController>(def.displayControllerName) : null;
                        if (displayController) break;
                    }
                }
            }

            // Only the prefab and the first avatar are required; later avatar entries may still be
            // null.
            if (!prefab || def.avatars.Length == 0 || !def.avatars[0])
            {
                GohanPlugin.Log.LogError($"[{def.key}] Model bundle is incomplete; using stand-in body.");
                return;
            }

            // The bundle's material assets are edited in place, so both the body model and the
            // display model below render with the converted shader.
            ConvertMaterials(bundle);

            var body = bodyPrefab.GetComponent<CharacterBody>();
            var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            Transform oldModel = modelLocator.modelTransform;
            // Falls back to the old model's parent, which requires an old model to exist when no
            // base transform is set.
            Transform modelBase = modelLocator.modelBaseTransform ? modelLocator.modelBaseTransform : oldModel.parent;

            var capsule = bodyPrefab.GetComponent<CapsuleCollider>();
            float capsuleHeight = capsule ? capsule.height * 0.95f : 1.8f;
            // Example: capsule height 2 gives 1.9, and 1.9 / 1.75 ≈ 1.086 at CharacterSize 1; a
            // CharacterSize of 3 is clamped to 2, giving ≈ 2.17; with no capsule, 1.8 / 1.75 ≈
            // 1.03.
            float modelScale = capsuleHeight / ReferenceHeight * Mathf.Clamp(GohanConfig.CharacterSize.Value, 0.5f, 2f);

            GameObject newModel = UnityEngine.Object.Instantiate(prefab, modelBase);
            newModel.name = def.modelName;
            // Place the model's feet at the bottom of the body's capsule.
            float footY = capsule ? capsule.center.y - capsule.height * 0.5f : -0.9f;
            // Example: center y 0 and height 2 give footY -1; that body-local point is taken to
            // world space and then into modelBase's space, so the model root lands on the capsule
            // bottom whatever offset modelBase has.
            Vector3 groundWorld = bodyPrefab.transform.TransformPoint(new Vector3(0f, footY, 0f));
            newModel.transform.localPosition = modelBase.InverseTransformPoint(groundWorld);
            newModel.transform.localRotation = Quaternion.identity;
            newModel.transform.localScale = Vector3.one * modelScale;
            // Removed immediately rather than at end of frame, so the prefab holds only the new
            // model during the setup steps that follow.
            if (oldModel) UnityEngine.Object.DestroyImmediate(oldModel.gameObject);

            // Must run before AddDefaultSkin, which reads the CharacterModel and renderer infos
            // added here; the prefab root must also carry an Animator, or the next line throws.
            SetupModelComponents(def, newModel, body);
            AddDefaultSkin(def, newModel, newModel.GetComponent<Animator>().runtimeAnimatorController, def.avatars[0]);

            // Apply and UpdateAnimator locate the model through this reference.
            modelLocator.modelTransform = newModel.transform;
            var characterDirection = bodyPrefab.GetComponent<CharacterDirection>();
            if (characterDirection) characterDirection.modelAnimator = newModel.GetComponent<Animator>();

            // Form 0 is the form shown when the body spawns.
            ShowForm(def, newModel.transform, 0);
            TailSway.Attach(newModel);
            CapeSway.Attach(newModel);
            DrawnSword.Attach(newModel);

            def.hasCustomModel = true;
            GohanPlugin.Log.LogInfo($"[{def.key}] Custom model installed (scale {modelScale:0.00}).");

            // Lobby/select display: identical geometry posed by the display controller.
            var temp = new GameObject($"{def.key}DisplayTemp");
            // Parented under a temporary root so the clone made below has the model as a child
            // named "<modelName>Display".
            GameObject displayModel = UnityEngine.Object.Instantiate(prefab, temp.transform);
            displayModel.name = def.modelName + "Display";
            displayModel.transform.localScale = Vector3.one * modelScale;
            var displayAnimator = displayModel.GetComponent<Animator>();
            // With no display controller found, the display keeps the controller that came with
            // the prefab.
            if (displayAnimator && displayController) displayAnimator.runtimeAnimatorController = displayController;
            ShowForm(def, displayModel.transform, 0);
            TailSway.Attach(displayModel);
            CapeSway.Attach(displayModel);
            var cm = displayModel.AddComponent<CharacterModel>();
            cm.baseRendererInfos = RendererInfos(displayModel);
            cm.autoPopulateLightInfos = true;
            // The clone is made without network registration; the temporary root is destroyed once
            // it has been copied.
            displayPrefab = PrefabAPI.InstantiateClone(temp, def.key + "Display", false);
            UnityEngine.Object.Destroy(temp);
            // Found by the name given above, because the clone keeps child names.
            Transform displayClone = displayPrefab.transform.Find(def.modelName + "Display");
            if (displayClone)
            {
                var displayCloneAnimator = displayClone.GetComponent<Animator>();
                // The skin is built on the clone so that its rootObject refers to the clone's own
                // model rather than the destroyed temporary one; the controller is null if the
                // clone has no Animator.
                AddDefaultSkin(def, displayClone.gameObject,
                    displayCloneAnimator ? displayCloneAnimator.runtimeAnimatorController : null, def.avatars[0]);
            }
        }

        static void ConvertMaterials(AssetBundle bundle)
        {
            var hg = GohanAssets.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader");
            // If the HGStandard shader can't be loaded, every material stays as authored.
            if (!hg) return;
            // Any material already on HGStandard is skipped, so running this again on the same
            // bundle changes nothing.
            foreach (Material m in bundle.LoadAllAssets<Material>())
            {
                if (m.shader == hg) continue;
                // Texture, tiling and the alpha-test keyword are read before the shader swap and
                // written back after, so the new shader gets the same base texture.
                Texture mainTex = m.mainTexture;
                Vector2 scale = m.mainTextureScale, offset = m.mainTextureOffset;
                bool cutout = m.IsKeywordEnabled("_ALPHATEST_ON");
                m.shader = hg;
                m.mainTexture = mainTex;
                m.mainTextureScale = scale;
                m.mainTextureOffset = offset;
                // White color leaves the texture untinted; ramp, specular and smoothness are
                // zeroed only where HGStandard exposes those properties.
                m.color = Color.white;
                if (m.HasProperty("_RampInfo")) m.SetFloat("_RampInfo", 0f);
                if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 0f);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0f);
                if (cutout)
                {
                    // Alpha-tested materials use HGStandard's cutout property and keyword together.
                    if (m.HasProperty("_EnableCutout")) m.SetFloat("_EnableCutout", 1f);
                    m.EnableKeyword("CUTOUT");
                    // Cutoff 0.5 discards pixels whose alpha is below half.
                    if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0.5f);
                }
            }
        }

        static CharacterModel.RendererInfo[] RendererInfos(GameObject model)
        {
            // Only skinned mesh renderers are listed, inactive ones included, so form groups that
            // are hidden later still get entries; each renderer's current shared material becomes
            // its default.
            return model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => new CharacterModel.RendererInfo
            {
                renderer = r,
                defaultMaterial = r.sharedMaterial,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                ignoreOverlays = false
            }).ToArray();
        }

        /// <summary>
        /// Adds the components the game expects on a body model: CharacterModel, a main hurtbox
        /// on the precise entity layer with its HurtBoxGroup, and a ChildLocator for the bones.
        /// </summary>
        static void SetupModelComponents(FighterDef def, GameObject model, CharacterBody body)
        {
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.baseRendererInfos = RendererInfos(model);
            characterModel.autoPopulateLightInfos = true;
            // An empty rule set, so no item displays attach to this model.
            characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();

            var hurtboxObject = new GameObject("MainHurtbox");
            hurtboxObject.transform.SetParent(model.transform, false);
            // Hurtbox values are in model space, so the world size is scaled by modelScale; the
            // capsule is centered at half the model height so it spans feet to crown.
            hurtboxObject.transform.localPosition = new Vector3(0f, def.modelHeight * 0.5f, 0f);
            hurtboxObject.layer = LayerIndex.entityPrecise.intVal;
            var hurtboxCollider = hurtboxObject.AddComponent<CapsuleCollider>();
            hurtboxCollider.height = def.modelHeight;
            // Radius grows with height from a base of 0.35 at 1.65: a modelHeight of 1.8 gives
            // about 0.38.
            hurtboxCollider.radius = 0.35f * def.modelHeight / 1.65f;
            // Direction 1 stands the capsule along the Y axis.
            hurtboxCollider.direction = 1;
            var hurtbox = hurtboxObject.AddComponent<HurtBox>();
            hurtbox.healthComponent = body.GetComponent<HealthComponent>();
            hurtbox.isBullseye = true;
            hurtbox.damageModifier = HurtBox.DamageModifier.Normal;
            var hurtboxGroup = model.AddComponent<HurtBoxGroup>();
            hurtbox.hurtBoxGroup = hurtboxGroup;
            hurtbox.indexInGroup = 0;
            hurtboxGroup.hurtBoxes = new[] { hurtbox };
            hurtboxGroup.mainHurtBox = hurtbox;
            // A single hurtbox is both the group's main hurtbox and its only bullseye, at index 0.
            hurtboxGroup.bullseyeCount = 1;

            var childLocator = model.AddComponent<ChildLocator>();
            Transform[] bones = model.GetComponentsInChildren<Transform>(true);
            // Tries the candidate names in order and returns the first bone that matches one of
            // them exactly, so earlier names win; returns null if none match.
            Transform Find(string[] names) => names.Select(n => bones.FirstOrDefault(t => t.name == n)).FirstOrDefault(t => t);
            Transform handL = Find(def.handLBoneNames);
            Transform handR = Find(def.handRBoneNames);
            Transform chest = Find(def.chestBoneNames);
            Transform head = Find(def.headBoneNames);
            // The swing points reuse the hand bones and MuzzleLaser reuses the chest; any pair
            // whose bone was not found is dropped.
            var pairs = new[]
            {
                Pair("HandL", handL),
                Pair("HandR", handR),
                Pair("SwingLeft", handL),
                Pair("SwingRight", handR),
                Pair("Chest", chest),
                Pair("Head", head),
                Pair("MuzzleLaser", chest),
                Pair("Base", model.transform)
            }.Where(p => p.transform).ToArray();
            transformPairsField?.SetValue(childLocator, pairs);
        }

        /// <summary>Gives the model a single default skin bound to the given controller and avatar.</summary>
        static void AddDefaultSkin(FighterDef def, GameObject model, RuntimeAnimatorController controller, Avatar avatar)
        {
            // Requires a CharacterModel on the model; its baseRendererInfos array itself is shared
            // with the skin params.
            var characterModel = model.GetComponent<CharacterModel>();
            var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            // Names include the model name, so the body skin and the display skin get distinct
            // names for the same fighter.
            skinParams.name = "sdp" + def.key + "Default_" + model.name;
            skinParams.rendererInfos = characterModel.baseRendererInfos;
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + def.key + "Default_" + model.name;
            skin.nameToken = def.tokenPrefix + "SKIN_DEFAULT";
            // Falls back to the shared portrait icon when the fighter has none.
            skin.icon = def.portrait ? def.portrait : GohanAssets.IconPortrait;
            skin.rootObject = model;
            skin.skinDefParams = skinParams;
            skin.baseSkins = new SkinDef[0];
            var skinController = model.AddComponent<ModelSkinController>();
            skinController.skins = new[] { skin };
            // The controller and avatar are stored on the skin controller; for the display clone
            // the controller can be null.
            skinController._animatorController = controller;
            skinController._avatar = avatar;
        }

        static ChildLocator.NameTransformPair Pair(string name, Transform t) => new ChildLocator.NameTransformPair { name = name, transform = t };

        /// <summary>Enables the given form's mesh group and disables the other form groups.</summary>
        internal static void ShowForm(FighterDef def, Transform model, int form)
        {
            // Only direct children whose names start with "Form_" are touched; each is active only
            // if it equals this form's group, and other children keep their state.
            string group = def.Form(form).group;
            foreach (Transform child in model)
                if (child.name.StartsWith("Form_")) child.gameObject.SetActive(child.name == group);
        }

        /// <summary>
        /// Applies a form's visuals: shows its mesh group and, if it uses a different avatar,
        /// swaps the animator's avatar and rebinds it.
        /// </summary>
        public static void Apply(GohanController controller, int form)
        {
            FighterDef def = controller ? controller.Def : null;
            // Nothing happens unless SetupBody installed the model.
            if (def == null || !def.hasCustomModel) return;
            ModelLocator locator = controller.GetComponent<ModelLocator>();
            if (!locator || !locator.modelTransform) return;
            Transform model = locator.modelTransform;
            ShowForm(def, model, form);
            var anim = model.GetComponent<Animator>();
            Avatar avatar = def.AvatarFor(form);
            // Rebinds only when the form has an avatar that differs from the current one, so
            // repeated calls for the same form leave the animator alone.
            if (anim && avatar && anim.avatar != avatar)
            {
                anim.avatar = avatar;
                anim.Rebind();
                controller.InvalidateBones();
            }
        }

        static void BlendLayer(Animator anim, string layer, float target)
        {
            int l = anim.GetLayerIndex(layer);
            // Missing layers (index -1) are skipped; the weight moves at 3 per second, so going
            // from 0 to 0.2 takes about 0.07 s.
            if (l >= 0) anim.SetLayerWeight(l, Mathf.MoveTowards(anim.GetLayerWeight(l), target, Time.deltaTime * 3f));
        }

        /// <summary>
        /// Drives the Animator each frame: is-flying from the body's state, a smoothed ground
        /// speed from displacement, the fast-flight flag, and the arm layer blends.
        /// </summary>
        public static void UpdateAnimator(GohanController controller)
        {
            FighterDef def = controller ? controller.Def : null;
            if (def == null || !def.hasCustomModel) return;
            ModelLocator locator = controller.GetComponent<ModelLocator>();
            Animator anim = locator && locator.modelTransform ? locator.modelTransform.GetComponent<Animator>() : null;
            if (!anim) return;

            FormSettings form = def.Form(controller.CurrentForm);

            // Flying means the body state machine's current state is Flight.
            bool flying = controller.bodyMachine && controller.bodyMachine.state is GohanMod.States.Flight;
            anim.SetBool("isFlying", flying);

            Vector3 pos = controller.transform.position;
            // Horizontal displacement since the previous call, measured against a position stored
            // per controller.
            Vector3 deltaXZ = pos - controller.animLastPos;
            controller.animLastPos = pos;
            deltaXZ.y = 0f;
            if (Time.deltaTime > 0f)
            {
                // Frame-rate-independent smoothing, capped at 60. Example: moving 0.2 units in
                // 0.02 s measures 10; the factor 1 - e^-0.2 ≈ 0.18 moves a previous speed of 0 to
                // about 1.8.
                controller.animSpeed = Mathf.Lerp(controller.animSpeed,
                    Mathf.Min(deltaXZ.magnitude / Time.deltaTime, 60f),
                    1f - Mathf.Exp(-10f * Time.deltaTime));
            }

            // isMoving and isGrounded are read back from the Animator and are not set in this
            // method.
            bool fast = anim.GetBool("isMoving") || controller.animSpeed > 4f;
            // Fast flight is suppressed for forms that fly upright.
            anim.SetBool("flyFast", flying && fast && !form.flyUpright);
            bool moving = anim.GetBool("isMoving");
            bool grounded = anim.GetBool("isGrounded");
            bool running = !flying && moving && grounded;
            bool airborne = !flying && !grounded;
            // Arms spread to 0.2 only while airborne and not flying; the guard layer uses the
            // form's run weight when running on the ground and 0.2 when airborne.
            BlendLayer(anim, "ArmSpread", flying ? 0f : airborne ? 0.2f : 0f);
            BlendLayer(anim, "ArmGuard", running ? form.runArmGuard : airborne ? 0.2f : 0f);

            // Debug: parameters plus per-layer state each tick (throttled).
            if (GohanConfig.DebugAnimator.Value && controller.body.hasEffectiveAuthority)
            {
                // The timer starts at 0, so the first enabled frame logs at once, and after that
                // at most every 3 seconds.
                debugTimer -= Time.deltaTime;
                if (debugTimer <= 0f)
                {
                    debugTimer = 3f;
                    var sb = new System.Text.StringBuilder();
                    sb.Append($"[{def.key}Anim] human={anim.isHuman} avatarValid={anim.avatar && anim.avatar.isValid} ctrl={(anim.runtimeAnimatorController ? anim.runtimeAnimatorController.name : "NONE")} layers={anim.layerCount}");
                    for (int l = 0; l < anim.layerCount; l++)
                    {
                        var info = anim.GetCurrentAnimatorStateInfo(l);
                        sb.Append($" | L{l} {anim.GetLayerName(l)} w={anim.GetLayerWeight(l):0.0} t={info.normalizedTime:0.00}");
                    }
                    sb.Append($" | isGrounded={anim.GetBool("isGrounded")} isMoving={anim.GetBool("isMoving")} isFlying={anim.GetBool("isFlying")}");
                    GohanPlugin.Log.LogInfo(sb.ToString());
                }
            }
        }
    }
}
