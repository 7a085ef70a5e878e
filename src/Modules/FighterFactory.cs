/*
 * Builds a playable character from a FighterDef by cloning the Loader body prefab and rewriting it
 * in place. Create runs the steps in a fixed order: body stats and camera, passive, the def's
 * setupSkills callback, pruning of extra skill slots, the controller and model swap, then
 * registration of the body and a new SurvivorDef. Make, UseCharges and AssignFamily build skill
 * defs and skill families, and each registers what it creates with ContentAddition. AssignFamily
 * writes the slot's family through the reflected SkillFamilyField.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.RecalculateStats;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.States;

namespace GohanMod.Modules
{
    /// <summary>
    /// Turns a <see cref="FighterDef"/> into a registered character: a survivor clone of
    /// the Loader (real skeleton, real skill bus, real netcode) with our components on it.
    /// </summary>
    public static class FighterFactory
    {
        /// <summary>
        /// Handle to GenericSkill's non-public family field, looked up once; AssignFamily uses it
        /// to put a new family on a slot.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SkillFamilyField =
            typeof(GenericSkill).GetField(
                "_skillFamily",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Recharge time in seconds that Make gives every skill whose state derives from
        /// FireVolley.
        /// </summary>
        public const float VolleyCooldown = 1.5f;

        /// <summary>
        /// Returns early with a logged error only when the Loader body is missing; a missing Loader
        /// display is tolerated further down.
        /// </summary>
        public static void Create(FighterDef def)
        {
            var loaderBody = GohanAssets.Load<GameObject>("RoR2/Base/Loader/LoaderBody.prefab");
            var loaderDisplay = GohanAssets.Load<GameObject>("RoR2/Base/Loader/LoaderDisplay.prefab");
            if (!loaderBody) { GohanPlugin.Log.LogError($"[{def.key}] Base skeleton missing; cannot be created on this game version."); return; }

            GohanBuffs.InitForms(def, null);

            // The third argument registers the clone for networking, which the display clone
            // further down does not get.
            def.bodyPrefab = PrefabAPI.InstantiateClone(loaderBody, def.bodyName, true);
            var body = def.bodyPrefab;
            SetupBody(def, body);
            SetupPassive(def, body);
            def.setupSkills?.Invoke(def, body);
            // Runs after setupSkills, so any GenericSkill that setupSkills added but did not place
            // in one of the locator's four slots is destroyed here.
            RemoveUnusedSkillSlots(body);
            body.AddComponent<GohanMod.Components.GohanController>();

            // The model swap can set displayPrefab through the ref; the Loader display is cloned
            // below only when it left the field empty.
            GohanModelSwap.SetupBody(def, body, ref def.displayPrefab);

            if (!def.displayPrefab && loaderDisplay)
                def.displayPrefab = PrefabAPI.InstantiateClone(loaderDisplay, def.key + "Display", false);

            ContentAddition.AddBody(def.bodyPrefab);

            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = def.key;
            survivor.bodyPrefab = def.bodyPrefab;
            // Falls back to the body prefab when neither the model swap nor the Loader display
            // produced a display.
            survivor.displayPrefab = def.displayPrefab ? def.displayPrefab : def.bodyPrefab;
            // With tokenPrefix "X_" these become "X_NAME", "X_DESCRIPTION" and so on, the same
            // keys FighterKit.Basics registers.
            survivor.displayNameToken = def.tokenPrefix + "NAME";
            survivor.descriptionToken = def.tokenPrefix + "DESCRIPTION";
            survivor.outroFlavorToken = def.tokenPrefix + "OUTRO_FLAVOR";
            survivor.mainEndingEscapeFailureFlavorToken = def.tokenPrefix + "OUTRO_FAILURE";
            survivor.primaryColor = def.bodyColor;
            survivor.desiredSortPosition = def.sortPosition;
            ContentAddition.AddSurvivorDef(survivor);
            def.survivor = survivor;
        }

        private static void SetupBody(FighterDef def, GameObject prefab)
        {
            // Overwrites the Loader's stats with the def's table; acceleration, jump, attack
            // speed, crit and sprint multiplier are fixed for every fighter.
            var cb = prefab.GetComponent<CharacterBody>();
            cb.baseNameToken = def.tokenPrefix + "NAME";
            cb.subtitleNameToken = def.tokenPrefix + "SUBTITLE";
            var art = def.portrait != null ? def.portrait : GohanAssets.IconPortrait;
            if (art != null) cb.portraitIcon = art.texture;
            cb.bodyColor = def.bodyColor;
            cb.bodyFlags |= CharacterBody.BodyFlags.ImmuneToExecutes;
            cb.baseMaxHealth = def.baseHealth;           cb.levelMaxHealth = def.levelHealth;
            cb.baseRegen = def.baseRegen;                cb.levelRegen = def.levelRegen;
            cb.baseDamage = def.baseDamage;              cb.levelDamage = def.levelDamage;
            cb.baseArmor = def.baseArmor;
            cb.baseMoveSpeed = def.moveSpeed;
            cb.baseAcceleration = 80f; cb.baseJumpPower = 20f; cb.baseJumpCount = 1;
            cb.baseAttackSpeed = 1f; cb.baseCrit = 1f; cb.sprintingSpeedMultiplier = 1.45f;

            // State machine: point the Body machine at our main state.
            foreach (var esm in prefab.GetComponents<EntityStateMachine>())
            {
                // Only the machine named "Body" is changed; the other machines keep their Loader
                // main states.
                if (esm.customName == "Body") esm.mainStateType = new SerializableEntityStateType(typeof(GohanMain));
            }

            // Reuses a tracker already on the prefab, otherwise adds one, and limits targeting to
            // 22 units and 30 degrees.
            var tracker = (prefab.GetComponent<HuntressTracker>() ?? prefab.AddComponent<HuntressTracker>());
            tracker.maxTrackingDistance = 22f;
            tracker.maxTrackingAngle = 30f;
            cb.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;

            // Drop the Loader's static charge component.
            foreach (var lsc in prefab.GetComponents<LoaderStaticChargeComponent>()) UnityEngine.Object.DestroyImmediate(lsc);

            // Camera: borrow Commandos shoulder rig.
            var commando = GohanAssets.Load<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            // Commando's camera settings are copied only when both prefabs have
            // CameraTargetParams; otherwise the Loader's are kept.
            var camParamsSrc = commando ? commando.GetComponent<CameraTargetParams>() : null;
            var camParams = prefab.GetComponent<CameraTargetParams>();
            if (camParams && camParamsSrc) camParams.cameraParams = camParamsSrc.cameraParams;
            var pivot = prefab.transform.Find("CameraPivot");
            if (pivot)
            {
                // Raises the pivot to 0.7 and points the camera at it; without a CameraPivot child
                // nothing changes.
                pivot.localPosition = new Vector3(0f, 0.7f, 0f);
                if (camParams) camParams.cameraPivotTransform = pivot;
            }
        }

        private static void SetupPassive(FighterDef def, GameObject prefab)
        {
            var skillLocator = prefab.GetComponent<SkillLocator>();
            // Replaces the Loader's passive with one built from this fighter's tokens and the
            // shared passive icon.
            skillLocator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = def.tokenPrefix + "PASSIVE_NAME",
                skillDescriptionToken = def.tokenPrefix + "PASSIVE_DESCRIPTION",
                keywordToken = def.tokenPrefix + "KEYWORD_FORMS",
                icon = GohanAssets.IconPassive,
            };
        }

        /// <summary>Removes every skill slot other than the primary, secondary, utility and special ones.</summary>
        private static void RemoveUnusedSkillSlots(GameObject prefab)
        {
            var skillLocator = prefab.GetComponent<SkillLocator>();
            // A slot component that none of the four locator fields points at is destroyed;
            // DestroyImmediate takes it off the prefab at once, before the prefab is registered.
            var used = new HashSet<GenericSkill>{
                skillLocator.primary, skillLocator.secondary, skillLocator.utility, skillLocator.special
            };
            foreach (var slot in prefab.GetComponents<GenericSkill>())
                if (!used.Contains(slot)) UnityEngine.Object.DestroyImmediate(slot);
        }


        /// <summary>
        /// The def type is chosen in priority order: a Ki cost gives KiSkillDef even for a melee
        /// state, then MeleeStrike states get MeleeSkillDef, and everything else gets a plain
        /// SkillDef.
        /// </summary>
        public static SkillDef Make<TState>(FighterDef def, string key, string machine, Sprite icon,
            InterruptPriority priority, ConfigEntry<float> kiCost = null, params string[] keywords) where TState : EntityState
        {
            SkillDef sd;
            if (kiCost != null) { var k = ScriptableObject.CreateInstance<KiSkillDef>(); k.kiCost = kiCost; sd = k; }
            else if (typeof(MeleeStrike).IsAssignableFrom(typeof(TState))) sd = ScriptableObject.CreateInstance<MeleeSkillDef>();
            else sd = ScriptableObject.CreateInstance<SkillDef>();
            // With key "Vegeta" and move "heavyKick", both names are "VegetaheavyKick" and the
            // tokens become tokenPrefix + "HEAVYKICK_NAME", matching the uppercasing in
            // FighterKit.Skill.
            sd.skillName = def.key + key; sd.name = def.key + key;
            sd.skillNameToken = def.tokenPrefix + key.ToUpperInvariant() + "_NAME";
            sd.skillDescriptionToken = def.tokenPrefix + key.ToUpperInvariant() + "_DESCRIPTION";
            sd.keywordTokens = keywords ?? new string[0];
            // A bundled icon named "move_Vegeta_heavyKick" wins; the icon argument is used only
            // when that lookup returns null.
            sd.icon = GohanAssets.LoadIconQuiet("move_" + def.key + "_" + key) ?? icon;
            sd.activationStateMachineName = machine;
            sd.activationState = new SerializableEntityStateType(typeof(TState));
            sd.interruptPriority = priority;
            // The default is no cooldown and no stock gate: requiredStock and stockToConsume of 0
            // let the skill fire on every activation.
            sd.baseRechargeInterval = 0f; sd.baseMaxStock = 1; sd.rechargeStock = 1;
            sd.requiredStock = 0; sd.stockToConsume = 0;
            sd.hideCooldown = true; sd.isCombatSkill = true;
            sd.canceledFromSprinting = false;
            sd.cancelSprintingOnActivation = true;
            sd.fullRestockOnAssign = true;
            sd.beginSkillCooldownOnSkillEnd = false;
            sd.mustKeyPress = false;
            // FireVolley states are switched to one charge with a 1.5 second recharge that starts
            // only when the skill ends.
            if (typeof(FireVolley).IsAssignableFrom(typeof(TState)))
            {
                UseCharges(sd, charges: 1, recharge: VolleyCooldown);
                sd.beginSkillCooldownOnSkillEnd = true;
            }
            ContentAddition.AddSkillDef(sd);
            return sd;
        }

        public static void UseCharges(SkillDef sd, int charges, float recharge)
        {
            // Inputs are clamped, so charges 0 and recharge 0 become 1 stock and 0.1 seconds; each
            // use spends one stock, one stock returns per interval, and the cooldown is shown.
            sd.baseMaxStock = Mathf.Max(1, charges);
            sd.baseRechargeInterval = Mathf.Max(0.1f, recharge);
            sd.rechargeStock = 1; sd.requiredStock = 1; sd.stockToConsume = 1;
            sd.hideCooldown = false;
        }

        public static void AssignFamily(FighterDef def, GameObject prefab, GenericSkill slot,
            string slotName, params SkillDef[] defs)
        {
            // A null slot gets a new GenericSkill, which Create's slot pruning destroys unless the
            // locator also points at it.
            if (!slot) slot = prefab.AddComponent<GenericSkill>();
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = def.bodyName + slotName + "Family";
            var variants = new SkillFamily.Variant[defs.Length];
            // Variants follow the order of defs, and index 0 is the default; each variant's
            // viewable node is keyed by its skill's name token.
            for (int i = 0; i < defs.Length; i++)
                variants[i] = new SkillFamily.Variant
                {
                    skillDef = defs[i],
                    viewableNode = new ViewablesCatalog.Node(defs[i].skillNameToken, false, null),
                };
            family.variants = variants;
            family.defaultVariantIndex = 0;
            // The family goes straight into the private field, because the slot's family is
            // written through reflection here.
            SkillFamilyField.SetValue(slot, family);
            slot.skillName = def.key + slotName;
            ContentAddition.AddSkillFamily(family);
        }
    }
}
