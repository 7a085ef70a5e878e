/*
 * Defines the playable Future Trunks fighter: its tuning profiles, Ki cost settings, forms, skills
 * and display text, plus one small state class per move. Build fills the static cost entries
 * first, then assembles a FighterDef whose setupSkills and registerTokens point back at
 * SetupSkills and Tokens. The shared base states (MeleeStrike, Barrage, ChargeBeamBase,
 * ChargeBomb, RushStrike and others) read their numbers through an overridden Profile that returns
 * one of the static profiles here. Because the profiles' cost lambdas and the two beam costs read
 * the entries Build creates, Build has to run before any of these skills are used.
 */
using BepInEx.Configuration;
using EntityStates;
using GohanMod.Components;
using GohanMod.States;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GohanMod.Modules
{
    /// <summary>
    /// Static holder for everything Trunks-specific. The profile instances are shared by every
    /// state instance that returns them, so a change to a profile field affects every use of that
    /// move.
    /// </summary>
    public static class TrunksFighter
    {
        /// <summary>
        /// Passed as the first argument to every FighterKit.Cost and FighterKit.Form call, and used
        /// as the FighterDef key.
        /// </summary>
        public const string Key = "Trunks";
        /// <summary>
        /// Becomes def.tokenPrefix. SetupSkills and Tokens read it back through the def, so
        /// "KEYWORD_KI_REFILL" turns into "DBZMOD_TRUNKS_KEYWORD_KI_REFILL", while
        /// "KEYWORD_STUNNING" is passed without the prefix.
        /// </summary>
        public const string Prefix = "DBZMOD_TRUNKS_";

        /// <summary>
        /// Null until Build runs. After that it holds the same FighterDef that Build returned.
        /// </summary>
        public static FighterDef Def;

        /// <summary>
        /// Shared by Burning Slash for both its finisher slash colour and its finisher flash.
        /// </summary>
        private static readonly Color BurningRed = new Color(1f, 0.45f, 0.2f);
        // Per-form slash colours: only the Rage form tints the arc.
        private static readonly Color?[] RageSlash = new Color?[]
        { null, null, new Color(1f, 0.92f, 0.6f) };

        // ---------------------------------------------------------------- melee / burning-attack tuning
        // Melee: sword strike (5 hits, +KI). The finisher is a power hit with a real knockback.
        public static readonly MeleeProfile Melee = new MeleeProfile
        {
            steps = 5, damage = 2.8f, finisherDamage = 5f, finisherLaunch = 1200f, lungeSpeed = 26f,
            sword = true, slashArc = true, formSlashColors = RageSlash,
            stepAnims = new[] { "Sword_Regular_A", "Sword_Regular_B", "Sword_Regular_C", "Sword_Regular_B", "Sword_Attack" },
            finisherAnim = "Sword_Attack"
        };

        // Burning Slash: slower, stronger attack with a wide orange-red slash and burst.
        public static readonly MeleeProfile BurningSlash = new MeleeProfile
        {
            steps = 3, damage = 3.2f, finisherDamage = 6f, baseInterval = 0.55f, finisherInterval = 0.85f,
            lungeSpeed = 18f, finisherRadius = 5.5f, finisherLaunch = 1000f, finisherKnockback = 500f,
            sword = true, slashArc = true, finisherSlashColor = BurningRed, finisherFlash = BurningRed,
            formSlashColors = RageSlash,
            stepAnims = new[] { "Sword_Regular_C", "Sword_Regular_A", "Sword_Attack" },
            finisherAnim = "Sword_Attack"
        };

        // Shining Sword Attack: blinks to the target, cuts with a string of sword slashes, then
        // finishes with a point-blank blast.
        public static readonly BarrageProfile ShiningSword = new BarrageProfile
        {
            name = "Shining Sword Attack", color = new Color(0.75f, 0.95f, 1f),
            hits = 6, damagePerHit = 2.4f, duration = 1.2f, range = 25f,
            finisher = 5.5f, sword = true, skipSwordFinisher = true,
            cost = () => CostShiningSword, source = DamageSource.Secondary
        };

        // Masenko: hands raised overhead, then a quick golden wave fires forward. Full power at once
        // (charge doesn't strengthen it).
        public static readonly BeamProfile Masenko = new BeamProfile
        {
            name = "Masenko", color = new Color(1f, 0.85f, 0.35f),
            minCharge = 0.5f, autoFire = true, chargeLocked = true,
            dps = 15f, duration = 0.8f, range = 70f, radius = 1.3f, ballSize = 0.55f, visualWidth = 1.8f,
            originAnchor = Anchor.Overhead, fireSound = "Play_mage_m2_shoot", loopSound = null, stopLoopSound = null,
            source = DamageSource.Secondary, waveSound = true
        };

        // Finish Buster: a golden energy ball raised over Trunks' head, then hurled at the aim spot,
        // exploding on impact (weaker if released early). Flies on its own when fully charged.
        public static readonly BombProfile FinishBuster = new BombProfile
        {
            name = "Finish Buster", color = new Color(1f, 0.9f, 0.4f), overhead = true,
            minCharge = 0.8f, maxCharge = 1.6f, autoRelease = true, drainPerSecond = 0f,
            damage = 9f, minDamageFraction = 0.6f, radius = 11f, ballSize = 3f, speed = 60f,
            cost = () => CostFinishBuster, source = DamageSource.Secondary
        };

        // Burning Attack (special bomb): a fire ball raised before him (not over his head) that is
        // hurled on release, no cooking charge.
        public static readonly BombProfile BurningAttack = new BombProfile
        {
            name = "Burning Attack", color = new Color(1f, 0.42f, 0.16f), overhead = false,
            minCharge = 0.55f, maxCharge = 0.55f, autoRelease = true, drainPerSecond = 0f,
            damage = 8f, minDamageFraction = 1f, radius = 9f, ballSize = 1.8f, speed = 100f,
            cost = () => CostBurningAttack
        };

        // Heat Dome Attack (special): a wave of golden ki that sweeps down a line and detonates at
        // the aim point in a huge dome of golden fire. Damage on both the line and the dome.
        public static readonly PierceProfile HeatDome = new PierceProfile
        {
            name = "Heat Dome Attack", color = new Color(1f, 0.75f, 0.25f),
            windup = 0.9f, damage = 9f, radius = 2.5f, range = 150f,
            explosion = 9f, explosionRadius = 14f, width = 3.2f,
            cost = () => CostHeatDome
        };

        // Sword Guard (utility): brace behind the sword. Hits inside the opening window are
        // deflected -- you teleport behind the attacker and counter for a small hit.
        public static readonly GuardProfile SwordGuard = new GuardProfile
        {
            name = "Sword Guard", color = new Color(0.6f, 0.85f, 1f),
            window = 0.45f, counterDamage = 4f, guardArmor = 200,
            // The pose held while guarding, and the one played on a counter.
            guardAnim = "T_TrunksSwordGuard_C", counterAnim = "T_TrunksSwordGuard_F",
            cost = () => CostSwordGuard
        };

        // Buster Cannon (burst beam): charge, then a sky-blue energy beam that grows stronger with charge.
        public static readonly BeamProfile BusterCannon = new BeamProfile
        {
            name = "Buster Cannon", color = new Color(0.45f, 0.8f, 1f),
            minCharge = 0.6f, drainBase = 10f, drainAdd = 8f,
            dps = 8f, dpsPerCharge = 3f, duration = 1.3f, range = 80f, radius = 1.6f, ballSize = 0.8f, visualWidth = 1.6f,
            chargeSound = "Play_golem_laser_charge", stopChargeSound = "Stop_golem_laser_charge"
        };

        // Change the Future / Sword of Hope (ultimates): a high-speed rush that knocks
        // everything up.
        public static readonly RushProfile ChangeFuture = new RushProfile
        {
            name = "Change the Future", color = new Color(1f, 0.85f, 0.29f),
            range = 35f, speed = 90f, passThrough = true,
            hits = 6, hitInterval = 0.08f, damage = 24f, radius = 6f, launch = 2000f,
            slash = 1, guard = 150,
            cost = () => CostUltChangeFuture, announce = true
        };

        /// <summary>
        /// Sets slam instead of launch and leaves hits and hitInterval unset. Those fields keep
        /// whatever defaults RushProfile gives them, unlike Change the Future's six 0.08-second
        /// hits.
        /// </summary>
        public static readonly RushProfile SwordSlash = new RushProfile
        {
            name = "Sword of Hope", color = new Color(0.8f, 0.95f, 1f),
            range = 40f, speed = 90f, damage = 45f, radius = 7f, slam = 2000f,
            cost = () => CostUltSwordSlash, announce = true, guard = 150,
            slash = 2, // always Rage slashes
        };

        // ---------------------------------------------------------------- Ki costs
        public static ConfigEntry<float> CostShiningSword, CostBurningAttack, CostHeatDome, CostMasenko,
            CostFinishBuster, CostSwordGuard, CostBusterCannon, CostUltChangeFuture, CostUltSwordSlash;

        /// <summary>
        /// Order matters here. The cost entries are created first because the beam profiles and the
        /// ultimates take them directly. The forms array must exist before the ultimates are
        /// attached to its slots. The def is stored in Def only once it is complete.
        /// </summary>
        public static FighterDef Build()
        {
            // Each call returns a ConfigEntry<float> for this fighter's Key, labelled with the
            // display name. The third argument is the default cost, for example 30 here and 180
            // for Sword of Hope. The optional fourth argument is extra description text.
            CostShiningSword = FighterKit.Cost(Key, "Shining Sword Attack", 30f, "Not spent if there is no target in range.");
            CostBurningAttack = FighterKit.Cost(Key, "Burning Attack", 35f);
            CostHeatDome = FighterKit.Cost(Key, "Heat Dome Attack", 45f);
            CostMasenko = FighterKit.Cost(Key, "Masenko", 30f);
            CostFinishBuster = FighterKit.Cost(Key, "Finish Buster", 35f);
            CostSwordGuard = FighterKit.Cost(Key, "Sword Guard", 15f);
            CostBusterCannon = FighterKit.Cost(Key, "Buster Cannon", 40f, "To start charging; charging drains more.");
            CostUltChangeFuture = FighterKit.Cost(Key, "Ultimate - Change the Future (SSJ)", 100f);
            CostUltSwordSlash = FighterKit.Cost(Key, "Ultimate - Sword of Hope (SSJ Rage)", 180f);

            // The beam profiles take the ConfigEntry itself rather than a lambda. Their static
            // initializers ran while these fields were still null, so the entries are copied in
            // here, after the Cost calls above.
            Masenko.cost = CostMasenko;
            BusterCannon.cost = CostBusterCannon;

            // The three forms are indexed 0 (base, built by GohanConfig.BaseForm), 1 and 2 (both
            // built by FighterKit.Form with that same index). The ultimates below rely on indices
            // 1 and 2.
            var def = new FighterDef
            {
                key = Key,
                displayName = "Future Trunks",
                bodyName = "TrunksBody",
                tokenPrefix = Prefix,
                bodyColor = new Color(0.45f, 0.3f, 0.6f),
                sortPosition = 102f,
                bundleFile = "trunks",
                modelName = "mdlTrunks",
                displayControllerName = "GohanDisplayAnimator",
                avatarNames = new[] { "avTrunks0" },
                modelHeight = 1.72f,

                baseHealth = 175f, levelHealth = 25f,
                baseDamage = 11.5f, levelDamage = 2.4f,
                baseArmor = 18f, moveSpeed = 9.2f,
                portrait = GohanAssets.LoadIcon("portrait_trunks") ?? GohanAssets.IconPortrait,
                setupSkills = SetupSkills,
                registerTokens = Tokens,

                forms = new[]
                {
                    GohanConfig.BaseForm("Base", new Color(0.56f, 0.82f, 1f), "Form_Base", 0.8f),
                    FighterKit.Form(Key, 1, "Super Saiyan", "Form_SSJ", new Color(1f, 0.85f, 0.29f), new Color(1f, 0.9f, 0.4f),
                        false, 1f, 9f, 0.5f, 0.5f, 0f, 0f, 0f, 8, 1.5f, 2f),
                    FighterKit.Form(Key, 2, "Super Saiyan Rage", "Form_SSJ", new Color(1f, 0.35f, 0.24f), new Color(0.75f, 0.9f, 1f),
                        true, 1.3f, 14f, 2.5f, 1.4f, 0.15f, 0f, 0.1f, 20, 2f, 3f)
                },

                entityStates = new[]
                {
                    typeof(TrunksMelee), typeof(TrunksShiningSword), typeof(TrunksChargeBurningAttack),
                    typeof(TrunksThrowBurningAttack), typeof(TrunksHeatDome),
                    typeof(TrunksChangeFuture), typeof(TrunksSwordSlash), typeof(TrunksBurningSlash),
                    typeof(TrunksChargeMasenko), typeof(TrunksFireMasenko),
                    typeof(TrunksChargeFinishBuster), typeof(TrunksThrowFinishBuster),
                    typeof(TrunksSwordGuard), typeof(TrunksChargeBusterCannon), typeof(TrunksFireBusterCannon)
                    , typeof(TrunksFlip)
                }
            };

            // Only the two Super Saiyan forms get an ultimate; the base form has none. The create
            // lambda builds a fresh TrunksChangeFuture each time it is invoked, so no state
            // instance is reused.
            def.forms[1].ultimate = new UltimateDef
            {
                name = "Change the Future", cost = CostUltChangeFuture,
                create = () => new TrunksChangeFuture()
            };
            // Sword of Hope is attached to the Rage form, index 2, and is charged through
            // CostUltSwordSlash, whose default is 180.
            def.forms[2].ultimate = new UltimateDef
            {
                name = "Sword of Hope", cost = CostUltSwordSlash,
                create = () => new TrunksSwordSlash()
            };

            Def = def;
            return def;
        }

        /// <summary>
        /// Reached through def.setupSkills. It takes the prefab's SkillLocator and builds one
        /// SkillDef per move through FighterFactory.Make. It then groups those SkillDefs into the
        /// four slot families. Each name string passed to Make, such as "HeavyBlade" or "Handgun",
        /// is the same key used in Tokens, so renaming a skill means changing it in both places.
        /// </summary>
        private static void SetupSkills(FighterDef def, GameObject prefab)
        {
            // The SkillLocator's primary, secondary, utility and special slots are the targets of
            // the AssignFamily calls at the end of this method.
            var loc = prefab.GetComponent<SkillLocator>();
            string t = def.tokenPrefix;

            // Both melee strings pass null as their cost and carry the prefixed Ki-refill keyword,
            // while the Ki-spending skills pass their ConfigEntry.
            SkillDef meleeDef = FighterFactory.Make<TrunksMelee>(def, "Melee", "Weapon", GohanAssets.IconCombo,
                InterruptPriority.Any, null, t + "KEYWORD_KI_REFILL");
            SkillDef shineDef = FighterFactory.Make<TrunksShiningSword>(def, "ShiningSword", "Weapon", GohanAssets.IconRush,
                InterruptPriority.Skill, CostShiningSword, "KEYWORD_STUNNING");
            // Ki Charge uses the shared KiCharge state, not a Trunks subclass, and has no cost
            // entry.
            SkillDef chargeDef = FighterFactory.Make<KiCharge>(def, "KiCharge", "Body", GohanAssets.IconPassive,
                InterruptPriority.Skill, null);
            // Ki Charge and the flip are the two skills here that are explicitly marked as
            // non-combat.
            chargeDef.isCombatSkill = false;
            // The flip's cost comes from GohanConfig.CostAfterimage, not from this fighter's
            // entries. It and Sword Guard are the two skills made with PrioritySkill.
            SkillDef flipDef = FighterFactory.Make<TrunksFlip>(def, "Flip", "Body", GohanAssets.IconAfterimage,
                InterruptPriority.PrioritySkill, GohanConfig.CostAfterimage);
            flipDef.isCombatSkill = false;
            // RoR2's mustKeyPress requires a fresh press, so holding the button does not chain
            // flips.
            flipDef.mustKeyPress = true;
            // The flip can be used while sprinting without ending the sprint.
            flipDef.cancelSprintingOnActivation = false;
            SkillDef burningDef = FighterFactory.Make<TrunksChargeBurningAttack>(def, "BurningAttack", "Weapon", GohanAssets.IconBeamCannon,
                InterruptPriority.Skill, CostBurningAttack, "KEYWORD_STUNNING");
            // Registered under the name "SwiftMassacre", which Tokens also uses for the Heat Dome
            // text.
            SkillDef heatDef = FighterFactory.Make<TrunksHeatDome>(def, "SwiftMassacre", "Weapon", GohanAssets.IconDemonWave,
                InterruptPriority.Skill, CostHeatDome, "KEYWORD_STUNNING");
            SkillDef burningSlashDef = FighterFactory.Make<TrunksBurningSlash>(def, "HeavyBlade", "Weapon", GohanAssets.IconCombo,
                InterruptPriority.Any, null, t + "KEYWORD_KI_REFILL");
            SkillDef masenkoDef = FighterFactory.Make<TrunksChargeMasenko>(def, "Handgun", "Weapon", GohanAssets.IconMasenko,
                InterruptPriority.Skill, CostMasenko, "KEYWORD_STUNNING");
            SkillDef finishBusterDef = FighterFactory.Make<TrunksChargeFinishBuster>(def, "SwordFlurry", "Weapon", GohanAssets.IconBeamCannon,
                InterruptPriority.Skill, CostFinishBuster, "KEYWORD_STUNNING");
            SkillDef guardDef = FighterFactory.Make<TrunksSwordGuard>(def, "SwordGuard", "Body", GohanAssets.IconDemonWave,
                InterruptPriority.PrioritySkill, CostSwordGuard);
            // The one skill given two keywords: the prefixed beam keyword and the unprefixed
            // stunning keyword.
            SkillDef cannonDef = FighterFactory.Make<TrunksChargeBusterCannon>(def, "BurstCannon", "Weapon", GohanAssets.IconKamehameha,
                InterruptPriority.Skill, CostBusterCannon, t + "KEYWORD_BEAM", "KEYWORD_STUNNING");

            // Variants go into each family in the order they are listed, for example Sword Strike
            // then Burning Slash for the primary slot.
            FighterFactory.AssignFamily(def, prefab, loc.primary, "Primary", meleeDef, burningSlashDef);
            // The secondary family is Shining Sword, Masenko (registered as "Handgun") and Finish
            // Buster (registered as "SwordFlurry").
            FighterFactory.AssignFamily(def, prefab, loc.secondary, "Secondary", shineDef, masenkoDef, finishBusterDef);
            // The utility family mixes Ki Charge, the flip and Sword Guard.
            FighterFactory.AssignFamily(def, prefab, loc.utility, "Utility", chargeDef, flipDef, guardDef);
            // The special family is Burning Attack, Heat Dome and Buster Cannon, registered as
            // "BurningAttack", "SwiftMassacre" and "BurstCannon".
            FighterFactory.AssignFamily(def, prefab, loc.special, "Special", burningDef, heatDef, cannonDef);
        }

        /// <summary>
        /// Reached through def.registerTokens. Most numbers in the descriptions are read from the
        /// profiles and cost entries, so retuning a profile field changes its text too.
        /// </summary>
        private static void Tokens(FighterDef def)
        {
            // Sets the fighter-level texts through FighterKit.Basics in a fixed argument order.
            // Changing that order would put the texts in the wrong fields.
            FighterKit.Basics(def,
                "Warrior of the Ruined Timeline",
                "Raised in a future where androids burned the world, Trunks fights with his sword and the techniques Gohan taught him. He wins up close, cutting through anything to protect the one future left, and transforms into Super Saiyan and Super Saiyan Rage.",
                "..and so he left, carrying the last hope of a broken timeline.",
                "..and so he fell, the future still unclaimed.",
                "Future Trunks's Sword",
                "His sword. Swinging connects refill Ki, and the final slash of the combo launches. Blasts and sword skills spend Ki.");

            FighterKit.Skill(def, "Melee", "Sword Strike",
                "<style=cIsUtility>Ki Refill.</style> A five-hit sword combo for " + FighterKit.Dmg(Melee.damage) + " per hit; the last slash deals "
                + FighterKit.Dmg(Melee.finisherDamage) + " and launches. Lunges at your target.");
            // Built from the profile: with six hits, 2.4 per hit, a 5.5 finisher and a 25f range,
            // it reads "6 sword slashes", and the range prints as "25 m." because of the "0"
            // format. The Ki cost is appended last.
            FighterKit.Skill(def, "ShiningSword", "Shining Sword Attack",
                "<style=cIsDamage>Stunning.</style> Blink to your target and cut them apart with " + ShiningSword.hits
                + " sword slashes for " + FighterKit.Dmg(ShiningSword.damagePerHit) + " each, then finish them with a point-blank palm blast for "
                + FighterKit.Dmg(ShiningSword.finisher) + ". Needs a target within " + $"{ShiningSword.range:0} m." + FighterKit.Ki(CostShiningSword));
            // Reads KiChargePercent.Value when tokens are registered, rounded to whole numbers by
            // the "0" format.
            FighterKit.Skill(def, "KiCharge", "Ki Charge",
                $"Hold to gather Ki, restoring <style=cIsUtility>{GohanConfig.KiChargePercent.Value:0}% of your max Ki</style> per second. Gain <style=cIsUtility>+100 armor</style> while charging (+50 in the air).");
            FighterKit.Skill(def, "Flip", "Flip", "Dodge-flip toward your movement input, or toward your aim if you are standing still. Briefly <style=cIsUtility>invulnerable</style>." + FighterKit.Ki(GohanConfig.CostAfterimage));
            // Uses BurningAttack.damage (8). Its minDamageFraction of 1 means an early release
            // gives no weaker blast, which is why the text does not mention one.
            FighterKit.Skill(def, "BurningAttack", "Burning Attack",
                "<style=cIsDamage>Explosive.</style> Flash the Burning Attack hand signs and hurl a fast fiery blast at your aim point, exploding for "
                + FighterKit.Dmg(BurningAttack.damage) + " in a wide area." + FighterKit.Ki(CostBurningAttack));
            FighterKit.Skill(def, "SwiftMassacre", "Heat Dome Attack",
                "<style=cIsDamage>Piercing.</style> <style=cIsDamage>Stunning.</style> Unleash a massive golden wave that tears through everything in a line for "
                + FighterKit.Dmg(HeatDome.damage) + " and erupts into a huge dome of fire at its end point for "
                + FighterKit.Dmg(HeatDome.explosion) + "." + FighterKit.Ki(CostHeatDome));
            FighterKit.Skill(def, "HeavyBlade", "Burning Slash",
                "<style=cIsUtility>Ki Refill.</style> A slow three-hit sword string for " + FighterKit.Dmg(BurningSlash.damage) + " per hit; the last cut is a wide orange-red burning slash for "
                + FighterKit.Dmg(BurningSlash.finisherDamage) + " that bursts with fiery ki and launches.");
            // The per-second figure is Masenko.dps (15). No charge scaling is mentioned because
            // the profile is chargeLocked.
            FighterKit.Skill(def, "Handgun", "Masenko",
                "<style=cIsDamage>Stunning.</style> Raise your hands overhead and fire a quick golden Masenko wave for " + FighterKit.Dmg(Masenko.dps)
                + " per second. The technique Gohan taught him." + FighterKit.Ki(CostMasenko));
            FighterKit.Skill(def, "SwordFlurry", "Finish Buster",
                "<style=cIsDamage>Explosive.</style> Raise a golden sphere of ki over your head and hurl it down at your aim point for up to "
                + FighterKit.Dmg(FinishBuster.damage) + " in a large blast. Release early to throw it smaller; it flies on its own when full." + FighterKit.Ki(CostFinishBuster));
            // guardArmor is concatenated straight into the text, so the default reads "+200
            // armor".
            FighterKit.Skill(def, "SwordGuard", "Sword Guard",
                "Brace behind your sword for <style=cIsUtility>+" + SwordGuard.guardArmor + " armor</style>. Struck in the opening moments, you teleport behind the attacker and counter for "
                + FighterKit.Dmg(SwordGuard.counterDamage) + "." + FighterKit.Ki(CostSwordGuard));
            // Shows both BusterCannon.dps (8) and dpsPerCharge (3). The Ki cost shown is the start
            // cost; the extra drain comes from drainBase and drainAdd.
            FighterKit.Skill(def, "BurstCannon", "Buster Cannon",
                "<style=cIsUtility>Beam.</style> <style=cIsDamage>Stunning.</style> Charge ki in your palms and fire the Buster Cannon, a sky-blue energy wave dealing "
                + FighterKit.Dmg(BusterCannon.dps) + " per second, plus " + FighterKit.Dmg(BusterCannon.dpsPerCharge) + " per charge level. Charging longer makes it stronger." + FighterKit.Ki(CostBusterCannon));
        }
    }

    /// <summary>
    /// Each subclass from here on only ties a shared base state to one static profile. The getter
    /// hands back the same instance every time rather than a copy.
    /// </summary>
    public class TrunksMelee : MeleeStrike
    {
        public override MeleeProfile Profile { get { return TrunksFighter.Melee; } }
    }

    /// <summary>
    /// Same MeleeStrike logic as the main combo, but driven by the three-step Burning Slash
    /// profile.
    /// </summary>
    public class TrunksBurningSlash : MeleeStrike
    {
        public override MeleeProfile Profile { get { return TrunksFighter.BurningSlash; } }
    }

    /// <summary>
    /// Barrage state for Shining Sword. Its cost is read through the profile's lambda, so it only
    /// resolves after Build.
    /// </summary>
    public class TrunksShiningSword : Barrage
    {
        protected override BarrageProfile Profile { get { return TrunksFighter.ShiningSword; } }
    }

    /// <summary>
    /// The charge half of Masenko. It shares its profile with TrunksFireMasenko, so the charge and
    /// fire halves must keep returning the same profile.
    /// </summary>
    public class TrunksChargeMasenko : ChargeBeamBase
    {
        protected override BeamProfile Profile { get { return TrunksFighter.Masenko; } }
        /// <summary>
        /// Called by ChargeBeamBase to hand control to the firing state. The charge multiplier cm
        /// is passed on through chargeMult.
        /// </summary>
        protected override EntityState CreateFireState(float cm)
        {
            return new TrunksFireMasenko { chargeMult = cm };
        }
    }

    /// <summary>
    /// The firing half of Masenko, reading the same profile whose cost Build assigned.
    /// </summary>
    public class TrunksFireMasenko : FireBeamBase
    {
        protected override BeamProfile Profile { get { return TrunksFighter.Masenko; } }
    }

    /// <summary>
    /// The charge half of Finish Buster. CreateThrow pairs it with its matching throw state.
    /// </summary>
    public class TrunksChargeFinishBuster : ChargeBomb
    {
        protected override BombProfile Profile { get { return TrunksFighter.FinishBuster; } }
        /// <summary>
        /// Returns a new throw state each time. It must be the Finish Buster throw so that both
        /// halves read FinishBuster.
        /// </summary>
        protected override ThrowBomb CreateThrow()
        {
            return new TrunksThrowFinishBuster();
        }
    }

    /// <summary>
    /// The thrown half of Finish Buster, reading the same FinishBuster profile as its charge state.
    /// </summary>
    public class TrunksThrowFinishBuster : ThrowBomb
    {
        protected override BombProfile Profile { get { return TrunksFighter.FinishBuster; } }
    }

    /// <summary>
    /// The charge half of Burning Attack, with minCharge equal to maxCharge in its profile.
    /// </summary>
    public class TrunksChargeBurningAttack : ChargeBomb
    {
        protected override BombProfile Profile { get { return TrunksFighter.BurningAttack; } }
        /// <summary>
        /// Pairs with TrunksThrowBurningAttack so that both halves read BurningAttack.
        /// </summary>
        protected override ThrowBomb CreateThrow()
        {
            return new TrunksThrowBurningAttack();
        }
    }

    /// <summary>
    /// The thrown half of Burning Attack.
    /// </summary>
    public class TrunksThrowBurningAttack : ThrowBomb
    {
        protected override BombProfile Profile { get { return TrunksFighter.BurningAttack; } }
    }

    /// <summary>
    /// PiercingBeam state for Heat Dome. The line damage and the end-point explosion both come from
    /// the same profile.
    /// </summary>
    public class TrunksHeatDome : PiercingBeam
    {
        protected override PierceProfile Profile { get { return TrunksFighter.HeatDome; } }
    }

    /// <summary>
    /// The charge half of Buster Cannon. Unlike Masenko, its profile is not chargeLocked and has a
    /// dpsPerCharge value.
    /// </summary>
    public class TrunksChargeBusterCannon : ChargeBeamBase
    {
        protected override BeamProfile Profile { get { return TrunksFighter.BusterCannon; } }
        /// <summary>
        /// Passes the charge multiplier into the firing state, as the Masenko charge state does.
        /// </summary>
        protected override EntityState CreateFireState(float cm)
        {
            return new TrunksFireBusterCannon { chargeMult = cm };
        }
    }

    /// <summary>
    /// The firing half of Buster Cannon.
    /// </summary>
    public class TrunksFireBusterCannon : FireBeamBase
    {
        protected override BeamProfile Profile { get { return TrunksFighter.BusterCannon; } }
    }

    /// <summary>
    /// GuardCounter state for Sword Guard. It adds drawing the sword on the model.
    /// </summary>
    public class TrunksSwordGuard : GuardCounter
    {
        protected override GuardProfile Profile { get { return TrunksFighter.SwordGuard; } }
        // Re-draw the sword on the model every frame while guarding.
        public override void FixedUpdate()
        {
            // The base guard logic runs first, then the sword is drawn for that frame.
            base.FixedUpdate();
            // GetModelTransform supplies the model the sword is drawn on. The 0.35f is passed
            // through as given.
            DrawnSword.Draw(GetModelTransform(), 0.35f);
        }
    }

    /// <summary>
    /// Differs from Afterimage only in turning on Somersault.
    /// </summary>
    public class TrunksFlip : Afterimage
    {
        protected override bool Somersault { get { return true; } }
    }

    /// <summary>
    /// RushStrike state for the Super Saiyan ultimate. UltimateDef.create builds it directly, and
    /// it is also listed in entityStates.
    /// </summary>
    public class TrunksChangeFuture : RushStrike
    {
        protected override RushProfile Profile { get { return TrunksFighter.ChangeFuture; } }
    }

    /// <summary>
    /// RushStrike state for the Rage ultimate, driven by the SwordSlash profile.
    /// </summary>
    public class TrunksSwordSlash : RushStrike
    {
        protected override RushProfile Profile { get { return TrunksFighter.SwordSlash; } }
    }
}
