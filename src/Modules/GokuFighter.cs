/*
 * Defines Goku as a playable fighter: static profile objects hold the tuning for every skill and
 * ultimate, and Build turns them into a FighterDef with eight forms, the state types, a per-tick
 * health drain and two callbacks. Build first creates one config entry per Ki cost, then gives
 * those entries to the beam profiles, which take the entry itself, and to the ultimates, before
 * anything reads them. SetupSkills and Tokens are only stored on the definition and run whenever
 * its consumer calls them. SetupSkills makes the skills and groups them into families, and Tokens
 * writes tooltip text that reads numbers from the same profiles. The small state classes at the
 * end bind shared base states to this fighter's profiles.
 */
using BepInEx.Configuration;
using EntityStates;
using GohanMod.Components;
using GohanMod.States;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using static GohanMod.Modules.GohanConfig;
using States = GohanMod.States;

// Goku's fighter: eight forms climbing from the base form through Super Saiyan
// to Ultra Instinct, each transformed form carrying its own ultimate.
//  - Primary: Dragon Rush and Power Pole.
//  - Secondary: Ki Blast, Meteor Crash and Solar Flare.
//  - Utility: Ki Charge, Instant Transmission and Wild Sense.
//  - Special: Kamehameha, Spirit Bomb and Instant Transmission Kamehameha.
// Ultimates: Super Kamehameha (SSJ), Meteor Combination (SSJ2), Dragon Fist
// (SSJ3), God Fist (SSG), God Kamehameha (SSB), Kaioken x20 Kamehameha
// (SSB Kaioken) and Godly Display (Ultra Instinct).
namespace GohanMod.Modules
{
    public static class GokuFighter
    {
        /// <summary>
        /// Used as the display name and as the first argument to every FighterKit.Cost and
        /// FighterKit.Form call, so renaming it affects both.
        /// </summary>
        public const string Key = "Goku";
        /// <summary>
        /// Stored as the definition's tokenPrefix; SetupSkills also puts it in front of this
        /// fighter's own keywords, such as KEYWORD_KI_REFILL and KEYWORD_BEAM.
        /// </summary>
        public const string Prefix = "DBZMOD_GOKU_";
        /// <summary>
        /// Stays null until Build finishes, because it is assigned only as Build's last step.
        /// </summary>
        public static FighterDef Def;

        /// <summary>
        /// Seven steps matching seven entries in stepAnims; the finisher reuses the uppercut
        /// animation of the last step.
        /// </summary>
        public static readonly MeleeProfile Melee = new MeleeProfile
        {
            steps = 7,
            damage = 2.5f, finisherDamage = 4.5f,
            finisherLaunch = 1200f,
            stepAnims = new[]
            {
                "Melee_LongPunchR", "SwingFistLeft", "Melee_KneeR", "SwingFistHook",
                "Melee_RoundhouseR", "Melee_SpinHeelKick", "Melee_UppercutR"
            },
            finisherAnim = "Melee_UppercutR"
        };

        /// <summary>
        /// Both members are lambdas, so the projectile is built and the cost is read only when they
        /// are invoked. CostKiBlast is still null while this initializer runs, so reading it
        /// directly here would capture null.
        /// </summary>
        public static readonly KiBlastProfile Blast = new KiBlastProfile
        {
            damage = 2.4f,
            projectile = () => FighterKit.KiBlastProjectile("GokuKiBlast", new Color(0.45f, 0.8f, 1f), 110f, InstantKameStandOff),
            cost = () => CostKiBlast
        };

        /// <summary>
        /// Tuning for the Secondary rush; its cost lambda reads the entry that Build creates later.
        /// </summary>
        public static readonly RushProfile MeteorCrash = new RushProfile
        {
            name = "Meteor Crash", range = 22f, damage = 4.5f,
            launch = 1800f, cost = () => CostMeteorCrash, source = RoR2.DamageSource.Secondary
        };

        /// <summary>
        /// Range comes from the InstantKameReach constant, so the teleport and the Instant
        /// Transmission Kamehameha always share one reach, and the tooltip prints that same value.
        /// Damage is zero because this is a movement skill.
        /// </summary>
        public static readonly TeleportProfile InstantTransmission = new TeleportProfile
        {
            name = "Instant Transmission", range = InstantKameReach, damage = 0f,
            iframes = 0.5f, cost = () => CostInstantTransmission, source = RoR2.DamageSource.Utility
        };

        /// <summary>
        /// This profile has no cost here; Build assigns CostKamehameha to it directly once the
        /// config entry exists. The tooltip prints dps and dpsPerCharge, so those two numbers are
        /// player-facing.
        /// </summary>
        public static readonly BeamProfile Kamehameha = new BeamProfile
        {
            color = new Color(0.35f, 0.78f, 1f),
            minCharge = 0.75f, drainBase = 15f, drainAdd = 25f,
            dps = 20f, dpsPerCharge = 15f, duration = 2f,
            range = 85f, radius = 1.6f, ballSize = 0.9f, visualWidth = 2.6f,
            chargeSound = "Play_golem_laser_charge",
            stopChargeSound = "Stop_golem_laser_charge"
        };

        /// <summary>
        /// Charging lasts between minCharge 1.5 s and maxCharge 4.5 s; the tooltip quotes damage as
        /// the "up to" figure.
        /// </summary>
        public static readonly BombProfile SpiritBomb = new BombProfile
        {
            name = "Spirit Bomb", color = new Color(0.55f, 0.85f, 1f), overhead = true,
            minCharge = 1.5f, maxCharge = 4.5f, drainPerSecond = 18f,
            damage = 40f, radius = 18f, ballSize = 8f, speed = 26f,
            cost = () => CostSpiritBomb, announce = true
        };

        /// <summary>
        /// Ultimate beam for form 1. Its cost is set in Build, and the ultimates chain up through
        /// GodKamehameha and KaiokenKamehameha: dps 17 then 24 then 28, range 150 then 200 then
        /// 220, guards 100 then 150 then 200.
        /// </summary>
        public static readonly BeamProfile SuperKamehameha = new BeamProfile
        {
            color = new Color(1f, 0.85f, 0.3f),
            minCharge = 0.35f, autoFire = true, chargeLocked = true,
            dps = 17f, duration = 1.8f, range = 150f,
            radius = 2f, ballSize = 0.9f, visualWidth = 3f,
            chargeGuard = 100, fireGuard = 100
        };

        /// <summary>
        /// Ultimate for form 2: ten hits at 2.2 each add up to 22 before the finisher of 10, and it
        /// ends with a beam drawn in the Kamehameha style.
        /// </summary>
        public static readonly BarrageProfile MeteorCombination = new BarrageProfile
        {
            name = "Meteor Combination", color = new Color(0.55f, 0.85f, 1f),
            hits = 10, damagePerHit = 2.2f, duration = 1.6f, range = 25f,
            finisher = 10f, guard = 150,
            cost = () => CostUltMeteorCombination, announce = true,
            finisherBeam = 10f, finisherBeamRadius = 1.6f,
            finisherBeamStyle = Effects.DBZBeamStyle.Kamehameha
        };

        /// <summary>
        /// Ultimate for form 3; unlike GodFist it has passThrough set, and it covers more than
        /// twice the range.
        /// </summary>
        public static readonly RushProfile DragonFist = new RushProfile
        {
            name = "Dragon Fist", color = new Color(1f, 0.8f, 0.25f),
            range = 45f, speed = 90f, damage = 22f, radius = 6f,
            passThrough = true, launch = 2500f,
            cost = () => CostUltDragonFist, announce = true, guard = 200
        };

        /// <summary>
        /// Ultimate for form 4: a shorter, slower rush than DragonFist, with a 0.4 s windup, its
        /// own aura colours and an impact ring.
        /// </summary>
        public static readonly RushProfile GodFist = new RushProfile
        {
            name = "God Fist", color = new Color(1f, 0.3f, 0.3f),
            range = 20f, speed = 60f, damage = 30f, radius = 6f,
            passThrough = false, launch = 2500f,
            cost = () => CostUltGodFist, announce = true, guard = 200,
            windup = 0.4f,
            auraColor = new Color(1f, 0.35f, 0.25f),
            auraAccent = new Color(1f, 0.75f, 0.35f),
            impactRing = true
        };

        /// <summary>
        /// Ultimate for form 5, with its cost assigned in Build. The Kaioken beam below is the same
        /// shape with higher numbers, two extra colours and a spiral.
        /// </summary>
        public static readonly BeamProfile GodKamehameha = new BeamProfile
        {
            color = new Color(0.3f, 0.65f, 1f),
            minCharge = 1f, autoFire = true, chargeLocked = true,
            dps = 24f, duration = 3f, range = 200f,
            radius = 3f, ballSize = 1.4f, visualWidth = 4.5f,
            chargeGuard = 150, fireGuard = 150,
            chargeSound = "Play_golem_laser_charge",
            stopChargeSound = "Stop_golem_laser_charge"
        };

        /// <summary>
        /// Ultimate for form 6; the forms[6].beamScale set in Build belongs to the same form.
        /// </summary>
        public static readonly BeamProfile KaiokenKamehameha = new BeamProfile
        {
            color = new Color(1f, 0.3f, 0.35f),
            minCharge = 1f, autoFire = true, chargeLocked = true,
            coreColor = new Color(0.4f, 0.75f, 1f),
            rimColor = new Color(1f, 0.25f, 0.3f),
            dps = 28f, duration = 3f, range = 220f,
            radius = 3.5f, ballSize = 1.6f, visualWidth = 5.5f,
            spiral = true,
            chargeGuard = 200, fireGuard = 200,
            chargeSound = "Play_golem_laser_charge",
            stopChargeSound = "Stop_golem_laser_charge"
        };

        /// <summary>
        /// Ultimate for form 7. chain 12 matches the "twelve foes" in its config description, and
        /// minStrikes 7 sits below that cap.
        /// </summary>
        public static readonly TeleportProfile GodlyDisplay = new TeleportProfile
        {
            name = "Godly Display", color = new Color(0.85f, 0.9f, 1f),
            range = 50f, damage = 9f, radius = 5f, iframes = 3f,
            chain = 12, minStrikes = 7, cost = () => CostUltGodlyDisplay,
            announce = true, requireTarget = true
        };

        /// <summary>
        /// Second primary. Four staffSteps describe the hit shapes, while the animations are split
        /// into three stepAnims plus a separate finisherAnim. Tokens reads staffSteps[0], [2] and
        /// [3], so the array needs at least four entries.
        /// </summary>
        public static readonly MeleeProfile PowerPole = new MeleeProfile
        {
            steps = 4,
            prop = new PropSpec { length = 0.95f, behindHand = 0.65f },
            staffSteps = new[]
            {
                new StaffStep { shape = StaffShape.Sweep, reach = 6f, arc = 150f,
                    damage = 2.8f, force = 400f },
                new StaffStep { shape = StaffShape.Sweep, reach = 6f, arc = 150f,
                    damage = 2.8f, force = 400f },
                new StaffStep { shape = StaffShape.Slam, reach = 6.5f, width = 1.4f,
                    tipRadius = 2.5f, damage = 3.2f, force = 600f },
                new StaffStep { shape = StaffShape.Thrust, reach = 16f, width = 1.1f,
                    damage = 4.5f, force = 3000f }
            },
            damage = 2.8f, finisherDamage = 4.5f,
            finisherLaunch = 0f,
            baseInterval = 0.55f, finisherInterval = 0.85f,
            lungeSpeed = 18f,
            stepAnims = new[] { "T_GokuPole_1", "T_GokuPole_2", "T_GokuPole_3" },
            finisherAnim = "T_GokuPole_4",
            stepSounds = new[] { "Play_merc_sword_swing", "Play_merc_m1_hard_swing",
                "Play_loader_R_variant_whooshDown" },
            finisherSound = "Play_loader_shift_release",
            stepHitSounds = new[] { "Play_GG_CHAR_Drifter_BluntForce_01",
                "Play_GG_CHAR_Drifter_BluntForce_02", "Play_loader_m1_impact" },
            finisherHitSound = "Play_GG_CHAR_Drifter_BluntForce_03"
        };   // a four-hit staff combo: two sweeps, a downward slam and
             // a long thrust

        public static readonly BurstProfile SolarFlare = new BurstProfile
        {
            name = "Solar Flare", color = new Color(1f, 1f, 0.85f),
            source = RoR2.DamageSource.Secondary, announce = true,
            radius = 45f, damage = 1f, knockback = 0f, stun = true, windup = 0.3f,
            cost = () => CostSolarFlare,
            shockwave = false,
            blind = new BlindSpec { stun = 4f, bossStun = 1.5f, weakened = 6f,
                dropAggro = true, casterCloak = 2.5f },
            flashOnly = true, blindRadius = 18f, stunDuration = 2.5f
        };

        /// <summary>
        /// Third utility. guardArmor and counterDamage are printed in the tooltip; the config text
        /// says only raising the guard costs Ki.
        /// </summary>
        public static readonly GuardProfile WildSense = new GuardProfile
        {
            name = "Wild Sense", color = new Color(0.8f, 0.9f, 1f),
            source = RoR2.DamageSource.Utility, window = 0.45f,
            counterDamage = 3f, guardArmor = 200,
            cost = () => CostWildSense,
            guardAnim = "T_GokuWildSense_C", counterAnim = "T_GokuWildSense_F"
        };

        /// <summary>
        /// Special that pairs a teleport with a short beam. The tooltip shows dps × duration, here
        /// 22 × 1 = 22. The cost is assigned in Build.
        /// </summary>
        public static readonly BeamProfile InstantKamehameha = new BeamProfile
        {
            name = "Instant Transmission Kamehameha", color = new Color(0.4f, 0.85f, 1f),
            minCharge = 0.25f, autoFire = true, chargeLocked = true,
            dps = 22f, duration = 1f, range = 60f, radius = 2f, ballSize = 0.35f,
            visualWidth = 3f,
            chargeGuard = 60, fireGuard = 60,
            chargeSound = "Play_mage_m2_charge"
        };

        // Instant Transmission Kamehameha's range and the fixed distance
        // Goku holds from his target while firing it.
        public const float InstantKameReach = 50f;   // ignites from this far
        /// <summary>
        /// Besides the beam's stand-off, this constant is also passed as the last argument to the
        /// Ki Blast projectile, so changing it affects that projectile too.
        /// </summary>
        public const float InstantKameStandOff = 3.5f;   // and holds this far out
        public const float InstantKameIframes = 0.4f;   // invulnerability going in

        // Ki costs: units you set yourself, in the config file.
        public static ConfigEntry<float> CostKiBlast, CostMeteorCrash,
            CostInstantTransmission, CostKamehameha, CostSpiritBomb,
            CostUltSuperKame, CostUltMeteorCombination, CostUltDragonFist,
            CostUltGodFist, CostUltGodKame, CostUltKaioken, CostUltGodlyDisplay,
            CostSolarFlare, CostWildSense, CostInstantKamehameha;

        // ==================================================================
        // Build
        // ==================================================================
        public static FighterDef Build()
        {
            // Each call returns the ConfigEntry<float> for one cost, with the default given here
            // (5 for Ki Blast, for example). The order of these calls among themselves does not
            // matter, but all of them must run before the lines below that read the fields.
            CostKiBlast = FighterKit.Cost(Key, "Ki Blast", 5f,
                "To fire a ki blast; holding the key for a charged blast drains more.");
            CostMeteorCrash = FighterKit.Cost(Key, "Meteor Crash", 20f,
                "To unleash a Meteor Crash.");
            CostInstantTransmission = FighterKit.Cost(Key, "Instant Transmission", 25f,
                "To flash behind a distant enemy.");
            CostKamehameha = FighterKit.Cost(Key, "Kamehameha", 30f,
                "To start charging; charging drains more.");
            CostSpiritBomb = FighterKit.Cost(Key, "Spirit Bomb", 80f,
                "To start gathering; gathering drains more.");
            CostUltSuperKame = FighterKit.Cost(Key, "Ultimate - Super Kamehameha (SSJ)", 60f,
                "To unleash a Super Kamehameha on the SSJ form.");
            CostUltMeteorCombination = FighterKit.Cost(Key, "Ultimate - Meteor Combination (SSJ2)", 70f,
                "To unleash a Meteor Combination on the SSJ2 form.");
            CostUltDragonFist = FighterKit.Cost(Key, "Ultimate - Dragon Fist (SSJ3)", 150f,
                "To unleash a Dragon Fist on the SSJ3 form.");
            CostUltGodFist = FighterKit.Cost(Key, "Ultimate - God Fist (SSG)", 120f,
                "To unleash a God Fist on the SSG form.");
            CostUltGodKame = FighterKit.Cost(Key, "Ultimate - God Kamehameha (SSB)", 170f,
                "To unleash a God Kamehameha on the SSB form.");
            CostUltKaioken = FighterKit.Cost(Key, "Ultimate - Kaioken x20 Kamehameha (SSB Kaioken)", 220f,
                "To unleash a Kaioken x20 Kamehameha in SSB Kaioken.");
            CostUltGodlyDisplay = FighterKit.Cost(Key, "Ultimate - Godly Display (Ultra Instinct)", 250f,
                "Unleashes the Godly Display: teleports Goku to each enemy in turn, rotating 180 degrees behind it and kicking it toward the next, through twelve foes or as long as you keep selecting targets.");
            CostSolarFlare = FighterKit.Cost(Key, "Solar Flare", 35f,
                "Blinding flash around you.");
            CostWildSense = FighterKit.Cost(Key, "Wild Sense", 15f,
                "To raise the guard; the counter is free.");
            CostInstantKamehameha = FighterKit.Cost(Key, "Instant Transmission Kamehameha", 40f,
                "Teleport beside the target, then fire point-blank.");
            // Beam profiles hold the config entry itself rather than a lambda, so these five
            // assignments only work after the Cost calls above. Each one sets a field on a shared
            // static profile.
            InstantKamehameha.cost = CostInstantKamehameha;
            SuperKamehameha.cost = CostUltSuperKame;
            GodKamehameha.cost = CostUltGodKame;
            KaiokenKamehameha.cost = CostUltKaioken;
            Kamehameha.cost = CostKamehameha;
            // Tuning for health, damage, armor and speed goes here. The portrait falls back to the
            // shared portrait icon when the Goku-specific one loads as null.
            var def = new FighterDef
            {
                key = Key,
                displayName = Key,
                bodyName = "GokuBody",
                tokenPrefix = Prefix,
                bodyColor = new Color(0.95f, 0.5f, 0.15f),
                sortPosition = 101f,
                bundleFile = "goku",
                modelName = "mdlGoku",
                displayControllerName = "GohanDisplayAnimator",
                avatarNames = new[] { "avGoku0", "avGoku1", "avGoku2" },
                modelHeight = 1.75f,
                baseHealth = 200f, levelHealth = 30f,
                baseDamage = 12f, levelDamage = 2.4f,
                baseArmor = 18f, moveSpeed = 9f,
                portrait = GohanAssets.LoadIcon("portrait_goku") ?? GohanAssets.IconPortrait,
                setupSkills = SetupSkills,
                registerTokens = Tokens
            };
            // The array index is the form number: index 0 is the base form, and indices 1 through
            // 7 match the number passed to each FighterKit.Form call. The index-based settings
            // below depend on that order.
            var forms = new[]
            {
                BaseForm("Base", new Color(0.8f, 0.88f, 1f), "Form_Base", 0.8f),
                FighterKit.Form(Key, 1, "Super Saiyan", "Form_SSJ", new Color(1f, 0.82f, 0.18f),
                    new Color(1f, 0.9f, 0.4f), false, 1f,
                    9f, 0.5f, 0.5f, 0f, 0f, 0f,
                    8, 1.5f, 2f),
                FighterKit.Form(Key, 2, "Super Saiyan 2", "Form_SSJ", new Color(1f, 0.86f, 0.25f),
                    new Color(0.55f, 0.85f, 1f), true, 1.15f,
                    12f, 1f, 1f, 0.1f, 0.05f, 0f,
                    16, 1.5f, 2f),
                FighterKit.Form(Key, 3, "Super Saiyan 3", "Form_SSJ3", new Color(1f, 0.8f, 0.2f),
                    new Color(0.6f, 0.85f, 1f), true, 1.3f,
                    20f, 1.6f, 1.4f, 0.15f, 0.1f, 0f,
                    26, 2f, 3f),
                FighterKit.Form(Key, 4, "Super Saiyan God", "Form_SSG", new Color(1f, 0.3f, 0.3f),
                    new Color(1f, 0.7f, 0.5f), false, 1.1f,
                    14f, 2f, 2f, 0.2f, 0.1f, 0.3f,
                    36, 2.2f, 3.5f),
                FighterKit.Form(Key, 5, "Super Saiyan Blue", "Form_SSB", new Color(0.3f, 0.75f, 1f),
                    new Color(0.8f, 0.95f, 1f), true, 1.25f,
                    22f, 2.6f, 2.8f, 0.25f, 0.15f, 0.3f,
                    48, 2.6f, 4.5f),
                FighterKit.Form(Key, 6, "SSB Kaioken", "Form_SSBK", new Color(1f, 0.25f, 0.3f),
                    new Color(0.4f, 0.75f, 1f), true, 1.45f,
                    30f, 3.4f, 3f, 0.4f, 0.25f, 0f,
                    60, 3f, 5f),
                FighterKit.Form(Key, 7, "Ultra Instinct", "Form_UI", new Color(0.85f, 0.9f, 1f),
                    new Color(0.6f, 0.8f, 1f), true, 1.2f,
                    34f, 3.6f, 4f, 0.5f, 0.35f, 0.5f,
                    74, 3.2f, 6f)
            };
            // Forms 1, 2, 3, 5 and 6 get rig 1 and form 7 gets rig 2; the base form and form 4
            // keep whatever FighterKit set.
            forms[1].rig = 1;
            forms[2].rig = 1;
            forms[3].rig = 1;
            forms[5].rig = 1;
            forms[6].rig = 1;
            forms[7].rig = 2;
            // Only Super Saiyan 2 and SSB Kaioken are given lightning settings, and only Kaioken
            // gets bounces. Blue and Kaioken also get a larger beamScale.
            forms[2].lightningChance = 15f;
            forms[2].lightningDamage = 0.35f;
            forms[6].lightningChance = 25f;
            forms[6].lightningDamage = 0.45f;
            forms[6].lightningBounces = 3;
            forms[6].beamScale = 1.3f;
            forms[5].beamScale = 1.2f;
            // Each transformed form gets one ultimate; the base form gets none. The cost field
            // copies the config entry reference now, which is why the Cost calls must come first.
            // create returns a new state object on every call.
            forms[1].ultimate = new UltimateDef { name = "Super Kamehameha", cost = CostUltSuperKame,
                create = () => new GokuChargeSuperKame() };
            forms[2].ultimate = new UltimateDef { name = "Meteor Combination", cost = CostUltMeteorCombination,
                create = () => new GokuMeteorCombination() };
            forms[3].ultimate = new UltimateDef { name = "Dragon Fist", cost = CostUltDragonFist,
                create = () => new GokuDragonFist() };
            forms[4].ultimate = new UltimateDef { name = "God Fist", cost = CostUltGodFist,
                create = () => new GokuGodFist() };
            forms[5].ultimate = new UltimateDef { name = "God Kamehameha", cost = CostUltGodKame,
                create = () => new GokuChargeGodKame() };
            forms[6].ultimate = new UltimateDef { name = "Kaioken x20 Kamehameha", cost = CostUltKaioken,
                create = () => new GokuChargeKaiokenKame() };
            forms[7].ultimate = new UltimateDef { name = "Godly Display", cost = CostUltGodlyDisplay,
                create = () => new GokuGodlyDisplay() };
            // The Goku state types, including the Charge and Fire pairs of each beam. The ultimate
            // states that the create lambdas above build also appear in this list.
            def.forms = forms;
            def.entityStates = new[]
            {
                typeof(GokuMelee), typeof(GokuKiBlast), typeof(GokuMeteorCrash),
                typeof(GokuInstantTransmission), typeof(GokuChargeKamehameha),
                typeof(GokuFireKamehameha), typeof(GokuChargeSpiritBomb),
                typeof(GokuThrowSpiritBomb), typeof(GokuChargeSuperKame),
                typeof(GokuFireSuperKame), typeof(GokuMeteorCombination),
                typeof(GokuDragonFist), typeof(GokuGodFist),
                typeof(GokuChargeGodKame), typeof(GokuFireGodKame),
                typeof(GokuChargeKaiokenKame), typeof(GokuFireKaiokenKame),
                typeof(GokuGodlyDisplay), typeof(GokuPowerPole), typeof(GokuSolarFlare),
                typeof(GokuWildSense), typeof(GokuChargeInstantKame),
                typeof(GokuFireInstantKame)
            };
            // Runs with the controller c and the frame time dt. Form 6 is SSB Kaioken because of
            // the index order of the forms array.
            def.serverTick = (c, dt) =>
            {
                // SSB Kaioken drains 1% of max health a second while active,
                // stopping once combined health would fall to 10% of maximum.
                if (c.CurrentForm != 6 || !c.body.healthComponent) return;
                // The healthComponent check above uses Unity's object test, so a destroyed
                // component also returns early.
                var hc = c.body.healthComponent;
                // The drain scales with frame time. With 1000 full combined health and dt of 0.02
                // s, each tick removes 0.2, which is 10 per second, or 1%.
                float drain = hc.fullCombinedHealth * 0.01f * dt;
                // The 10% floor is checked against combined health, but only plain health is
                // reduced. With 1000 full health, the drain stops once combined health minus the
                // drain would be 100 or less, and Mathf.Max keeps health at 1 or above.
                if (hc.combinedHealth - drain > hc.fullCombinedHealth * 0.1f)
                    hc.Networkhealth = Mathf.Max(1f, hc.health - drain);
            };
            // Def is published only here, so code that reads GokuFighter.Def before Build returns
            // sees null.
            Def = def;
            return def;
        }

        // ==================================================================
        // Skills and tokens
        // ==================================================================
        private static void SetupSkills(FighterDef def, GameObject prefab)
        {
            // SetupSkills reads the locator's primary, secondary, utility and special slots at the
            // end.
            var locator = prefab.GetComponent<SkillLocator>();
            string pre = def.tokenPrefix;

            // Each call's second argument is a token key, and it must match a key passed to
            // FighterKit.Skill in Tokens. Melee and pole pass a null cost and the Ki Refill
            // keyword.
            var melee = FighterFactory.Make<GokuMelee>(def, "Melee", "Weapon", GohanAssets.IconCombo,
                InterruptPriority.Any, null, new[] { pre + "KEYWORD_KI_REFILL" });
            // The Ki Blast is the only skill in the Secondary family whose charge count is set to
            // more than one.
            var blast = FighterFactory.Make<GokuKiBlast>(def, "KiBlast", "Weapon", GohanAssets.IconKiVolley,
                InterruptPriority.Skill, CostKiBlast, null);
            // The tooltip's "Holds 2 charges" is fixed text in Tokens, so changing the 2 here also
            // needs that string changed.
            FighterFactory.UseCharges(blast, 2, 1.6f);
            var meteor = FighterFactory.Make<GokuMeteorCrash>(def, "MeteorCrash", "Weapon", GohanAssets.IconRush,
                InterruptPriority.Skill, CostMeteorCrash, new[] { "KEYWORD_STUNNING" });
            FighterFactory.UseCharges(meteor, 1, 4f);   // one cast at a time, 4s recovery
            // Ki Charge uses the shared state type rather than a Goku subclass, and it has no Ki
            // cost.
            var kiCharge = FighterFactory.Make<GohanMod.States.KiCharge>(def, "KiCharge", "Body", GohanAssets.IconPassive,
                InterruptPriority.Skill, null, null);
            kiCharge.isCombatSkill = false;
            // mustKeyPress is a standard RoR2 SkillDef flag: a held key does not recast the
            // teleport, so each teleport needs a new press. Sprinting continues when the skill
            // activates.
            var teleport = FighterFactory.Make<GokuInstantTransmission>(def, "InstantTransmission", "Body", GohanAssets.IconAfterimage,
                InterruptPriority.PrioritySkill, CostInstantTransmission, null);
            teleport.isCombatSkill = false;
            teleport.mustKeyPress = true;
            teleport.cancelSprintingOnActivation = false;
            // The Kamehameha and the Instant Transmission Kamehameha both carry this fighter's
            // beam keyword plus the standard stunning keyword.
            var kamehameha = FighterFactory.Make<GokuChargeKamehameha>(def, "Kamehameha", "Weapon", GohanAssets.IconKamehameha,
                InterruptPriority.Skill, CostKamehameha, new[] { pre + "KEYWORD_BEAM", "KEYWORD_STUNNING" });
            var spiritBomb = FighterFactory.Make<GokuChargeSpiritBomb>(def, "SpiritBomb", "Weapon", GohanAssets.IconBeamCannon,
                InterruptPriority.Skill, CostSpiritBomb, new[] { "KEYWORD_STUNNING" });
            var pole = FighterFactory.Make<GokuPowerPole>(def, "PowerPole", "Weapon", GohanAssets.IconCombo,
                InterruptPriority.Any, null, new[] { pre + "KEYWORD_KI_REFILL" });
            var solarFlare = FighterFactory.Make<GokuSolarFlare>(def, "SolarFlare", "Weapon", GohanAssets.IconDemonWave,
                InterruptPriority.Skill, CostSolarFlare, new[] { "KEYWORD_STUNNING" });
            // The token key "PowerGuard" differs from the display name; Tokens registers the Wild
            // Sense text under the same key.
            var guard = FighterFactory.Make<GokuWildSense>(def, "PowerGuard", "Body", GohanAssets.IconCombo,
                InterruptPriority.Skill, CostWildSense, null);
            // Uses the same icon as the Kamehameha.
            var instantKame = FighterFactory.Make<GokuChargeInstantKame>(def, "InstantKamehameha", "Weapon", GohanAssets.IconKamehameha,
                InterruptPriority.Skill, CostInstantKamehameha, new[] { pre + "KEYWORD_BEAM", "KEYWORD_STUNNING" });

            // Each family takes its skills in the order of its array, with three variants for
            // every slot except Primary, which has two.
            FighterFactory.AssignFamily(def, prefab, locator.primary, "Primary", new[] { melee, pole });
            FighterFactory.AssignFamily(def, prefab, locator.secondary, "Secondary", new[] { blast, meteor, solarFlare });
            FighterFactory.AssignFamily(def, prefab, locator.utility, "Utility", new[] { kiCharge, teleport, guard });
            FighterFactory.AssignFamily(def, prefab, locator.special, "Special", new[] { kamehameha, spiritBomb, instantKame });
        }

        /// <summary>
        /// The numbers in these strings come from the profiles, from the config entries and from
        /// KiChargePercent in GohanConfig, read when Tokens runs. Later edits to the config are not
        /// reflected until the tokens are registered again.
        /// </summary>
        private static void Tokens(FighterDef def)
        {
            // The arguments are the subtitle, the lore, the win and loss lines, the passive's
            // name, and the passive's text, which repeats the 1% Kaioken drain from serverTick.
            FighterKit.Basics(def,
                "The Saiyan Raised on Earth",
                "Goku lives for the fight, and every battle pushes him past his limits. He wins up close, fuelling an arsenal of forms from Super Saiyan to Ultra Instinct.",
                "..and so he left, already looking for a stronger opponent.",
                "..and so he vanished, his limits finally reached.",
                "Saiyan Spirit",
                "Skills cost <style=cIsUtility>Ki</style>. Master each form to unlock the next: <style=cIsDamage>eight forms</style>, from Super Saiyan to <style=cIsUtility>Ultra Instinct</style>. In <style=cIsHealth>SSB Kaioken</style> you lose 1% health per second.");
            // The words "seven-hit" are fixed text, while the damage numbers come from Melee, so
            // changing steps alone leaves the text out of date.
            FighterKit.Skill(def, "Melee", "Dragon Rush",
                "<style=cIsUtility>Ki Refill.</style> A seven-hit combo for " + FighterKit.Dmg(Melee.damage) + " per hit; the last blow deals " + FighterKit.Dmg(Melee.finisherDamage) + " and launches. Lunges at your target.");
            FighterKit.Skill(def, "KiBlast", "Ki Blast",
                "Fire a ki blast for " + FighterKit.Dmg(Blast.damage) + ". Hold to keep firing. Holds <style=cIsUtility>2 charges</style>." + FighterKit.Ki(CostKiBlast));
            FighterKit.Skill(def, "MeteorCrash", "Meteor Crash",
                "<style=cIsDamage>Stunning.</style> Rush your target and slam it for " + FighterKit.Dmg(MeteorCrash.damage) + ", launching it skyward." + FighterKit.Ki(CostMeteorCrash));
            // The "+100 armor" and "+50 in the air" figures are fixed text here rather than values
            // read from code in this file.
            FighterKit.Skill(def, "KiCharge", "Ki Charge",
                $"Hold to gather Ki, restoring <style=cIsUtility>{KiChargePercent.Value:0}% of your max Ki</style> per second. Gain <style=cIsUtility>+100 armor</style> while charging (+50 in the air).");
            FighterKit.Skill(def, "InstantTransmission", "Instant Transmission",
                $"Vanish and reappear behind your target, up to <style=cIsUtility>{InstantTransmission.range:0} m</style> away, briefly <style=cIsUtility>invulnerable</style>." + FighterKit.Ki(CostInstantTransmission));
            // Prints base dps 20 and 15 per charge level from the Kamehameha profile.
            FighterKit.Skill(def, "Kamehameha", "Kamehameha",
                "<style=cIsUtility>Beam.</style> <style=cIsDamage>Stunning.</style> Charge and fire a Kamehameha for " + FighterKit.Dmg(Kamehameha.dps) + " per second, plus " + FighterKit.Dmg(Kamehameha.dpsPerCharge) + " per charge level." + FighterKit.Ki(CostKamehameha));
            FighterKit.Skill(def, "SpiritBomb", "Spirit Bomb",
                "<style=cIsDamage>Stunning.</style> Gather energy overhead, then hurl it for up to " + FighterKit.Dmg(SpiritBomb.damage) + " in a huge blast. Longer gathering means a bigger bomb." + FighterKit.Ki(CostSpiritBomb));
            // Indices 0, 2 and 3 are the first sweep, the slam and the thrust. The second sweep is
            // assumed to match the first, since the text says "two wide sweeps" with a single
            // value.
            var sweep = PowerPole.staffSteps[0];
            var slam = PowerPole.staffSteps[2];
            var thrust = PowerPole.staffSteps[3];
            FighterKit.Skill(def, "PowerPole", "Power Pole",
                $"<style=cIsUtility>Ki Refill.</style> A four-hit staff combo: two wide sweeps reaching <style=cIsUtility>{sweep.reach:0} m</style> for {FighterKit.Dmg(sweep.damage)} each, " +
                $"an overhead slam reaching <style=cIsUtility>{slam.reach:0.#} m</style> for {FighterKit.Dmg(slam.damage)}, then <style=cIsDamage>\"Extend, Nyoibo!\"</style>: the pole shoots out " +
                $"<style=cIsUtility>{thrust.reach:0} m</style>, piercing every enemy in line for {FighterKit.Dmg(thrust.damage)} and knocking them back.");
            // The format "0.#" shows 4 as "4" and 1.5 as "1.5"; the radius here is
            // SolarFlare.radius (45), not blindRadius (18).
            FighterKit.Skill(def, "SolarFlare", "Solar Flare",
                $"<style=cIsDamage>Stunning.</style> Put your hands to your face and unleash a blinding flash. Every enemy within <style=cIsUtility>{SolarFlare.radius:0} m</style> that can see you is stunned for <style=cIsUtility>{SolarFlare.blind.stun:0.#} seconds</style> (bosses {SolarFlare.blind.bossStun:0.#}), then <style=cIsDamage>Weakened</style> for {SolarFlare.blind.weakened:0} more and loses track of you, while you <style=cIsUtility>cloak</style> for {SolarFlare.blind.casterCloak:0.#} seconds."
                + FighterKit.Ki(CostSolarFlare));
            // Interpolates guardArmor as a plain integer, giving "+200 armor".
            FighterKit.Skill(def, "PowerGuard", "Wild Sense",
                $"Hold to brace, gaining <style=cIsUtility>+{WildSense.guardArmor} armor</style>. Get hit just as you raise it and you vanish behind the attacker for a counter strike of {FighterKit.Dmg(WildSense.counterDamage)}." + FighterKit.Ki(CostWildSense));
            // The reach shown is the shared InstantKameReach constant, which is also the
            // teleport's range.
            FighterKit.Skill(def, "InstantKamehameha", "Instant Transmission Kamehameha",
                $"<style=cIsUtility>Beam.</style> <style=cIsDamage>Stunning.</style> Put two fingers to your forehead, vanish, and reappear point-blank beside a target up to <style=cIsUtility>{InstantKameReach:0} m</style> away to fire a Kamehameha for {FighterKit.Dmg(InstantKamehameha.dps * InstantKamehameha.duration)}."
                + FighterKit.Ki(CostInstantKamehameha));
        }
    }

    // ======================================================================
    // Entity states
    // ======================================================================
    public class GokuMelee : States.MeleeStrike
    {
        /// <summary>
        /// Reuses the shared melee strike state with the seven-step Dragon Rush profile.
        /// </summary>
        public override MeleeProfile Profile => GokuFighter.Melee;
    }

    public class GokuKiBlast : States.KiBlast
    {
        /// <summary>
        /// Binds the shared Ki Blast state to Goku's blast profile, which includes the lazily built
        /// projectile.
        /// </summary>
        public override KiBlastProfile Profile => GokuFighter.Blast;
    }

    public class GokuMeteorCrash : States.RushStrike
    {
        /// <summary>
        /// Binds the shared rush state to the Meteor Crash profile; this base class declares
        /// Profile as protected.
        /// </summary>
        protected override RushProfile Profile => GokuFighter.MeteorCrash;
    }
}
