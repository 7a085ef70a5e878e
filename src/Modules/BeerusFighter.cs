/*
 * Holds every tunable number for the Beerus fighter as static profile objects, then Build creates
 * the ki cost config entries, assembles a FighterDef with four forms and one ultimate per form,
 * and stores it in Def. The profiles' cost delegates read the static Cost fields only when
 * invoked, so they yield null until Build has assigned them. The def carries SetupSkills and
 * Tokens as callbacks: SetupSkills turns the move states into skill definitions in four families,
 * and Tokens builds description text whose numbers are interpolated from the same profiles and
 * constants.
 */
using BepInEx.Configuration;
using EntityStates;
using GohanMod.Effects;
using GohanMod.States;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GohanMod.Modules
{
    /// <summary>
    /// Beerus: profiles, skills and tokens of the God of Destruction.
    /// </summary>
    public static class BeerusFighter
    {
        /// <summary>
        /// Key doubles as the display name and as the first argument of every FighterKit.Cost and
        /// FighterKit.Form call, so changing it changes all of them together.
        /// </summary>
        public const string Key = "Beerus";
        /// <summary>
        /// Becomes def.tokenPrefix in Build; SetupSkills reads it back from the def to build the
        /// fighter-specific KI_REFILL keyword token.
        /// </summary>
        public const string Prefix = "DBZMOD_BEERUS_";
        /// <summary>
        /// Null until Build runs, then the same instance Build returns.
        /// </summary>
        public static FighterDef Def;

        /// <summary>
        /// The three stepAnims line up with steps = 3. finisherLaunch is 0, so the finisher gives
        /// no upward launch and works through finisherKnockback 1600 and finisherStun. Tokens reads
        /// damage and finisherDamage from here, so the description follows any change.
        /// </summary>
        internal static readonly MeleeProfile Melee = new MeleeProfile
        {
            // Combo: backhand swat -> two-finger slap -> flick finisher.
            // Last punch = finisher.
            steps = 3, damage = 3.4f, finisherDamage = 5.5f, baseInterval = 0.5f, finisherInterval = 0.75f,
            lungeSpeed = 18f, radius = 3.4f, finisherLaunch = 0f, finisherKnockback = 1600f, finisherStun = true,
            stepSounds = new[] { "Play_merc_m1_hard_swing" }, finisherHitSound = "Play_loader_R_shock",
            finisherFlash = new Color(0.7f, 0.4f, 1f),
            stepAnims = new[] { "Melee_Backhand", "Melee_Slap", "Melee_FingerFlick" }, finisherAnim = "Melee_FingerFlick"
        };

        // Heavy melee: a slow three-kick combo.
        // The finisher keeps the rising-kick launch/knockback.
        internal static readonly MeleeProfile HeavyKick = new MeleeProfile
        {
            steps = 3, damage = 3.0f, finisherDamage = 5.2f, baseInterval = 0.62f, finisherInterval = 0.9f,
            lungeSpeed = 16f, radius = 3.8f, finisherRadius = 4.8f, finisherLaunch = 1100f, finisherKnockback = 600f,
            stepAnims = new[] { "Melee_SideKickL", "Melee_FrontKickR", "Melee_RisingKickR" }, finisherAnim = "Melee_RisingKickR"
        };

        /// <summary>
        /// Both delegates are evaluated only when called: the prefab is built through
        /// FighterKit.KiBlastProjectile at that point, and cost returns whatever CostHakaiShot
        /// holds then. alternateHands is off, and SetupSkills gives this skill two charges.
        /// </summary>
        internal static readonly KiBlastProfile HakaiShot = new KiBlastProfile
        {
            damage = 2.4f, alternateHands = false, cost = () => CostHakaiShot,
            projectile = () => FighterKit.KiBlastProjectile("BeerusFingerShot", new Color(1f, 0.55f, 0.2f),
                speed: 150f, blastRadius: 3.5f, core: Color.white,
                halo: new Color(0.6f, 0.3f, 1f))
        };

        // Small Spheres of Destruction: burst radius and enemy trigger distance.
        public const float SmallSphereBlast = 6f;
        /// <summary>
        /// Both constants feed the orb spec (proximity and blastRadius) and the HakaiRain
        /// description, so behaviour and text stay in step when one is edited.
        /// </summary>
        public const float SmallSphereTrigger = 3f;

        /// <summary>
        /// Must stay above HakaiRain: static initializers run in textual order, and HakaiRain
        /// copies this reference into orbs as it is initialized, so moving this below it would
        /// leave orbs null. The same instance also goes to HoverOrbs.Prefab.
        /// </summary>
        internal static readonly OrbSpec SmallSpheres = new OrbSpec
        {
            // Orbit his body, not the target.
            aroundTarget = false, range = 60f, parkRadius = 3f, parkHeight = 1.2f, sphere = false,
            orbitSpeed = 20f, flySpeed = 30f, converge = false, proximity = SmallSphereTrigger,
            maxLife = 8f, size = 1.2f, blastRadius = SmallSphereBlast
        };
        /// <summary>
        /// maxShots 3 is the "up to 3" in the text, and kiPerSecond 10 is the hold drain charged on
        /// top of the CostHakaiRain start cost. orbs and the prefab share SmallSpheres, so orbit
        /// and burst values come from one place.
        /// </summary>
        internal static readonly VolleyProfile HakaiRain = new VolleyProfile
        {
            name = "Small Spheres of Destruction", color = new Color(1f, 0.6f, 0.15f),
            damagePerShot = 4f, shotsPerSecond = 2.5f, kiPerSecond = 10f, spread = 6f, maxShots = 3,
            rightHandOnly = true, cost = () => CostHakaiRain, orbs = SmallSpheres,
            projectile = () => HoverOrbs.Prefab("BeerusSmallSphereOrb", new Color(1f, 0.6f, 0.15f),
                                                 SmallSpheres)
        };

        /// <summary>
        /// Tagged with the Utility damage source, matching its place in the utility family. Range
        /// 28 is the figure the Neck Chop text prints.
        /// </summary>
        internal static readonly TeleportProfile DivineStep = new TeleportProfile
        {
            name = "Neck Chop", color = new Color(0.75f, 0.5f, 1f), range = 28f,
            damage = 2.5f, radius = 4f, iframes = 0.4f, cost = () => CostDivineStep, source = DamageSource.Utility
        };

        /// <summary>
        /// executeThreshold and bossMaxHealth appear in the text as percentages (0.35 × 100 → 35%,
        /// 0.1 × 100 → 10%). kiRefundOnKill 0.5 is described in fixed wording as "half the Ki", so
        /// that phrase has to be edited by hand if the value changes.
        /// </summary>
        internal static readonly MarkProfile Hakai = new MarkProfile
        {
            name = "Hakai", color = new Color(0.6f, 0.3f, 1f), mode = MarkMode.HakaiErase, range = 40f,
            angle = 20f, delay = 0.6f, duration = 0.8f, damage = 14f, stun = false,
            executeThreshold = 0.35f, bossMaxHealth = 0.1f, kiRefundOnKill = 0.5f, cost = () => CostHakai
        };

        // Charged overhead sphere.
        internal static readonly BombProfile SphereOfDestruction = new BombProfile
        {
            name = "Sphere of Destruction", color = new Color(1f, 0.5f, 0.12f),
            overhead = true, minCharge = 1.0f, maxCharge = 4f, drainPerSecond = 8f, damage = 40f,
            radius = 22f, ballSize = 9f, speed = 26f, cost = () => CostSphere
        };
        /// <summary>
        /// The text prints radius 9 as "9 m". stun true goes with the KEYWORD_STUNNING keyword that
        /// SetupSkills attaches to this skill.
        /// </summary>
        internal static readonly BurstProfile HakaiBurst = new BurstProfile
        {
            name = "God of Destruction's Anger", color = new Color(0.7f, 0.4f, 1f), radius = 9f,
            damage = 2.8f, knockback = 1100f, stun = true, windup = 0.35f, guard = 60,
            cost = () => CostHakaiBurst, coreColor = new Color(1f, 0.6f, 0.2f)
        };
        // Divine guard: hold to block; a hit in the window triggers a backhand counter.
        internal static readonly GuardProfile DivineGuard = new GuardProfile
        {
            name = "One-Finger Block", color = new Color(0.7f, 0.45f, 1f), window = 0.5f,
            counterDamage = 4.5f, guardArmor = 220, cost = () => CostDivineGuard,
            guardAnim = "T_BeerusDivineGuard_C", counterAnim = "T_BeerusDivineGuard_F",
            bubble = false, handGlow = 0.12f
        };
        // Judgment: a SMALLER sphere of destruction — released on its own after the hold.
        internal static readonly BombProfile Judgment = new BombProfile
        {
            name = "God of Destruction's Judgment", color = new Color(1f, 0.55f, 0.12f),
            overhead = false, autoRelease = true, minCharge = 0.5f, maxCharge = 0.9f,
            ballSize = 3f, radius = 10f, damage = 18f, speed = 55f, cost = () => CostJudgment
        };

        // Ultimates (Mode 2): Effortless chains strikes; Wrath unloads a barrage.
        internal static readonly TeleportProfile EffortlessTakedown = new TeleportProfile
        {
            name = "Effortless Takedown", color = new Color(0.75f, 0.5f, 1f), range = 35f, chain = 6,
            minStrikes = 3, damage = 9f, radius = 4f, iframes = 1.5f, guard = 200,
            cost = () => CostUltTakedown, announce = true, requireTarget = true
        };
        /// <summary>
        /// Twelve hits of 1.6 each over a 1.6 s duration, plus a finisher value of 12. Build
        /// attaches this ultimate to the Annoyed form, index 1.
        /// </summary>
        internal static readonly BarrageProfile GodsWrath = new BarrageProfile
        {
            name = "God of Destruction's Wrath", color = new Color(0.65f, 0.35f, 1f),
            hits = 12, damagePerHit = 1.6f, duration = 1.6f, range = 25f, finisher = 12f, guard = 200,
            cost = () => CostUltWrath, announce = true
        };
        /// <summary>
        /// Build attaches this to the Enraged form, index 2. impactEffect is a delegate, so
        /// GohanEffects.BigExplosion is read only when the impact plays.
        /// </summary>
        internal static readonly RushProfile ClashOfGods = new RushProfile
        {
            name = "Clash of Gods", color = new Color(0.6f, 0.3f, 1f), range = 40f, speed = 80f,
            damage = 25f, radius = 9f, passThrough = false, launch = 1800f, cost = () => CostUltClash,
            announce = true, guard = 200,
            // The impact detonates as the big explosion over an orange shockwave ring.
            impactEffect = () => GohanEffects.BigExplosion, impactRing = true,
            impactAccent = new Color(1f, 0.72f, 0.25f), impactShake = 2.5f
        };
        /// <summary>
        /// The wide form of Hakai: angle 60 against 20, range 60 against 40, up to 16 targets, and
        /// an execute threshold of 0.4. It is the Full Power ultimate.
        /// </summary>
        internal static readonly MarkProfile HakaiField = new MarkProfile
        {
            name = "Mass Hakai", color = new Color(0.6f, 0.3f, 1f), mode = MarkMode.HakaiErase,
            range = 60f, angle = 60f, maxTargets = 16, delay = 0.8f, duration = 1.1f, damage = 30f,
            stun = true, executeThreshold = 0.4f, bossMaxHealth = 0.1f, guard = 200,
            cost = () => CostUltMassHakai, announce = true
        };

        /// <summary>
        /// Twelve ki cost entries, one per costed move. Each stays null until Build assigns it; the
        /// profile cost delegates read them lazily, while the UltimateDefs copy the entry objects.
        /// </summary>
        public static ConfigEntry<float> CostHakaiShot, CostHakaiRain, CostDivineStep, CostHakai, CostSphere,
            CostHakaiBurst, CostDivineGuard, CostJudgment, CostUltTakedown, CostUltWrath, CostUltClash, CostUltMassHakai;

        // ---------- Build ----------

        public static FighterDef Build()
        {
            // All twelve entries are created before the FighterDef, because the ultimates below
            // copy the entry objects directly instead of reading them through a delegate.
            CostHakaiShot = FighterKit.Cost(Key, "Ki Blast", 6f);
            // The optional last argument explains what the cost covers. For HakaiRain, Sphere and
            // Judgment the entry only pays for starting, with further drain set in the profile;
            // for the guard the counter costs nothing extra.
            CostHakaiRain = FighterKit.Cost(Key, "Small Spheres of Destruction", 10f, "To start firing; firing drains more.");
            CostDivineStep = FighterKit.Cost(Key, "Neck Chop", 14f);
            CostHakai = FighterKit.Cost(Key, "Hakai", 30f);
            CostSphere = FighterKit.Cost(Key, "Sphere of Destruction", 40f, "To start charging; charging drains more.");
            CostHakaiBurst = FighterKit.Cost(Key, "God of Destruction Anger", 22f);
            CostDivineGuard = FighterKit.Cost(Key, "One-Finger Block", 16f, "To hold the guard; the counter is free.");
            CostJudgment = FighterKit.Cost(Key, "God of Destruction Judgment", 36f, "To start charging; charging drains more.");
            // The ultimate labels name a form in parentheses, matching the form index Build later
            // gives each ultimate.
            CostUltTakedown = FighterKit.Cost(Key, "Ultimate - Effortless Takedown (Bored)", 60f);
            CostUltWrath = FighterKit.Cost(Key, "Ultimate - God of Destruction Wrath (Annoyed)", 70f);
            CostUltClash = FighterKit.Cost(Key, "Ultimate - Clash of Gods (Enraged)", 90f);
            CostUltMassHakai = FighterKit.Cost(Key, "Ultimate - Mass Hakai (Full Power)", 200f);

            // portrait falls back to the shared icon when LoadIcon yields null. setupSkills and
            // registerTokens are stored as callbacks and are not run here. entityStates lists
            // sixteen state types, including the two throw states and the four ultimates, none of
            // which SetupSkills passes to FighterFactory.Make.
            var def = new FighterDef
            {
                key = Key, displayName = Key, bodyName = "BeerusBody", tokenPrefix = Prefix,
                bodyColor = new Color(0.5f, 0.3f, 0.75f), sortPosition = 102f,
                bundleFile = "beerus", modelName = "mdlBeerus", displayControllerName = "GohanDisplayAnimator", avatarNames = new[] { "avBeerus0" },
                modelHeight = 1.8f,
                baseHealth = 210, levelHealth = 28, baseDamage = 13f, levelDamage = 2.4f,
                baseArmor = 22f, moveSpeed = 8.5f,
                portrait = GohanAssets.LoadIcon("portrait_beerus") ?? GohanAssets.IconPortrait,
                setupSkills = SetupSkills, registerTokens = Tokens,

                // The anger-escalation ladder.
                forms = new[]
                {
                    GohanConfig.BaseForm("Bored", new Color(0.48f, 0.17f, 0.75f), "Form_Base", 0.8f),
                    FighterKit.Form(Key, 1, "Annoyed", "Form_Base",
                        new Color(0.7f, 0.36f, 1f), new Color(0.85f, 0.6f, 1f), false, 1f, 7f, 0.5f, 0.4f, 0.15f, 0.1f, 0.5f, 8),
                    FighterKit.Form(Key, 2, "Enraged", "Form_Base",
                        new Color(0.36f, 0.12f, 0.66f), new Color(0.6f, 0.4f, 1f), true, 1.3f, 11f, 1.2f, 0.8f, 0.2f, 0.12f, 0.5f, 18),
                    FighterKit.Form(Key, 3, "Full Power", "Form_Base",
                        new Color(0.96f, 0.88f, 1f), new Color(1f, 0.95f, 1f), true, 1.5f, 24f, 2.8f, 2f, 0.3f, 0.15f, 1.5f, 36)
                },
                entityStates = new[] { typeof(BeerusMelee), typeof(BeerusHeavyKick), typeof(BeerusHakaiShot), typeof(BeerusHakaiRain), typeof(BeerusHakaiBurst),
                                       typeof(BeerusDivineStep), typeof(BeerusDivineGuard),
                                       typeof(BeerusHakai), typeof(BeerusChargeSphere), typeof(BeerusThrowSphere),
                                       typeof(BeerusChargeJudgment), typeof(BeerusThrowJudgment),
                                       typeof(BeerusEffortlessTakedown), typeof(BeerusGodsWrath), typeof(BeerusClashOfGods), typeof(BeerusHakaiField) }
            };
            // Forms are reached by array position, and FighterKit.Form is given the same index (1
            // to 3) as its slot. Reordering the array changes which forms get lightning and which
            // ultimate each gets. Forms 0 and 1 keep whatever the factories set.
            def.forms[2].lightningChance = 20f;
            def.forms[2].lightningDamage = 0.4f;
            def.forms[3].lightningChance = 30f;
            def.forms[3].lightningDamage = 0.5f;
            def.forms[3].lightningBounces = 3;
            def.forms[3].beamScale = 1.3f;
            // One ultimate per form, from Bored to Full Power. create is a factory, so each call
            // yields a fresh state instance; cost holds the entry object assigned above.
            def.forms[0].ultimate = new UltimateDef { name = "Effortless Takedown", cost = CostUltTakedown, create = () => new BeerusEffortlessTakedown() };
            def.forms[1].ultimate = new UltimateDef { name = "God of Destruction's Wrath", cost = CostUltWrath, create = () => new BeerusGodsWrath() };
            def.forms[2].ultimate = new UltimateDef { name = "Clash of Gods", cost = CostUltClash, create = () => new BeerusClashOfGods() };
            def.forms[3].ultimate = new UltimateDef { name = "Mass Hakai", cost = CostUltMassHakai, create = () => new BeerusHakaiField() };
            // Set only after every form tweak, so anything reading Def sees the finished
            // definition.
            Def = def;
            return def;
        }

        /// <summary>
        /// Stored as def.setupSkills and receives the body prefab. The prefab must carry a
        /// SkillLocator, whose four slots get the families at the end.
        /// </summary>
        private static void SetupSkills(FighterDef def, GameObject prefab)
        {
            SkillLocator loc = prefab.GetComponent<SkillLocator>();
            string P = def.tokenPrefix;
            // Both melee skills pass null for the cost entry and carry the prefixed KI_REFILL
            // keyword rather than a shared one. The skill names given here are the same strings
            // Tokens passes to FighterKit.Skill, so a rename has to happen on both sides.
            SkillDef stdMelee = FighterFactory.Make<BeerusMelee>(def, "Melee", "Weapon", GohanAssets.IconCombo, InterruptPriority.Any, null, new[] { P + "KEYWORD_KI_REFILL" });
            SkillDef stdHeavy = FighterFactory.Make<BeerusHeavyKick>(def, "HeavyKick", "Weapon", GohanAssets.IconCombo, InterruptPriority.Any, null, new[] { P + "KEYWORD_KI_REFILL" });
            SkillDef hakaiShot = FighterFactory.Make<BeerusHakaiShot>(def, "HakaiShot", "Weapon", GohanAssets.IconKiVolley, InterruptPriority.Skill, CostHakaiShot);
            // Two charges, matching the fixed "Holds 2 charges" wording in Tokens, which is not
            // read from this call.
            FighterFactory.UseCharges(hakaiShot, 2, 2.5f);
            SkillDef hakaiRain = FighterFactory.Make<BeerusHakaiRain>(def, "HakaiRain", "Weapon", GohanAssets.IconMasenko, InterruptPriority.Skill, CostHakaiRain);
            SkillDef hakaiBurst = FighterFactory.Make<BeerusHakaiBurst>(def, "HakaiBurst", "Weapon", GohanAssets.IconDemonWave,
                InterruptPriority.Skill, CostHakaiBurst, new[] { "KEYWORD_STUNNING" });
            // Takes no cost entry and is marked non-combat, so RoR2 does not treat its use as a
            // combat action.
            SkillDef kiCharge = FighterFactory.Make<KiCharge>(def, "KiCharge", "Body", GohanAssets.IconPassive, InterruptPriority.Skill);
            kiCharge.isCombatSkill = false;
            // Neck Chop is non-combat, needs a fresh key press for each use instead of repeating
            // while held, and leaves sprinting on when activated.
            SkillDef divineStep = FighterFactory.Make<BeerusDivineStep>(def, "DivineStep", "Body", GohanAssets.IconAfterimage, InterruptPriority.PrioritySkill, CostDivineStep, new[] { "KEYWORD_STUNNING" });
            divineStep.isCombatSkill = false;
            divineStep.mustKeyPress = true;
            divineStep.cancelSprintingOnActivation = false;
            // Step and guard both use PrioritySkill, one level above the Skill priority given to
            // the weapon skills.
            SkillDef divineGuard = FighterFactory.Make<BeerusDivineGuard>(def, "DivineGuard", "Body", GohanAssets.IconAfterimage, InterruptPriority.PrioritySkill, CostDivineGuard);
            // The ids here are HakaiBeam and, for Judgment, HakaiRay; these ids, not the profile
            // names, are what Tokens keys on.
            SkillDef hakai = FighterFactory.Make<BeerusHakai>(def, "HakaiBeam", "Weapon", GohanAssets.IconDemonWave, InterruptPriority.Skill, CostHakai);
            hakai.mustKeyPress = true;
            SkillDef sphere = FighterFactory.Make<BeerusChargeSphere>(def, "Sphere", "Weapon", GohanAssets.IconBeamCannon,
                InterruptPriority.Skill, CostSphere, new[] { "KEYWORD_STUNNING" });
            SkillDef judgment = FighterFactory.Make<BeerusChargeJudgment>(def, "HakaiRay", "Weapon", GohanAssets.IconBeamCannon,
                InterruptPriority.Skill, CostJudgment, new[] { "KEYWORD_STUNNING" });
            // Primary gets two variants and the other families three each, added in the listed
            // order.
            FighterFactory.AssignFamily(def, prefab, loc.primary, "Primary", stdMelee, stdHeavy);
            FighterFactory.AssignFamily(def, prefab, loc.secondary, "Secondary", hakaiShot, hakaiRain, hakaiBurst);
            FighterFactory.AssignFamily(def, prefab, loc.utility, "Utility", kiCharge, divineStep, divineGuard);
            FighterFactory.AssignFamily(def, prefab, loc.special, "Special", hakai, sphere, judgment);
        }

        /// <summary>
        /// Stored as def.registerTokens. The interpolated strings are evaluated when this runs, so
        /// the text shows the profile and config values as they are at that moment.
        /// </summary>
        private static void Tokens(FighterDef def)
        {
            FighterKit.Basics(def, "God of Destruction",
                "Beerus sleeps through most of the universe and wakes only to eat, nap, or pick a fight with something that annoys him. He moves like a cat and hits like a collapsing star, and he is never in a hurry to finish a fight he has already won.",
                "..and so he went back to sleep, bored of the fight.",
                "..and so he slept through the end of the universe.",
                "God of Destruction",
                "Beerus only gets serious when someone annoys him. As his mood worsens from <style=cIsUtility>Bored</style> to <style=cIsDamage>Annoyed</style>, <style=cIsDamage>Enraged</style> and finally <style=cIsDamage>Full Power</style>, his aura, armor, damage and <style=cIsUtility>Ki</style> drain all rise.");

            // Melee and HeavyKick get no FighterKit.Ki suffix, matching their null cost in
            // SetupSkills. Each costed skill below appends one from its own entry.
            FighterKit.Skill(def, "Melee", "Forehead Flick",
                $"<style=cIsUtility>Ki Refill.</style> Swat at your target with a backhand and a slap for {FighterKit.Dmg(Melee.damage)} each, then a <style=cIsDamage>Forehead Flick</style> for {FighterKit.Dmg(Melee.finisherDamage)} that stuns and sends it flying in a violet ripple of ki. Closes on your target.");
            FighterKit.Skill(def, "HeavyKick", "Destruction Kick",
                $"<style=cIsUtility>Ki Refill.</style> A slow three-kick combo for {FighterKit.Dmg(HeavyKick.damage)} per kick; the final kick deals {FighterKit.Dmg(HeavyKick.finisherDamage)} and launches. Lunges at your target.");
            FighterKit.Skill(def, "HakaiShot", "Ki Blast", $"Flick a tiny ki shot from one fingertip for {FighterKit.Dmg(HakaiShot.damage)}. Fast and precise. Holds <style=cIsUtility>2 charges</style>." + FighterKit.Ki(CostHakaiShot));
            // The 0 format prints SmallSphereBlast 6f as "6" and SmallSphereTrigger 3f as "3".
            // maxShots and kiPerSecond come from HakaiRain in the same way.
            FighterKit.Skill(def, "HakaiRain", "Small Spheres of Destruction",
                $"Hold to flick out up to <style=cIsUtility>{HakaiRain.maxShots}</style> small Spheres of Destruction (+2 per Backup Magazine) that hang in a ring around your aim point. Each bursts for {FighterKit.Dmg(HakaiRain.damagePerShot)} in a {SmallSphereBlast:0} m radius when an enemy comes within <style=cIsUtility>{SmallSphereTrigger:0} m</style>; let go and the rest burst at once. Holding drains <style=cIsUtility>{HakaiRain.kiPerSecond:0} Ki per second</style>." + FighterKit.Ki(CostHakaiRain));
            FighterKit.Skill(def, "HakaiBurst", "God of Destruction's Anger", $"<style=cIsDamage>Stunning.</style> Lose your temper and erupt in a blast of divine ki, dealing {FighterKit.Dmg(HakaiBurst.damage)} to everything within {HakaiBurst.radius:0} m and knocking it back." + FighterKit.Ki(CostHakaiBurst));
            // KiChargePercent.Value is read at this point, so the percentage shown is the one
            // configured when Tokens runs. The armor figures are fixed text.
            FighterKit.Skill(def, "KiCharge", "Ki Charge",
                $"Hold to gather divine energy, restoring <style=cIsUtility>{GohanConfig.KiChargePercent.Value:0}% of your max Ki</style> per second. Gain <style=cIsUtility>+100 armor</style> while charging (+50 in the air).");
            FighterKit.Skill(def, "DivineStep", "Neck Chop",
                $"<style=cIsDamage>Stunning.</style> Vanish and reappear behind your target, up to <style=cIsUtility>{DivineStep.range:0} m</style> away, and deliver a two-finger <style=cIsDamage>Neck Chop</style> for {FighterKit.Dmg(DivineStep.damage)}. Briefly <style=cIsUtility>invulnerable</style>." + FighterKit.Ki(CostDivineStep));
            FighterKit.Skill(def, "DivineGuard", "One-Finger Block",
                $"Hold up one finger to block with <style=cIsUtility>+{DivineGuard.guardArmor} armor</style>. A hit in the first instant puts you behind the attacker for a {FighterKit.Dmg(DivineGuard.counterDamage)} backhand counter." + FighterKit.Ki(CostDivineGuard));
            // Under the 0 format, 0.35f × 100 prints as "35" and 0.1f × 100 as "10", even when the
            // float product is not exactly whole.
            FighterKit.Skill(def, "HakaiBeam", "Hakai",
                $"Raise your palm toward a target up to <style=cIsUtility>{Hakai.range:0} m</style> away. It glows for a moment, then you say the word: <style=cIsDamage>Hakai</style> deals {FighterKit.Dmg(Hakai.damage)}, and a non-boss left under <style=cIsDamage>{Hakai.executeThreshold * 100f:0}% health</style> is erased, crumbling into motes. Bosses lose an extra <style=cIsDamage>{Hakai.bossMaxHealth * 100f:0}% of their max health</style>. A kill refunds <style=cIsUtility>half the Ki</style>." + FighterKit.Ki(CostHakai));
            FighterKit.Skill(def, "Sphere", "Sphere of Destruction",
                $"<style=cIsDamage>Stunning.</style> Raise a finger and grow a giant sphere of destruction overhead, then hurl it at your aim point for up to {FighterKit.Dmg(SphereOfDestruction.damage)} in a {SphereOfDestruction.radius:0} m radius." + FighterKit.Ki(CostSphere));
            // Prints damage 18 and radius 10 m from Judgment's own BombProfile, separate from the
            // larger Sphere figures above.
            FighterKit.Skill(def, "HakaiRay", "God of Destruction's Judgment",
                $"<style=cIsDamage>Stunning.</style> Pass judgment: form a small Sphere of Destruction in one hand and hurl it straight away, exploding for up to {FighterKit.Dmg(Judgment.damage)} in a {Judgment.radius:0} m radius." + FighterKit.Ki(CostJudgment));
        }
    }
}
