/*
 * Boots the mod as a BepInEx plugin: Awake runs a fixed sequence of named setup steps through
 * Step, which logs and swallows any exception so one failing step does not stop the rest. Two
 * environment variables steer the run: DBZ_VANILLA=1 alone starts only the autotest step, and
 * together with DBZ_ONLY it limits the sequence to steps whose names begin with one of the listed
 * prefixes. Fighters are registered before their characters are created, every character is
 * created before any fighter's language tokens are registered, and three further steps wait for
 * the game's onLoad event.
 */
using BepInEx;
using EntityStates;
using EntityStates.GoldGat;
using EntityStates.Merc;
using GohanMod.Components;
using GohanMod.DebugTools;
using GohanMod.Effects;
using GohanMod.Modules;
using GohanMod.States;
using RoR2;
using RoR2.Skills;
using System;
using System.Linq;
using UnityEngine;
using R2API;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace GohanMod
{
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(GUID, NAME, VERSION)]
    public class GohanPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.dbzmod.dbzmod";
        public const string NAME = "DBZ Mod";
        public const string VERSION = "1.1.4";

        internal static GohanPlugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource Log { get; private set; }

        private void Awake()
        {
            // Instance and Log are set first so every later step, including the early-return path,
            // can log through them.
            Instance = this;
            Log = Logger;

            bool vanilla = Environment.GetEnvironmentVariable("DBZ_VANILLA") == "1";
            string only = Environment.GetEnvironmentVariable("DBZ_ONLY");
            if (vanilla && string.IsNullOrEmpty(only))
            {
                // Vanilla baseline: nothing of this mod loads; only the test harness starts.
                Step("autotest", AutoTest.TryStart);
                return;
            }

            Step("config", () => GohanConfig.Init(Config));
            Step("assets", GohanAssets.Init);
            Step("buffs", GohanBuffs.Init);
            Step("effects", GohanEffects.Init);
            Step("projectiles", GohanProjectiles.Init);
            Step("fighters", RegisterFighters);
            Step("config migration", GohanConfig.Migrate);
            // Touch every projectile field in this assembly so the full set is created before
            // the first character select.
            Step("projectiles (fighters)", WarmProjectiles);
            Step("states", GohanStates.Init);
            // All characters are built in one pass before the language pass, so a fighter whose
            // creation failed still gets its tokens registered in the next loop.
            foreach (FighterDef def in Fighters.All)
            {
                // Each fighter gets its own step name, so a failure is logged against that key and
                // the loop moves on; the lambda runs synchronously inside Step, so the captured
                // def is the current one.
                Step("character " + def.key, () => FighterFactory.Create(def));
            }
            foreach (FighterDef def in Fighters.All)
            {
                Step("language " + def.key, () =>
                {
                    // A fighter with no registerTokens delegate is skipped without a message.
                    def.registerTokens?.Invoke(def);
                });
            }
            Step("ultimate descriptions", UltimateTexts.ApplyAll);
            Step("hooks", GohanHooks.Init);
            Step("afterimage listeners", AfterimageHopTracker.Prepare);
            Step("hud", KiHud.Init);
            Step("character select scroll", SurvivorGridScroll.Init);
            Step("title lineup", TitleLineup.Init);
            Step("drawn sword material", () =>
            {
                DrawnSword.MaterialFactory = c =>
                {
                    // The game's standard shader, with Unity's Standard as the fallback.
                    Shader hg = GohanAssets.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader");
                    // The factory runs on every call, so each colour request loads the shader
                    // again and returns a new Material; Unity's implicit bool treats a missing
                    // shader as false.
                    var m = hg ? new Material(hg) : new Material(Shader.Find("Standard"));
                    m.color = c;
                    return m;
                };
            });
            Step("options", RiskOfOptionsCompat.TryInit);
            Step("autotest", AutoTest.TryStart);

            // Loading a soundbank needs the sound engine, so it waits until the game has loaded.
            RoR2.RoR2Application.onLoad += () => Step("soundbanks", LoadSoundBanks);
            RoR2.RoR2Application.onLoad += () => Step("catalog", Fighters.OnCatalogReady);
            RoR2.RoR2Application.onLoad += () => Step("mask pools", GohanHooks.PurgeStaleMaskPools);

            Log.LogInfo(NAME + " " + VERSION + " loaded.");
        }

        // Reads every static field in this assembly and creates the projectile of each ki blast
        // or volley profile found. A failed read is skipped; a failed creation is a warning.
        private static void WarmProjectiles()
        {
            // warmed counts fields, not distinct prefabs: two profile fields sharing one factory
            // invoke it twice and add 2.
            int warmed = 0;
            foreach (Type t in typeof(GohanPlugin).Assembly.GetTypes())
            {
                foreach (System.Reflection.FieldInfo f in t.GetFields(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
                {
                    object value;
                    // Reading a static field first runs its type's static initializer, so profile
                    // objects held in static fields are constructed here if they were not already.
                    try { value = f.GetValue(null); }
                    catch { continue; }
                    // Only a KiBlastProfile or VolleyProfile value with a non-null projectile
                    // delegate gives a factory; any other value leaves it null.
                    Func<GameObject> factory = (value as KiBlastProfile)?.projectile ?? (value as VolleyProfile)?.projectile;
                    if (factory == null)
                    {
                        continue;
                    }
                    try
                    {
                        // Unity's object truthiness: a factory that returns null or a destroyed
                        // object is neither counted nor warned about.
                        if (factory.Invoke())
                        {
                            warmed++;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.LogWarning("[DBZ] Projectile for " + t.Name + "." + f.Name + " failed: " + e.Message);
                    }
                }
            }
            Log.LogInfo(string.Format("[DBZ] {0} fighter projectiles registered.", warmed));
        }

        private static void RegisterFighters()
        {
            // build runs inside the try, so an exception while constructing the FighterDef and one
            // thrown by Register are both caught here.
            void Add(string name, Func<FighterDef> build)
            {
                try
                {
                    Fighters.Register(build());
                }
                catch (Exception e)
                {
                    // Contained per fighter: the others still load, and the console names this one.
                    Log.LogError(string.Format("[Gohan] Failed to build fighter '{0}': {1}", name, e));
                }
            }
            Add("Gohan", GohanFighter.Build);
            Add("Goku", GokuFighter.Build);
            Add("Vegeta", VegetaFighter.Build);
            Add("Trunks", TrunksFighter.Build);
            Add("Piccolo", PiccoloFighter.Build);
            Add("Cell", CellFighter.Build);
            Add("Broly", BrolyFighter.Build);
            Add("Jiren", JirenFighter.Build);
            Add("Frieza", FriezaFighter.Build);
            Add("Beerus", BeerusFighter.Build);
            // Nested inside the "fighters" step, so it only runs when that step does. With
            // DBZ_ONLY="fighters" both run, since this name also starts with that prefix; with
            // DBZ_ONLY="fighters technique" the outer step is filtered out and this one is never
            // reached.
            Step("fighters technique anims", TechniqueAnims.Apply);
        }

        private static void LoadSoundBanks()
        {
            // Banks load one after another; a bad result on the first only logs and does not stop
            // the second.
            foreach (string bank in new[] { "DLC4_Enforcer", "Char_Drifter" })
            {
                // Only the two non-failures are silent: Success, and the bank already being loaded.
                // Every other result leaves a warning.
                AKRESULT r = AkSoundEngine.LoadBank(bank, out _);
                if (r != AKRESULT.AK_Success && r != AKRESULT.AK_BankAlreadyLoaded)
                {
                    Log.LogWarning(string.Format("[Gohan] Sound bank {0}: {1}", bank, r));
                }
            }
        }

        private static void Step(string name, Action action)
        {
            // A run quarantined with DBZ_ONLY executes only the named steps.
            string only = Environment.GetEnvironmentVariable("DBZ_ONLY");
            // Each comma-separated entry is trimmed and matched as a prefix: DBZ_ONLY="hud,
            // character" runs "hud", every "character <key>" and also "character select scroll",
            // while "autotest" always runs. The filter applies only when DBZ_VANILLA is also 1;
            // otherwise DBZ_ONLY is ignored here.
            if (Environment.GetEnvironmentVariable("DBZ_VANILLA") == "1" &&
                !string.IsNullOrEmpty(only) && name != "autotest" &&
                !Array.Exists(only.Split(','), o => name.StartsWith(o.Trim())))
            {
                return;
            }
            // Startup must not throw: a failing step costs one feature, not the whole content load.
            try
            {
                action();
            }
            catch (Exception e)
            {
                Log.LogError(string.Format("[Gohan] Failed during '{0}' setup: {1}", name, e));
            }
        }
    }
}
