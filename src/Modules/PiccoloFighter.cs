/*
 * Defines the Piccolo fighter as static data plus a few small entity states. Profile objects near
 * the top hold each move's tuning. Their cost lambdas and the two beam profiles read Ki cost
 * config entries, and those entries exist only after Build has run. Build makes the config entries
 * and assembles the FighterDef with its forms, state types, regeneration tick and per-form
 * ultimates, then hands SetupSkills and Tokens to the definition as callbacks. SetupSkills builds
 * the skill definitions and groups them into the four slot families, and Tokens writes their text
 * from the same profile numbers. The state classes at the bottom each bind one shared base
 * behaviour to one of these profiles, and GiantScale carries the model scaling used by the Giant
 * Form ultimate.
 */
using System;
using BepInEx.Configuration;
using EntityStates;
using GohanMod.Components;
using GohanMod.States;
using R2API;
using RoR2;
using UnityEngine;

namespace GohanMod.Modules
{
    /// <summary>
    /// Piccolo – a Namekian fighter built for long fights.
    ///
    /// Identity:
    ///   - Namekian Regeneration (passive): heals 1% of max health per second while
    ///     Ki is at or above half.
    ///   - Extending Arm Barrage (primary): a five-hit combo whose third and fifth
    ///     hits thrust the arm straight out to 7.5 m.
    ///   - Mystic Attack (primary): three stretched punches in a line.
    ///   - Light Grenade, Mouth Energy Wave and Eye Laser (secondary).
    ///   - Meditation, Demon Hand and Afterimage Technique (utility).
    ///   - Special Beam Cannon, Hellzone Grenade and Explosive Demon Wave (special).
    ///   - One ultimate per form: Super Explosive Wave, Full Power Special Beam
    ///     Cannon and Giant Form.
    /// </summary>
    public static class PiccoloFighter
    {
        /// <summary>
        /// Serves as the display name, the config section passed to every FighterKit.Cost and
        /// FighterKit.Form call, and the definition's key, so renaming it moves all of Piccolo's
        /// config entries.
        /// </summary>
        public const string Key = "Piccolo";
        /// <summary>
        /// Token prefix for this fighter; SetupSkills also builds the Ki Refill keyword from it as
        /// Prefix + "KEYWORD_KI_REFILL".
        /// </summary>
        public const string Prefix = "DBZMOD_PICCOLO_";

        /// <summary>
        /// Null until Build finishes; Build stores the definition it returns here as its last step.
        /// </summary>
        public static FighterDef Def;

        /// <summary>
        /// The staffSteps and stepAnims arrays hold one entry per step (five here), indexed by
        /// step. A null staff entry leaves that step as a plain hit, so indexes 2 and 4, the third
        /// and fifth blows, are the thrusts.
        /// </summary>
        public static readonly MeleeProfile Melee = new MeleeProfile
        {
            steps = 5, damage = 2.9f, finisherDamage = 5.2f, finisherLaunch = 1200f,
            lungeSpeed = 24f, radius = 4.4f, armStretch = 1.5f,
            // The third and fifth hits send his arm out in a line.
            staffSteps = new[]
            {
                null, null,
                new StaffStep { shape = StaffShape.Thrust, reach = 7.5f, width = 1.1f, force = 600f },
                null,
                new StaffStep { shape = StaffShape.Thrust, reach = 7.5f, width = 1.3f, force = 1200f },
            },
            stepAnims = new[] { "Melee_PalmStrike", "SwingFistLeft", "Melee_LongPunchR", "Melee_PalmStrike", "Melee_LongPunchR" },
            finisherAnim = "Melee_LongPunchR"
        };

        /// <summary>A green ki grenade hurled from his hands.</summary>
        public const float GrenadeRadius = 9f;
        /// <summary>
        /// The projectile is built inside a lambda, so no prefab is made until the KiBlast state
        /// asks for it. GrenadeRadius is passed in as the blast size and is reused by Tokens for
        /// the radius in the text.
        /// </summary>
        public static readonly KiBlastProfile Grenade = new KiBlastProfile
        {
            damage = 9f,
            baseDuration = 0.5f,
            alternateHands = false,
            projectile = () => FighterKit.KiBlastProjectile("PiccoloGrenade", FighterKit.Hex("#D8FF5A"),
                70f, GrenadeRadius, 1.4f, null, FighterKit.Hex("#8CFF3A"), null),
            cost = () => CostLightGrenade
        };

        /// <summary>A ray out of the mouth with a five second cooldown.</summary>
        public const float MouthWaveCooldown = 5f;
        /// <summary>
        /// Unlike most profiles here, this one sets no cost in its initializer; Build assigns
        /// CostMouthWave to it directly once the config entry exists.
        /// </summary>
        public static readonly BeamProfile MouthWave = new BeamProfile
        {
            name = "Mouth Energy Wave",
            color = FighterKit.Hex("#FFF2A0"),
            rimColor = new Color(0.78f, 0.6f, 1f),
            minCharge = 0.35f,
            autoFire = true,
            chargeLocked = true,
            dps = 16f, duration = 1.2f, range = 70f, radius = 1.4f, ballSize = 0.3f,
            originAnchor = Anchor.Mouth,
            fireSound = "Play_mage_m2_shoot",
            loopSound = null,
            stopLoopSound = null,
            source = DamageSource.Secondary
        };

        /// <summary>
        /// The cost is read through a lambda, so it picks up CostDemonHand at use time even though
        /// the field is still null when this initializer runs. window is the guard time that Tokens
        /// advertises as the perfect-guard window.
        /// </summary>
        public static readonly GuardProfile DemonHand = new GuardProfile
        {
            name = "Demon Hand",
            color = FighterKit.Hex("#7CFF9A"),
            window = 0.45f,
            counterDamage = 4f,
            guardArmor = 200,
            cost = () => CostDemonHand,
            counterMode = CounterMode.Grab,
            counterRadius = 2.5f,
            guardAnim = "T_PiccoloDemonHand_C",
            counterAnim = "T_PiccoloDemonHand_F"
        };

        /// <summary>
        /// Charge scales the shot from damage 12 and radius 0.6 up to damageMax 70 and radiusMax
        /// 1.5 over maxCharge 2.5 seconds, and drainPerSecond is what Tokens reports as Ki drained
        /// per second of charging.
        /// </summary>
        public static readonly PierceProfile BeamCannon = new PierceProfile
        {
            name = "Special Beam Cannon",
            color = FighterKit.Hex("#FFF6B0"),
            spiral = true,
            damage = 12f,
            range = 300f,
            width = 0.6f,
            radius = 0.6f,
            windup = 0.8f,
            maxCharge = 2.5f,
            damageMax = 70f,
            radiusMax = 1.5f,
            drainPerSecond = 10f,
            cost = () => CostBeamCannon,
            originAnchor = Anchor.Forehead
        };

        /// <summary>Ten orbs that gather around the target and converge on it; the
        /// Ki is paid once for the whole volley.</summary>
        public const int HellzoneShots = 10;
        /// <summary>
        /// Shared by the orb spec below and the skill text, so the text stays in step with the real
        /// blast size.
        /// </summary>
        public const float HellzoneBlastRadius = 3f;
        /// <summary>
        /// Orbs are placed around the target within a 7 m parkRadius, each with a
        /// HellzoneBlastRadius blast. The closing blast uses finalBlast and finalRadius, which
        /// Tokens quotes as 4 damage in 8 m.
        /// </summary>
        public static readonly OrbSpec HellzoneOrbs = new OrbSpec
        {
            aroundTarget = true,
            range = 60f,
            parkRadius = 7f,
            sphere = true,
            orbitSpeed = 25f,
            flySpeed = 45f,
            converge = true,
            maxLife = 6f,
            size = 0.9f,
            blastRadius = HellzoneBlastRadius,
            finalBlast = 4f,
            finalRadius = 8f
        };
        /// <summary>
        /// kiPerSecond is 0, so holding the volley costs nothing after the button press. maxShots
        /// caps the volley at HellzoneShots (10) orbs, and the prefab lambda reuses the same
        /// HellzoneOrbs spec the profile carries.
        /// </summary>
        public static readonly VolleyProfile Hellzone = new VolleyProfile
        {
            name = "Hellzone Grenade",
            color = FighterKit.Hex("#C8FF4A"),
            damagePerShot = 2.9f,
            shotsPerSecond = 12f,
            kiPerSecond = 0f,          // the cost is paid once, on the button
            spread = 14f,
            minDuration = 0.9f,
            maxDuration = 3f,
            maxShots = HellzoneShots,
            orbs = HellzoneOrbs,
            projectile = () => HoverOrbs.Prefab("PiccoloHellzoneOrb", FighterKit.Hex("#C8FF4A"), HellzoneOrbs),
            cost = () => CostHellzone
        };

        /// <summary>Three stretched punches in a line; the last one sends enemies flying.</summary>
        public static readonly MeleeProfile MysticAttack = new MeleeProfile
        {
            steps = 3,
            damage = 3.6f,
            finisherDamage = 6.4f,
            baseInterval = 0.6f,
            finisherInterval = 0.9f,
            lungeSpeed = 34f,
            radius = 5f,
            finisherRadius = 6.5f,
            finisherLaunch = 0f,
            finisherKnockback = 1600f,
            armStretch = 1.5f,
            staffSteps = new[]
            {
                new StaffStep { shape = StaffShape.Thrust, reach = 9f, width = 1.2f, force = 700f },
                new StaffStep { shape = StaffShape.Thrust, reach = 9f, width = 1.2f, force = 700f },
                new StaffStep { shape = StaffShape.Thrust, reach = 10f, width = 1.6f, force = 1600f },
            },
            stepAnims = new[] { "Melee_LongPunchR", "Melee_PalmStrike", "Melee_LongPunchR" },
            finisherAnim = "Melee_LongPunchR"
        };

        /// <summary>Twin instant lasers from his eyes.</summary>
        public static readonly KiBlastProfile EyeLaser = new KiBlastProfile
        {
            damage = 4f,
            baseDuration = 0.25f,
            alternateHands = false,
            laser = new LaserSpec { color = FighterKit.Hex("#FF4A6A"), width = 0.08f, radius = 0.3f,
                                    range = 120f, pierce = false, originAnchor = Anchor.Eyes,
                                    twin = true },
            fireAnim = "T_PiccoloKiaiBurst_C",
            sound = "Play_golem_laser_fire",
            cost = () => CostEyeLaser
        };

        /// <summary>A charged 120 m beam that erupts at its end.</summary>
        public const float DemonWaveBlast = 8f;
        /// <summary>
        /// Neither DemonWaveBlast nor this radius is read by the DemonWave profile below; Tokens
        /// uses both for the eruption numbers in the description.
        /// </summary>
        public const float DemonWaveBlastRadius = 8f;
        /// <summary>
        /// Like MouthWave, this sets no cost here; Build assigns CostDemonWave. Damage per second
        /// starts at dps 18 and grows by dpsPerCharge 12 per charge level.
        /// </summary>
        public static readonly BeamProfile DemonWave = new BeamProfile
        {
            name = "Explosive Demon Wave",
            color = FighterKit.Hex("#FFD84A"),
            minCharge = 0.6f,
            drainBase = 6f,
            drainAdd = 8f,
            dps = 18f,
            dpsPerCharge = 12f,
            duration = 1.6f,
            range = 120f,
            radius = 1.5f,
            ballSize = 0.8f
        };

        /// <summary>
        /// chain 3 is the most enemies one use reappears behind, and Tokens quotes the same field.
        /// Damage is tagged as Utility-sourced.
        /// </summary>
        public static readonly TeleportProfile Afterimage = new TeleportProfile
        {
            name = "Afterimage Technique",
            color = FighterKit.Hex("#D4FFDC"),
            range = 30f,
            damage = 2.4f,
            radius = 3.5f,
            iframes = 0.6f,
            chain = 3,
            cost = () => CostAfterimage,
            source = DamageSource.Utility
        };

        /// <summary>
        /// Final model scale multiplier reached by PiccoloGiantForm; the state lerps the model from
        /// 1x up to this 2.5x during windup.
        /// </summary>
        public const float GiantScale = 2.5f;

        /// <summary>
        /// Base-form ultimate; Build attaches it to forms[0] with the Super Explosive Wave cost
        /// entry.
        /// </summary>
        public static readonly BurstProfile SuperExplosiveWave = new BurstProfile
        {
            name = "Super Explosive Wave",
            color = FighterKit.Hex("#7CFF9A"),
            radius = 16f,
            damage = 24f,
            knockback = 900f,
            stun = true,
            cost = () => CostUltSuperExplosiveWave,
            announce = true,
            coreColor = FighterKit.Hex("#EFFFD0"),
            windup = 0.9f,
            recover = 0.7f,
            guard = 100
        };

        /// <summary>
        /// Same forehead-origin spiral beam as BeamCannon, but with a larger base (40 to 95
        /// damage), a wider beam and no Ki drain while charging. Build attaches it to forms[1].
        /// </summary>
        public static readonly PierceProfile FullPowerCannon = new PierceProfile
        {
            name = "Full Power Special Beam Cannon",
            color = FighterKit.Hex("#FFF6B0"),
            spiral = true,
            damage = 40f,
            range = 300f,
            width = 1.8f,
            radius = 1.8f,
            windup = 1.2f,
            maxCharge = 1.5f,
            damageMax = 95f,
            radiusMax = 2.8f,
            cost = () => CostUltFullPowerCannon,
            announce = true,
            guard = 100,
            originAnchor = Anchor.Forehead   // same forehead pose as the Special Beam Cannon
        };

        /// <summary>
        /// Orange-form ultimate, attached to forms[2]. Its windup of 0.8 s also drives the growth
        /// timing in PiccoloGiantForm.Update.
        /// </summary>
        public static readonly RushProfile GiantForm = new RushProfile
        {
            name = "Giant Form",
            color = FighterKit.Hex("#FF8A2A"),
            range = 40f,
            speed = 90f,
            damage = 45f,
            radius = 14f,
            slam = 3000f,
            cost = () => CostUltGiantForm,
            announce = true,
            guard = 150,
            impactRing = true,
            windup = 0.8f,
            recover = 0.6f
        };

        /// <summary>
        /// All null until Build runs. Any profile cost lambda, SetupSkills or Tokens that runs
        /// before Build would see null.
        /// </summary>
        public static ConfigEntry<float> CostLightGrenade, CostMouthWave, CostDemonHand,
                                         CostBeamCannon, CostHellzone, CostEyeLaser,
                                         CostDemonWave, CostAfterimage,
                                         CostUltSuperExplosiveWave, CostUltFullPowerCannon,
                                         CostUltGiantForm;

        /// <summary>
        /// Must run before the profiles are used: it creates the config entries that every cost
        /// lambda and both beam profiles read, then builds and caches the definition. A second call
        /// would create the entries again and rebuild the definition.
        /// </summary>
        public static FighterDef Build()
        {
            // Each call takes the fighter key, the entry name, the default Ki cost and a
            // description; the ultimate names carry their form so each is easy to find in the
            // config file.
            CostLightGrenade = FighterKit.Cost(Key, "Light Grenade", 10f, "");
            CostMouthWave = FighterKit.Cost(Key, "Mouth Energy Wave", 18f, "");
            CostDemonHand = FighterKit.Cost(Key, "Demon Hand", 14f, "");
            CostBeamCannon = FighterKit.Cost(Key, "Special Beam Cannon", 35f, "");
            // One payment buys the whole volley, so the volley is not a free shotgun.
            CostHellzone = FighterKit.Cost(Key, "Hellzone Grenade", 40f, "Paid once.");
            CostEyeLaser = FighterKit.Cost(Key, "Eye Laser", 6f, "");
            CostDemonWave = FighterKit.Cost(Key, "Explosive Demon Wave", 30f, "");
            CostAfterimage = FighterKit.Cost(Key, "Afterimage Technique", 22f, "");
            CostUltSuperExplosiveWave = FighterKit.Cost(Key, "Ultimate - Super Explosive Wave (Base)", 60f, "");
            CostUltFullPowerCannon = FighterKit.Cost(Key, "Ultimate - Full Power Special Beam Cannon (Potential Unleashed)", 110f, "");
            CostUltGiantForm = FighterKit.Cost(Key, "Ultimate - Giant Form (Orange Piccolo)", 180f, "");
            // These two profiles hold the entry itself rather than a lambda, so the assignment has
            // to come after the entries above exist.
            MouthWave.cost = CostMouthWave;
            DemonWave.cost = CostDemonWave;

            // sortPosition, the forms array and the callbacks all live here. setupSkills and
            // registerTokens are stored rather than called, so they run whenever the definition's
            // consumer invokes them.
            var def = new FighterDef
            {
                key = Key,
                displayName = Key,
                bodyName = "PiccoloBody",
                tokenPrefix = Prefix,
                bodyColor = new Color(0.25f, 0.6f, 0.3f),
                sortPosition = 102f,
                bundleFile = "piccolo",
                modelName = "mdlPiccolo",
                displayControllerName = "GohanDisplayAnimator",
                avatarNames = new[] { "avPiccolo0" },
                modelHeight = 2f,
                baseHealth = 190f,
                levelHealth = 28f,
                baseDamage = 12.5f,
                levelDamage = 2.4f,
                baseArmor = 19f,
                moveSpeed = 9f,
                portrait = GohanAssets.LoadIcon("portrait_piccolo") ?? GohanAssets.IconPortrait,
                setupSkills = SetupSkills,
                registerTokens = Tokens,
                forms = new[]
                {
                    GohanConfig.BaseForm("Base", FighterKit.Hex("#7CFF9A"), "Form_Base", 0.8f),
                    FighterKit.Form(Key, 1, "Potential Unleashed", "Form_Base",
                        new Color(0.8f, 0.92f, 1f),
                        new Color(0.9f, 0.96f, 1f),
                        true, 1.15f, 8f, 0.8f, 0.6f, 0.1f, 0.08f, 0.2f, 8, 1.5f, 2f),
                    FighterKit.Form(Key, 2, "Orange Piccolo", "Form_Orange", FighterKit.Hex("#FF8A2A"),
                        FighterKit.Hex("#FFB070"), true, 1.3f, 15f, 3f, 1.3f, 0.2f, 0.15f, 0.5f,
                        22, 1.4f, 2f)
                },
                entityStates = new[]
                {
                    typeof(PiccoloMelee), typeof(PiccoloMeditation), typeof(PiccoloLightGrenade),
                    typeof(PiccoloMouthWave), typeof(PiccoloFireMouthWave),
                    typeof(PiccoloDemonHand), typeof(PiccoloBeamCannon), typeof(PiccoloHellzone),
                    typeof(PiccoloMysticAttack), typeof(PiccoloEyeLaser),
                    typeof(PiccoloDemonWave),
                    typeof(PiccoloFireDemonWave),
                    typeof(PiccoloAfterimage),
                    typeof(PiccoloSuperExplosiveWave), typeof(PiccoloFullPowerCannon),
                    typeof(PiccoloGiantForm)
                },
                // Half-full Ki and up, his body mends itself: 1% of max health a second.
                serverTick = (c, dt) =>
                {
                    // Regeneration stops below half of max Ki. At exactly half the check passes,
                    // so healing runs. It also stops when the body or its health component is
                    // missing.
                    if (c.Ki < c.MaxKi * 0.5f || !c.body || !c.body.healthComponent) return;
                    var h = c.body.healthComponent;
                    if (!h.alive) return;
                    // Adds 1% of full health per second, scaled by the tick's dt, and writes the
                    // networked health value directly, capped at full health. With fullHealth 500
                    // and dt 0.02, each tick adds 500 × 0.01 × 0.02 = 0.1 HP, which is 5 HP a
                    // second.
                    h.Networkhealth = Mathf.Min(h.fullHealth, h.health + h.fullHealth * 0.01f * dt);
                }
            };

            // Ultimates attach by array index, so forms[0], forms[1] and forms[2] must stay in the
            // same order as the three entries built in the forms array above. The create lambdas
            // return a fresh state for each use.
            def.forms[0].ultimate = new UltimateDef
            {
                name = SuperExplosiveWave.name,
                cost = CostUltSuperExplosiveWave,
                create = () => new PiccoloSuperExplosiveWave()
            };
            def.forms[1].ultimate = new UltimateDef
            {
                name = FullPowerCannon.name,
                cost = CostUltFullPowerCannon,
                create = () => new PiccoloFullPowerCannon()
            };
            def.forms[2].ultimate = new UltimateDef
            {
                name = GiantForm.name,
                cost = CostUltGiantForm,
                create = () => new PiccoloGiantForm()
            };

            // Cached for other code that reads PiccoloFighter.Def; it stays null if Build throws
            // before this point.
            Def = def;
            return def;
        }

        /// <summary>
        /// Builds every skill definition, then groups them by slot. The string passed as the second
        /// argument to Make is the same key Tokens uses for that skill's name and description, so a
        /// rename must be made in both places.
        /// </summary>
        private static void SetupSkills(FighterDef def, GameObject prefab)
        {
            // If the prefab has no SkillLocator, this is null and the AssignFamily calls at the
            // end fail.
            var locator = prefab.GetComponent<SkillLocator>();

            // Used for the fighter-specific Ki Refill keyword. The stunning keyword further down
            // is passed without the prefix.
            string p = def.tokenPrefix;

            // Primary
            var melee = FighterFactory.Make<PiccoloMelee>(def, "Melee", "Weapon", GohanAssets.IconCombo, EntityStates.InterruptPriority.Any,
                null, new[] { p + "KEYWORD_KI_REFILL" });
            // Both primaries carry Ki Refill and no Ki cost, since null is passed in place of a
            // config entry.
            var mysticAttack = FighterFactory.Make<PiccoloMysticAttack>(def, "HeavyKick", "Weapon", GohanAssets.IconCombo, EntityStates.InterruptPriority.Any,
                null, new[] { p + "KEYWORD_KI_REFILL" });

            // Secondary
            var grenade = FighterFactory.Make<PiccoloLightGrenade>(def, "LightGrenade", "Weapon", GohanAssets.IconKiVolley, EntityStates.InterruptPriority.Skill,
                CostLightGrenade, null);
            // Two charges with a 4-second recharge. The skill text hard-codes "2 charges", so
            // changing the count here means changing the text in Tokens too.
            FighterFactory.UseCharges(grenade, 2, 4f);
            var mouthWave = FighterFactory.Make<PiccoloMouthWave>(def, "KiRain", "Weapon", GohanAssets.IconMasenko, EntityStates.InterruptPriority.Skill,
                CostMouthWave, new[] { "KEYWORD_STUNNING" });
            FighterFactory.UseCharges(mouthWave, 1, MouthWaveCooldown);
            var eyeLaser = FighterFactory.Make<PiccoloEyeLaser>(def, "FingerBeam", "Weapon", GohanAssets.IconMasenko, EntityStates.InterruptPriority.Skill,
                CostEyeLaser, null);
            // Three charges on a 2-second recharge, which matches the "3 charges" written in
            // Tokens.
            FighterFactory.UseCharges(eyeLaser, 3, 2f);
            // Lets the eye lasers fire without ending a sprint, which backs the "Usable while
            // moving" line in its description.
            eyeLaser.cancelSprintingOnActivation = false;

            // Utility
            var meditation = FighterFactory.Make<PiccoloMeditation>(def, "KiCharge", "Body",
                GohanAssets.IconPassive, EntityStates.InterruptPriority.Skill, null, null);
            // Meditation has no Ki cost and is marked as a non-combat skill.
            meditation.isCombatSkill = false;
            // Demon Hand and Afterimage are built at PrioritySkill, a higher level than the Skill
            // priority used by the grenade, lasers and beams. Demon Hand is also marked
            // non-combat.
            var demonHand = FighterFactory.Make<PiccoloDemonHand>(def, "MysticCounter", "Body", GohanAssets.IconAfterimage, EntityStates.InterruptPriority.PrioritySkill,
                CostDemonHand, new[] { "KEYWORD_STUNNING" });
            demonHand.isCombatSkill = false;

            // Special
            var beamCannon = FighterFactory.Make<PiccoloBeamCannon>(def, "BeamCannon", "Weapon", GohanAssets.IconKamehameha, EntityStates.InterruptPriority.Skill,
                CostBeamCannon, new[] { "KEYWORD_STUNNING" });
            var hellzone = FighterFactory.Make<PiccoloHellzone>(def, "Hellzone", "Weapon", GohanAssets.IconBeamCannon, EntityStates.InterruptPriority.Skill,
                CostHellzone, null);
            // Created among the specials but placed in the Utility family below.
            var afterimage = FighterFactory.Make<PiccoloAfterimage>(def, "MultiForm", "Body", GohanAssets.IconAfterimage, EntityStates.InterruptPriority.PrioritySkill,
                CostAfterimage, null);
            var demonWave = FighterFactory.Make<PiccoloDemonWave>(def, "TriBeam", "Weapon", GohanAssets.IconKamehameha, EntityStates.InterruptPriority.Skill,
                CostDemonWave, new[] { "KEYWORD_STUNNING" });

            // Each array is the set of variants offered for that slot's family.
            FighterFactory.AssignFamily(def, prefab, locator.primary, "Primary", new[] { melee, mysticAttack });
            FighterFactory.AssignFamily(def, prefab, locator.secondary, "Secondary", new[] { grenade, mouthWave, eyeLaser });
            FighterFactory.AssignFamily(def, prefab, locator.utility, "Utility", new[] { meditation, demonHand, afterimage });
            FighterFactory.AssignFamily(def, prefab, locator.special, "Special", new[] { beamCannon, hellzone, demonWave });
        }

        /// <summary>
        /// Writes the fighter's basic text and every skill description. Most numbers are pulled
        /// from the profiles and consts so the text follows tuning changes, and each cost is
        /// appended by FighterKit.Ki from its config entry. Because of that, it needs Build to have
        /// run first.
        /// </summary>
        private static void Tokens(FighterDef def)
        {
            // The passive text says "above 50%", while the server tick also heals at exactly half.
            FighterKit.Basics(def, "The Demon King's Guardian",
                "A Namekian warrior who fights with Light Grenades, extending arms and a " +
                "Special Beam Cannon that pierces anything in its path. Piccolo trades Gohan's " +
                "raw power for regeneration, the Demon Hand and a Hellzone Grenade that fills " +
                "the air with ki blasts.",
                "..and so he returned to his meditation, watching over the Earth.",
                "..and so the Namekian's regeneration finally ran dry.",
                "Namekian Regeneration",
                "<style=cIsHealing>Heal 1% of max health per second</style> while "
                + "<style=cIsUtility>Ki is above 50%</style>. Punches refill Ki, and "
                + "<style=cIsUtility>Demon Hand</style> turns a perfectly timed guard into a strike.");

            // The 0 format drops decimals, so the 7.5 m thrust reach is shown rounded.
            FighterKit.Skill(def, "Melee", "Extending Arm Barrage",
                $"<style=cIsUtility>Ki Refill.</style> A five-hit combo of stretching arms for {FighterKit.Dmg(Melee.damage)} per hit that reaches past hand-to-hand " +
                $"range; the third and fifth blows shoot your arm out <style=cIsUtility>{Melee.staffSteps[2].reach:0} meters</style> in a " +
                $"line, and the final blow deals {FighterKit.Dmg(Melee.finisherDamage)} and launches enemies upward. Lunges at your target.");
            // Uses the first thrust's reach of 9 m for the normal punches and the third's reach of
            // 10 m for the finisher.
            FighterKit.Skill(def, "HeavyKick", "Mystic Attack",
                $"<style=cIsUtility>Ki Refill.</style> Stretch your arms out in three heavy blows that hit everything in a line up to " +
                $"<style=cIsUtility>{MysticAttack.staffSteps[0].reach:0} meters</style> away for {FighterKit.Dmg(MysticAttack.damage)} each; the final punch reaches " +
                $"{MysticAttack.staffSteps[2].reach:0} meters, deals {FighterKit.Dmg(MysticAttack.finisherDamage)} and sends enemies flying.");
            // The charge count is written as a literal here rather than read from the UseCharges
            // call in SetupSkills.
            FighterKit.Skill(def, "LightGrenade", "Light Grenade",
                $"Hurl a Light Grenade that detonates on impact for {FighterKit.Dmg(Grenade.damage)} in a {GrenadeRadius:0} meter radius. Holds " +
                $"<style=cIsUtility>2 charges</style>." + FighterKit.Ki(CostLightGrenade));
            // Total damage is dps × duration, 16 × 1.2 = 19.2, over 1.2 seconds. The cooldown is
            // the same const SetupSkills passes to UseCharges.
            FighterKit.Skill(def, "KiRain", "Mouth Energy Wave",
                $"<style=cIsDamage>Stunning.</style> Open wide and blast a Mouth Energy Wave forward for " +
                $"{FighterKit.Dmg(MouthWave.dps * MouthWave.duration)} over {MouthWave.duration:0.#} seconds, tearing through everything in a line. " +
                $"<style=cIsUtility>{MouthWaveCooldown:0} second cooldown.</style>" + FighterKit.Ki(CostMouthWave));
            FighterKit.Skill(def, "FingerBeam", "Eye Laser",
                $"Fire twin Eye Lasers from your eyes that strike instantly for {FighterKit.Dmg(EyeLaser.damage)}. Usable while moving. Holds " +
                $"<style=cIsUtility>3 charges</style>." + FighterKit.Ki(CostEyeLaser));
            // The restore rate comes from the shared GohanConfig entry rather than a
            // Piccolo-specific value.
            FighterKit.Skill(def, "KiCharge", "Meditation",
                $"Hold to meditate, restoring <style=cIsUtility>{GohanConfig.KiChargePercent.Value:0}% of your max Ki</style> per second. Gain "
                + "<style=cIsUtility>+100 armor</style> while charging (+50 in the air).");
            // Formats the guard window with two decimals, giving 0.45 seconds.
            FighterKit.Skill(def, "MysticCounter", "Demon Hand",
                $"<style=cIsDamage>Stunning.</style> Hold to guard. Get hit within the first <style=cIsUtility>{DemonHand.window:0.00} seconds</style> " +
                $"and your arm stretches out as a Demon Hand that seizes the attacker for {FighterKit.Dmg(DemonHand.counterDamage)} and drags it to you." + FighterKit.Ki(CostDemonHand));
            // The text reads maxCharge, damage, damageMax and drainPerSecond from BeamCannon, so
            // it reports 12 to 70 damage over 2.5 seconds and 10 Ki per second.
            FighterKit.Skill(def, "BeamCannon", "Special Beam Cannon",
                $"<style=cIsDamage>Stunning.</style> Press two fingers to your forehead and <style=cIsUtility>hold to charge</style> for up to " +
                $"{BeamCannon.maxCharge:0.#} seconds, then release a Special Beam Cannon whose spiralling drill pierces everything in its path for {FighterKit.Dmg(BeamCannon.damage)} up to {FighterKit.Dmg(BeamCannon.damageMax)} " +
                $"fully charged, growing thicker as it charges. Charging drains <style=cIsUtility>{BeamCannon.drainPerSecond:0} Ki per second</style>." + FighterKit.Ki(CostBeamCannon));
            // Pulls the orb count, hold time, per-orb damage and radius, and the closing blast
            // numbers from HellzoneShots, Hellzone and HellzoneOrbs.
            FighterKit.Skill(def, "Hellzone", "Hellzone Grenade",
                $"Throw {HellzoneShots} ki orbs that surround your target (or your aim point) and hang there while you hold. Let go, or wait " +
                $"{Hellzone.maxDuration:0} seconds, and they all converge on it for {FighterKit.Dmg(Hellzone.damagePerShot)} each in a {HellzoneBlastRadius:0} meter radius, then the trap closes with a final blast for {FighterKit.Dmg(HellzoneOrbs.finalBlast)} in {HellzoneOrbs.finalRadius:0} meters." +
                FighterKit.Ki(CostHellzone));
            // The chain count and damage come straight from the Afterimage profile.
            FighterKit.Skill(def, "MultiForm", "Afterimage Technique",
                $"<style=cIsUtility>Teleport.</style> Vanish with the Afterimage Technique, reappearing behind up to {Afterimage.chain} nearby enemies and striking each for {FighterKit.Dmg(Afterimage.damage)}. Briefly <style=cIsUtility>invulnerable</style>."
                + FighterKit.Ki(CostAfterimage));
            // The eruption numbers come from DemonWaveBlast and DemonWaveBlastRadius; the beam
            // damage comes from the DemonWave profile.
            FighterKit.Skill(def, "TriBeam", "Explosive Demon Wave",
                $"<style=cIsDamage>Stunning.</style> Thrust both palms forward and <style=cIsUtility>hold to charge</style> the Explosive Demon Wave, a torrent that tears through everything for {FighterKit.Dmg(DemonWave.dps)} per second " +
                $"(+{FighterKit.Dmg(DemonWave.dpsPerCharge)} per second for each charge level) over {DemonWave.duration:0.#} seconds and erupts at its end for {FighterKit.Dmg(DemonWaveBlast)} in a {DemonWaveBlastRadius:0} meter radius." + FighterKit.Ki(CostDemonWave));
        }
    }

    // ---------------- States ----------------

    public class PiccoloMelee : MeleeStrike
    {
        /// <summary>
        /// The shared melee combo state driven by the five-step Melee profile.
        /// </summary>
        public override MeleeProfile Profile => PiccoloFighter.Melee;
    }

    public class PiccoloMeditation : KiCharge
    {
        /// <summary>
        /// Reuses the shared Ki charging state with Piccolo's own meditation pose.
        /// </summary>
        protected override string ChargePose => "T_PiccoloMeditation";
    }

    /// <summary>Light Grenades, two charges.</summary>
    public class PiccoloLightGrenade : KiBlast
    {
        /// <summary>
        /// The shared KiBlast state fed the grenade profile, so the projectile and its Ki cost come
        /// from PiccoloFighter.Grenade.
        /// </summary>
        public override KiBlastProfile Profile => PiccoloFighter.Grenade;
    }

    // ---------------- Mouth Energy Wave (secondary) ----------------

    /// <summary>A charge-then-release beam fired out of the mouth.</summary>
    public class PiccoloMouthWave : ChargeBeamBase
    {
        /// <summary>
        /// The charge phase; when it ends it hands its charge multiplier to the fire state.
        /// </summary>
        protected override BeamProfile Profile => PiccoloFighter.MouthWave;
        /// <summary>
        /// The fire state reads the same MouthWave profile, so both phases use one set of numbers.
        /// </summary>
        protected override EntityState CreateFireState(float cm) => new PiccoloFireMouthWave { chargeMult = cm };
    }

    public class PiccoloFireMouthWave : FireBeamBase
    {
        /// <summary>
        /// Must return the same profile as PiccoloMouthWave so the fired beam matches the charge.
        /// </summary>
        protected override BeamProfile Profile => PiccoloFighter.MouthWave;
    }

    // ---------------- Demon Hand (utility) ----------------

    /// <summary>Gohan's guard logic with the counter swapped for a grab.</summary>
    public class PiccoloDemonHand : GuardCounter
    {
        /// <summary>
        /// The grab counter comes from counterMode in the DemonHand profile, not from any code in
        /// this class.
        /// </summary>
        protected override GuardProfile Profile => PiccoloFighter.DemonHand;
    }

    // ---------------- Special Beam Cannon (special) ----------------

    public class PiccoloBeamCannon : PiercingBeam
    {
        /// <summary>
        /// Charged piercing beam using the BeamCannon profile.
        /// </summary>
        protected override PierceProfile Profile => PiccoloFighter.BeamCannon;
    }

    // ---------------- Hellzone Grenade (special) ----------------

    public class PiccoloHellzone : FireVolley
    {
        /// <summary>
        /// Orb volley whose single payment and orb behaviour come from the Hellzone profile.
        /// </summary>
        protected override VolleyProfile Profile => PiccoloFighter.Hellzone;
    }

    // ---------------- Super Explosive Wave (ultimate, slot 1) ----------------

    public class PiccoloSuperExplosiveWave : KiBurst
    {
        /// <summary>
        /// Base-form ultimate state, created by the ultimate attached to forms[0].
        /// </summary>
        protected override BurstProfile Profile => PiccoloFighter.SuperExplosiveWave;
    }

    // ---------------- Full Power Special Beam Cannon (ultimate, slot 2) ----------------

    public class PiccoloFullPowerCannon : PiercingBeam
    {
        /// <summary>
        /// Same piercing beam base as the Special Beam Cannon, fed the stronger ultimate profile.
        /// </summary>
        protected override PierceProfile Profile => PiccoloFighter.FullPowerCannon;
    }

    // ---------------- Giant Form (ultimate, slot 3) ----------------

    public class PiccoloGiantForm : RushStrike
    {
        /// <summary>
        /// Rush ultimate whose windup of 0.8 s also paces the growth in Update.
        /// </summary>
        protected override RushProfile Profile => PiccoloFighter.GiantForm;

        /// <summary>
        /// Runs the rush logic first, then renews the scale hold every frame. The hold must keep
        /// being renewed, or GiantScale lets the model shrink back.
        /// </summary>
        public override void Update()
        {
            base.Update();
            // During windup, growth completes in 75% of the windup time, floored at 0.05 s. With
            // windup 0.8 that is 0.6 s, so at an age of 0.3 s the growth value is 0.5. After
            // windup it stays at 1.
            float grow = IsWindup ? Mathf.Clamp01(age / Mathf.Max(0.05f, Profile.windup * 0.75f)) : 1f;
            // SmoothStep eases the growth value, and the lerp maps it onto 1x to 2.5x. At a growth
            // of 0.5, SmoothStep gives 0.5 and the scale is 1.75. The GiantScale here is the
            // component class, while PiccoloFighter.GiantScale is the float target.
            GiantScale.Hold(GetModelTransform(),
                Mathf.Lerp(1f, PiccoloFighter.GiantScale, Mathf.SmoothStep(0f, 1f, grow)));
        }
    }

    /// <summary>Holds the model scale up for as long as anything is refreshing it and
    /// shrinks it back once it stops.</summary>
    public class GiantScale : MonoBehaviour
    {
        /// <summary>
        /// target is the latest requested multiplier and current is the one applied. Both start at
        /// 1 so a fresh component begins at normal size.
        /// </summary>
        private float target = 1f, current = 1f;
        /// <summary>
        /// The model's own scale, captured once; every frame writes a multiple of it, so scaling
        /// never compounds.
        /// </summary>
        private Vector3 baseScale;
        /// <summary>
        /// Time of the last Hold call, used to detect when the holder has stopped renewing.
        /// </summary>
        private float heldAt;

        /// <summary>Sets the wanted scale on the model, adding the component if needed.</summary>
        public static void Hold(Transform model, float scale)
        {
            // Does nothing for a missing model.
            if (!model) return;
            var g = model.GetComponent<GiantScale>();
            // AddComponent runs Awake at once, so baseScale records the model's scale before any
            // target is set.
            if (!g) g = model.gameObject.AddComponent<GiantScale>();
            g.target = scale;
            // Each call renews the hold; without another call within 0.1 s, LateUpdate drops the
            // target back to 1.
            g.heldAt = Time.time;
        }

        /// <summary>
        /// Captured on creation only. A model already scaled when the component is added keeps that
        /// scale as its base.
        /// </summary>
        private void Awake() => baseScale = transform.localScale;

        /// <summary>
        /// Runs after the frame's updates, so it sees any Hold made that frame before applying the
        /// scale.
        /// </summary>
        private void LateUpdate()
        {
            // A hold older than 0.1 s counts as released.
            if (Time.time - heldAt > 0.1f) target = 1f;   // nobody renewed it, let go
            // Growth jumps straight to the target, while shrinking moves 6 units a second. From
            // 2.5 back to 1 therefore takes 1.5 / 6 = 0.25 s.
            current = target > current
                ? target                                   // grow at once
                : Mathf.MoveTowards(current, target, Time.deltaTime * 6f);
            // Writes the scale every frame, including 1x, so the model ends back at its captured
            // base scale.
            transform.localScale = baseScale * current;
            // MoveTowards lands exactly on the target, so this equality is reached. The component
            // then removes itself, and the next Hold adds a fresh one.
            if (target == 1f && current == 1f) Destroy(this);
        }
    }

    // ---------------- Mystic Attack ----------------

    public class PiccoloMysticAttack : MeleeStrike
    {
        /// <summary>
        /// Runs the shared melee combo with the three-step MysticAttack profile, whose every step
        /// is a thrust.
        /// </summary>
        public override MeleeProfile Profile => PiccoloFighter.MysticAttack;
    }

    // ---------------- Eye Laser (secondary) ----------------

    public class PiccoloEyeLaser : KiBlast
    {
        /// <summary>
        /// The KiBlast state again, but this profile supplies a twin eye laser instead of a
        /// projectile.
        /// </summary>
        public override KiBlastProfile Profile => PiccoloFighter.EyeLaser;
    }

    // ---------------- Explosive Demon Wave (special) ----------------

    public class PiccoloDemonWave : ChargeBeamBase
    {
        /// <summary>
        /// Charge phase for the Explosive Demon Wave; its charge drain and cost come from the
        /// DemonWave profile.
        /// </summary>
        protected override BeamProfile Profile => PiccoloFighter.DemonWave;
        /// <summary>
        /// Passes the charge multiplier on to the fire state, the same pattern PiccoloMouthWave
        /// uses.
        /// </summary>
        protected override EntityState CreateFireState(float cm) => new PiccoloFireDemonWave { chargeMult = cm };
    }
}
