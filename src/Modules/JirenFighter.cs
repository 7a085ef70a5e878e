/*
 * Defines the Jiren fighter: a set of tuning profiles, per-skill Ki cost config entries, the
 * character definition, and thin entity-state classes that point shared skill behaviors at those
 * profiles. Build binds the config entries first, then assembles the FighterDef, attaches a
 * different ultimate to each form, and creates the stacking armor buff. The passive runs in
 * serverTick: a per-body timer in stillTime grows while the body stands still, and its armor value
 * is mirrored into buff stacks, which statHook turns into armor. SetupSkills and Tokens are handed
 * to the definition as callbacks and use the same string keys, so each skill is paired with its
 * text.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using GohanMod.Components;
using GohanMod.States;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GohanMod.Modules
{
    //the Pride Trooper. Slow and heavy; standing still builds armor. Base form; full power adds an aura and swaps the ultimate.
    public static class JirenFighter
    {
        /// <summary>
        /// Passed to FighterKit.Cost and FighterKit.Form, so it groups this fighter's config
        /// entries and names its form.
        /// </summary>
        public const string Key = "Jiren";
        /// <summary>
        /// Prepended to this fighter's keyword tokens in SetupSkills, and handed to the definition
        /// as tokenPrefix.
        /// </summary>
        public const string Prefix = "DBZMOD_JIREN_";
        /// <summary>
        /// Stays null until the end of Build, which stores the finished definition here.
        /// </summary>
        public static FighterDef Def;

        /// <summary>
        /// Armor gained per second of standing still; the passive text in Tokens states the same +4
        /// as a literal and must be edited alongside this.
        /// </summary>
        const float ArmorPerSecond = 4f;
        /// <summary>
        /// Seconds each body has stood still, updated only from serverTick; a body with no entry
        /// counts as zero.
        /// </summary>
        static readonly Dictionary<CharacterBody, float> stillTime = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Created in Build; each stack stands for one point of bonus armor.
        /// </summary>
        public static BuffDef StillBuff;

        /// <summary>
        /// A form index of 1 (the second entry in forms, Full Power) raises the cap from 40 to 80
        /// armor, matching the passive text.
        /// </summary>
        static float ArmorCap(CharacterBody body) => GohanBuffs.GetForm(body) == 1 ? 80f : 40f;

        /// <summary>
        /// Armor earned so far: 4 per still second, clipped to the form's cap. For example, 7.5 s
        /// gives 30; 12 s gives 48, which is clipped to 40 in Base and stays 48 in Full Power.
        /// </summary>
        static float StillArmor(CharacterBody body)
        {
            // A destroyed or null body earns nothing.
            if (!body) { return 0f; }
            // No entry means the body has just moved, has died, or has not yet been ticked.
            if (!stillTime.TryGetValue(body, out float t)) { return 0f; }
            // The cap is reached after 10 s in Base and after 20 s in Full Power.
            return Mathf.Min(ArmorCap(body), ArmorPerSecond * t);
        }

        //--- tuning: key ---
        public static readonly MeleeProfile Melee = new MeleeProfile
        {
            steps = 5, damage = 3f, finisherDamage = 5f, baseInterval = 0.5f, finisherInterval = 0.8f, lungeSpeed = 20f, finisherLaunch = 1200f,
            stepAnims = new[] { "Melee_LongPunchR", "Melee_PalmStrike", "Melee_KneeR", "Melee_LongPunchR", "Melee_UppercutR" }, finisherAnim = "Melee_UppercutR"
        };
        //--- tuning: Invisible Pressure Punch ---
        public static readonly KiBlastProfile PressurePunch = new KiBlastProfile
        {
            damage = 3.2f, alternateHands = false,
            laser = new LaserSpec { color = new Color(1f, 0.6f, 0.55f), width = 0.35f, radius = 1.6f, range = 35f, pierce = false, force = 2000f, ring = true },
            cost = () => CostPressurePunch
        };

        //--- tuning: Pressure Punch Barrage ---
        public static readonly VolleyProfile PressureBarrage = new VolleyProfile
        {
            name = "Pressure Punch Barrage", color = new Color(1f, 0.6f, 0.55f), damagePerShot = 0.9f, shotsPerSecond = 7f, kiPerSecond = 9f, spread = 3f, maxShots = 12,
            source = RoR2.DamageSource.Secondary, cost = () => CostPressureBarrage,
            laser = new LaserSpec { color = new Color(1f, 0.6f, 0.55f), width = 0.25f, radius = 1.2f, range = 30f, pierce = false, force = 600f, ring = true }
        };

        //--- tuning: Blinding Speed ---
        public static readonly TeleportProfile BlindingSpeed = new TeleportProfile
        {
            name = "Blinding Speed", color = new Color(1f, 0.45f, 0.3f), range = 12f, damage = 0f, iframes = 0.3f, cost = () => CostBlindingSpeed, source = RoR2.DamageSource.Utility
        };

        //--- tuning: Crimson Ki Wave ---
        public static readonly BeamProfile KiWave = new BeamProfile
        {
            color = new Color(0.85f, 0.25f, 0.12f),
            minCharge = 0.75f, drainBase = 24f, drainAdd = 0f,
            dps = 15f, dpsPerCharge = 12f, duration = 1.8f, range = 55f, radius = 1.4f, ballSize = 0.9f, visualWidth = 2f,
            chargeGuard = 40, fireGuard = 80, chargeSound = "Play_golem_laser_charge", stopChargeSound = "Stop_golem_laser_charge", originAnchor = Anchor.RightHand
        };
        //--- tuning: Power Impact ---
        public static readonly BombProfile PowerImpact = new BombProfile
        {
            name = "Power Impact", color = new Color(0.95f, 0.2f, 0.1f), overhead = false, minCharge = 1.2f, maxCharge = 3.5f, drainPerSecond = 15f,
            damage = 40f, radius = 12f, ballSize = 3.5f, speed = 45f, cost = () => CostPowerImpact, ballAnchor = Anchor.RightHand
        };
        //--- tuning: Knee Strikes ---
        public static readonly MeleeProfile KneeStrikes = new MeleeProfile
        {
            steps = 3, damage = 2.6f, finisherDamage = 3.2f, baseInterval = 0.75f, finisherInterval = 1.05f, lungeSpeed = 13f, radius = 4.2f, finisherRadius = 4.8f,
            finisherLaunch = 1000f, finisherKnockback = 500f,
            stepHitSounds = new[] { "Play_GG_CHAR_Drifter_BluntForce_01", "Play_GG_CHAR_Drifter_BluntForce_02" },
            finisherHitSound = "Play_GG_CHAR_Drifter_BluntForce_03",
            stepAnims = new[] { "Melee_KneeR", "Melee_LongPunchR", "Melee_ClinchKnee" }, finisherAnim = "Melee_ClinchKnee"
        };

        //--- tuning: Mighty Explosive Wave ---
        public static readonly BurstProfile MightyExplosiveWave = new BurstProfile
        {
            name = "Mighty Explosive Wave", color = new Color(1f, 0.4f, 0.2f), radius = 9f, damage = 3f, knockback = 3000f, stun = true, windup = 0.1f, shockwave = true, guard = 300, source = RoR2.DamageSource.Secondary,
            cost = () => CostMightyExplosiveWave
        };
        //--- tuning: Pride Guard ---
        public static readonly GuardProfile PrideGuard = new GuardProfile
        {
            name = "Pride Guard", color = new Color(0.75f, 0.78f, 0.9f), window = 0.45f, counterDamage = 6f,
            guardArmor = 200, cost = () => CostPrideGuard, source = RoR2.DamageSource.Utility, counterMode = CounterMode.FireAtAttacker,
            eraseRadius = 5f,
            guardAnim = "T_JirenPrideGuard_C", counterAnim = "T_JirenPrideGuard_F",
            counterLaser = new LaserSpec { color = new Color(1f, 0.6f, 0.55f), width = 0.35f, radius = 1.6f, range = 35f, pierce = false, force = 2000f, ring = true }
        };
        //--- tuning: Relentless Barrage ---
        public static readonly BarrageProfile RelentlessBarrage = new BarrageProfile
        {
            name = "Relentless Barrage", color = new Color(1f, 0.4f, 0.15f), hits = 8, damagePerHit = 2.6f, duration = 1.8f,
            range = 25f, finisher = 5f, cost = () => CostRelentlessBarrage, announce = true
        };
        //--- tuning: Ultimate - Kiai ---
        public static readonly BurstProfile Kiai = new BurstProfile
        {
            name = "Kiai", color = new Color(1f, 0.45f, 0.3f), radius = 18f, damage = 16f, knockback = 2500f, stun = true, windup = 0.8f, recover = 0.6f,
            shockwave = true, cost = () => CostUltKiai, announce = true, eraseProjectiles = true, windupGrow = 3f
        };
        //--- tuning: Ultimate - Gigantic Power Impact (full power) ---
        public static readonly BombProfile GiganticPowerImpact = new BombProfile
        {
            name = "Gigantic Power Impact", color = new Color(0.9f, 0.12f, 0.08f), overhead = false, minCharge = 1f, maxCharge = 2f, autoRelease = true,
            damage = 45f, minDamageFraction = 0.6f, radius = 28f, ballSize = 7f, speed = 30f, cost = () => CostUltGiganticPowerImpact, announce = true, ballAnchor = Anchor.RightHand
        };

        //--- config: cost ---
        public static ConfigEntry<float> CostPressurePunch;
        /// <summary>
        /// These entries are null until Build binds them, which happens after the static profiles
        /// above are created; that is why the profiles read costs through lambdas, which fetch the
        /// field each time they are called.
        /// </summary>
        public static ConfigEntry<float> CostPressureBarrage;
        public static ConfigEntry<float> CostBlindingSpeed;
        public static ConfigEntry<float> CostKiWave;
        public static ConfigEntry<float> CostPowerImpact;
        public static ConfigEntry<float> CostUltKiai;
        public static ConfigEntry<float> CostUltGiganticPowerImpact;
        public static ConfigEntry<float> CostMightyExplosiveWave;
        public static ConfigEntry<float> CostPrideGuard;
        public static ConfigEntry<float> CostRelentlessBarrage;

        /// <summary>
        /// Must run before the definition is used: config binding comes first, because the
        /// profiles' cost lambdas and the Tokens text read these entries. The buff is created last,
        /// before Def is published.
        /// </summary>
        public static FighterDef Build()
        {
            // ---------- config ----------
            CostPressurePunch = FighterKit.Cost(Key, "Invisible Pressure Punch", 8f);
            // The optional last argument is description text for the config entry; the 9 Ki per
            // second it mentions is PressureBarrage.kiPerSecond and must be changed with it.
            CostPressureBarrage = FighterKit.Cost(Key, "Pressure Punch Barrage", 6f, "To start punching; the flurry drains 9 Ki per second.");
            CostBlindingSpeed = FighterKit.Cost(Key, "Blinding Speed", 14f);
            CostKiWave = FighterKit.Cost(Key, "Crimson Ki Wave", 30f, "To start charging; charging drains more.");
            CostPowerImpact = FighterKit.Cost(Key, "Power Impact", 40f, "To start gathering; gathering drains more.");
            CostUltKiai = FighterKit.Cost(Key, "Ultimate - Kiai (Base)", 90f);
            // GiganticPowerImpact sets autoRelease with a 1 to 2 s charge, so this up-front price
            // is the whole cost.
            CostUltGiganticPowerImpact = FighterKit.Cost(Key, "Ultimate - Gigantic Power Impact (Full Power)", 150f, "Paid up front; gathers to full and throws automatically (no drain).");
            CostMightyExplosiveWave = FighterKit.Cost(Key, "Mighty Explosive Wave", 16f);
            CostPrideGuard = FighterKit.Cost(Key, "Pride Guard", 22f, "To raise the guard; a perfect guard counters the attacker.");
            CostRelentlessBarrage = FighterKit.Cost(Key, "Relentless Barrage", 35f, "To start the barrage.");
            // The KiWave profile has no cost in its initializer, so the entry is assigned here,
            // once it exists.
            KiWave.cost = CostKiWave;

            // Base stats and model data; portrait falls back to the shared icon when the
            // portrait_jiren icon does not load.
            var def = new FighterDef
            {
                key = Key, displayName = "Jiren", bodyName = "JirenBody", tokenPrefix = Prefix, bodyColor = new Color(0.8f, 0.25f, 0.25f),
                sortPosition = 102f,
                bundleFile = "jiren", modelName = "mdlJiren", displayControllerName = "GohanDisplayAnimator", avatarNames = new[] { "avJiren0" }, modelHeight = 2.1f,
                baseHealth = 185f, levelHealth = 28f, baseDamage = 12.5f, levelDamage = 2.4f, baseArmor = 24f, moveSpeed = 8.2f,
                portrait = GohanAssets.LoadIcon("portrait_jiren") ?? GohanAssets.IconPortrait,
                setupSkills = SetupSkills, registerTokens = Tokens,
                // two forms: Base -> Full Power
                forms = new[]
                {
                    GohanConfig.BaseForm("Base", new Color(0.8f, 0.88f, 1f), "Form_Base", 0.8f),
                    FighterKit.Form(Key, 1, "Full Power", "Form_Base", new Color(1f, 0.35f, 0.12f), new Color(1f, 0.6f, 0.3f), true, 1.2f, 10f, 0.9f, 0.6f, 0.2f, 0.25f, 0f, 8)
                },
                entityStates = new[]
                {
                    typeof(JirenMelee), typeof(JirenPressurePunch), typeof(JirenPressureBarrage), typeof(JirenBlindingSpeed),
                    typeof(JirenKiWave), typeof(JirenFireKiWave), typeof(JirenPowerImpact), typeof(JirenThrowPowerImpact),
                    typeof(JirenKiai), typeof(JirenGiganticPowerImpact), typeof(JirenThrowGiganticPowerImpact),
                    typeof(JirenKneeStrikes), typeof(JirenMightyExplosiveWave), typeof(JirenPrideGuard), typeof(JirenRelentlessBarrage)
                },
                // Pride Trooper: standing still builds armor, capped per form
                statHook = (body, args) => { if (StillBuff) args.armorAdd += body.GetBuffCount(StillBuff); },
                serverTick = (c, dt) =>
                {
                    // Runs on the server each tick for each controller of this fighter; dt is the
                    // elapsed tick time.
                    var body = c.body;
                    // Without an input bank there is no move vector to judge stillness by.
                    if (!body || !body.inputBank) { return; }
                    // Dead bodies drop their timer so a revived body starts from zero.
                    if (body.healthComponent && !body.healthComponent.alive) { stillTime.Remove(body); return; }
                    // any real movement resets the wind-up
                    if (body.inputBank.moveVector.sqrMagnitude > 0.01f) { stillTime.Remove(body); }
                    else
                    {
                        // Keys whose Unity objects were destroyed test false and are removed. The
                        // list is copied first because removing from the dictionary while
                        // enumerating its Keys would throw. Pruning only starts above 8 entries,
                        // so small tables are not scanned every tick.
                        if (stillTime.Count > 8) { foreach (var b in stillTime.Keys.Where(b => !b).ToList()) { stillTime.Remove(b); } }
                        // A missing entry leaves t at 0, so the first still tick stores just dt.
                        stillTime.TryGetValue(body, out float t);
                        // Time keeps growing past the cap; StillArmor does the clipping, so
                        // switching forms changes the bonus at once without resetting the timer.
                        stillTime[body] = t + dt;
                    }
                    // Flooring gives whole stacks: 2.9 s still is 11.6 armor, so 11 stacks.
                    int stacks = Mathf.FloorToInt(StillArmor(body));
                    // Only writes when the count differs, so a body held at the cap does not set
                    // its buff every tick; moving makes the count 0 and clears the armor.
                    if (body.GetBuffCount(StillBuff) != stacks) { body.SetBuffCount(StillBuff.buffIndex, stacks); }
                }
            };

            // ultimate per-form: Kiai in Base, Gigantic Power Impact in Full Power
            def.forms[0].ultimate = new UltimateDef { name = "Kiai", cost = CostUltKiai, create = () => new JirenKiai() };
            // Index 0 is the Base form and index 1 is Full Power, matching the order in forms;
            // ultimates are tied to forms here rather than to a skill family.
            def.forms[1].ultimate = new UltimateDef { name = "Gigantic Power Impact", cost = CostUltGiganticPowerImpact, create = () => new JirenGiganticPowerImpact() };

            // ---------- his pride ----------
            StillBuff = ScriptableObject.CreateInstance<BuffDef>();
            // Set up here and registered below; statHook checks StillBuff before reading it.
            StillBuff.name = "bdJirenPrideTrooper";
            // Uses the shared ultimate icon.
            StillBuff.iconSprite = GohanAssets.IconBuffUltimate;
            // Tints the buff icon red.
            StillBuff.buffColor = new Color(0.9f, 0.3f, 0.3f);
            // Stacking lets the count rise above one, so 40 or 80 stacks can stand for 40 or 80
            // armor.
            StillBuff.canStack = true;
            // Registers the buff through R2API so it gets a buffIndex for SetBuffCount in
            // serverTick.
            ContentAddition.AddBuffDef(StillBuff);

            // Published only after the definition, ultimates and buff are complete.
            Def = def;
            // Returns the same object that is now stored in Def.
            return def;
        }

        /// <summary>
        /// Builds one skill per ability, then groups them into the body's four slots. Each key
        /// passed to Make, such as "GravityVolley", is the same key Tokens uses in
        /// FighterKit.Skill, so renaming one requires renaming the other.
        /// </summary>
        static void SetupSkills(FighterDef def, GameObject prefab)
        {
            // The prefab is expected to already carry a SkillLocator; its primary, secondary,
            // utility and special slots are filled at the end.
            var loc = prefab.GetComponent<SkillLocator>();
            // Used for this fighter's own keyword tokens; KEYWORD_STUNNING is passed without it.
            var pre = def.tokenPrefix;

            // 1. Pride Trooper Strike: 5-hit slow combo, ki refill
            var melee = FighterFactory.Make<JirenMelee>(def, "Melee", "Weapon", GohanAssets.IconCombo, InterruptPriority.Any, null,
                keywords: new[] { pre + "KEYWORD_KI_REFILL" });
            // 2. Invisible Pressure Punch: 2-charge, 3s recharge
            var kiBlast = FighterFactory.Make<JirenPressurePunch>(def, "KiBlast", "Weapon", GohanAssets.IconKiVolley, InterruptPriority.Skill, CostPressurePunch);
            // Two stored uses, each recharging in 3 s; the Tokens text states both numbers as
            // literals.
            FighterFactory.UseCharges(kiBlast, charges: 2, recharge: 3f);
            // 3. Pressure Punch Barrage: ki flurry
            var barrage = FighterFactory.Make<JirenPressureBarrage>(def, "GravityVolley", "Weapon", GohanAssets.IconDemonWave, InterruptPriority.Skill, CostPressureBarrage);
            // 4. Ki Charge (held)
            var kiCharge = FighterFactory.Make<KiCharge>(def, "KiCharge", "Body", GohanAssets.IconPassive, InterruptPriority.Skill);
            // Gathering Ki is not treated as a combat skill.
            kiCharge.isCombatSkill = false;
            // 5. Blinding Speed: teleport
            var step = FighterFactory.Make<JirenBlindingSpeed>(def, "GravityStep", "Body", GohanAssets.IconAfterimage, InterruptPriority.PrioritySkill, CostBlindingSpeed);
            // Not treated as a combat skill.
            step.isCombatSkill = false;
            // Each teleport needs a fresh key press, so holding the button does not chain
            // teleports.
            step.mustKeyPress = true;
            // Activating the teleport does not cancel sprinting.
            step.cancelSprintingOnActivation = false;
            // 6. Crimson Ki Wave: beam
            var kiWave = FighterFactory.Make<JirenKiWave>(def, "GravityCannon", "Weapon", GohanAssets.IconKamehameha, InterruptPriority.Skill, CostKiWave, keywords: new[] { pre + "KEYWORD_BEAM", "KEYWORD_STUNNING" });
            // 7. Power Impact (charge-and-throw sphere)
            var powerImpact = FighterFactory.Make<JirenPowerImpact>(def, "GravitySphere", "Weapon", GohanAssets.IconBeamCannon, InterruptPriority.Skill, CostPowerImpact, keywords: new[] { "KEYWORD_STUNNING" });
            // 8. Knee Strikes: slow melee, ki refill
            var knee = FighterFactory.Make<JirenKneeStrikes>(def, "HeavyKick", "Weapon", GohanAssets.IconCombo, InterruptPriority.Any, null,
                keywords: new[] { pre + "KEYWORD_KI_REFILL" });
            // 9. Mighty Explosive Wave (point-blank shockwave)
            var wave = FighterFactory.Make<JirenMightyExplosiveWave>(def, "GravitySlam", "Weapon", GohanAssets.IconPassive, InterruptPriority.Skill, CostMightyExplosiveWave, keywords: new[] { "KEYWORD_STUNNING" });
            // 10. Pride Guard (guard + counter)
            var guard = FighterFactory.Make<JirenPrideGuard>(def, "PrideGuard", "Body", GohanAssets.IconPassive, InterruptPriority.PrioritySkill, CostPrideGuard);
            // 11. Relentless Barrage
            var barrageUlt = FighterFactory.Make<JirenRelentlessBarrage>(def, "RelentlessBarrage", "Weapon", GohanAssets.IconCombo, InterruptPriority.Skill, CostRelentlessBarrage);

            // Both melee strings share the primary slot; their null cost means they spend no Ki.
            FighterFactory.AssignFamily(def, prefab, loc.primary, "Primary", melee, knee);
            // Secondary choices are the single punch, the flurry, and the shockwave.
            FighterFactory.AssignFamily(def, prefab, loc.secondary, "Secondary", kiBlast, barrage, wave);
            // Utility pairs Ki Charge with the teleport and the guard.
            FighterFactory.AssignFamily(def, prefab, loc.utility, "Utility", kiCharge, step, guard);
            // Special holds the beam, the sphere and the barrage; the ultimates are not in any
            // family.
            FighterFactory.AssignFamily(def, prefab, loc.special, "Special", kiWave, powerImpact, barrageUlt);
        }

        /// <summary>
        /// Registers display text. Most numbers are read from the profiles and config entries when
        /// this runs, so edits to tuning show up in the descriptions; a config value is taken as it
        /// stands at that moment.
        /// </summary>
        static void Tokens(FighterDef d)
        {
            // The last two strings are the passive's name and description. The 4, 40 and 80 in
            // that text are literals that mirror ArmorPerSecond and ArmorCap.
            FighterKit.Basics(d, "The Pride Trooper",
                "Jiren fights slowly and deliberately, but every blow carries the weight of a planet. A heavy tank who wins up close, he cracks the ground beneath him once his full power is unleashed.",
                "..and so he left, already searching for a warrior worthy of his pride.",
                "..and so he fell, his pride shattered at last.",
                "Pride Trooper",
                "While standing still, gain <style=cIsUtility>+4 armor per second</style>, up to <style=cIsUtility>+40 armor</style> (<style=cIsUtility>+80</style> in Full Power). Moving resets the bonus.");

            // "five-hit" is literal and mirrors Melee.steps.
            FighterKit.Skill(d, "Melee", "Pride Trooper Strike",
                $"<style=cIsUtility>Ki Refill.</style> A five-hit string for {FighterKit.Dmg(Melee.damage)} per hit; the final blow deals {FighterKit.Dmg(Melee.finisherDamage)} and <style=cIsUtility>launches</style> enemies. Lunges at your target.");
            // Range 35 with format 0 prints "35 m"; the charge count and recharge are literals
            // matching UseCharges above.
            FighterKit.Skill(d, "KiBlast", "Invisible Pressure Punch",
                $"Throw a punch too fast to see. A ring of air pressure strikes the first enemy within {PressurePunch.laser.range:0} m for {FighterKit.Dmg(PressurePunch.damage)} and knocks it back. Holds <style=cIsUtility>2 charges</style>, recharging every 3 seconds." + FighterKit.Ki(CostPressurePunch));
            // The start cost is read from the config value, and the per-second drain and shot cap
            // come from the profile.
            FighterKit.Skill(d, "GravityVolley", "Pressure Punch Barrage",
                $"Hold to unleash a flurry of invisible punches, each ring of air pressure hitting the first enemy in its path for {FighterKit.Dmg(PressureBarrage.damagePerShot)}. <style=cIsUtility>Costs {CostPressureBarrage.Value:0} Ki to start, then {PressureBarrage.kiPerSecond:0} Ki per second.</style> Up to <style=cIsUtility>{PressureBarrage.maxShots} shots</style> per use (+{VolleyProfile.BonusShotsPerMag} per Backup Magazine).");
            // Ki Charge's percentage comes from the shared GohanConfig rather than from this
            // fighter.
            FighterKit.Skill(d, "KiCharge", "Ki Charge",
                $"Hold to gather Ki, restoring <style=cIsUtility>{GohanConfig.KiChargePercent.Value:0}% of your max Ki</style> per second. Gain <style=cIsUtility>+100 armor</style> while charging (+50 in the air).");
            // The range 12 prints as "12 m"; the invulnerability time is not printed.
            FighterKit.Skill(d, "GravityStep", "Blinding Speed",
                $"Move too fast to see, reappearing behind a target (or at the aimed spot) up to <style=cIsUtility>{BlindingSpeed.range:0} m</style> away, briefly <style=cIsUtility>invulnerable</style>." + FighterKit.Ki(CostBlindingSpeed));
            // The per-second damage uses dps and dpsPerCharge from KiWave.
            FighterKit.Skill(d, "GravityCannon", "Crimson Ki Wave",
                $"<style=cIsUtility>Beam.</style> <style=cIsDamage>Stunning.</style> Charge a crimson wave of ki for {FighterKit.Dmg(KiWave.dps)} per second, plus {FighterKit.Dmg(KiWave.dpsPerCharge)} per second for each charge level." + FighterKit.Ki(CostKiWave));
            // The damage and radius shown are the maximums from PowerImpact.
            FighterKit.Skill(d, "GravitySphere", "Power Impact",
                $"<style=cIsDamage>Stunning.</style> Gather a crimson sphere of ki in one hand, then hurl it for up to {FighterKit.Dmg(PowerImpact.damage)} in a {PowerImpact.radius:0} m blast. Longer gathering means a bigger sphere." + FighterKit.Ki(CostPowerImpact));
            // The damage figures come from KneeStrikes; the number of hits is not stated.
            FighterKit.Skill(d, "HeavyKick", "Knee Strikes",
                $"<style=cIsUtility>Ki Refill.</style> A slow, crushing string of blows for {FighterKit.Dmg(KneeStrikes.damage)} per hit, ending in a heavy clinch blow for {FighterKit.Dmg(KneeStrikes.finisherDamage)} that knocks the target away. Lunges at your target.");
            // Damage and the 9 m radius come from MightyExplosiveWave.
            FighterKit.Skill(d, "GravitySlam", "Mighty Explosive Wave",
                $"<style=cIsDamage>Stunning.</style> Release a sudden wave of ki around yourself, dealing {FighterKit.Dmg(MightyExplosiveWave.damage)} to enemies within {MightyExplosiveWave.radius:0} m and blasting them away." + FighterKit.Ki(CostMightyExplosiveWave));
            // The window 0.45 formatted with 0.00 prints "0.45 s"; guardArmor prints as "+200".
            FighterKit.Skill(d, "PrideGuard", "Pride Guard",
                $"Brace behind a heavy guard with <style=cIsUtility>+{PrideGuard.guardArmor} armor</style> that erases enemy projectiles within {PrideGuard.eraseRadius:0} m. If a foe hits you in the first {PrideGuard.window:0.00} s of guarding, an Invisible Pressure Punch strikes it back for {FighterKit.Dmg(PrideGuard.counterDamage)}." + FighterKit.Ki(CostPrideGuard));
            // The hit count, per-hit damage and finisher all come from RelentlessBarrage.
            FighterKit.Skill(d, "RelentlessBarrage", "Relentless Barrage",
                $"<style=cIsDamage>Stunning finish.</style> Lock onto your target and rain {RelentlessBarrage.hits} blows of {FighterKit.Dmg(RelentlessBarrage.damagePerHit)} each, then finish with a blast for {FighterKit.Dmg(RelentlessBarrage.finisher)}." + FighterKit.Ki(CostRelentlessBarrage));
        }
    }

    //=== states (thin wires onto the shared behaviors) ===

    //--- primary: Pride Trooper Strike ---
    public class JirenMelee : MeleeStrike
    {
        /// <summary>
        /// Each state returns one shared static profile, so a change to a profile field affects
        /// every use of that skill. This type and the others below are listed in entityStates in
        /// Build.
        /// </summary>
        public override MeleeProfile Profile => JirenFighter.Melee;
    }

    //--- secondary: Invisible Pressure Punch ---
    public class JirenPressurePunch : KiBlast
    {
        /// <summary>
        /// The ring-shaped laser in PressurePunch matches PrideGuard.counterLaser, so the counter
        /// looks like this punch.
        /// </summary>
        public override KiBlastProfile Profile => JirenFighter.PressurePunch;
    }


    //--- secondary: Pressure Punch Barrage ---
    public class JirenPressureBarrage : FireVolley
    {
        /// <summary>
        /// Per-shot damage, fire rate and Ki drain all come from PressureBarrage.
        /// </summary>
        protected override VolleyProfile Profile => JirenFighter.PressureBarrage;
    }

    //--- utility: Blinding Speed ---
    public class JirenBlindingSpeed : TeleportStrike
    {
        /// <summary>
        /// Teleport range, iframes and cost all come from BlindingSpeed.
        /// </summary>
        protected override TeleportProfile Profile => JirenFighter.BlindingSpeed;
    }

    //--- special: Crimson Ki Wave ---
    public class JirenKiWave : ChargeBeamBase
    {
        /// <summary>
        /// The charging half of the beam; it reads the same profile as the firing state.
        /// </summary>
        protected override BeamProfile Profile => JirenFighter.KiWave;
        /// <summary>
        /// Passes the charge multiplier reached on to the firing state it creates.
        /// </summary>
        protected override EntityStates.EntityState CreateFireState(float cm) => new JirenFireKiWave { chargeMult = cm };
    }

    /// <summary>
    /// The firing half of the beam, entered with chargeMult already set by JirenKiWave.
    /// </summary>
    public class JirenFireKiWave : FireBeamBase
    {
        /// <summary>
        /// Must match the charging state's profile, or the charge and the fired beam would use
        /// different settings.
        /// </summary>
        protected override BeamProfile Profile => JirenFighter.KiWave;
    }

    //--- special: Power Impact ---
    public class JirenPowerImpact : ChargeBomb
    {
        /// <summary>
        /// Gathering the sphere uses PowerImpact's charge limits and drain rate.
        /// </summary>
        protected override BombProfile Profile => JirenFighter.PowerImpact;
        /// <summary>
        /// Pairs this charge with its own throw state, which reads the same profile.
        /// </summary>
        protected override ThrowBomb CreateThrow() => new JirenThrowPowerImpact();
    }

    /// <summary>
    /// The throw that follows JirenPowerImpact.
    /// </summary>
    public class JirenThrowPowerImpact : ThrowBomb
    {
        /// <summary>
        /// Must stay on PowerImpact to match the charge state that created it.
        /// </summary>
        protected override BombProfile Profile => JirenFighter.PowerImpact;
    }

    //--- primary: Knee Strikes ---
    public class JirenKneeStrikes : MeleeStrike
    {
        /// <summary>
        /// The second primary option, a three-step string driven by KneeStrikes.
        /// </summary>
        public override MeleeProfile Profile => JirenFighter.KneeStrikes;
    }

    //--- secondary: Mighty Explosive Wave ---
    public class JirenMightyExplosiveWave : KiBurst
    {
        /// <summary>
        /// Shares the burst behavior with the Kiai ultimate and differs only by profile.
        /// </summary>
        protected override BurstProfile Profile => JirenFighter.MightyExplosiveWave;
    }

    //--- utility: Pride Guard ---
    public class JirenPrideGuard : GuardCounter
    {
        /// <summary>
        /// Guard armor, counter window and counter laser come from PrideGuard.
        /// </summary>
        protected override GuardProfile Profile => JirenFighter.PrideGuard;
        /// <summary>
        /// The base OnEnter runs first; the popup then uses the profile's color.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); KiHudBar.PopupIfLocal(characterBody, "Pride Guard!", Profile.color); }
    }

    //--- special: Relentless Barrage ---
    public class JirenRelentlessBarrage : Barrage
    {
        /// <summary>
        /// Hit count, range and finisher come from RelentlessBarrage.
        /// </summary>
        protected override BarrageProfile Profile => JirenFighter.RelentlessBarrage;
    }

    //--- ultimate (base form): Kiai ---
    public class JirenKiai : KiBurst
    {
        /// <summary>
        /// Created by the Base form's UltimateDef rather than through a skill slot.
        /// </summary>
        protected override BurstProfile Profile => JirenFighter.Kiai;
    }

    //--- ultimate (full power): Gigantic Power Impact ---
    public class JirenGiganticPowerImpact : ChargeBomb
    {
        /// <summary>
        /// Created by the Full Power form's UltimateDef; charge and auto-release come from
        /// GiganticPowerImpact.
        /// </summary>
        protected override BombProfile Profile => JirenFighter.GiganticPowerImpact;
        /// <summary>
        /// Creates the matching throw state, which reads the same profile.
        /// </summary>
        protected override ThrowBomb CreateThrow() => new JirenThrowGiganticPowerImpact();
    }

    /// <summary>
    /// The throw that follows JirenGiganticPowerImpact.
    /// </summary>
    public class JirenThrowGiganticPowerImpact : ThrowBomb
    {
        /// <summary>
        /// Must stay on GiganticPowerImpact to match its charge state.
        /// </summary>
        protected override BombProfile Profile => JirenFighter.GiganticPowerImpact;
    }
}
