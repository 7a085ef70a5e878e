/*
 * Builds the Gohan fighter definition: model, bone and stat data, five forms, one ultimate on each
 * non-base form, the entity-state list, and a SetupSkills callback that creates skill defs and
 * places them in the four skill families. Static profiles hold the tuning for each move and are
 * read by thin state subclasses through their Profile overrides. GohanSuperKameRush is the one
 * state with its own logic. On entry it spends ki, turns invincible and hovers. It then teleports
 * to each of up to eight nearby enemies and strikes it. Finally it returns to its start point and
 * hands off to GohanFireSuperKame, which fires the SuperKamehameha beam.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EntityStates;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.States;
using R2API;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Playables;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UIElements;

namespace GohanMod.Modules
{
    public static class GohanFighter
    {
        /// <summary>
        /// Used as the def's tokenPrefix and prepended to fighter-specific keyword tokens in
        /// SetupSkills; the unprefixed keyword tokens are shared.
        /// </summary>
        public const string Prefix = "GOHANMOD_GOHAN_";
        /// <summary>
        /// Null until Build runs; Build assigns it just before returning the same instance.
        /// </summary>
        public static FighterDef Def;

        /// <summary>
        /// Used by GohanSuperKameRush: damage per strike, how many bodies it picks, and its
        /// search radius.
        /// </summary>
        public const float SuperKameStrikeDamage = 6f;
        public const int SuperKameMaxTargets = 8;
        /// <summary>
        /// Measured from the body's core position, with no line-of-sight filter, so targets behind
        /// walls are picked too.
        /// </summary>
        public const float SuperKameRange = 50f;
        /// <summary>
        /// Forms are created first and then changed by assigning fields, because BindForm only
        /// takes the common values. Each form's ultimate is attached afterwards, and the forms
        /// array is assembled last.
        /// </summary>
        public static FighterDef Build()
        {
            var def = new FighterDef
            {
                key = "Gohan",
                displayName = "Gohan",
                bodyName = "GohanBody",
                tokenPrefix = Prefix,
                bodyColor = new Color(0.45f, 0.25f, 0.65f),
                sortPosition = 100f,

                bundleFile = "gohan",
                modelName = "mdlGohan",
                displayControllerName = "GohanDisplayAnimator",
                avatarNames = new[] { "avGohanTeen", "avGohanAdult" },
                modelHeight = 1.65f,
                handLBoneNames = new[] { "左手首" },
                handRBoneNames = new[] { "右手首" },
                chestBoneNames = new[] { "上半身2", "上半身B" },
                headBoneNames = new[] { "頭" },

                baseHealth = 180f,
                levelHealth = 32f,
                baseRegen = 2f,
                levelRegen = 0.2f,
                baseDamage = 12f,
                levelDamage = 2.4f,
                baseArmor = 18f,
                moveSpeed = 8.5f,

                portrait = GohanAssets.IconPortrait,
                setupSkills = SetupSkills,
                registerTokens = _ => GohanTokens.Init(),
            };

            // The base form comes from BaseForm, and the other four come from BindForm with the
            // numbers 1 to 4. These numbers match each form's position in the forms array built
            // below.
            var teen = GohanConfig.BaseForm("Base", new Color(0.8f, 0.88f, 1f), "Form_Base", 0.8f);

            var ssj = GohanConfig.BindForm("6. Form - Super Saiyan", 1, "Super Saiyan", "Form_SSJ", new Color(1f, 0.82f, 0.18f),
                new Color(1f, 0.9f, 0.4f), false, 1f, 9f, 0.5f, 0.5f,
                0f, 0f, 0f, 1.25f, 1.5f, 8);

            var ssj2 = GohanConfig.BindForm("6. Form - Super Saiyan 2", 2, "Super Saiyan 2", "Form_SSJ2", new Color(1f, 0.86f, 0.25f),
                new Color(0.55f, 0.85f, 1f), true, 1.15f, 12f, 1f, 1f,
                0f, 0.1f, 0.05f, 1.5f, 2.4f, 18);

            var ult = GohanConfig.BindForm("6. Form - Ultimate", 3, "Ultimate", "Form_Ultimate", new Color(0.92f, 0.95f, 1f), Color.white,
                false, 1.1f, 5f, 1.75f, 2f, 0.3f, 0.15f, 0.1f, 2.2f, 4.5f, 30);
            // Only the Ultimate form sets rig and runArmGuard; the other forms keep the values
            // BindForm gives them.
            ult.rig = 1;
            ult.runArmGuard = 1f;

            var beast = GohanConfig.BindForm("6. Form - Beast", 4, "Beast", "Form_Beast", new Color(0.82f, 0.55f, 1f),
                new Color(1f, 0.25f, 0.35f), true, 1.4f, 28f, 3f, 3.5f, 0.4f, 0.3f, 0.2f, 3f, 6f, 42);

            // Only Super Saiyan 2 and Beast set the lightning fields, and only Beast changes
            // beamScale.
            ssj2.lightningChance = 15f; ssj2.lightningDamage = 0.35f; ssj2.lightningBounces = 2;
            beast.lightningChance = 30f; beast.lightningDamage = 0.5f; beast.lightningBounces = 3; beast.beamScale = 1.35f;
            // Each create is a factory lambda, so every activation gets a fresh state instance
            // rather than a shared one.
            ssj.ultimate = new UltimateDef
            {
                name = "Super Masenko",
                cost = GohanConfig.CostUltSuperMasenko,
                create = () => new ChargeSuperMasenko(),
            };

            ssj2.ultimate = new UltimateDef
            {
                name = "Father-Son Kamehameha",
                cost = GohanConfig.CostUltFatherSon,
                create = () => new ChargeFatherSon(),
            };

            // The cost named here, CostUltBarrage, is the same value GohanSuperKameRush spends in
            // its OnEnter.
            ult.ultimate = new UltimateDef
            {
                name = "Super Kamehameha",
                cost = GohanConfig.CostUltBarrage,
                create = () => new GohanSuperKameRush(),
            };

            beast.ultimate = new UltimateDef
            {
                name = "Special Beam Cannon",
                cost = GohanConfig.CostUltBeamCannon,
                create = () => new ChargeBeastCannon(),
            };

            // Order matters: the base form is element 0, and each later form sits at the index
            // passed to BindForm.
            def.forms = new[] { teen, ssj, ssj2, ult, beast };

            // Lists state types, including follow-up fire and throw states that no skill def in
            // SetupSkills names directly.
            def.entityStates = new[]
            {
                typeof(MeleeStrike), typeof(KiBlast), typeof(ChargeKamehameha), typeof(FireKamehameha),
                typeof(ChargeMasenko), typeof(FireMasenko),
                typeof(GohanRageCharge), typeof(ChargeSuperMasenko), typeof(FireSuperMasenko),
                typeof(ChargeFatherSon), typeof(FireFatherSon),
                typeof(GohanSuperKameRush), typeof(GohanFireSuperKame),
                typeof(ChargeBeastCannon), typeof(FireBeastCannon),
                typeof(GohanAssaultCombo), typeof(GohanSuperDragonFlight),
                typeof(GohanTenmaDefense), typeof(GohanChargeMasendan), typeof(GohanThrowMasendan),
            };

            Def = def;
            return def;
        }
        /// <summary>
        /// Runs as the def's setupSkills callback. It needs the prefab to carry a SkillLocator,
        /// since the result of GetComponent is used without a null check.
        /// </summary>
        private static void SetupSkills(FighterDef def, GameObject prefab)
        {
            var locator = prefab.GetComponent<SkillLocator>();
            var p = def.tokenPrefix;

        
            // Free moves pass null as their cost, and the trailing strings are keyword tokens
            // shown with the skill.
            var comboStrike = FighterFactory.Make<MeleeStrike>(def, "Melee", "Weapon",
                GohanAssets.IconCombo, InterruptPriority.Any, null, p + "KEYWORD_KI_REFILL");
            var kiVolley = FighterFactory.Make<KiBlast>(def, "KiBlast", "Weapon",
                GohanAssets.IconKiVolley, InterruptPriority.Skill, GohanConfig.CostKiBlast, null);
            var masenko = FighterFactory.Make<ChargeMasenko>(def, "Masenko", "Weapon",
                GohanAssets.IconMasenko, InterruptPriority.Skill, GohanConfig.CostMasenko, "KEYWORD_STUNNING");
            // The config values are read through .Value when the skills are set up. Dragon Flight
            // below uses fixed values instead: 1 charge and a 4 second recharge.
            FighterFactory.UseCharges(kiVolley, GohanConfig.KiBlastCharges.Value, GohanConfig.KiBlastRecharge.Value);
            FighterFactory.UseCharges(masenko, GohanConfig.MasenkoCharges.Value, GohanConfig.MasenkoRecharge.Value);

            var chargeKi = FighterFactory.Make<KiCharge>(def, "KiCharge", "Body",
                GohanAssets.IconPassive, InterruptPriority.Skill, null, null);
            // The two movement skills are marked as non-combat. Afterimage also keeps sprinting
            // when used and needs a fresh key press rather than a held key.
            chargeKi.isCombatSkill = false;
            var afterimage = FighterFactory.Make<Afterimage>(def, "Afterimage", "Body",
                GohanAssets.IconAfterimage, InterruptPriority.PrioritySkill, GohanConfig.CostAfterimage, null);
            afterimage.isCombatSkill = false;
            afterimage.cancelSprintingOnActivation = false;
            afterimage.mustKeyPress = true;
            var kamehameha = FighterFactory.Make<ChargeKamehameha>(def, "Kamehameha", "Weapon",
                GohanAssets.IconKamehameha, InterruptPriority.Skill, GohanConfig.CostKamehameha,
                p + "KEYWORD_BEAM", "KEYWORD_STUNNING");
            var demonWave = FighterFactory.Make<GohanRageCharge>(def, "DemonWave", "Weapon",
                GohanAssets.IconDemonWave, InterruptPriority.Skill, GohanConfig.CostDemonWave, "KEYWORD_STUNNING");
     
            var assaultCombo = FighterFactory.Make<GohanAssaultCombo>(def, "AssaultCombo", "Weapon",
                GohanAssets.IconCombo, InterruptPriority.Any, null, p + "KEYWORD_KI_REFILL");
            var dragonFlight = FighterFactory.Make<GohanSuperDragonFlight>(def, "DragonFlight", "Weapon",
                GohanAssets.IconRush, InterruptPriority.Skill, GohanConfig.CostSuperDragonFlight, "KEYWORD_STUNNING");
            FighterFactory.UseCharges(dragonFlight, 1, 4f);
            var tenmaDefense = FighterFactory.Make<GohanTenmaDefense>(def, "TenmaDefense", "Body",
                GohanAssets.IconPassive, InterruptPriority.PrioritySkill, GohanConfig.CostTenmaDefense, null);
            var masendan = FighterFactory.Make<GohanChargeMasendan>(def, "Masendan", "Weapon",
                GohanAssets.IconMasenko, InterruptPriority.Skill, GohanConfig.CostMasendan, "KEYWORD_STUNNING");

            // The primary family gets two variants, and the other three families get three each.
            FighterFactory.AssignFamily(def, prefab, locator.primary, "Primary", comboStrike, assaultCombo);
            FighterFactory.AssignFamily(def, prefab, locator.secondary, "Secondary", kiVolley, masenko, dragonFlight);
            FighterFactory.AssignFamily(def, prefab, locator.utility, "Utility", chargeKi, afterimage, tenmaDefense);
            FighterFactory.AssignFamily(def, prefab, locator.special, "Special", kamehameha, demonWave, masendan);
        }
        /// <summary>
        /// Read by GohanRageCharge. Cost is a lambda, so the configured value is read when the move
        /// asks for it rather than when this profile is built.
        /// </summary>
        public static readonly RushProfile RageCharge = new RushProfile
        {
            name = "Rage Charge",
            color = new Color(1f, 0.92f, 0.6f),
            range = 35f, speed = 80f, passThrough = true,
            damage = 6f, radius = 4f, launch = 1800f, guard = 100,
            cost = () => GohanConfig.CostDemonWave,
         
            windup = 0.2f,
            maxCharge = 1.2f,
            endRadius = 12f,
            minEndRadius = 6f,
            endDamage = 14f,
            minEndDamage = 6f,
            auraAccent = Color.white,
            shellColor = new Color(1f, 0.92f, 0.6f),
            trailColor = new Color(1f, 0.85f, 0.45f),
            trailColor2 = Color.white,
            impactEffect = () => GohanEffects.BigExplosion,
            impactRing = true,
            impactShake = 1.5f,
        };

        /// <summary>
        /// steps is 5 and stepAnims has five entries; changing one without the other leaves the
        /// counts mismatched.
        /// </summary>
        public static readonly MeleeProfile SuperAssaultCombo = new MeleeProfile
        {
            steps = 5,
            damage = 2.9f, finisherDamage = 4.8f,
            baseInterval = 0.52f, finisherInterval = 0.85f,
            lungeSpeed = 22f,
            radius = 3.9f, finisherRadius = 4.6f,
            finisherLaunch = 0f, finisherKnockback = 300f, finisherSpike = 2000f,
            finisherFlash = new Color(1f, 0.88f, 0.45f),
            stepAnims = new[]
            {
                "Melee_FrontKickR", "SwingFistLeft",
                "Melee_RoundhouseR", "Melee_RoundhouseL", "Melee_HammerFist",
            },
            finisherAnim = "Melee_HammerFist",
        };

        /// <summary>
        /// Two hits 0.15 seconds apart per use, tagged as secondary damage to match its slot in the
        /// secondary family.
        /// </summary>
        public static readonly RushProfile SuperDragonFlight = new RushProfile
        {
            name = "Super Dragon Flight",
            color = new Color(1f, 0.86f, 0.35f),
            range = 18f, speed = 75f,
            damage = 5f, radius = 4f, launch = 2200f, hits = 2, hitInterval = 0.15f,
            staggerSound = "Play_loader_m1_impact",
            source = DamageSource.Secondary,
            cost = () => GohanConfig.CostSuperDragonFlight,
            trailColor = new Color(1f, 0.86f, 0.35f),
            trailColor2 = Color.white,
        };

        /// <summary>
        /// Uses BurstInPlace as its counter mode, with separate counter and erase radii of 10 and
        /// 6.
        /// </summary>
        public static readonly GuardProfile TenmaDefense = new GuardProfile
        {
            name = "Tenma Defense",
            color = new Color(1f, 0.97f, 0.82f),
            window = 0.45f, counterDamage = 4f, guardArmor = 200,
            source = DamageSource.Utility,
         
            cost = () => GohanConfig.CostTenmaDefense,
            counterMode = CounterMode.BurstInPlace,
            counterRadius = 10f, eraseRadius = 6f,
            guardAnim = "T_GohanTenmaDefense_C",
            counterAnim = "T_GohanTenmaDefense_F",
        };

        /// <summary>
        /// Auto-releases and is held overhead while charging, between a minimum of 0.6 and a
        /// maximum of 2 seconds of charge.
        /// </summary>
        public static readonly BombProfile Masendan = new BombProfile
        {
            name = "Masendan",
            color = new Color(1f, 0.85f, 0.25f),
            
            overhead = true, ballAnchor = Anchor.Overhead,
            autoRelease = true, minCharge = 0.6f, maxCharge = 2f, drainPerSecond = 10f,
            damage = 22f, minDamageFraction = 0.4f, radius = 13f,
            ballSize = 1.8f, speed = 60f,
            cost = () => GohanConfig.CostMasendan,
        };

        /// <summary>
        /// Used by GohanFireSuperKame, and its name and color also feed the popup in
        /// GohanSuperKameRush. No cost is set here; the ultimate's ki is spent when the rush state
        /// is entered.
        /// </summary>
        public static readonly BeamProfile SuperKamehameha = new BeamProfile
        {
            name = "Super Kamehameha",
            color = new Color(0.55f, 0.85f, 1f),
            minCharge = 0.3f, autoFire = true, chargeLocked = true,
            dps = 18f, duration = 1.2f, range = 150f, radius = 2.4f, ballSize = 1f,
            beamStyle = DBZBeamStyle.Kamehameha,
            chargeGuard = 150, fireGuard = 150,
        };
    }

    public class GohanRageCharge : RushStrike
    {
        protected override RushProfile Profile => GohanFighter.RageCharge;

        public override void OnEnter()
        {
            base.OnEnter();
            // Checked after base.OnEnter so IsWindup reflects the base state's setup, and only the
            // authority spawns the burst effect.
            if (IsWindup && isAuthority)
                GohanEffects.Spawn(GohanEffects.TransformBurst, characterBody.corePosition, Quaternion.identity, 4f, true);
        }
    }

    /// <summary>
    /// Runs on every instance, but only the authority picks targets, strikes and hands off to the
    /// beam. Other instances only hover and hold the body still.
    /// </summary>
    public class GohanSuperKameRush : BaseSkillState
    {
        /// <summary>
        /// Caps the striking phase. Invincibility lasts half a second longer than this so it covers
        /// the return teleport, and OnExit clears it early.
        /// </summary>
        private const float MaxDuration = 8f;
        /// <summary>
        /// Filled once in OnEnter on the authority only; it stays empty on other instances.
        /// </summary>
        private List<HurtBox> targets = new List<HurtBox>();
        /// <summary>
        /// Foot position captured on entry; the body is teleported back here before the beam fires.
        /// </summary>
        private Vector3 startPosition;
        /// <summary>
        /// Starts at 0 and keeps counting down during the first 0.4 seconds, so the first strike
        /// lands on the first tick past 0.4.
        /// </summary>
        private float strikeTimer;
        /// <summary>
        /// Post-incremented when a strike starts, so inside Strike it already holds the one-based
        /// count of strikes.
        /// </summary>
        private int strikeIndex;
        /// <summary>
        /// Set once the return teleport and state change are issued, so FixedUpdate stops acting
        /// for the ticks before the new state takes over.
        /// </summary>
        private bool handedOff;

        /// <summary>
        /// Six animations used in turn, one per strike.
        /// </summary>
        private static readonly string[] StrikeAnims = {
            "Melee_LongPunchR", "Melee_RoundhouseL", "Melee_ElbowL",
            "Melee_RisingKickR", "Melee_HaymakerL", "Melee_DoubleAxeHandle",
        };

        public override void OnEnter()
        {
            base.OnEnter();
            KiCost.SpendServer(characterBody, GohanConfig.CostUltBarrage);
            startPosition = characterBody.footPosition;

            // Only the server adds the buff, for 8.5 seconds; OnExit removes it on the server when
            // the state ends.
            if (NetworkServer.active)
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, MaxDuration + 0.5f);

            // Hovering is switched on here and back off in OnExit.
            GohanStateUtil.AntiGravity(characterMotor, true);
            
            Util.PlaySound("Play_loader_R_activate", gameObject);
            GohanMod.Components.KiHudBar.PopupIfLocal(characterBody, GohanFighter.SuperKamehameha.name + "!", GohanFighter.SuperKamehameha.color);

            if (!isAuthority)
                return;

            // Looks for enemies of the body's team within 50 units of its core, nearest first.
            var search = new BullseyeSearch
            {
                searchOrigin = characterBody.corePosition,
                maxDistanceFilter = GohanFighter.SuperKameRange,
                teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                filterByLoS = false,
                sortMode = BullseyeSearch.SortMode.Distance,
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);

            // Drops null hurt boxes and those without a health component, then keeps the first,
            // nearest hurt box per health component, so a body with several hurt boxes counts
            // once. The cap of 8 applies after grouping: three enemies with two hurt boxes each
            // give six results but three targets.
            targets.AddRange(search.GetResults()
                .Where(h => h && h.healthComponent)
                .GroupBy(h => h.healthComponent)
                .Select(g => g.First())
                .Take(GohanFighter.SuperKameMaxTargets));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Velocity is zeroed every tick on all instances, so the body holds still between
            // teleports.
            if (characterMotor)
                characterMotor.velocity = Vector3.zero;

         
            if (!isAuthority || handedOff) return;

            // A 0.3 second gap divided by attack speed, never more than 0.3: attack speed 2 gives
            // 0.15, and attack speed 0.5 still gives 0.3.
            var strikeGap = 0.3f / Mathf.Max(1f, attackSpeedStat);
            strikeTimer -= GetDeltaTime();

            // Eight targets at a 0.3 second gap are struck at about 0.4, 0.7 and so on, up to
            // about 2.5 seconds. Striking also stops at 8 seconds even if targets remain.
            if (fixedAge > 0.4f && strikeIndex < targets.Count && fixedAge < MaxDuration && strikeTimer <= 0f)
            {
                strikeTimer = strikeGap;
                Strike(targets[strikeIndex++]);
            }
            else if (strikeIndex >= targets.Count || fixedAge >= MaxDuration)
            {
                // Waits for the last gap to run out before leaving, so the final strike gets its
                // full gap. With no targets the handoff happens on the first tick past 0.4
                // seconds.
                if (fixedAge > 0.4f && strikeTimer <= 0f)
                {
                    handedOff = true;
                    GohanEffects.Spawn(GohanEffects.DashEffect, characterBody.corePosition, Quaternion.identity, 1f, true);
                    // A dash effect plays at both ends of the return teleport, and the beam then
                    // fires from the start position.
                    TeleportHelper.TeleportBody(characterBody, startPosition, false);
                    GohanEffects.Spawn(GohanEffects.DashEffect, startPosition, Quaternion.identity, 1f, true);
                    outer.SetNextState(new GohanFireSuperKame());
                }
            }
        }

        private void Strike(HurtBox target)
        {
            // A dead or missing target is skipped, but the timer was already reset, so it still
            // uses up its strike slot and gap.
            if (!target || !target.healthComponent || !target.healthComponent.alive)
                return;

            // The point 2 units short of the target, on the line back toward the body's core. With
            // the target at (10,0,0) and the core at the origin this gives (8,0,0). If the two
            // coincide, the zero direction puts the approach point on the target.
            var approach = target.transform.position - (target.transform.position - characterBody.corePosition).normalized * 2f;

            GohanEffects.Spawn(GohanEffects.DashEffect, characterBody.corePosition, Quaternion.identity, 1f, true);
            TeleportHelper.TeleportBody(characterBody, approach, false);

            // Faces the target on the horizontal plane only, and skips the turn when the target is
            // almost straight above or below, where the flattened vector is near zero.
            if (characterDirection)
            {
                var toward = target.transform.position - approach;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.01f)
                    characterDirection.forward = toward.normalized;
            }

            // strikeIndex minus 1 is the zero-based strike number, and the modulo cycles through
            // the six animations, so the seventh strike reuses the first.
            PlayCrossfade("FullBody, Override", StrikeAnims[(strikeIndex - 1) % StrikeAnims.Length],
                "SwingFist.playbackRate", 0.3f, 0.03f);
            Util.PlaySound("Play_loader_m1_impact", gameObject);
            GohanStateUtil.Shake(approach, 0.4f, 0.2f, 25f);
            // Each strike deals SuperKameStrikeDamage at the target's position, tagged as special
            // damage.
            Moves.Blast(this, characterBody, target.transform.position, 3.5f, GohanFighter.SuperKameStrikeDamage, 800f,
                     DamageSource.Special, true, default(Vector3), 1f, GohanEffects.HeavyImpact, 2f);
        }

        /// <summary>
        /// Undoes the entry setup: gravity returns, invincibility is removed early on the server,
        /// and the override layer is reset only if at least one strike played an animation.
        /// </summary>
        public override void OnExit()
        {
            GohanStateUtil.AntiGravity(characterMotor, false);
            if (NetworkServer.active)
                characterBody.ClearTimedBuffs(RoR2Content.Buffs.HiddenInvincibility);
            if (strikeIndex > 0)
                PlayCrossfade("FullBody, Override", "Empty", 0.1f);
            base.OnExit();
        }

        /// <summary>
        /// Only death can interrupt the rush, so nothing else cuts it off while the body is
        /// hovering and invincible.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>
    /// Reached here only through the rush's handoff, and fires with the SuperKamehameha profile.
    /// </summary>
    public class GohanFireSuperKame : FireBeamBase
    {
        protected override BeamProfile Profile => GohanFighter.SuperKamehameha;
    }

    public class GohanAssaultCombo : MeleeStrike
    {
        public override MeleeProfile Profile => GohanFighter.SuperAssaultCombo;
    }

    public class GohanSuperDragonFlight : RushStrike
    {
        protected override RushProfile Profile => GohanFighter.SuperDragonFlight;
    }

    public class GohanTenmaDefense : GuardCounter
    {
        protected override GuardProfile Profile => GohanFighter.TenmaDefense;
    }

    public class GohanChargeMasendan : ChargeBomb
    {
        protected override BombProfile Profile => GohanFighter.Masendan;
        /// <summary>
        /// Pairs the charge with its throw state, so both read the Masendan profile.
        /// </summary>
        protected override ThrowBomb CreateThrow() => new GohanThrowMasendan();
    }

    public class GohanThrowMasendan : ThrowBomb
    {
        protected override BombProfile Profile => GohanFighter.Masendan;
    }
}
