/*
 * Defines a playable fighter as data. Static profile objects hold each skill's tuning (damage,
 * ranges, colours, sounds and animation names), and thin state classes read them through a Profile
 * override. Build must run before any cost is read, because it binds the config entries that the
 * profiles' cost lambdas return. It then assembles the FighterDef with its forms, per-form
 * ultimates, state types and stat hook. The definition carries SetupSkills and Tokens as
 * callbacks, so skill creation and text registration happen when its consumer invokes them. Most
 * description text is built from the same profile values, so tuning changes reach the tooltips.
 */
using BepInEx.Configuration;
using EntityStates;
using GohanMod.Effects;
using GohanMod.States;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GohanMod.Modules
{
    public static class FriezaFighter
    {
        /// <summary>
        /// Passed to every FighterKit.Cost and FighterKit.Form call and also used as the display
        /// name, so changing it shifts all of them together.
        /// </summary>
        public const string Key = "Frieza";
        /// <summary>
        /// Becomes tokenPrefix on the definition. SetupSkills reads it back from def.tokenPrefix to
        /// build the ki-refill and beam keyword names, while the stunning keyword is passed without
        /// it.
        /// </summary>
        public const string Prefix = "DBZMOD_FRIEZA_";
        /// <summary>
        /// Null until Build finishes; it is assigned as the last step, after the forms, states and
        /// hook are all in place.
        /// </summary>
        public static FighterDef Def;

        /// <summary>
        /// Five-step primary combo with one animation name per step; the finisher reuses the fifth
        /// step's animation. The skill text reads damage and finisherDamage from here.
        /// </summary>
        public static readonly MeleeProfile Melee = new MeleeProfile
        {
            steps = 5,
            damage = 2.5f,
            finisherDamage = 4.5f,
            finisherLaunch = 1200f,
            finisherSound = "Play_merc_m1_hard_swing",
            stepAnims = new[] { "Melee_Backhand", "Melee_ElbowL", "SwingFistHook", "Melee_KnifeHandChop", "Melee_TailWhip" },
            finisherAnim = "Melee_TailWhip",
        };

        /// <summary>
        /// Lerp at 0.35 moves each channel 35% of the way toward white, so the core is paler than
        /// the rim. The three finger lasers below share both colours.
        /// </summary>
        public static readonly Color DeathBeamCore = Color.Lerp(FighterKit.Hex("#FF2A5A"), Color.white, 0.35f);
        public static readonly Color DeathBeamRim = FighterKit.Hex("#FF3C8C");

        /// <summary>
        /// cost is a lambda rather than the entry itself because the ConfigEntry fields are still
        /// null while static initialisers run; calling it after Build returns the bound entry.
        /// </summary>
        public static readonly KiBlastProfile DeathBeam = new KiBlastProfile
        {
            damage = 2.6f,
            projectile = () => FighterKit.KiBlastProjectile("FriezaDeathBeam", new Color(1f, 0.16f, 0.35f), 120f, 3.5f),
            laser = new LaserSpec { color = new Color(1f, 0.16f, 0.35f), width = 0.07f, radius = 0.25f, pierce = true, originAnchor = Anchor.Finger,
                core = DeathBeamCore, rim = DeathBeamRim },
            sound = "Play_golem_laser_fire",
            cost = () => CostDeathBeam,
            alternateHands = false,
        };
        /// <summary>
        /// Hold-to-fire stream: at 7 shots and 10 Ki per second, one second of holding fires seven
        /// 0.8 shots and drains 10 Ki on top of the starting cost. Its laser sets pierce to false,
        /// unlike the single Death Beam.
        /// </summary>
        public static readonly VolleyProfile FingerFlurry = new VolleyProfile
        {
            name = "Death Beam Barrage", color = new Color(0.78f, 0.49f, 1f),
            damagePerShot = 0.8f, shotsPerSecond = 7f, kiPerSecond = 10f, spread = 3f,
            cost = () => CostFingerFlurry,
            projectile = () => FighterKit.KiBlastProjectile("FriezaFingerFlurry", new Color(0.78f, 0.49f, 1f), 110f, 3.5f),
            laser = new LaserSpec { color = new Color(1f, 0.22f, 0.42f), width = 0.045f, radius = 0.2f, pierce = false, procCoefficient = 0.7f,
                originAnchor = Anchor.Finger, core = DeathBeamCore, rim = DeathBeamRim },
            sound = "Play_golem_laser_fire",
        };
        /// <summary>
        /// Teleport strike tagged as a Utility damage source; range and iframes are also formatted
        /// into the description, as "40" and "0.5".
        /// </summary>
        public static readonly TeleportProfile InstantMovement = new TeleportProfile
        {
            name = "Instant Movement", color = new Color(0.85f, 0.9f, 1f),
            range = 40f, damage = 1.5f, radius = 5f, iframes = 0.5f,
            cost = () => CostInstantMovement, source = RoR2.DamageSource.Utility,
        };
        /// <summary>
        /// The description quotes maxCharge and radius from here, so changing them changes the
        /// tooltip to match.
        /// </summary>
        public static readonly BombProfile DeathBall = new BombProfile
        {
            name = "Death Ball", color = new Color(1f, 0.32f, 0.12f), overhead = true,
            minCharge = 1f, maxCharge = 3f, drainPerSecond = 12f,
            damage = 18f, radius = 10f, ballSize = 5f, speed = 32f,
            cost = () => CostDeathBall,
        };
        /// <summary>
        /// damage and radius are quoted in the Death Storm description.
        /// </summary>
        public static readonly BurstProfile DeathStorm = new BurstProfile
        {
            name = "Death Storm", color = FighterKit.Hex("#FF3C8C"),
            windup = 0.35f, radius = 12f, damage = 9f, knockback = 1400f,
            stun = true, guard = 100, cost = () => CostDeathStorm,
            coreColor = FighterKit.Hex("#B03CFF"),
        };
        /// <summary>
        /// Alternate primary with three steps and three animation names. finisherInterval (0.95) is
        /// set above baseInterval (0.62), and the finisher again reuses the last step's animation.
        /// </summary>
        public static readonly MeleeProfile HeelKick = new MeleeProfile
        {
            steps = 3,
            damage = 3f,
            finisherDamage = 4.6f,
            finisherLaunch = 1000f,
            finisherKnockback = 500f,
            baseInterval = 0.62f,
            finisherInterval = 0.95f,
            lungeSpeed = 18f,
            radius = 3.4f,
            finisherRadius = 4.6f,
            stepAnims = new[] { "Melee_FrontKickR", "Melee_SideKickL", "Melee_RisingKickR" },
            finisherAnim = "Melee_RisingKickR",
        };
        /// <summary>
        /// Passed as the last argument to DiscVisual.Projectile when the saucer projectile is
        /// built.
        /// </summary>
        public const float SaucerDiameter = 1.3f;
        public static readonly KiBlastProfile DeathSaucer = new KiBlastProfile
        {
            damage = 3f, baseDuration = 0.42f, alternateHands = false,
            sound = "Play_item_use_sawmerang_throw",
            projectile = () => DiscVisual.Projectile("FriezaDeathSaucer", DiscColors.Frieza, 90f, 4.5f, SaucerDiameter),
            cost = () => CostDeathSaucer,
        };
        /// <summary>
        /// Registered under the skill name ColdGuard in SetupSkills. Its description quotes damage
        /// twice, for the path hits and the ending strike.
        /// </summary>
        public static readonly RushProfile DeathChaser = new RushProfile
        {
            name = "Death Chaser", color = FighterKit.Hex("#C040FF"),
            range = 25f, speed = 75f, damage = 4.5f, radius = 4f, slam = 1200f,
            passThrough = true, guard = 100, cost = () => CostDeathChaser, source = RoR2.DamageSource.Utility,
            chargeAnim = "T_FriezaGoldenDash_C", fireAnim = "T_FriezaGoldenDash_F",
            trailColor = FighterKit.Hex("#C040FF"), trailColor2 = FighterKit.Hex("#FF2A5A"),
        };
        /// <summary>
        /// Separate from the DeathWave profile, which sets no maxCharge field here; in this file it
        /// feeds only the Death Wave description.
        /// </summary>
        public const float DeathWaveMaxCharge = 1.2f;

        /// <summary>
        /// cost is not set in this initializer. Build assigns CostDeathWave to it directly once
        /// that entry is bound, instead of using a lambda like the other profiles.
        /// </summary>
        public static readonly BeamProfile DeathWave = new BeamProfile
        {
            name = "Death Wave", color = FighterKit.Hex("#FF5296"),
            minCharge = 0.4f, drainBase = 14f, drainAdd = 22f,
            dps = 30f, dpsPerCharge = 15f, duration = 0.6f,
            range = 70f, radius = 3.5f, ballSize = 0.6f, visualWidth = 6f, spiral = false,
            chargeGuard = 100, fireGuard = 100,
            chargeSound = "Play_golem_laser_charge", stopChargeSound = "Stop_golem_laser_charge",
            fireSound = "Play_mage_m2_shoot", loopSound = null, stopLoopSound = null,
            waveSound = true, coreColor = FighterKit.Hex("#FF7AD0"), endColor = FighterKit.Hex("#FF2A5A"),
            flatWave = 0.3f,
            chargeAnim = "T_FriezaDeathBeam_C",
            fireAnim = "T_FriezaDeathCannon_F",
        };
        /// <summary>
        /// The profiles from here down back the per-form ultimates wired in Build. Each sets
        /// announce and a guard value, and each cost lambda returns the matching Ult config entry.
        /// </summary>
        public static readonly RushProfile HornCharge = new RushProfile
        {
            name = "Horn Charge", color = new Color(0.7f, 0.5f, 0.92f),
            range = 35f, speed = 80f, damage = 15f, radius = 4.5f, hits = 3, launch = 2400f,
            guard = 150, cost = () => CostUltHornCharge, announce = true, windup = 0.5f, recover = 0.5f,
        };
        /// <summary>
        /// Fixed-length volley: min and max duration are both 2.4 s, and 2.4 s at 10 shots per
        /// second gives exactly the 24-shot cap. kiPerSecond is zero, unlike Finger Flurry's 10.
        /// </summary>
        public static readonly VolleyProfile DeathBeamVolley = new VolleyProfile
        {
            name = "Death Beam Volley", color = new Color(1f, 0.22f, 0.42f),
            damagePerShot = 2f, shotsPerSecond = 10f, kiPerSecond = 0f,
            spread = 4f, minDuration = 2.4f, maxDuration = 2.4f, maxShots = 24,
            rightHandOnly = true, guard = 150,
            cost = () => CostUltDeathBeamVolley, announce = true,
            projectile = () => FighterKit.KiBlastProjectile("FriezaDeathBeamVolley", new Color(1f, 0.22f, 0.42f), 110f, 3.5f),
            laser = new LaserSpec { color = new Color(1f, 0.22f, 0.42f), width = 0.06f, radius = 0.3f, pierce = true, procCoefficient = 0.8f,
                originAnchor = Anchor.Finger, core = DeathBeamCore, rim = DeathBeamRim },
            sound = "Play_golem_laser_fire",
            fireAnim = "T_FriezaFingerFlurry_F",
        };
        /// <summary>
        /// Uses MarkMode.Telekinesis with a six-target cap. Its chargeAnim reuses the Death Beam
        /// fire animation name.
        /// </summary>
        public static readonly MarkProfile Psychokinesis = new MarkProfile
        {
            name = "Psychokinesis", color = new Color(0.75f, 0.45f, 1f),
            mode = MarkMode.Telekinesis, range = 40f, angle = 45f, maxTargets = 6,
            delay = 0.5f, holdTime = 1f, liftHeight = 4f, popInterval = 0.12f, duration = 2.3f,
            damage = 24f, force = 1500f, stun = true, guard = 150,
            cost = () => CostUltPsychokinesis, announce = true,
            chargeAnim = "T_FriezaDeathBeam_F",
        };
        /// <summary>
        /// Unlike Death Ball's 1 to 3 range, its min and max charge are both 0.8, with autoRelease
        /// set, drainPerSecond 0 and minDamageFraction 1.
        /// </summary>
        public static readonly BombProfile Supernova = new BombProfile
        {
            name = "Supernova", color = new Color(1f, 0.66f, 0.2f), overhead = true,
            minCharge = 0.8f, maxCharge = 0.8f, autoRelease = true, drainPerSecond = 0f,
            damage = 35f, minDamageFraction = 1f, radius = 22f, ballSize = 8f, speed = 25f,
            guard = 100, cost = () => CostUltSupernova, announce = true,
        };
        /// <summary>
        /// impactEffect is a lambda, so GohanEffects.BigExplosion is read when the effect is
        /// requested rather than when this static field initialises.
        /// </summary>
        public static readonly RushProfile GoldenDash = new RushProfile
        {
            name = "Golden Nova Strike", color = FighterKit.Hex("#F5C542"),
            range = 55f, speed = 90f, damage = 22f, radius = 6f, slam = 2500f,
            passThrough = true, guard = 200, cost = () => CostUltGoldenDash, announce = true, windup = 0.5f, recover = 0.5f,
            shellColor = FighterKit.Hex("#F5C542"), trailColor = FighterKit.Hex("#F5C542"), trailColor2 = Color.white,
            endRadius = 8f, impactEffect = () => GohanEffects.BigExplosion, impactRing = true, impactShake = 1.8f,
        };
        /// <summary>
        /// Largest figures in the file: 60 damage along a 300 m line plus a 20 damage, 10 m
        /// explosion, paired with the highest default cost of 160.
        /// </summary>
        public static readonly PierceProfile BlackDeathBeam = new PierceProfile
        {
            name = "Black Death Beam", color = new Color(0.9f, 0.1f, 0.5f),
            windup = 0.5f, damage = 60f, radius = 1.4f, range = 300f, explosion = 20f, explosionRadius = 10f,
            guard = 200, cost = () => CostUltBlackDeathBeam, announce = true,
            originAnchor = Anchor.Finger,
            chargeAnim = "T_FriezaDeathBeam_C", fireAnim = "T_FriezaDeathBeam_F",
        };

        /// <summary>
        /// One entry for each skill and each ultimate, all null until Build binds them. The
        /// profiles reach them only through deferred lambdas, so a cost lambda called before Build
        /// returns null.
        /// </summary>
        public static ConfigEntry<float> CostDeathBeam, CostFingerFlurry, CostInstantMovement, CostDeathBall, CostDeathStorm,
            CostDeathSaucer, CostDeathChaser, CostDeathWave,
            CostUltHornCharge, CostUltDeathBeamVolley, CostUltPsychokinesis, CostUltSupernova, CostUltGoldenDash, CostUltBlackDeathBeam;

        /// <summary>
        /// Order matters. The config entries are bound first so DeathWave and the ultimates can
        /// reference them. The definition, forms, rigs, ultimates, state list and stat hook are
        /// then filled in before the result is stored in Def and returned.
        /// </summary>
        public static FighterDef Build()
        {
            // Each call supplies a default Ki cost. The optional fourth string adds a note, used
            // here for skills whose cost only covers starting and that drain more while held.
            CostDeathBeam = FighterKit.Cost(Key, "Death Beam", 6f);
            CostFingerFlurry = FighterKit.Cost(Key, "Finger Flurry", 8f, "To start firing; firing drains more.");
            CostInstantMovement = FighterKit.Cost(Key, "Instant Movement", 15f);
            CostDeathBall = FighterKit.Cost(Key, "Death Ball", 40f, "To start charging; charging drains more.");
            CostDeathStorm = FighterKit.Cost(Key, "Death Storm", 25f, "Eruption around you.");
            CostDeathSaucer = FighterKit.Cost(Key, "Death Saucer", 12f);
            CostDeathChaser = FighterKit.Cost(Key, "Death Chaser", 20f, "Pass-through dash.");
            CostDeathWave = FighterKit.Cost(Key, "Death Wave", 35f, "To start charging; charging drains more.");
            // Must stay after the line above; placed earlier, it would copy a null entry into the
            // profile.
            DeathWave.cost = CostDeathWave;
            CostUltHornCharge = FighterKit.Cost(Key, "Ultimate - Horn Charge (Second Form)", 70f);
            CostUltDeathBeamVolley = FighterKit.Cost(Key, "Ultimate - Death Beam Volley (Third Form)", 85f);
            CostUltPsychokinesis = FighterKit.Cost(Key, "Ultimate - Psychokinesis (Final Form)", 100f);
            CostUltSupernova = FighterKit.Cost(Key, "Ultimate - Supernova (100% Full Power)", 110f);
            CostUltGoldenDash = FighterKit.Cost(Key, "Ultimate - Golden Nova Strike (Golden Frieza)", 130f);
            CostUltBlackDeathBeam = FighterKit.Cost(Key, "Ultimate - Black Death Beam (Black Frieza)", 160f);

            // portrait falls back to the shared IconPortrait when LoadIcon returns null.
            // setupSkills and registerTokens hand the two private methods below to whatever
            // consumes the definition.
            var def = new FighterDef
            {
                key = Key,
                displayName = Key,
                bodyName = "FriezaBody",
                tokenPrefix = Prefix,
                bodyColor = new Color(0.6f, 0.35f, 0.8f),
                sortPosition = 102f,
                bundleFile = "frieza",
                modelName = "mdlFrieza",
                displayControllerName = "GohanDisplayAnimator",
                avatarNames = new[] { "avFrieza0", "avFrieza1", "avFrieza2", "avFrieza3" },
                modelHeight = 1.6f,
                baseHealth = 180f, levelHealth = 27f,
                baseDamage = 12.5f, levelDamage = 2.4f,
                baseArmor = 14f, moveSpeed = 10f,
                portrait = GohanAssets.LoadIcon("portrait_frieza") ?? GohanAssets.IconPortrait,
                setupSkills = SetupSkills, registerTokens = Tokens,
            };

            // Slot 0 comes from GohanConfig.BaseForm and takes no form index. Slots 1 to 6 pass
            // their own array position as the index to FighterKit.Form, so reordering entries
            // means changing those index arguments as well as the rig and ultimate assignments
            // below. Final Form and 100% Full Power pass the same Form_Final string.
            var forms = new[]
            {
                GohanConfig.BaseForm("First Form", new Color(0.7f, 0.55f, 0.9f), "Form_First", 0.8f),
                FighterKit.Form(Key, 1, "Second Form", "Form_Second", new Color(0.7f, 0.5f, 0.92f),
                    new Color(0.55f, 0.3f, 0.9f), false, 1.15f, 4f, 0.15f, 0.35f, 0f, -0.05f, 0f, 2, 1.5f, 2f),
                FighterKit.Form(Key, 2, "Third Form", "Form_Third", new Color(0.72f, 0.52f, 0.95f),
                    new Color(0.6f, 0.35f, 1f), false, 1.05f, 6f, 0.3f, 0.3f, 0.05f, 0.05f, 0f, 4, 1.5f, 2f),
                FighterKit.Form(Key, 3, "Final Form", "Form_Final", new Color(0.72f, 0.55f, 0.95f),
                    new Color(0.6f, 0.35f, 1f), false, 0.9f, 8f, 0.4f, 0.35f, 0.1f, 0.1f, 0f, 6, 1.5f, 2f),
                FighterKit.Form(Key, 4, "100% Full Power", "Form_Final", new Color(0.78f, 0.71f, 1f),
                    new Color(0.6f, 0.35f, 1f), true, 1f, 12f, 0.5f, 0.5f, 0.15f, 0.2f, 0f, 8, 1.5f, 2f),
                FighterKit.Form(Key, 5, "Golden Frieza", "Form_Golden", new Color(0.96f, 0.77f, 0.26f),
                    new Color(1f, 0.9f, 0.45f), true, 1.45f, 22f, 2.8f, 1.4f, 0.3f, 0.4f, 0f, 26, 2f, 3f),
                FighterKit.Form(Key, 6, "Black Frieza", "Form_Black", new Color(0.35f, 0.12f, 0.5f),
                    new Color(0.9f, 0.25f, 0.55f), true, 1.5f, 30f, 3.6f, 2f, 0.45f, 0.45f, 0.3f, 44, 3f, 5f),
            };
            // Rig indexes: the first three forms get 0, 1 and 2, and the loop gives 3 to every
            // form from index 3 up. The last four forms (Final, Full Power, Golden and Black)
            // therefore share rig 3.
            forms[0].rig = 0;
            forms[1].rig = 1;
            forms[2].rig = 2;
            for (int i = 3; i < forms.Length; i++)
                forms[i].rig = 3;

            // Each transformed form gets its own ultimate, and the base form at index 0 is given
            // none here. Each create lambda builds a new state object per call. cost takes the
            // entry itself here because it is already bound.
            forms[1].ultimate = new UltimateDef { name = "Horn Charge", cost = CostUltHornCharge, create = () => new FriezaHornCharge() };
            forms[2].ultimate = new UltimateDef { name = "Death Beam Volley", cost = CostUltDeathBeamVolley, create = () => new FriezaDeathBeamVolley() };
            forms[3].ultimate = new UltimateDef { name = "Psychokinesis", cost = CostUltPsychokinesis, create = () => new FriezaPsychokinesis() };
            forms[4].ultimate = new UltimateDef { name = "Supernova", cost = CostUltSupernova, create = () => new FriezaChargeSupernova() };
            forms[5].ultimate = new UltimateDef { name = "Golden Nova Strike", cost = CostUltGoldenDash, create = () => new FriezaGoldenDash() };
            forms[6].ultimate = new UltimateDef { name = "Black Death Beam", cost = CostUltBlackDeathBeam, create = () => new FriezaBlackDeathBeam() };
            def.forms = forms;

            // Lists every state class the fighter uses. This includes the ultimate states and the
            // throw and fire states (Death Ball, Death Wave, Supernova), which have no skill of
            // their own in SetupSkills.
            def.entityStates = new[]
            {
                typeof(FriezaMelee), typeof(FriezaDeathBeam), typeof(FriezaFingerFlurry), typeof(FriezaInstantMovement),
                typeof(FriezaChargeDeathBall), typeof(FriezaThrowDeathBall), typeof(FriezaDeathStorm),
                typeof(FriezaHeelKick), typeof(FriezaDeathSaucer), typeof(FriezaDeathChaser),
                typeof(FriezaChargeDeathWave), typeof(FriezaFireDeathWave),
                typeof(FriezaHornCharge), typeof(FriezaDeathBeamVolley), typeof(FriezaPsychokinesis), typeof(FriezaChargeSupernova),
                typeof(FriezaThrowSupernova), typeof(FriezaGoldenDash), typeof(FriezaBlackDeathBeam),
            };
            // Adding to moveSpeedMultAdd stacks with other contributions to the same args instead
            // of replacing them. The lambda never reads body, so the bonus is the same in every
            // form, matching the passive text.
            def.statHook = (body, args) =>
            {
                args.moveSpeedMultAdd += 0.08f; // passive: 8% faster
            };

            Def = def;
            return def;
        }

        /// <summary>
        /// Builds each skill with FighterFactory.Make, adjusts a few SkillDef flags, then groups
        /// the skills into the four SkillLocator families. The name string given to Make
        /// ("DeathCannon", "ColdGuard", "DeathSpiral") is also the key Tokens uses for that skill's
        /// text, so the two must change together.
        /// </summary>
        static void SetupSkills(FighterDef def, GameObject prefab)
        {
            var skills = prefab.GetComponent<SkillLocator>();
            string prefix = def.tokenPrefix;

            // Both primaries and Ki Charge pass null for cost. The melee skills use
            // InterruptPriority.Any, while the ki skills use Skill and the movement skills
            // PrioritySkill.
            var melee = FighterFactory.Make<FriezaMelee>(def, "Melee", "Weapon", GohanAssets.IconCombo, InterruptPriority.Any, null, new[] { prefix + "KEYWORD_KI_REFILL" });
            var deathBeam = FighterFactory.Make<FriezaDeathBeam>(def, "DeathBeam", "Weapon", GohanAssets.IconKiVolley, InterruptPriority.Skill, CostDeathBeam);
            // Four charges at 2.4 s each; the Death Beam description repeats these numbers as
            // literal text, so both places need editing together.
            FighterFactory.UseCharges(deathBeam, 4, 2.4f);
            var fingerFlurry = FighterFactory.Make<FriezaFingerFlurry>(def, "FingerFlurry", "Weapon", GohanAssets.IconDemonWave, InterruptPriority.Skill, CostFingerFlurry);
            var kiCharge = FighterFactory.Make<KiCharge>(def, "KiCharge", "Body", GohanAssets.IconPassive, InterruptPriority.Skill, null);
            // isCombatSkill is the RoR2 SkillDef flag marking whether using the skill counts as a
            // combat action; it is cleared here for Ki Charge and below for Instant Movement.
            kiCharge.isCombatSkill = false;
            var instantMovement = FighterFactory.Make<FriezaInstantMovement>(def, "InstantMovement", "Body", GohanAssets.IconAfterimage, InterruptPriority.PrioritySkill, CostInstantMovement);
            instantMovement.isCombatSkill = false;
            // mustKeyPress requires a fresh press for each activation instead of repeating while
            // held. Clearing cancelSprintingOnActivation keeps sprint running through the
            // teleport.
            instantMovement.mustKeyPress = true;
            instantMovement.cancelSprintingOnActivation = false;

            var deathBall = FighterFactory.Make<FriezaChargeDeathBall>(def, "DeathBall", "Weapon", GohanAssets.IconBeamCannon, InterruptPriority.Skill, CostDeathBall);
            var deathStorm = FighterFactory.Make<FriezaDeathStorm>(def, "DeathCannon", "Weapon", GohanAssets.IconKamehameha, InterruptPriority.Skill, CostDeathStorm, new[] { "KEYWORD_STUNNING" });

            var heelKick = FighterFactory.Make<FriezaHeelKick>(def, "HeelKick", "Weapon", GohanAssets.IconCombo, InterruptPriority.Any, null, new[] { prefix + "KEYWORD_KI_REFILL" });
            var deathSaucer = FighterFactory.Make<FriezaDeathSaucer>(def, "DeathSaucer", "Weapon", GohanAssets.IconMasenko, InterruptPriority.Skill, CostDeathSaucer);
            // Two charges at 2.2 s each, also written literally into the Death Saucer text.
            FighterFactory.UseCharges(deathSaucer, 2, 2.2f);
            // Registered as ColdGuard although its profile is named Death Chaser. Like Instant
            // Movement, it keeps sprinting on activation.
            var deathChaser = FighterFactory.Make<FriezaDeathChaser>(def, "ColdGuard", "Body", GohanAssets.IconRush, InterruptPriority.PrioritySkill, CostDeathChaser, new[] { "KEYWORD_STUNNING" });
            deathChaser.cancelSprintingOnActivation = false;
            var deathWave = FighterFactory.Make<FriezaChargeDeathWave>(def, "DeathSpiral", "Weapon", GohanAssets.IconKamehameha, InterruptPriority.Skill, CostDeathWave, new[] { prefix + "KEYWORD_BEAM", "KEYWORD_STUNNING" });

            // Each array lists the variants offered for that slot: two primaries, and three each
            // for secondary, utility and special.
            FighterFactory.AssignFamily(def, prefab, skills.primary, "Primary", new[] { melee, heelKick });
            FighterFactory.AssignFamily(def, prefab, skills.secondary, "Secondary", new[] { deathBeam, fingerFlurry, deathSaucer });
            FighterFactory.AssignFamily(def, prefab, skills.utility, "Utility", new[] { kiCharge, instantMovement, deathChaser });
            FighterFactory.AssignFamily(def, prefab, skills.special, "Special", new[] { deathBall, deathStorm, deathWave });
        }

        /// <summary>
        /// Registers the fighter's text. Most numbers come from the profiles through FighterKit.Dmg
        /// and format strings: "{x:0}" rounds to whole numbers (40 m, 7 shots per second), while
        /// ":0.0" keeps one decimal (0.5 s, 1.2 s). The charge counts, recharge times, Finger
        /// Flurry shot cap and "less when transformed" note are typed in by hand.
        /// </summary>
        static void Tokens(FighterDef def)
        {
            FighterKit.Basics(def, "Tyrant of the Planet Namek",
                "The emperor of the galaxy answers every challenge with a finger and a smile. " +
                "Frieza is fast and precise, dancing around enemies with Instant Movement and punishing from range with the " +
                "Death Beam. When pushed, he transforms into ever more terrifying forms.",
                "..and so the emperor moved on, bored of the quarrel.",
                "..and so the emperor's cold smile finally faded.",
                "Tyrant", "Gain <style=cIsUtility>+8% move speed</style> in every form.");

            // The text states a five-hit combo in words, apart from Melee.steps, so the two must
            // be changed together.
            FighterKit.Skill(def, "Melee", "Imperial Strikes", "<style=cIsUtility>Ki Refill.</style> A five-hit combo of swift strikes for "
                + FighterKit.Dmg(Melee.damage) + " per hit; the final strike is a tail whip that deals " + FighterKit.Dmg(Melee.finisherDamage)
                + " and launches the enemy. Lunges at your target.");
            FighterKit.Skill(def, "DeathBeam", "Death Beam", "Fire an instant, needle-thin laser from your fingertip for " + FighterKit.Dmg(DeathBeam.damage)
                + ", <style=cIsUtility>piercing</style> every enemy in a line. Holds <style=cIsUtility>4 charges</style>, each recharging in 2.4 seconds." + FighterKit.Ki(CostDeathBeam));
            // FighterKit.Ki is given the config entry itself rather than a number, and its result
            // is appended to the description.
            FighterKit.Skill(def, "FingerFlurry", "Death Beam Barrage", $"Hold to fire a rapid stream of instant finger lasers, {FighterKit.Dmg(FingerFlurry.damagePerShot)} per shot at <style=cIsUtility>{FingerFlurry.shotsPerSecond:0} shots per second</style>. Drains <style=cIsUtility>{FingerFlurry.kiPerSecond:0} Ki per second</style> while held. You can still move while firing. Up to <style=cIsUtility>10 shots</style> per use (+2 per Backup Magazine)." + FighterKit.Ki(CostFingerFlurry));
            // KiChargePercent.Value is read when Tokens runs, so the text shows the percentage
            // configured at that moment.
            FighterKit.Skill(def, "KiCharge", "Ki Charge", $"Hold to gather Ki, restoring <style=cIsUtility>{GohanConfig.KiChargePercent.Value:0}% of your max Ki</style> per second. Gain <style=cIsUtility>+100 armor</style> while charging (+50 in the air).");
            FighterKit.Skill(def, "InstantMovement", "Instant Movement", $"Vanish and reappear behind your target, up to <style=cIsUtility>{InstantMovement.range:0} m</style> away, striking for {FighterKit.Dmg(InstantMovement.damage)} and briefly <style=cIsUtility>invulnerable</style> for {InstantMovement.iframes:0.0} seconds." + FighterKit.Ki(CostInstantMovement));
            FighterKit.Skill(def, "DeathBall", "Death Ball", $"<style=cIsUtility>Charge</style> a molten sphere above your fingertip and hurl it at your aim point. Charging for <style=cIsUtility>{DeathBall.maxCharge:0} seconds</style> (less when transformed) grants up to {FighterKit.Dmg(DeathBall.damage)} in a <style=cIsUtility>{DeathBall.radius:0} meter</style> explosion." + FighterKit.Ki(CostDeathBall));
            FighterKit.Skill(def, "DeathCannon", "Death Storm", $"<style=cIsDamage>Stunning.</style> Raise two fingers and the ground erupts around you, dealing {FighterKit.Dmg(DeathStorm.damage)} to all enemies within <style=cIsUtility>{DeathStorm.radius:0} m</style> and hurling them up and away." + FighterKit.Ki(CostDeathStorm));
            FighterKit.Skill(def, "HeelKick", "Heel Kick Series", "<style=cIsUtility>Ki Refill.</style> A slow three-kick series, heavy blows for " + FighterKit.Dmg(HeelKick.damage)
                + " each; the last kick deals " + FighterKit.Dmg(HeelKick.finisherDamage) + " and launches the enemy. Lunges at your target.");
            FighterKit.Skill(def, "DeathSaucer", "Death Saucer", "Hurl a spinning pink disc that bursts on impact for " + FighterKit.Dmg(DeathSaucer.damage)
                + ". Holds <style=cIsUtility>2 charges</style>, each recharging in 2.2 seconds." + FighterKit.Ki(CostDeathSaucer));
            // DeathChaser.damage is used twice, once for the path hits and once for the ending
            // strike.
            FighterKit.Skill(def, "ColdGuard", "Death Chaser", $"<style=cIsDamage>Stunning.</style> Dash forward at blinding speed, up to <style=cIsUtility>{DeathChaser.range:0} m</style>, tearing through every enemy in your path for {FighterKit.Dmg(DeathChaser.damage)}. The dash ends in a strike for {FighterKit.Dmg(DeathChaser.damage)} that slams enemies down. Briefly <style=cIsUtility>invulnerable</style> as you set off." + FighterKit.Ki(CostDeathChaser));
            // dps and dpsPerCharge pass through FighterKit.Dmg separately. The charge time shown
            // is the standalone DeathWaveMaxCharge constant, formatted as 1.2.
            FighterKit.Skill(def, "DeathSpiral", "Death Wave", $"<style=cIsUtility>Beam.</style> <style=cIsDamage>Stunning.</style> Sweep your hand to unleash a broad, flat blade of ki that cuts through everything ahead for {FighterKit.Dmg(DeathWave.dps)} per second, plus {FighterKit.Dmg(DeathWave.dpsPerCharge)} per charge level. Charges for up to <style=cIsUtility>{DeathWaveMaxCharge:0.0} seconds</style>; the wave lasts {DeathWave.duration:0.0} seconds." + FighterKit.Ki(CostDeathWave));
        }
    }

    /// <summary>
    /// Each subclass only overrides Profile, pointing a shared state base at this fighter's tuning;
    /// MeleeStrike and KiBlast expose it as public, FireVolley and TeleportStrike as protected.
    /// </summary>
    public class FriezaMelee : MeleeStrike { public override MeleeProfile Profile => FriezaFighter.Melee; }
    public class FriezaDeathBeam : KiBlast { public override KiBlastProfile Profile => FriezaFighter.DeathBeam; }
    public class FriezaFingerFlurry : FireVolley { protected override VolleyProfile Profile => FriezaFighter.FingerFlurry; }
    public class FriezaInstantMovement : TeleportStrike { protected override TeleportProfile Profile => FriezaFighter.InstantMovement; }
}
