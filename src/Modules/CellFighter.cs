/*
 * Assembles the Cell fighter from shared, data-driven parts. Static profile objects hold each
 * skill's numbers, and thin EntityState subclasses at the bottom bind generic base states (melee,
 * ki blast, charge and throw bomb, charge and fire beam, teleport, burst) to those profiles. Build
 * must run before any skill is used: it creates the configurable Ki cost entries that the
 * profiles' cost lambdas read, then returns a FighterDef wiring forms, per-form ultimates, state
 * types, a regeneration tick and two callbacks. SetupSkills turns states into skills and fills the
 * four skill families, and Tokens writes their text from the same profile fields.
 */
using System;
using BepInEx.Configuration;

using RoR2;

using UnityEngine;
using BepInEx;
using EntityStates;
using GohanMod.States;
using GohanMod.Effects;
using GohanMod.Components;

namespace GohanMod.Modules
{
    // Cell: tailed bio-android. Skills mirror real Cell's techniques. The Death Saucer is a real,
    // homing projectile; the mechanic-shaped techniques (Perfect Barrier guard, Super Speed lunge,
    // absorption heals, regeneration) are new gameplay built on real techniques.
    public static class CellFighter
    {
        /// <summary>
        /// Prefix becomes the def's tokenPrefix, and SetupSkills prepends it to the mod's own
        /// keywords, e.g. "DBZMOD_CELL_" + "KEYWORD_KI_REFILL" gives
        /// "DBZMOD_CELL_KEYWORD_KI_REFILL".
        /// </summary>
        public const string Key = "Cell", Prefix = "DBZMOD_CELL_";
        /// <summary>
        /// Null until Build finishes; Build stores here the same def it returns.
        /// </summary>
        public static FighterDef Def;

        /// <summary>
        /// Each melee profile lists one animation per step (five here, three for Heavy Kicks), and
        /// its last step animation is repeated as finisherAnim, so steps and stepAnims are kept the
        /// same length.
        /// </summary>
        public static readonly MeleeProfile Melee = new MeleeProfile { steps = 5, damage = 2.8f, finisherDamage = 4.6f, baseInterval = 0.42f,
            finisherInterval = 0.6f, lungeSpeed = 26f, finisherLaunch = 1200f, stepAnims = new[] { "SwingFistRight", "Melee_ElbowL", "Melee_KneeR", "Melee_FrontKickR", "Melee_UppercutR" }, finisherAnim = "Melee_UppercutR" };
        // Heavy Kicks: slower, harder-hitting, more reach — the alternate melee.
        public static readonly MeleeProfile HeavyKicks = new MeleeProfile { steps = 3, damage = 3.2f, finisherDamage = 4.4f, baseInterval = 0.62f,
            finisherInterval = 0.85f, lungeSpeed = 18f, radius = 4.0f, finisherRadius = 4.8f, finisherLaunch = 1400f, finisherKnockback = 600f,
            finisherSound = "Play_merc_m1_hard_swing", finisherHitSound = "Play_GG_CHAR_Drifter_BluntForce_03",
            stepAnims = new[] { "Melee_FrontKickR", "Melee_AxeKick", "Melee_TailWhip" }, finisherAnim = "Melee_TailWhip" };
        /// <summary>
        /// Color of the short spark CellKiBlast spawns at the fingertip on each entry; the Death
        /// Beam laser's rim below uses the same green.
        /// </summary>
        public static readonly Color FingertipSpark = new Color(0.55f, 1f, 0.5f);
        /// <summary>
        /// Costs are read through lambdas because the ConfigEntry fields are still null while these
        /// static initializers run; the lambda looks the entry up only when called, after Build has
        /// filled it.
        /// </summary>
        public static readonly KiBlastProfile DeathBeam = new KiBlastProfile  // faithful, non-homing
        {
            damage = 2.6f, alternateHands = false, sound = "Play_golem_laser_fire", cost = () => CostDeathBeam,
            projectile = () => FighterKit.KiBlastProjectile("CellKiBlast", new Color(0.49f, 1f, 0.42f), 110f, 3.5f),
            laser = new LaserSpec { color = new Color(1f, 0.85f, 0.3f), width = 0.07f, radius = 0.25f, pierce = true,
                originAnchor = Anchor.Finger,
                core = new Color(1f, 0.85f, 0.3f), rim = new Color(0.55f, 1f, 0.5f) },
        };
        // Kamehameha (charge and hold).
        public static readonly BeamProfile Kamehameha = new BeamProfile { name = "Kamehameha", color = new Color(0.55f, 0.85f, 1f), chargeBallColor = new Color(0.5f, 1f, 0.7f), minCharge = 0.6f, drainBase = 15f, drainAdd = 25f,
            dps = 18f, dpsPerCharge = 14f, duration = 2f, range = 80f, radius = 1.6f, ballSize = 0.9f, visualWidth = 1.6f,
            chargeSound = "Play_golem_laser_charge", stopChargeSound = "Stop_golem_laser_charge" };
        // Perfect Shot: a charge-and-throw ball of energy; at full charge it is thrown at once.
        public static readonly BombProfile PerfectShot = new BombProfile { name = "Perfect Shot", color = new Color(0.55f, 1f, 0.45f),
            source = DamageSource.Secondary, minCharge = 0.3f, maxCharge = 1f, autoRelease = true, drainPerSecond = CellFighter.TailKiRefund,
            damage = 9f, minDamageFraction = 0.44444445f, radius = 9f, ballSize = 1.4f, speed = 80f,
            cost = () => CostPerfectShot, ballAnchor = Anchor.RightHand };
        // Instant Transmission: teleport behind a target and strike.
        public static readonly TeleportProfile InstantTransmission = new TeleportProfile { name = "Instant Transmission", color = new Color(0.6f, 1f, 0.55f), range = 40f, damage = 1.5f, iframes = 0.5f, cost = () => CostInstantTransmission, source = DamageSource.Utility };
        // Self-Destruct: swell up, then explode — big damage AND a self-inflicted cost.
        public static readonly BurstProfile SelfDestruct = new BurstProfile { name = "Self-Destruct", color = new Color(0.72f, 1f, 0.6f), radius = 22f, damage = 18f, knockback = 900f, stun = true, cost = () => CostSelfDestruct,
            windup = 1.8f, windupGrow = 7f, selfHealthCostFraction = 0.25f };
        // Death Saucer: spinning discs of ki that home in on enemies, two per cast.
        public const float SaucerDiameter = 1.2f;
        /// <summary>
        /// projectile is the HomingSaucer method taken as a delegate, so the disc is built when the
        /// delegate is invoked, not during static initialization; maxShots 2 caps a cast at two
        /// discs.
        /// </summary>
        public static readonly VolleyProfile DeathSaucer = new VolleyProfile { name = "Death Saucer", color = Effects.DiscColors.Cell,
            damagePerShot = 3.5f, shotsPerSecond = 5f, kiPerSecond = 0f, spread = 1f,
            minDuration = 0.6f, maxDuration = 1f, maxShots = 2, cost = () => CostDeathSaucer,
            source = DamageSource.Secondary, rightHandOnly = true,
            sound = "Play_item_use_sawmerang_throw", projectile = HomingSaucer };
        // Tail Absorption (Imperfect Cell's Tail Attack): a lunge that impales the target with the tail, draining their life.
        public const float TailHealFraction = 0.3f;       // share of the damage dealt that Cell drinks back as health
        /// <summary>
        /// Also reused as Perfect Shot's drainPerSecond and Perfect Attack's finisher, so changing
        /// it moves all three values and the Perfect Shot and Tail Absorption tooltips.
        /// </summary>
        public const float TailKiRefund = 10f;            // and the Ki the strike restores on a hit
        /// <summary>
        /// lifesteal and kiOnHit come from the two constants above, and Tokens builds the tooltip
        /// from those constants too; by that text, a hit dealing 100 damage heals 30 and returns 10
        /// Ki.
        /// </summary>
        public static readonly RushProfile TailAbsorption = new RushProfile { name = "Tail Absorption", color = new Color(0.45f, 0.9f, 0.35f), range = 25f, speed = 75f, damage = 2.5f, radius = 3.5f, launch = 0f, cost = () => CostTailAbsorption, source = DamageSource.Utility, lifesteal = TailHealFraction, kiOnHit = TailKiRefund, trailColor = new Color(0.45f, 0.9f, 0.35f) };
        // Perfect Barrier: a held guard that erases enemy projectiles; a hit in the opening moment bursts.
        public static readonly GuardProfile PerfectBarrier = new GuardProfile { name = "Perfect Barrier", color = new Color(0.55f, 1f, 0.5f), window = 0.45f, counterDamage = 4.5f, guardArmor = 200, cost = () => CostPerfectBarrier, source = DamageSource.Utility,
            counterMode = CounterMode.BurstInPlace, counterRadius = 8f, eraseRadius = 4f, guardAnim = "T_CellPerfectBarrier_C", counterAnim = "T_CellPerfectBarrier_F" };
        // Special Beam Cannon (Perfect Cell's Special Beam Cannon): a piercing straight-line drill.
        public static readonly PierceProfile SpecialBeamCannon = new PierceProfile { name = "Special Beam Cannon", color = new Color(0.55f, 1f, 0.7f), windup = 0.6f, damage = 14f, radius = 1.2f, range = 250f, width = 1.6f, cost = () => CostSpecialBeamCannon, originAnchor = Anchor.Forehead };
        // Mass Absorption (Imperfect Cell's ultimate): an expanding absorption field (pull + slow).
        public const float AbsorptionHealFraction = TailHealFraction;   // the power's healing shares one dial with the Tail's
        /// <summary>
        /// If ticks run for the whole duration, 2 per second over 4 seconds gives 8 ticks of 2.5, a
        /// total damage coefficient of 20 inside the 16 m field.
        /// </summary>
        public static readonly FieldProfile MassAbsorption = new FieldProfile { name = "Mass Absorption", color = new Color(0.45f, 0.9f, 0.35f), radius = 16f, duration = 4f, tickDamage = 2.5f, ticksPerSecond = 2f, slow = true, stunFirst = true, pull = true, cost = () => CostUltAbsorption, announce = true };
        // Perfect Attack (Perfect Cell's ultimate): a twelve-hit melee beatdown.
        public static readonly BarrageProfile PerfectAttack = new BarrageProfile { name = "Perfect Attack", color = new Color(0.55f, 1f, 0.5f), hits = 12, damagePerHit = 2.6f, duration = 2.2f, range = 25f, finisher = TailKiRefund, cost = () => CostUltPerfectAttack, announce = true };
        // Solar Kamehameha (Super Perfect Cell): a charge-to-fire Kamehameha, bigger and stronger than Goku's.
        public const float SolarRiseTime = 1.2f, SolarRiseSpeed = 7f;   // the rise that opens the charge
        /// <summary>
        /// Like the other two beam profiles, cost is left unset here and assigned in Build, because
        /// the ConfigEntry it needs is still null while static fields initialize.
        /// </summary>
        public static readonly BeamProfile SolarKamehameha = new BeamProfile { name = "Solar Kamehameha", color = new Color(1f, 0.96f, 0.62f), minCharge = 1.75f, drainBase = 30f,
            coreColor = new Color(0.7f, 0.88f, 1f), rimColor = new Color(1f, 0.96f, 0.62f),                        // the beam's own bigger, brighter blue-white
            dps = 26f, dpsPerCharge = 10f, duration = 3.5f, range = 150f, radius = 3f, ballSize = 1.6f, visualWidth = 4.0f,
            chargeGuard = 100, fireGuard = 100, chargeSound = "Play_golem_laser_charge", stopChargeSound = "Stop_golem_laser_charge" };
        // Golden Kamehameha (Golden Cell): the Solar's big sibling.
        public static readonly BeamProfile GoldenKamehameha = new BeamProfile { name = "Perfect Kamehameha", color = new Color(1f, 0.82f, 0.25f), minCharge = 1.0f, drainBase = 40f,
            dps = 30f, dpsPerCharge = 12f, duration = 3f, range = 120f, radius = 3.2f, ballSize = 1.2f, visualWidth = 3.5f,
            chargeGuard = 100, fireGuard = 100, chargeSound = "Play_golem_laser_charge", stopChargeSound = "Stop_golem_laser_charge" };
        // Per-skill Ki costs, configurable in game.
        public static ConfigEntry<float> CostDeathBeam, CostPerfectShot, CostInstantTransmission, CostKamehameha,
            CostSelfDestruct, CostDeathSaucer, CostTailAbsorption, CostPerfectBarrier, CostSpecialBeamCannon,
            CostUltAbsorption, CostUltPerfectAttack, CostUltSolarKame, CostUltGoldenKame;

        /// <summary>
        /// Creates all thirteen cost entries first, because beam profiles, ultimates and tooltips
        /// take them by reference. It then builds the FighterDef, caches it in Def and returns it.
        /// </summary>
        public static FighterDef Build()
        {
            // Each entry is keyed by Key and a skill name with a default Ki price; the optional
            // fourth string is extra text, given here only for the charge skills and the two
            // charge ultimates.
            CostDeathBeam = FighterKit.Cost(Key, "Death Beam", 5f);
            CostPerfectShot = FighterKit.Cost(Key, "Perfect Shot", 18f, "To start charging; charging drains more.");
            CostInstantTransmission = FighterKit.Cost(Key, "Instant Transmission", 22f);
            CostKamehameha = FighterKit.Cost(Key, "Kamehameha", 30f, "To start charging; charging drains more.");
            CostSelfDestruct = FighterKit.Cost(Key, "Self-Destruct", 70f);
            CostDeathSaucer = FighterKit.Cost(Key, "Death Saucer", 12f);
            CostTailAbsorption = FighterKit.Cost(Key, "Tail Absorption", 20f);
            CostPerfectBarrier = FighterKit.Cost(Key, "Perfect Barrier", 18f);
            CostSpecialBeamCannon = FighterKit.Cost(Key, "Special Beam Cannon", 32f);
            CostUltAbsorption = FighterKit.Cost(Key, "Ultimate - Mass Absorption (Imperfect Cell)", 60f);
            CostUltPerfectAttack = FighterKit.Cost(Key, "Ultimate - Perfect Attack (Perfect Cell)", 60f);
            CostUltSolarKame = FighterKit.Cost(Key, "Ultimate - Solar Kamehameha (Super Perfect)", 60f, "Paid up front; an ultimate's charge does not drain Ki.");
            CostUltGoldenKame = FighterKit.Cost(Key, "Ultimate - Perfect Kamehameha (Golden Cell)", 60f, "Paid up front; an ultimate's charge does not drain Ki.");
            // The regeneration lambda is hooked as the def's serverTick at the end of Build and
            // receives the controller and the elapsed time.
            Action<GohanMod.Components.GohanController, float> regen = (c, dt) => // out of combat, Cell knits back together at 2% of max health a second
            {
                // Exits while the body is in combat or has no health component, before that
                // component is touched.
                if (!c.body.outOfCombat || !c.body.healthComponent) return;
                // Dead bodies and bodies already at full health are left alone.
                var hc = c.body.healthComponent; if (!hc.alive || hc.health >= hc.fullHealth) return;
                // Heal scales with elapsed time: with fullHealth 500 and dt 0.02, heal = 500 ×
                // 0.02 × 0.02 = 0.2.
                float heal = hc.fullHealth * 0.02f * dt;                       // 2%/s of max health, scaling with HP
                // Writes Networkhealth directly; Mathf.Min keeps it at or below fullHealth, so
                // 499.9 + 0.2 becomes 500.
                hc.Networkhealth = Mathf.Min(hc.fullHealth, hc.health + heal);
            };
            // Beam profiles take the entry object itself rather than a lambda, so they can only
            // receive it here, after the Cost calls above; set in a static initializer they would
            // have captured null.
            Kamehameha.cost = CostKamehameha;
            SolarKamehameha.cost = CostUltSolarKame;
            GoldenKamehameha.cost = CostUltGoldenKame;

            // forms holds four entries, indices 0 to 3, which the lines after this initializer
            // adjust by index. The portrait falls back to the shared IconPortrait when LoadIcon
            // yields null.
            var def = new FighterDef
            {
                key = Key, displayName = Key, bodyName = "CellBody", tokenPrefix = Prefix,
                bodyColor = new Color(0.3f, 0.65f, 0.3f), sortPosition = 102,
                bundleFile = "cell", modelName = "mdlCell", displayControllerName = "GohanDisplayAnimator",
                avatarNames = new[] { "avCell0", "avCell1" }, modelHeight = 2f,
                baseHealth = 185f, levelHealth = 27f, baseDamage = 12f, levelDamage = 2.4f, baseArmor = 20f, moveSpeed = 9.2f,
                portrait = GohanAssets.LoadIcon("portrait_cell") ?? GohanAssets.IconPortrait,
                setupSkills = SetupSkills, registerTokens = Tokens,
                forms = new[]
                {
                    GohanConfig.BaseForm("Imperfect Cell", new Color(0.2f, 0.55f, 0.28f), "Form_Imperfect", 0.8f),
                    FighterKit.Form(Key, 1, "Perfect Cell", "Form_Perfect", new Color(0.18f, 0.62f, 0.31f), new Color(0.55f, 0.85f, 1f), false, 0.95f, 6f, 0.35f, 0.3f, 0.05f, 0.05f, 0.05f, 4, 1.5f, 2f),
                    // Super Perfect Cell: 15% of his melee hits crack a lightning strike.
                    FighterKit.Form(Key, 2, "Super Perfect", "Form_Perfect", new Color(0.18f, 0.62f, 0.31f), new Color(0.55f, 0.85f, 1f), true, 1.1f, 9f, 0.6f, 0.4f, 0.1f, 0.1f, 0.05f, 10, 1.5f, 2f),
                    FighterKit.Form(Key, 3, "Golden Cell", "Form_Golden", new Color(1f, 0.82f, 0.25f), new Color(1f, 1f, 1f), true, 1.3f, 16f, 2.8f, 1.2f, 0.25f, 0.15f, 0.1f, 24, 2.2f, 3.5f),
                    // Tiered ultimates: imperfect → absorption, perfect → perfect attack, super → solar kamehameha, golden → perfect kamehameha.
                },
            };
            // Rig, ultimate and lightning are set by array index after construction, so reordering
            // the forms array would move these settings onto different forms.
            def.forms[0].rig = 0;
            for (int i = 1; i < def.forms.Length; i++) def.forms[i].rig = 1;          // the transformed rig from form 1 on
            // Each UltimateDef carries the same cost entry its form's tooltip uses, and a create
            // lambda that returns a fresh state object on every call.
            def.forms[0].ultimate = new UltimateDef { name = "Mass Absorption", cost = CostUltAbsorption, create = () => new CellMassAbsorption() };
            def.forms[1].ultimate = new UltimateDef { name = "Perfect Attack", cost = CostUltPerfectAttack, create = () => new CellPerfectAttack() };
            // Only form 2 gets these lightning values (chance 15, damage 0.35, 2 bounces); the
            // other forms keep whatever FighterKit.Form set.
            def.forms[2].lightningChance = 15f; def.forms[2].lightningDamage = 0.35f; def.forms[2].lightningBounces = 2;
            def.forms[2].ultimate = new UltimateDef { name = "Solar Kamehameha", cost = CostUltSolarKame, create = () => new CellChargeSolarKame() };
            def.forms[3].ultimate = new UltimateDef { name = "Perfect Kamehameha", cost = CostUltGoldenKame, create = () => new CellChargeGoldenKame() };
            // Lists every state type the fighter uses, including follow-ups such as
            // CellThrowPerfectShot and CellFireKamehameha that are created by charge states rather
            // than bound to a skill.
            def.entityStates = new[] { typeof(CellMelee), typeof(CellHeavyKicks), typeof(CellKiBlast), typeof(CellChargePerfectShot), typeof(CellThrowPerfectShot), typeof(CellDeathSaucer), typeof(CellInstantTransmission),
                typeof(CellTailAbsorption), typeof(CellPerfectBarrier), typeof(CellChargeKamehameha), typeof(CellFireKamehameha), typeof(CellSelfDestruct), typeof(CellSpecialBeamCannon),
                typeof(CellMassAbsorption), typeof(CellPerfectAttack), typeof(CellChargeSolarKame), typeof(CellFireSolarKame), typeof(CellChargeGoldenKame), typeof(CellFireGoldenKame) };
            def.serverTick = regen;   // regeneration
            // Def is assigned only after every field above has been set.
            Def = def;
            return def;
        }

        /// <summary>
        /// Builds a disc projectile sized by SaucerDiameter and makes it homing; it runs each time
        /// the Death Saucer profile's projectile delegate is invoked.
        /// </summary>
        static GameObject HomingSaucer()     // Death Saucer's projectile: a homing disc
        {
            var s = DiscVisual.Projectile("CellDeathSaucer", DiscColors.Cell, 95f, 2.2f, SaucerDiameter);
            GohanProjectiles.SetHoming(s, 40f, 45f, 360f);
            return s;
        }

        /// <summary>
        /// Needs a SkillLocator on the prefab, whose primary to special slots receive the families
        /// below. Several token keys differ from the skill they name ("KiStorm" for Perfect Shot,
        /// "SuperSpeed" for Tail Absorption, "SolarKamehameha" for Kamehameha, "PerfectCounter" for
        /// Perfect Barrier) and stay as they are to match Tokens.
        /// </summary>
        static void SetupSkills(FighterDef def, GameObject prefab)
        {
            // The second Make argument is the token key and must match the key used in Tokens.
            var skills = prefab.GetComponent<SkillLocator>();
            // Only the mod's own keywords get the prefix; the shared "KEYWORD_STUNNING" is passed
            // without it.
            string p = def.tokenPrefix;
            // The melee skills pass null for cost, so they spend no Ki; they carry the Ki Refill
            // keyword instead.
            var melee = FighterFactory.Make<CellMelee>(def, "Melee", "Weapon", GohanAssets.IconCombo, InterruptPriority.Any, null, new[] { p + "KEYWORD_KI_REFILL" });
            var deathBeam = FighterFactory.Make<CellKiBlast>(def, "KiBlast", "Weapon", GohanAssets.IconKiVolley, InterruptPriority.Skill, CostDeathBeam);
            // Gives Death Beam 3 stored charges, the number its tooltip states in literal text.
            FighterFactory.UseCharges(deathBeam, 3, 3f);
            var shot = FighterFactory.Make<CellChargePerfectShot>(def, "KiStorm", "Weapon", GohanAssets.IconMasenko, InterruptPriority.Skill, CostPerfectShot, new[] { "KEYWORD_STUNNING" });
            var transmit = FighterFactory.Make<CellInstantTransmission>(def, "InstantTransmission", "Body", GohanAssets.IconAfterimage, InterruptPriority.PrioritySkill, CostInstantTransmission);
            transmit.isCombatSkill = false;      // a movement technique — usable outside combat
            // mustKeyPress needs a fresh press per activation, so holding the button does not
            // chain teleports.
            transmit.mustKeyPress = true;
            // Leaves sprinting on when the skill fires.
            transmit.cancelSprintingOnActivation = false;
            // The lunge uses the same press and sprint settings as Instant Transmission.
            var tailAbsorption = FighterFactory.Make<CellTailAbsorption>(def, "SuperSpeed", "Body", GohanAssets.IconRush, InterruptPriority.PrioritySkill, CostTailAbsorption, new[] { "KEYWORD_STUNNING" });
            tailAbsorption.mustKeyPress = true;
            tailAbsorption.cancelSprintingOnActivation = false;
            var kamehameha = FighterFactory.Make<CellChargeKamehameha>(def, "SolarKamehameha", "Weapon", GohanAssets.IconKamehameha, InterruptPriority.Skill, CostKamehameha, new[] { p + "KEYWORD_BEAM", "KEYWORD_STUNNING" });
            var selfDestruct = FighterFactory.Make<CellSelfDestruct>(def, "SelfDestruct", "Weapon", GohanAssets.IconDemonWave, InterruptPriority.Skill, CostSelfDestruct, new[] { "KEYWORD_STUNNING" });
            var second = FighterFactory.Make<CellHeavyKicks>(def, "HeavyKicks", "Weapon", GohanAssets.IconCombo, InterruptPriority.Any, null, new[] { p + "KEYWORD_KI_REFILL" });
            var deathSaucer = FighterFactory.Make<CellDeathSaucer>(def, "DeathSaucer", "Weapon", GohanAssets.IconKiVolley, InterruptPriority.Skill, CostDeathSaucer);
            var counter = FighterFactory.Make<CellPerfectBarrier>(def, "PerfectCounter", "Body", GohanAssets.IconPassive, InterruptPriority.PrioritySkill, CostPerfectBarrier);
            var beamCannon = FighterFactory.Make<CellSpecialBeamCannon>(def, "SpecialBeamCannon", "Weapon", GohanAssets.IconBeamCannon, InterruptPriority.Skill, CostSpecialBeamCannon);
            // Primary gets both melee combos; each of the other three families gets three variants
            // built above.
            FighterFactory.AssignFamily(def, prefab, skills.primary, "Primary", melee, second);
            FighterFactory.AssignFamily(def, prefab, skills.secondary, "Secondary", deathBeam, shot, deathSaucer);
            FighterFactory.AssignFamily(def, prefab, skills.utility, "Utility", transmit, tailAbsorption, counter);
            FighterFactory.AssignFamily(def, prefab, skills.special, "Special", kamehameha, selfDestruct, beamCannon);
        }

        /// <summary>
        /// Builds every tooltip from profile fields and cost entries, so it relies on Build having
        /// created the entries. The format strings set display precision, e.g. PerfectShot.radius
        /// with :0 shows 9 and SelfDestruct.windup with :0.# shows 1.8.
        /// </summary>
        static void Tokens(FighterDef def)
        {
            // The 2% in the passive text is literal and separate from the 0.02 in Build's regen
            // lambda, so changing one leaves the other as it was.
            FighterKit.Basics(def, "The Perfect Bio-Android",
                "Assembled from the cells of Dr. Gero's androids and the DNA of the greatest warriors on Earth, Cell is built to be perfect. He regenerates from nearly any wound, and grows stronger with every fight he survives.",
                "..and so he flew off, already plotting his next evolution.", "..and so he was reduced to nothing, his perfection incomplete.",
                "Perfect Regeneration", "<style=cIsHealing>Regenerate 2% of max health per second</style> while <style=cIsUtility>out of combat</style>.");
            // Damage numbers come from Melee, but "five-hit" is written out and does not follow
            // Melee.steps.
            FighterKit.Skill(def, "Melee", "Perfect Combination", "<style=cIsUtility>Ki Refill.</style> A five-hit combo for " + FighterKit.Dmg(Melee.damage) + " per hit; the last is a rising uppercut that deals " + FighterKit.Dmg(Melee.finisherDamage) + " and launches the target into the air.");
            FighterKit.Skill(def, "HeavyKicks", "Heavy Kicks", "<style=cIsUtility>Ki Refill.</style> A three-kick combo of slow, crushing blows for " + FighterKit.Dmg(HeavyKicks.damage) + " per kick; the last is a tail whip that deals " + FighterKit.Dmg(HeavyKicks.finisherDamage) + " and launches the target into the air.");
            // The "3 charges" text is literal and separate from the UseCharges call in
            // SetupSkills.
            FighterKit.Skill(def, "KiBlast", "Death Beam", "Fire an instant, needle-thin laser from your fingertip for " + FighterKit.Dmg(DeathBeam.damage) + ", <style=cIsUtility>piercing</style> every enemy in a line. Holds <style=cIsUtility>3 charges</style>." + FighterKit.Ki(CostDeathBeam));
            // maxCharge with :0 reads "1 second", and drainPerSecond shows the 10 taken from
            // TailKiRefund.
            FighterKit.Skill(def, "KiStorm", "Perfect Shot", $"<style=cIsDamage>Stunning.</style> Charge a sphere of ki in your palm and hurl it, exploding for up to {FighterKit.Dmg(PerfectShot.damage)} in a radius of up to <style=cIsUtility>{PerfectShot.radius:0} m</style>. Charging longer increases damage and blast size; at full charge (<style=cIsUtility>{PerfectShot.maxCharge:0} second</style> in base form, faster when transformed) it is thrown at once. Charging drains <style=cIsUtility>{PerfectShot.drainPerSecond:0} Ki per second</style>." + FighterKit.Ki(CostPerfectShot));
            FighterKit.Skill(def, "InstantTransmission", "Instant Transmission", $"Teleport behind the nearest target, up to <style=cIsUtility>{InstantTransmission.range:0} m</style> away, and strike for {FighterKit.Dmg(InstantTransmission.damage)}. Briefly <style=cIsUtility>invulnerable</style>." + FighterKit.Ki(CostInstantTransmission));
            // TailHealFraction 0.3 × 100 with :0 prints 30.
            FighterKit.Skill(def, "SuperSpeed", "Tail Absorption", $"<style=cIsDamage>Stunning.</style> Lunge up to <style=cIsUtility>{TailAbsorption.range:0} m</style> and impale the target with your tail for {FighterKit.Dmg(TailAbsorption.damage)}, draining their life: <style=cIsHealing>heal for {TailHealFraction * 100f:0}% of the damage dealt</style> and restore <style=cIsUtility>{TailKiRefund:0} Ki</style>." + FighterKit.Ki(CostTailAbsorption));
            FighterKit.Skill(def, "SolarKamehameha", "Kamehameha", $"<style=cIsUtility>Beam.</style> <style=cIsDamage>Stunning.</style> Charge the Kamehameha you copied from Goku and fire it as a beam for {FighterKit.Dmg(Kamehameha.dps)} per second, plus {FighterKit.Dmg(Kamehameha.dpsPerCharge)} per charge level. Charging longer increases damage." + FighterKit.Ki(CostKamehameha));
            // selfHealthCostFraction 0.25 × 100 prints 25, and windup 1.8 prints 1.8.
            FighterKit.Skill(def, "SelfDestruct", "Self-Destruct", $"<style=cIsDamage>Stunning.</style> Swell up for <style=cIsUtility>{SelfDestruct.windup:0.#} seconds</style>, then overload your own cells in a violent explosion for {FighterKit.Dmg(SelfDestruct.damage)} in a <style=cIsUtility>{SelfDestruct.radius:0} m</style> radius, knocking back everything caught. Takes <style=cIsHealth>{SelfDestruct.selfHealthCostFraction * 100f:0}% of your current health</style> (never lethal)." + FighterKit.Ki(CostSelfDestruct));
            // "two" is written out rather than read from DeathSaucer.maxShots.
            FighterKit.Skill(def, "DeathSaucer", "Death Saucer", "Hurl <style=cIsUtility>two</style> spinning discs of ki that home in on enemies, slicing for " + FighterKit.Dmg(DeathSaucer.damagePerShot) + " each." + FighterKit.Ki(CostDeathSaucer));
            // Shows eraseRadius 4, guardArmor 200 and counterRadius 8 from the PerfectBarrier
            // profile.
            FighterKit.Skill(def, "PerfectCounter", "Perfect Barrier", $"Hold to raise a {PerfectBarrier.eraseRadius:0} m barrier with <style=cIsUtility>+{PerfectBarrier.guardArmor} armor</style> that erases enemy projectiles. A hit inside the opening moment bursts it outward, striking everything within {PerfectBarrier.counterRadius:0} m for {FighterKit.Dmg(PerfectBarrier.counterDamage)}." + FighterKit.Ki(CostPerfectBarrier));
            FighterKit.Skill(def, "SpecialBeamCannon", "Special Beam Cannon", $"<style=cIsDamage>Stunning.</style> Focus ki at your forehead and drill a piercing beam through everything in a line for {FighterKit.Dmg(SpecialBeamCannon.damage)}, reaching <style=cIsUtility>{SpecialBeamCannon.range:0} m</style>." + FighterKit.Ki(CostSpecialBeamCannon));
        }
    }

    // ---- Skills (EntityStates) ------------------------------------------

    public class CellMelee : MeleeStrike
    {
        /// <summary>
        /// Binds the shared MeleeStrike to the five-step Melee profile.
        /// </summary>
        public override MeleeProfile Profile { get { return CellFighter.Melee; } }
    }

    // Death Beam: an instant, thin laser from the fingertip, with a brief spark at the emission point.
    public class CellKiBlast : KiBlast
    {
        /// <summary>
        /// Both the base KiBlast and the spark below read their laser settings from this profile.
        /// </summary>
        public override KiBlastProfile Profile { get { return CellFighter.DeathBeam; } }
        /// <summary>
        /// Lets the base state fire first, then adds only a cosmetic flash at the laser's origin
        /// anchor.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            var ray = GetAimRay();
            var gc = GetComponent<GohanMod.Components.GohanController>();
            // Uses the finger anchor when a GohanController is present and falls back to the aim
            // ray's origin otherwise; the last argument is the inverse of the base state's
            // leftHand flag.
            Vector3 p = gc ? GohanMod.States.Anchors.Position(gc, Profile.laser.originAnchor, ray, !leftHand) : ray.origin;
            var flash = GohanEffects.CreateKiBall(null, CellFighter.FingertipSpark, 0.18f);
            // The flash sits 0.15 ahead of the anchor along the aim and is destroyed after 0.15
            // seconds; the check skips both steps if no ball was created.
            if (flash) { flash.transform.position = p + ray.direction * 0.15f; UnityEngine.Object.Destroy(flash, 0.15f); }
        }
    }
    // Perfect Shot: charge a ball of ki, then throw it.
    public class CellChargePerfectShot : ChargeBomb
    {
        /// <summary>
        /// Charge and throw states return the same PerfectShot profile, so the throw uses the
        /// charge's settings; minDamageFraction 0.44444445 times the 9 damage comes to 4.
        /// </summary>
        protected override BombProfile Profile { get { return CellFighter.PerfectShot; } }
        /// <summary>
        /// Factory ChargeBomb calls to get the throw state.
        /// </summary>
        protected override ThrowBomb CreateThrow() { return new CellThrowPerfectShot(); }
    }
    public class CellThrowPerfectShot : ThrowBomb
    {
        protected override BombProfile Profile { get { return CellFighter.PerfectShot; } }
    }
    // Instant Transmission: teleport behind a target and strike, with a brief invulnerability.
    public class CellInstantTransmission : TeleportStrike
    {
        /// <summary>
        /// range 40, damage 1.5 and 0.5 seconds of iframes come from the InstantTransmission
        /// profile.
        /// </summary>
        protected override TeleportProfile Profile { get { return CellFighter.InstantTransmission; } }
    }
    // Kamehameha: charge, then fire a beam along your aim.
    public class CellChargeKamehameha : ChargeBeamBase
    {
        /// <summary>
        /// By the tooltip's wording, damage per second is 18 plus 14 per charge level, e.g. 32 at
        /// level 1.
        /// </summary>
        protected override BeamProfile Profile { get { return CellFighter.Kamehameha; } }
        /// <summary>
        /// cm is the charge multiplier from the base charge state, handed on as the fire state's
        /// chargeMult; the fire state reads the same profile.
        /// </summary>
        protected override EntityState CreateFireState(float cm) { return new CellFireKamehameha { chargeMult = cm }; }
    }
    public class CellFireKamehameha : FireBeamBase
    {
        protected override BeamProfile Profile { get { return CellFighter.Kamehameha; } }
    }
    // Self-Destruct: swell up, then explode, hurting you too.
    public class CellSelfDestruct : KiBurst
    {
        /// <summary>
        /// The 1.8-second windup, windupGrow 7 and the 25% self health cost all come from the
        /// SelfDestruct profile.
        /// </summary>
        protected override BurstProfile Profile { get { return CellFighter.SelfDestruct; } }
    }

    // Heavy Kicks: the alternate three-kick combo.
    public class CellHeavyKicks : MeleeStrike
    {
        /// <summary>
        /// Three kicks with radius 4.0 and finisher radius 4.8; the main combo's profile leaves
        /// radius unset.
        /// </summary>
        public override MeleeProfile Profile { get { return CellFighter.HeavyKicks; } }
    }
}
