using System;
using System.Collections.Generic;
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
    /// Everything the engine needs to know about one playable fighter. A list of
    /// these gives you the whole roster, and adding one later is one new entry plus
    /// a folder.
    /// </summary>
    public class FighterDef
    {
        public string key;                 // "Goku", "Vegeta"; config sections and skill asset names
        public string displayName;
        public string bodyName;
        public string tokenPrefix;
        public string bundleFile;
        public string modelName;
        public string displayControllerName;
        public string[] avatarNames;

        /// <summary>
        /// The forms of this fighter, in order; index 0 is the base form.
        /// </summary>
        public FormSettings[] forms;

        // ---- Character: the table, not a pile of constructor arguments ---
        public Color bodyColor = Color.white;
        /// <summary>
        /// Copied to the survivor's desiredSortPosition.
        /// </summary>
        public float sortPosition = 100f;
        public float modelHeight = 1.65f;   // real size at assetScale 1: where eyes, hair and hand points are tuned
        public string[] handLBoneNames = new string[0];
        public string[] handRBoneNames = new string[0];
        public string[] chestBoneNames = new string[0];
        public string[] headBoneNames = new string[0];
        public float baseHealth = 180f;
        public float levelHealth = 32f;
        public float baseRegen = 2f;
        public float levelRegen = 0.2f;
        public float baseDamage = 12f;
        public float levelDamage = 2.4f;
        public float baseArmor = 18f;
        public float moveSpeed = 8.5f;

        /// <summary>
        /// Explicit list of states this fighter's SerializableEntityStateType fields can point at.
        /// </summary>
        public Type[] entityStates = new Type[0];

        /// <summary>
        /// BodyIndex of this fighter's body, set in <see cref="Fighters.OnCatalogReady"/>.
        /// </summary>
        public BodyIndex bodyIndex = (BodyIndex)(-1);

        /// <summary>The character (prefab, skin, display), assembled in code. Set by <see cref="FighterFactory"/>.</summary>
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public SurvivorDef survivor;
        public BuffDef[] formBuffs;
        public UnityEngine.Avatar[] avatars;

        /// <summary>Select portrait sprite.</summary>
        public Sprite portrait;
        /// <summary>Sets up the skill set on the body prefab.</summary>
        public Action<FighterDef, GameObject> setupSkills;
        /// <summary>Registers this fighter's language tokens.</summary>
        public Action<FighterDef> registerTokens;
        /// <summary>Per-fighter stat hook.</summary>
        public Action<CharacterBody, RecalculateStatsAPI.StatHookEventArgs> statHook;
        /// <summary>Runs on the body's server tick.</summary>
        public Action<GohanController, float> serverTick;

        /// <summary>
        /// Highest form index. With only the base form this is 0, and with an empty forms array it
        /// is -1.
        /// </summary>
        public int MaxForm => forms.Length - 1;
        /// <summary>
        /// Out-of-range indices clamp to the nearest form: with 3 forms, Form(7) returns forms[2]
        /// and Form(-1) returns forms[0]. An empty forms array still throws.
        /// </summary>
        public FormSettings Form(int i) => forms[Mathf.Clamp(i, 0, forms.Length - 1)];

        public bool hasCustomModel;

        /// <summary>Avatar for a form's rig variation, clamped to what was imported.</summary>
        public UnityEngine.Avatar AvatarFor(int form)
        {
            if (avatars == null || avatars.Length == 0) return null;
            // The form's rig index is clamped to the avatars that were imported, so rig 3 with two
            // avatars uses avatars[1].
            int i = Mathf.Clamp(Form(form).rig, 0, avatars.Length - 1);
            // A missing or destroyed avatar in that slot falls back to avatars[0], which may
            // itself be missing.
            return avatars[i] ? avatars[i] : avatars[0];
        }
    }

    /// <summary>
    /// Roster registry. Register fills All at load time, and Get finds nothing until OnCatalogReady
    /// has run after the body catalog is built.
    /// </summary>
    public static class Fighters
    {
        /// <summary>Appended in order, which is how the roster gets its layout.</summary>
        public static readonly List<FighterDef> All = new List<FighterDef>();

        private static readonly Dictionary<BodyIndex, FighterDef> byBody =
            new Dictionary<BodyIndex, FighterDef>();

        public static void Register(FighterDef def)
        {
            All.Add(def);
        }

        public static void OnCatalogReady()
        {
            // Cleared first, so a repeated catalog pass never keeps stale indices.
            byBody.Clear();
            foreach (var f in All)
            {
                // Fighters whose body was never built are skipped and keep bodyIndex -1.
                if (f.bodyPrefab)
                {
                    f.bodyIndex = BodyCatalog.FindBodyIndex(f.bodyPrefab);
                    // Bodies the catalog doesn't know stay out of the lookup. If two fighters
                    // share an index, the later one wins.
                    if (f.bodyIndex != BodyIndex.None) byBody[f.bodyIndex] = f;
                }
            }
        }

        public static FighterDef Get(CharacterBody body)
        {
            // Null, destroyed or unindexed bodies are never fighters.
            if (!body || body.bodyIndex == BodyIndex.None) return null;
            return byBody.TryGetValue(body.bodyIndex, out var def) ? def : null;
        }

        public static bool IsFighter(CharacterBody body)
        {
            return Get(body) != null;
        }

        public static FormSettings CurrentForm(CharacterBody body)
        {
            var f = Get(body);
            // Returns null for non-fighters. The form number from the buffs is clamped by Form.
            return f?.Form(GohanBuffs.GetForm(body));
        }

        /// <summary>Charge rate of the body's current form; 1 when it is not a fighter.</summary>
        public static float ChargeRate(CharacterBody body)
        {
            var f = CurrentForm(body);
            return f != null ? f.ChargeRate : 1.0f;
        }
    }
}
